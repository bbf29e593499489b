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
    private StackPanel StandardContent;
    private ComboBox ReadoutBoardPicker;
    private Grid PaceRow;
    private Grid OxoCreditRow;
    private Grid OxoWinRow;
    private Grid OxoBankRow;
    private Grid OxoBoxLinkRow;
    private Grid AuditMetersGrid;
    private StackPanel BoardMetersHost;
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
    private TextBlock BoardWarningsText;
    private StackPanel BoardMeterBlocks;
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
    private TextBlock OxoBoxLinkText;
    private TextBlock OxoBankText;
    private TextBlock OxoWinText;
    private TextBlock OxoCreditText;
    private TextBlock PaceText;
    private TextBlock ConnectionText;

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
            StandardContent = target.As<StackPanel>();
            break;
        case 8:
            ReadoutBoardPicker = target.As<ComboBox>();
            ((global::Microsoft.UI.Xaml.Controls.Primitives.Selector)(this.ReadoutBoardPicker)).SelectionChanged += this.OnReadoutBoardChanged;
            break;
        case 9:
            PaceRow = target.As<Grid>();
            break;
        case 10:
            OxoCreditRow = target.As<Grid>();
            break;
        case 11:
            OxoWinRow = target.As<Grid>();
            break;
        case 12:
            OxoBankRow = target.As<Grid>();
            break;
        case 13:
            OxoBoxLinkRow = target.As<Grid>();
            break;
        case 14:
            AuditMetersGrid = target.As<Grid>();
            break;
        case 15:
            BoardMetersHost = target.As<StackPanel>();
            break;
        case 16:
            HopperLevelLabel = target.As<TextBlock>();
            break;
        case 17:
            HopperLevelText = target.As<TextBlock>();
            break;
        case 18:
            CoinDivertLabel = target.As<TextBlock>();
            break;
        case 19:
            CoinDivertText = target.As<TextBlock>();
            break;
        case 20:
            CashboxText = target.As<TextBlock>();
            break;
        case 21:
            GamesText = target.As<TextBlock>();
            break;
        case 22:
            EverLoseStreakText = target.As<TextBlock>();
            break;
        case 23:
            LoseStreakText = target.As<TextBlock>();
            break;
        case 24:
            CurrentLoseStreakText = target.As<TextBlock>();
            break;
        case 25:
            TokenHopperLabel = target.As<TextBlock>();
            break;
        case 26:
            TokenHopperText = target.As<TextBlock>();
            break;
        case 27:
            CashboxEmptyLink = target.As<HyperlinkButton>();
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(this.CashboxEmptyLink)).Click += this.OnEmptyCashboxClick;
            break;
        case 28:
            LiveWageredLifeText = target.As<TextBlock>();
            break;
        case 29:
            LiveWageredSessText = target.As<TextBlock>();
            break;
        case 30:
            LiveWinningsLifeText = target.As<TextBlock>();
            break;
        case 31:
            LiveWinningsSessText = target.As<TextBlock>();
            break;
        case 32:
            LivePnlLifeText = target.As<TextBlock>();
            break;
        case 33:
            LivePnlSessText = target.As<TextBlock>();
            break;
        case 34:
            LiveTargetLifeText = target.As<TextBlock>();
            break;
        case 35:
            LiveTargetSessText = target.As<TextBlock>();
            break;
        case 36:
            LivePercentLifeText = target.As<TextBlock>();
            break;
        case 37:
            LivePercentSessText = target.As<TextBlock>();
            break;
        case 38:
            LiveDriftLifeText = target.As<TextBlock>();
            break;
        case 39:
            LiveDriftSessText = target.As<TextBlock>();
            break;
        case 40:
            LiveMaxDriftLifeText = target.As<TextBlock>();
            break;
        case 41:
            LiveMaxDriftSessText = target.As<TextBlock>();
            break;
        case 42:
            LiveMinDriftLifeText = target.As<TextBlock>();
            break;
        case 43:
            LiveMinDriftSessText = target.As<TextBlock>();
            break;
        case 44:
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<HyperlinkButton>())).Click += this.OnClearLiveSessionClick;
            break;
        case 45:
            BoardWarningsText = target.As<TextBlock>();
            break;
        case 46:
            BoardMeterBlocks = target.As<StackPanel>();
            break;
        case 47:
            CashInLifeText = target.As<TextBlock>();
            break;
        case 48:
            CashInSessText = target.As<TextBlock>();
            break;
        case 49:
            CashOutLifeText = target.As<TextBlock>();
            break;
        case 50:
            CashOutSessText = target.As<TextBlock>();
            break;
        case 51:
            TokensInLifeText = target.As<TextBlock>();
            break;
        case 52:
            TokensInSessText = target.As<TextBlock>();
            break;
        case 53:
            TokensOutLifeText = target.As<TextBlock>();
            break;
        case 54:
            TokensOutSessText = target.As<TextBlock>();
            break;
        case 55:
            RefillsLifeText = target.As<TextBlock>();
            break;
        case 56:
            RefillsSessText = target.As<TextBlock>();
            break;
        case 57:
            TotalTakenLifeText = target.As<TextBlock>();
            break;
        case 58:
            TotalTakenSessText = target.As<TextBlock>();
            break;
        case 59:
            TotalPaidLifeText = target.As<TextBlock>();
            break;
        case 60:
            TotalPaidSessText = target.As<TextBlock>();
            break;
        case 61:
            PercentLifeText = target.As<TextBlock>();
            break;
        case 62:
            PercentSessText = target.As<TextBlock>();
            break;
        case 63:
            PnlLifeText = target.As<TextBlock>();
            break;
        case 64:
            PnlSessText = target.As<TextBlock>();
            break;
        case 65:
            DriftLifeText = target.As<TextBlock>();
            break;
        case 66:
            DriftSessText = target.As<TextBlock>();
            break;
        case 67:
            MaxDriftLifeText = target.As<TextBlock>();
            break;
        case 68:
            MaxDriftSessText = target.As<TextBlock>();
            break;
        case 69:
            MinDriftLifeText = target.As<TextBlock>();
            break;
        case 70:
            MinDriftSessText = target.As<TextBlock>();
            break;
        case 71:
            ((global::Microsoft.UI.Xaml.Controls.Primitives.ButtonBase)(target.As<HyperlinkButton>())).Click += this.OnClearSessionClick;
            break;
        case 72:
            OxoBoxLinkText = target.As<TextBlock>();
            break;
        case 73:
            OxoBankText = target.As<TextBlock>();
            break;
        case 74:
            OxoWinText = target.As<TextBlock>();
            break;
        case 75:
            OxoCreditText = target.As<TextBlock>();
            break;
        case 76:
            PaceText = target.As<TextBlock>();
            break;
        case 77:
            ConnectionText = target.As<TextBlock>();
            break;
        }
        this._contentLoaded = true;
    }

    public global::Microsoft.UI.Xaml.Markup.IComponentConnector GetBindingConnector(int connectionId, object target) => null;
}
