using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using WinRT;

namespace Sellaren.WinUI;

/// <summary>
/// What the XAML compiler generates from DipSwitchesWindow.xaml: the named elements, InitializeComponent, and
/// Connect, which the loader calls for each element that carries a connection id (ids run in document order).
/// </summary>
partial class DipSwitchesWindow : Window, global::Microsoft.UI.Xaml.Markup.IComponentConnector
{
    private Border DipRestartBar;
    private Grid EconomicGrid;
    private Border FlatSwitchCard;
    private Grid GroupedGrid;
    private StackPanel AnalyseSection;
    private Expander DipEditExpander;
    private StackPanel DipEditorContainer;
    private TextBlock DipEditStatus;
    private Button DipSaveLabelsButton;
    private Button DipResetLabelsButton;
    private Button DipAnalyseButton;
    private StackPanel FlatSwitchPanel;
    private ToggleSwitch Dip8Toggle;
    private TextBlock PayoutValue;
    private ToggleSwitch Dip6Toggle;
    private ToggleSwitch Dip7Toggle;
    private TextBlock PrizeValue;
    private TextBlock PercentColumnHeader;
    private ComboBox PercentLinksCombo;
    private TextBlock PercentLinksNote;
    private ToggleSwitch Dip3Toggle;
    private ToggleSwitch Dip4Toggle;
    private ToggleSwitch Dip5Toggle;
    private TextBlock PercentFixedNote;
    private TextBlock PercentValue;
    private TextBlock PercentOffsetNote;
    private ToggleSwitch ReportSelectedPercentToggle;
    private ToggleSwitch Dip1Toggle;
    private ToggleSwitch Dip2Toggle;
    private TextBlock CostValue;
    private TextBlock DipRestartNote;
    private Button DipRestartButton;
    private TextBox MachineNameBox;
    private TextBlock HeaderSubtitle;

    private bool _contentLoaded;

    /// <summary>Loads DipSwitchesWindow.xaml into this window once.</summary>
    public void InitializeComponent()
    {
        if (_contentLoaded) return;
        _contentLoaded = true;
        Application.LoadComponent(this, new System.Uri("ms-appx:///DipSwitchesWindow.xaml"), global::Microsoft.UI.Xaml.Controls.Primitives.ComponentResourceLocation.Application);
    }

    public void Connect(int connectionId, object target)
    {
        switch (connectionId)
        {
        case 2:
            DipRestartBar = target.As<Border>();
            break;
        case 3:
            EconomicGrid = target.As<Grid>();
            break;
        case 4:
            FlatSwitchCard = target.As<Border>();
            break;
        case 5:
            GroupedGrid = target.As<Grid>();
            break;
        case 6:
            AnalyseSection = target.As<StackPanel>();
            break;
        case 7:
            DipEditExpander = target.As<Expander>();
            break;
        case 8:
            DipEditorContainer = target.As<StackPanel>();
            break;
        case 9:
            DipEditStatus = target.As<TextBlock>();
            break;
        case 10:
            DipSaveLabelsButton = target.As<Button>();
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(this.DipSaveLabelsButton)).Click += this.OnSaveDipLabelsClicked;
            break;
        case 11:
            DipResetLabelsButton = target.As<Button>();
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(this.DipResetLabelsButton)).Click += this.OnResetDipLabelsClicked;
            break;
        case 12:
            DipAnalyseButton = target.As<Button>();
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(this.DipAnalyseButton)).Click += this.OnAnalyseWinPlanClicked;
            break;
        case 13:
            FlatSwitchPanel = target.As<StackPanel>();
            break;
        case 14:
            Dip8Toggle = target.As<ToggleSwitch>();
            ((global::Microsoft.UI.Xaml.Controls.ToggleSwitch)(this.Dip8Toggle)).Toggled += this.OnDipSwitchToggled;
            break;
        case 15:
            PayoutValue = target.As<TextBlock>();
            break;
        case 16:
            Dip6Toggle = target.As<ToggleSwitch>();
            ((global::Microsoft.UI.Xaml.Controls.ToggleSwitch)(this.Dip6Toggle)).Toggled += this.OnDipSwitchToggled;
            break;
        case 17:
            Dip7Toggle = target.As<ToggleSwitch>();
            ((global::Microsoft.UI.Xaml.Controls.ToggleSwitch)(this.Dip7Toggle)).Toggled += this.OnDipSwitchToggled;
            break;
        case 18:
            PrizeValue = target.As<TextBlock>();
            break;
        case 19:
            PercentColumnHeader = target.As<TextBlock>();
            break;
        case 20:
            PercentLinksCombo = target.As<ComboBox>();
            ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)(this.PercentLinksCombo)).SelectionChanged += this.OnPercentLinksChanged;
            break;
        case 21:
            PercentLinksNote = target.As<TextBlock>();
            break;
        case 22:
            Dip3Toggle = target.As<ToggleSwitch>();
            ((global::Microsoft.UI.Xaml.Controls.ToggleSwitch)(this.Dip3Toggle)).Toggled += this.OnDipSwitchToggled;
            break;
        case 23:
            Dip4Toggle = target.As<ToggleSwitch>();
            ((global::Microsoft.UI.Xaml.Controls.ToggleSwitch)(this.Dip4Toggle)).Toggled += this.OnDipSwitchToggled;
            break;
        case 24:
            Dip5Toggle = target.As<ToggleSwitch>();
            ((global::Microsoft.UI.Xaml.Controls.ToggleSwitch)(this.Dip5Toggle)).Toggled += this.OnDipSwitchToggled;
            break;
        case 25:
            PercentFixedNote = target.As<TextBlock>();
            break;
        case 26:
            PercentValue = target.As<TextBlock>();
            break;
        case 27:
            PercentOffsetNote = target.As<TextBlock>();
            break;
        case 28:
            ReportSelectedPercentToggle = target.As<ToggleSwitch>();
            ((global::Microsoft.UI.Xaml.Controls.ToggleSwitch)(this.ReportSelectedPercentToggle)).Toggled += this.OnReportSelectedPercentToggled;
            break;
        case 29:
            Dip1Toggle = target.As<ToggleSwitch>();
            ((global::Microsoft.UI.Xaml.Controls.ToggleSwitch)(this.Dip1Toggle)).Toggled += this.OnDipSwitchToggled;
            break;
        case 30:
            Dip2Toggle = target.As<ToggleSwitch>();
            ((global::Microsoft.UI.Xaml.Controls.ToggleSwitch)(this.Dip2Toggle)).Toggled += this.OnDipSwitchToggled;
            break;
        case 31:
            CostValue = target.As<TextBlock>();
            break;
        case 32:
            DipRestartNote = target.As<TextBlock>();
            break;
        case 33:
            DipRestartButton = target.As<Button>();
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(this.DipRestartButton)).Click += this.OnRestartMachineClicked;
            break;
        case 34:
            MachineNameBox = target.As<TextBox>();
            ((global::Microsoft.UI.Xaml.UIElement)(this.MachineNameBox)).LostFocus += this.OnMachineNameLostFocus;
            ((global::Microsoft.UI.Xaml.UIElement)(this.MachineNameBox)).KeyDown += this.OnMachineNameKeyDown;
            break;
        case 35:
            HeaderSubtitle = target.As<TextBlock>();
            break;
        }
        this._contentLoaded = true;
    }

    public global::Microsoft.UI.Xaml.Markup.IComponentConnector GetBindingConnector(int connectionId, object target) => null;
}
