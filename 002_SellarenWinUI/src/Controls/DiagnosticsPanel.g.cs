using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using WinRT;

namespace Sellaren.WinUI.Controls;

/// <summary>
/// What the XAML compiler generates from DiagnosticsPanel.xaml: the named elements, InitializeComponent, and
/// Connect, which the loader calls for each element that carries a connection id (ids run in document order).
/// </summary>
partial class DiagnosticsPanel : UserControl, global::Microsoft.UI.Xaml.Markup.IComponentConnector
{
    private SplitterStrip WidthSplitter;
    private ScrollViewer Scroller;
    private Viewbox ContentZoom;
    private StackPanel ContentRoot;
    private StackPanel ConnectionBlock;
    private TextBlock ConnectionText;
    private StackPanel StandardContent;
    private ComboBox ReadoutBoardPicker;
    private Grid PaceRow;
    private TextBlock PaceText;
    private Grid OxoCreditRow;
    private TextBlock OxoCreditText;
    private Grid OxoWinRow;
    private TextBlock OxoWinText;
    private Grid OxoBankRow;
    private TextBlock OxoBankText;
    private Grid OxoBoxLinkRow;
    private TextBlock OxoBoxLinkText;
    private Grid AuditMetersGrid;
    private TextBlock CashInLifeText;
    private TextBlock CashInSessText;
    private TextBlock CashOutLifeText;
    private TextBlock CashOutSessText;
    private TextBlock TokensInLifeText;
    private TextBlock TokensInSessText;
    private TextBlock TokensOutLifeText;
    private TextBlock TokensOutSessText;
    private TextBlock RefillsLifeText;
    private TextBlock RefillsSessText;
    private TextBlock TotalTakenLifeText;
    private TextBlock TotalTakenSessText;
    private TextBlock TotalPaidLifeText;
    private TextBlock TotalPaidSessText;
    private TextBlock PercentLifeText;
    private TextBlock PercentSessText;
    private TextBlock PnlLifeText;
    private TextBlock PnlSessText;
    private TextBlock DriftLifeText;
    private TextBlock DriftSessText;
    private TextBlock MaxDriftLifeText;
    private TextBlock MaxDriftSessText;
    private TextBlock MinDriftLifeText;
    private TextBlock MinDriftSessText;
    private StackPanel BoardMetersHost;
    private TextBlock BoardWarningsText;
    private StackPanel BoardMeterBlocks;
    private TextBlock LiveWageredLifeText;
    private TextBlock LiveWageredSessText;
    private TextBlock LiveWinningsLifeText;
    private TextBlock LiveWinningsSessText;
    private TextBlock LivePnlLifeText;
    private TextBlock LivePnlSessText;
    private TextBlock LiveTargetLifeText;
    private TextBlock LiveTargetSessText;
    private TextBlock LivePercentLifeText;
    private TextBlock LivePercentSessText;
    private TextBlock LiveDriftLifeText;
    private TextBlock LiveDriftSessText;
    private TextBlock LiveMaxDriftLifeText;
    private TextBlock LiveMaxDriftSessText;
    private TextBlock LiveMinDriftLifeText;
    private TextBlock LiveMinDriftSessText;
    private TextBlock HopperLevelLabel;
    private TextBlock HopperLevelText;
    private TextBlock CoinDivertLabel;
    private TextBlock CoinDivertText;
    private TextBlock CashboxText;
    private TextBlock GamesText;
    private TextBlock EverLoseStreakText;
    private TextBlock LoseStreakText;
    private TextBlock CurrentLoseStreakText;
    private TextBlock TokenHopperLabel;
    private TextBlock TokenHopperText;
    private HyperlinkButton CashboxEmptyLink;

    private bool _contentLoaded;

    /// <summary>Loads DiagnosticsPanel.xaml into this control once.</summary>
    public void InitializeComponent()
    {
        if (_contentLoaded) return;
        _contentLoaded = true;
        Application.LoadComponent(this, new System.Uri("ms-appx:///Controls/DiagnosticsPanel.xaml"), global::Microsoft.UI.Xaml.Controls.Primitives.ComponentResourceLocation.Application);
    }

    public void Connect(int connectionId, object target)
    {
        switch (connectionId)
        {
        case 2:
            WidthSplitter = target.As<SplitterStrip>();
            ((global::Microsoft.UI.Xaml.UIElement)(this.WidthSplitter)).PointerPressed += this.OnWidthSplitterPressed;
            ((global::Microsoft.UI.Xaml.UIElement)(this.WidthSplitter)).PointerMoved += this.OnWidthSplitterMoved;
            ((global::Microsoft.UI.Xaml.UIElement)(this.WidthSplitter)).PointerReleased += this.OnWidthSplitterReleased;
            ((global::Microsoft.UI.Xaml.UIElement)(this.WidthSplitter)).PointerCaptureLost += this.OnWidthSplitterReleased;
            break;
        case 3:
            Scroller = target.As<ScrollViewer>();
            ((global::Microsoft.UI.Xaml.FrameworkElement)(this.Scroller)).SizeChanged += this.OnPanelSizeChanged;
            break;
        case 4:
            ContentZoom = target.As<Viewbox>();
            break;
        case 5:
            ContentRoot = target.As<StackPanel>();
            break;
        case 6:
            ConnectionBlock = target.As<StackPanel>();
            break;
        case 7:
            ConnectionText = target.As<TextBlock>();
            break;
        case 8:
            StandardContent = target.As<StackPanel>();
            break;
        case 9:
            ReadoutBoardPicker = target.As<ComboBox>();
            ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)(this.ReadoutBoardPicker)).SelectionChanged += this.OnReadoutBoardChanged;
            break;
        case 10:
            PaceRow = target.As<Grid>();
            break;
        case 11:
            PaceText = target.As<TextBlock>();
            break;
        case 12:
            OxoCreditRow = target.As<Grid>();
            break;
        case 13:
            OxoCreditText = target.As<TextBlock>();
            break;
        case 14:
            OxoWinRow = target.As<Grid>();
            break;
        case 15:
            OxoWinText = target.As<TextBlock>();
            break;
        case 16:
            OxoBankRow = target.As<Grid>();
            break;
        case 17:
            OxoBankText = target.As<TextBlock>();
            break;
        case 18:
            OxoBoxLinkRow = target.As<Grid>();
            break;
        case 19:
            OxoBoxLinkText = target.As<TextBlock>();
            break;
        case 20:
            AuditMetersGrid = target.As<Grid>();
            break;
        case 21:
            CashInLifeText = target.As<TextBlock>();
            break;
        case 22:
            CashInSessText = target.As<TextBlock>();
            break;
        case 23:
            CashOutLifeText = target.As<TextBlock>();
            break;
        case 24:
            CashOutSessText = target.As<TextBlock>();
            break;
        case 25:
            TokensInLifeText = target.As<TextBlock>();
            break;
        case 26:
            TokensInSessText = target.As<TextBlock>();
            break;
        case 27:
            TokensOutLifeText = target.As<TextBlock>();
            break;
        case 28:
            TokensOutSessText = target.As<TextBlock>();
            break;
        case 29:
            RefillsLifeText = target.As<TextBlock>();
            break;
        case 30:
            RefillsSessText = target.As<TextBlock>();
            break;
        case 31:
            TotalTakenLifeText = target.As<TextBlock>();
            break;
        case 32:
            TotalTakenSessText = target.As<TextBlock>();
            break;
        case 33:
            TotalPaidLifeText = target.As<TextBlock>();
            break;
        case 34:
            TotalPaidSessText = target.As<TextBlock>();
            break;
        case 35:
            PercentLifeText = target.As<TextBlock>();
            break;
        case 36:
            PercentSessText = target.As<TextBlock>();
            break;
        case 37:
            PnlLifeText = target.As<TextBlock>();
            break;
        case 38:
            PnlSessText = target.As<TextBlock>();
            break;
        case 39:
            DriftLifeText = target.As<TextBlock>();
            break;
        case 40:
            DriftSessText = target.As<TextBlock>();
            break;
        case 41:
            MaxDriftLifeText = target.As<TextBlock>();
            break;
        case 42:
            MaxDriftSessText = target.As<TextBlock>();
            break;
        case 43:
            MinDriftLifeText = target.As<TextBlock>();
            break;
        case 44:
            MinDriftSessText = target.As<TextBlock>();
            break;
        case 45:
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<HyperlinkButton>())).Click += this.OnClearSessionClick;
            break;
        case 46:
            BoardMetersHost = target.As<StackPanel>();
            break;
        case 47:
            BoardWarningsText = target.As<TextBlock>();
            break;
        case 48:
            BoardMeterBlocks = target.As<StackPanel>();
            break;
        case 49:
            LiveWageredLifeText = target.As<TextBlock>();
            break;
        case 50:
            LiveWageredSessText = target.As<TextBlock>();
            break;
        case 51:
            LiveWinningsLifeText = target.As<TextBlock>();
            break;
        case 52:
            LiveWinningsSessText = target.As<TextBlock>();
            break;
        case 53:
            LivePnlLifeText = target.As<TextBlock>();
            break;
        case 54:
            LivePnlSessText = target.As<TextBlock>();
            break;
        case 55:
            LiveTargetLifeText = target.As<TextBlock>();
            break;
        case 56:
            LiveTargetSessText = target.As<TextBlock>();
            break;
        case 57:
            LivePercentLifeText = target.As<TextBlock>();
            break;
        case 58:
            LivePercentSessText = target.As<TextBlock>();
            break;
        case 59:
            LiveDriftLifeText = target.As<TextBlock>();
            break;
        case 60:
            LiveDriftSessText = target.As<TextBlock>();
            break;
        case 61:
            LiveMaxDriftLifeText = target.As<TextBlock>();
            break;
        case 62:
            LiveMaxDriftSessText = target.As<TextBlock>();
            break;
        case 63:
            LiveMinDriftLifeText = target.As<TextBlock>();
            break;
        case 64:
            LiveMinDriftSessText = target.As<TextBlock>();
            break;
        case 65:
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<HyperlinkButton>())).Click += this.OnClearLiveSessionClick;
            break;
        case 66:
            HopperLevelLabel = target.As<TextBlock>();
            break;
        case 67:
            HopperLevelText = target.As<TextBlock>();
            break;
        case 68:
            CoinDivertLabel = target.As<TextBlock>();
            break;
        case 69:
            CoinDivertText = target.As<TextBlock>();
            break;
        case 70:
            CashboxText = target.As<TextBlock>();
            break;
        case 71:
            GamesText = target.As<TextBlock>();
            break;
        case 72:
            EverLoseStreakText = target.As<TextBlock>();
            break;
        case 73:
            LoseStreakText = target.As<TextBlock>();
            break;
        case 74:
            CurrentLoseStreakText = target.As<TextBlock>();
            break;
        case 75:
            TokenHopperLabel = target.As<TextBlock>();
            break;
        case 76:
            TokenHopperText = target.As<TextBlock>();
            break;
        case 77:
            CashboxEmptyLink = target.As<HyperlinkButton>();
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(this.CashboxEmptyLink)).Click += this.OnEmptyCashboxClick;
            break;
        }
        this._contentLoaded = true;
    }

    public global::Microsoft.UI.Xaml.Markup.IComponentConnector GetBindingConnector(int connectionId, object target) => null;
}
