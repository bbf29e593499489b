using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using WinRT;

namespace Sellaren.WinUI;

/// <summary>
/// What the XAML compiler generates from PuntersWindow.xaml: the named elements, InitializeComponent, and
/// Connect, which the loader calls for each element that carries a connection id (ids run in document order).
/// </summary>
partial class PuntersWindow : Window, global::Microsoft.UI.Xaml.Markup.IComponentConnector
{
    private Grid RootGrid;
    private TextBlock StatusText;
    private Grid ListHeader;
    private ListView MachineList;
    private TextBlock EmptyText;
    private NumberBox PuntersBox;
    private ComboBox SpeedBox;
    private Button StartButton;
    private Button StopButton;
    private CheckBox KeepOpenCheck;

    private bool _contentLoaded;

    /// <summary>Loads PuntersWindow.xaml into this window once.</summary>
    public void InitializeComponent()
    {
        if (_contentLoaded) return;
        _contentLoaded = true;
        Application.LoadComponent(this, new System.Uri("ms-appx:///PuntersWindow.xaml"), global::Microsoft.UI.Xaml.Controls.Primitives.ComponentResourceLocation.Application);
    }

    public void Connect(int connectionId, object target)
    {
        switch (connectionId)
        {
        case 2:
            RootGrid = target.As<Grid>();
            break;
        case 3:
            StatusText = target.As<TextBlock>();
            break;
        case 4:
            ListHeader = target.As<Grid>();
            break;
        case 5:
            MachineList = target.As<ListView>();
            break;
        case 6:
            EmptyText = target.As<TextBlock>();
            break;
        case 7:
            PuntersBox = target.As<NumberBox>();
            ((global::Microsoft.UI.Xaml.Controls.NumberBox)(this.PuntersBox)).ValueChanged += this.OnPuntersBoxValueChanged;
            break;
        case 8:
            SpeedBox = target.As<ComboBox>();
            ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)(this.SpeedBox)).SelectionChanged += this.OnSpeedBoxSelectionChanged;
            break;
        case 9:
            StartButton = target.As<Button>();
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(this.StartButton)).Click += this.OnStartClick;
            break;
        case 10:
            StopButton = target.As<Button>();
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(this.StopButton)).Click += this.OnStopClick;
            break;
        case 11:
            KeepOpenCheck = target.As<CheckBox>();
            break;
        case 12:
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<Button>())).Click += this.OnPlayThisClick;
            break;
        }
        this._contentLoaded = true;
    }

    public global::Microsoft.UI.Xaml.Markup.IComponentConnector GetBindingConnector(int connectionId, object target) => null;
}
