using System.Collections.Generic;
using System;
using Microsoft.UI.Xaml.Controls;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Input;
using System.Globalization;
using Microsoft.UI.Xaml.Media;
using Sellaren.Cabinet;
using Sellaren.Core;
using Sellaren.Core.Boards.Electrocoin;
using Sellaren.Core.Money;
using Sellaren.Core.Reels;
using Windows.Foundation;

namespace Sellaren.WinUI.Controls;

public sealed partial class DiagnosticsPanel : UserControl
{
    // ---- readout board (explicit, never ordinal arithmetic) ---------------

    private int? _readoutBoard; // null = whole cabinet
    private bool _suppressReadoutBoard;
    private readonly List<KeyValuePair<int?, string>> _readoutBoards = new();

    /// <summary>
    /// Push one frame to the panel: order + labels for the board picker and
    /// the readings that board reports.
    /// </summary>
    public void Update(CabinetFrame frame, IBoardReadouts? readouts)
    {
        ArgumentNullException.ThrowIfNull(frame);
        RefreshReadoutBoards(readouts?.ReadoutBoards(frame) ?? Array.Empty<KeyValuePair<int, string>>());
        // Must run after RefreshReadoutBoards, which may have reset _readoutBoard to null when the
        // chosen board vanished, so the read never asks for a board that is gone.
        Update(frame, readouts?.Read(frame, _readoutBoard) ?? DiagnosticsReadings.None);
    }

    /// <summary>Re-list the boards for the picker, keeping the user's choice.</summary>
    private void RefreshReadoutBoards(
        IReadOnlyList<KeyValuePair<int, string>> boards)
    {
        // The list holds a leading "Whole cabinet" entry plus one per board, so a non-empty board
        // list matches only at Count + 1 (3 boards → 4 entries). An empty board list matches only
        // an empty list.
        bool unchanged = boards.Count == 0
            ? _readoutBoards.Count == 0
            : _readoutBoards.Count == boards.Count + 1;
        for (int i = 0; unchanged && i < boards.Count; i++)
        {
            // Offset by one to skip the leading "Whole cabinet" entry.
            var entry = _readoutBoards[i + 1];
            unchanged = entry.Key == boards[i].Key && entry.Value == boards[i].Value;
        }
        // An identical list leaves the picker untouched, so the user's selection and session are
        // not disturbed on every frame.
        if (unchanged) return;

        _readoutBoards.Clear();
        if (boards.Count > 0)
        {
            _readoutBoards.Add(new KeyValuePair<int?, string>(null, "Whole cabinet"));
            foreach (var (slot, label) in boards)
                _readoutBoards.Add(new KeyValuePair<int?, string>(slot, label));
        }
        // A choice no longer offered falls back to the whole cabinet. An empty list makes All()
        // true, so the choice always resets to null.
        if (_readoutBoards.All(entry => entry.Key != _readoutBoard))
            _readoutBoard = null;

        // Rebuilding the items changes the selection. Without this flag OnReadoutBoardChanged
        // would treat that as a user pick and zero the session.
        _suppressReadoutBoard = true;
        try
        {
            ReadoutBoardPicker.Items.Clear();
            foreach (var (_, label) in _readoutBoards) ReadoutBoardPicker.Items.Add(label);
            // FindIndex gives -1 when the key is absent; Max maps that to the first entry.
            ReadoutBoardPicker.SelectedIndex = Math.Max(0,
                _readoutBoards.FindIndex(entry => entry.Key == _readoutBoard));
        }
        finally
        {
            _suppressReadoutBoard = false;
        }
        ReadoutBoardPicker.Visibility = _readoutBoards.Count > 0
            ? Visibility.Visible : Visibility.Collapsed;
    }

    private void OnReadoutBoardChanged(object sender, SelectionChangedEventArgs e)
    {
        int index = ReadoutBoardPicker.SelectedIndex;
        // SelectedIndex is -1 while the items are cleared, so out-of-range indexes are ignored.
        if (_suppressReadoutBoard || index < 0 || index >= _readoutBoards.Count) return;
        _readoutBoard = _readoutBoards[index].Key;
        // The new board's session must not carry the previous board's bases or drift.
        RestartBoardSession();
    }

    /// <summary>
    /// Zero the session figures + drift of the current board's readouts —
    /// also run when the readout picker changes board.
    /// </summary>
    public void RestartBoardSession()
    {
        _wageredSessBasePence = _winningsSessBasePence = 0L;
        _expectedSessBase = default;
        // Only session drift is cleared; lifetime watermarks stay.
        _liveDrift.ClearSession();
        _meterBaselinesSet = false;
        InvalidateRepaintCaches();
    }

    // ---- flat board parts --------------------------------------------------

    // Rows/blocks are cached and only the cells' text changes.
    private readonly List<(TextBlock Life, TextBlock Session)> _boardMeterCells = new();
    private string _boardMeterShape = string.Empty;
    private string _boardWarnings = string.Empty;
    /// <summary>
    /// Starts all-true to match the XAML, where these parts are visible by default, so a first
    /// frame with all flags true does no visibility work.
    /// </summary>
    private (bool HasCashRouting, bool HasAuditMeters, bool CanEmptyCashbox) _boardFlags =
        (true, true, true);

    private void PaintBoardParts(DiagnosticsReadings readings)
    {
        var flags = (readings.HasCashRouting, readings.HasAuditMeters, readings.CanEmptyCashbox);
        if (flags != _boardFlags)
        {
            _boardFlags = flags;
            var routing = flags.HasCashRouting ? Visibility.Visible : Visibility.Collapsed;
            HopperLevelLabel.Visibility = routing;
            HopperLevelText.Visibility = routing;
            CoinDivertLabel.Visibility = routing;
            CoinDivertText.Visibility = routing;
            AuditMetersGrid.Visibility = flags.HasAuditMeters
                ? Visibility.Visible : Visibility.Collapsed;
            CashboxEmptyLink.Visibility = flags.CanEmptyCashbox
                ? Visibility.Visible : Visibility.Collapsed;
        }

        // A null or empty warning list yields an empty string, which hides the text.
        var warnings = readings.Warnings is { Count: > 0 } list
            ? string.Join("\n", list) : string.Empty;
        if (!string.Equals(warnings, _boardWarnings, StringComparison.Ordinal))
        {
            _boardWarnings = warnings;
            BoardWarningsText.Text = warnings;
            BoardWarningsText.Visibility = warnings.Length > 0
                ? Visibility.Visible : Visibility.Collapsed;
        }

        var blocks = readings.BoardMeters ?? Array.Empty<DiagnosticsMeterBlock>();
        // The *shape* (headings + row labels), not the values: tooltips only
        // exist per built cell, so value-only refreshes recycle the cells.
        string shape = string.Join("|", blocks.Select(block =>
            block.Heading + ":"
            + string.Join(",", block.Rows.Select(row => row.Label))));
        // Cells are rebuilt only when headings or labels change; value-only changes reuse the
        // cells and their tooltips.
        if (!string.Equals(shape, _boardMeterShape, StringComparison.Ordinal))
        {
            _boardMeterShape = shape;
            BuildBoardMeterBlocks(blocks);
        }
        // The host stays visible if there are warnings, even with no meter blocks.
        BoardMetersHost.Visibility = blocks.Count > 0 || warnings.Length > 0
            ? Visibility.Visible : Visibility.Collapsed;

        // Walks blocks and rows in the same order BuildBoardMeterBlocks added cells. The shape
        // check above keeps the cell count equal to the row count.
        int cell = 0;
        foreach (var block in blocks)
            foreach (var row in block.Rows)
            {
                var (life, session) = _boardMeterCells[cell++];
                SetIfChanged(life, FormatMeter(row.Lifetime, row.Unit));
                SetIfChanged(session, FormatMeter(row.Session, row.Unit));
            }
    }

    private void BuildBoardMeterBlocks(
        IReadOnlyList<DiagnosticsMeterBlock> blocks)
    {
        BoardMeterBlocks.Children.Clear();
        _boardMeterCells.Clear();
        foreach (var block in blocks)
        {
            var grid = new Grid { ColumnSpacing = 8, RowSpacing = 2 };
            grid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = GridLength.Auto,
            });
            grid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(1, GridUnitType.Star),
            });
            grid.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = new GridLength(1, GridUnitType.Star),
            });
            // One header row plus one per data row: 3 rows → 4 RowDefinitions.
            for (int i = 0; i <= block.Rows.Count; i++)
            {
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            }
            Place(grid, new TextBlock
            {
                Text = block.Heading,
                Style = AppStyle("PanelHeaderStyle"),
            }, 0, 0);
            Place(grid, CaptionBlock("Life", HorizontalAlignment.Right), 0, 1);
            Place(grid, CaptionBlock("Sess", HorizontalAlignment.Right), 0, 2);
            for (int i = 0; i < block.Rows.Count; i++)
            {
                var row = block.Rows[i];
                var label = CaptionBlock(row.Label, HorizontalAlignment.Left);
                if (row.ToolTip is { } tip) ToolTipService.SetToolTip(label, tip);
                // Data rows start at 1 because row 0 holds the heading and Life/Sess captions.
                Place(grid, label, i + 1, 0);
                var life = MonoBlock();
                var session = MonoBlock();
                Place(grid, life, i + 1, 1);
                Place(grid, session, i + 1, 2);
                _boardMeterCells.Add((life, session));
            }
            BoardMeterBlocks.Children.Add(grid);
        }
    }

    private static Style AppStyle(string key) =>
        (Style)Application.Current.Resources[key];

    private static void SetIfChanged(TextBlock block, string text)
    {
        // Assigning identical text would still cost a layout pass.
        if (!string.Equals(block.Text, text, StringComparison.Ordinal)) block.Text = text;
    }

    /// <summary>
    /// Percent values arrive in hundredths (8750 → "87.5%"). Money and signed money share the pence
    /// formatter, and null shows "-".
    /// </summary>
    private string FormatMeter(
        long? value, DiagnosticsUnit unit) => (value, unit) switch
    {
        (null, _) => "-",
        (long n, DiagnosticsUnit.Money or DiagnosticsUnit.SignedMoney) => FormatPence(n),
        (long n, DiagnosticsUnit.Percent) => $"{n / 100.0:0.0}%",
        (long n, _) => n.ToString("N0", CultureInfo.CurrentCulture),
    };

    public SymbolPlan? Symbols { get; set; }

    public event Action? EmptyCashboxRequested;
    public event Action? ClearLosingStreakRequested;
    public event Action<int, int>? RestoreLosingStreakRequested;

    /// <summary>
    /// Fired live while dragging the width splitter.
    /// </summary>
    public event Action<double>? UserWidthChanged;

    /// <summary>
    /// Fired once when a width drag ends, with the final width.
    /// </summary>
    public event Action<double>? UserWidthCommitted;

    private readonly Brush _pnlPositive = (Brush)Application.Current.Resources["PnlPositiveBrush"];
    private readonly Brush _pnlNegative = (Brush)Application.Current.Resources["PnlNegativeBrush"];
    private readonly Brush _pnlNeutral = (Brush)Application.Current.Resources["TextPrimaryBrush"];

    // Repaint caches: repainting an identical string is pure layout churn.
    // A sentinel starts each one dirty so the first impression always paints.
    private int _lastOxoCreditPence = -1;
    private int _lastOxoWinPence = -1;
    private int _lastOxoBankPence = -1;
    private int _lastPacePercent = -1;
    private int _lastOxoBoxLink = -1;
    private int _lastGamesPlayed = -1;
    // Losing-streak counters compare raw counts rather than formatted text.
    private int _lastCurrentLosingStreak = -1;
    private int _lastLongestLosingStreak = -1;
    private int _lastLongestLosingStreakEver = -1;
    private long _lastHopperLevelPence = -1;
    /// <summary>
    /// The field is nullable, so null is a real reading here; -1 is the value that forces a
    /// repaint.
    /// </summary>
    private long? _lastTokenHopperLevelPence = -1;
    private long _lastCashboxPence = -1;

    public DiagnosticsPanel()
    {
        InitializeComponent();
        // handledEventsToo lets drag-scroll see presses that children such as HyperlinkButton have
        // already marked handled.
        AddHandler(PointerPressedEvent, new PointerEventHandler(OnDragScrollPressed), handledEventsToo: true);
        AddHandler(PointerMovedEvent, new PointerEventHandler(OnDragScrollMoved), handledEventsToo: true);
        AddHandler(PointerReleasedEvent, new PointerEventHandler(OnDragScrollEnded), handledEventsToo: true);
        AddHandler(PointerCanceledEvent, new PointerEventHandler(OnDragScrollEnded), handledEventsToo: true);
        // Losing capture ends the drag the same way a release does.
        PointerCaptureLost += OnDragScrollEnded;
        // Run the idempotent SizeChanged path once in case it has to catch up.
        Loaded += (_, _) => UpdateZoom();
    }

    // Width = `ContentRoot.ActualWidth × clamp(viewport/content, 1, MaxAutoZoom)`,
    // unless connection-only or the user has chosen a width.
    private void OnPanelSizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateZoom();
    }

    private void UpdateZoom()
    {
        // Without any one of these parts there is nothing to size.
        if (ContentRoot == null || ContentZoom == null || Scroller == null) return;
        double contentHeight = ContentRoot.ActualHeight;
        double contentWidth = ContentRoot.ActualWidth;
        double viewportHeight = Scroller.ViewportHeight;
        // Before the first layout these sizes are 0, and dividing by contentHeight would be
        // meaningless.
        if (contentHeight <= 0 || contentWidth <= 0 || viewportHeight <= 0) return;
        // The connection-only view keeps the content's own width.
        double target;
        if (_connectionOnly) target = contentWidth;
        else if (_userWidth is { } width) target = width; // the user's split wins over the auto-zoom
        else target = contentWidth
            * Math.Clamp(viewportHeight / contentHeight, 1.0, MaxAutoZoom);
        // Only touch the bound width on a real change — re-measuring the stack
        // for an unchanged zoom is pure waste.
        if (double.IsNaN(ContentZoom.Width) || Math.Abs(ContentZoom.Width - target) > 0.5)
        {
            ContentZoom.Width = target;
        }
    }

    /// <summary>The user's chosen readout width, or <c>null</c> to auto-zoom.</summary>
    private double? _userWidth;

    /// <summary>Width-drag state.</summary>
    private bool _widthDragArmed;
    private double _widthDragStartX;
    private double _widthDragStartWidth;

    /// <summary>Set the readout width: <c>null</c> returns to auto-zoom.</summary>
    public void SetUserWidth(double? width)
    {
        // Both splitter drags and callers are held to MinUserWidth..MaxUserWidth.
        _userWidth = width is { } w ? Math.Clamp(w, MinUserWidth, MaxUserWidth) : null;
        UpdateZoom();
    }

    private void OnWidthSplitterPressed(object sender, PointerRoutedEventArgs e)
    {
        // Set before the press bubbles to the panel's drag-scroll handler, which checks this flag
        // and backs off.
        _widthDragArmed = true;
        _widthDragStartX = e.GetCurrentPoint(null).Position.X;
        // With no user width, start from the current bound width, or from the content's natural
        // width while the Viewbox width is still NaN.
        _widthDragStartWidth = _userWidth ?? (double.IsNaN(ContentZoom.Width)
            ? ContentRoot.ActualWidth : ContentZoom.Width);
        ((UIElement)sender).CapturePointer(e.Pointer);
        e.Handled = true;
    }

    private void OnWidthSplitterMoved(object sender, PointerRoutedEventArgs e)
    {
        if (!_widthDragArmed) return;
        // Dragging left widens the readout (it is anchored to the right edge).
        double x = e.GetCurrentPoint(null).Position.X;
        // Start width 300 and start X 500 with the pointer at 450 → 300 + 50 = 350, then clamped.
        double width = Math.Clamp(
            _widthDragStartWidth + (_widthDragStartX - x), MinUserWidth, MaxUserWidth);
        SetUserWidth(width);
        UserWidthChanged?.Invoke(width);
        e.Handled = true;
    }

    private void OnWidthSplitterReleased(object sender, PointerRoutedEventArgs e)
    {
        if (!_widthDragArmed) return;
        // Cleared before releasing capture: the release raises PointerCaptureLost, which re-enters
        // this handler and must then return early.
        _widthDragArmed = false;
        ((UIElement)sender).ReleasePointerCapture(e.Pointer);
        // A press and release without a move, and with no prior user width, commits nothing.
        if (_userWidth is { } width) UserWidthCommitted?.Invoke(width);
        e.Handled = true;
    }

    /// <summary>Drag-to-scroll state.</summary>
    private const double DragScrollThreshold = 4.0;
    private bool _dragArmed;
    private bool _dragScrolling;
    private double _dragStartY;
    private double _dragStartOffset;

    private void OnDragScrollPressed(object sender, PointerRoutedEventArgs e)
    {
        // The splitter owns its own drag; don't also scroll (or grab capture under it).
        if (_widthDragArmed) return;
        // Mouse needs the left button down to grab; touch/pen always grab.
        if (e.Pointer.PointerDeviceType == PointerDeviceType.Mouse &&
            !e.GetCurrentPoint(this).Properties.IsLeftButtonPressed) return;
        _dragArmed = true;
        _dragScrolling = false;
        _dragStartY = e.GetCurrentPoint(this).Position.Y;
        _dragStartOffset = Scroller.VerticalOffset;
        // Deliberately no CapturePointer here: capturing before the threshold is
        // crossed redirects every pointer event to this element at once, which
        // swallows the tap meant for a HyperlinkButton. We capture only
        // when a real scroll starts; a press + release with no movement stays a
        // plain tap on whatever was hit.
    }

    private void OnDragScrollMoved(object sender, PointerRoutedEventArgs e)
    {
        if (!_dragArmed) return;
        double dy = e.GetCurrentPoint(this).Position.Y - _dragStartY;
        if (!_dragScrolling)
        {
            // Movement under 4 px is still a tap, and capture is not taken yet.
            if (Math.Abs(dy) < DragScrollThreshold) return;
            _dragScrolling = true;
            CapturePointer(e.Pointer);
        }
        // Dragging down (dy > 0) scrolls up: offset 100, dy 30 → 70. With animation the content
        // would lag the pointer.
        Scroller.ChangeView(null, _dragStartOffset - dy, null, disableAnimation: true);
        e.Handled = true;
    }

    private void OnDragScrollEnded(object sender, PointerRoutedEventArgs e)
    {
        // Only swallow the gesture when a real scroll happened — a press+release with
        // no movement is a plain tap and must reach whatever is under the pointer.
        if (_dragScrolling)
        {
            ReleasePointerCaptures();
            e.Handled = true;
        }
        // Reset even after a tap, so the next press starts clean.
        _dragArmed = false;
        _dragScrolling = false;
    }

    public void ShowConnectionOnly()
    {
        StandardContent.Visibility = Visibility.Collapsed;
        ConnectionBlock.Visibility = Visibility.Visible;
        VerticalAlignment = VerticalAlignment.Top;
        WidthSplitter.Visibility = Visibility.Collapsed;
        // Set before UpdateZoom so the width falls back to the content's own width.
        _connectionOnly = true;
        UpdateZoom();
    }

    public void ShowStandardContent()
    {
        ConnectionBlock.Visibility = Visibility.Collapsed;
        StandardContent.Visibility = Visibility.Visible;
        VerticalAlignment = VerticalAlignment.Stretch;
        WidthSplitter.Visibility = Visibility.Visible;
        _connectionOnly = false;
        UpdateZoom();
    }

    private bool _connectionOnly;
    private string? _lastConnectionText;

    public void UpdateConnectionStatus(string stationsText)
    {
        // The first call always paints, since the cached text starts null.
        if (stationsText == _lastConnectionText) return;
        _lastConnectionText = stationsText;
        ConnectionText.Text = stationsText;
    }

    private static void ApplyRowVisibility(Grid row, bool hasData, bool hidden)
    {
        var visibility = (hasData && !hidden) ? Visibility.Visible : Visibility.Collapsed;
        // Visibility is written only on a real change.
        if (row.Visibility != visibility) row.Visibility = visibility;
    }

    private void OnClearSessionClick(object sender, RoutedEventArgs e)
    {
        // A baseline equal to the latest lifetime reading makes every session delta zero. A null
        // lifetime leaves a null baseline, shown as "-".
        _cashInBaseline = _lastCashInLife;
        _cashOutBaseline = _lastCashOutLife;
        _tokensInBaseline = _lastTokensInLife;
        _tokensOutBaseline = _lastTokensOutLife;
        _refillsBaseline = _lastRefillsLife;
        _metersPainted = false; // one forced repaint so zeros show immediately
        _meterDrift.ClearSession();

        // 10p meters: session = 0 across the board — the baselines are the live
        // lifetime values, so every delta reads zero from here on.
        ClearLosingStreakRequested?.Invoke();
        // Cached as 0, not the -1 sentinel, because "0" is painted below and the cache must match
        // it. The all-time streak is left alone.
        _lastCurrentLosingStreak = _lastLongestLosingStreak = 0;
        // A session zero appears only where a lifetime reading exists; otherwise the cell stays
        // "-".
        int? cashInSess = _lastCashInLife is not null ? 0 : null;
        int? cashOutSess = _lastCashOutLife is not null ? 0 : null;
        int? tokensInSess = _lastTokensInLife is not null ? 0 : null;
        int? tokensOutSess = _lastTokensOutLife is not null ? 0 : null;
        int? refillsSess = _lastRefillsLife is not null ? 0 : null;
        var totalTaken = AuditMeterMath.TotalMoneyTaken(cashInSess, tokensInSess);
        var totalPaid = AuditMeterMath.TotalMoneyPaidOut(cashOutSess, tokensOutSess);
        CashInSessText.Text = FormatPounds(cashInSess);
        CashOutSessText.Text = FormatPounds(cashOutSess);
        TokensInSessText.Text = FormatPounds(tokensInSess);
        TokensOutSessText.Text = FormatPounds(tokensOutSess);
        RefillsSessText.Text = FormatPounds(refillsSess);
        TotalTakenSessText.Text = FormatPounds(totalTaken);
        TotalPaidSessText.Text = FormatPounds(totalPaid);
        PnlSessText.Text = FormatPoundsSigned(AuditMeterMath.ProfitAndLoss(totalTaken, totalPaid));
        PercentSessText.Text = FormatPercent(totalPaid, totalTaken);
        // Drift is zero only when both totals are known.
        DriftSessText.Text = FormatPoundsSigned(totalTaken is not null && totalPaid is not null ? 0 : null);
        MaxDriftSessText.Text = FormatPoundsSigned(totalTaken is not null && totalPaid is not null ? 0 : null);
        MinDriftSessText.Text = FormatPoundsSigned(totalTaken is not null && totalPaid is not null ? 0 : null);
        LoseStreakText.Text = "0";
        CurrentLoseStreakText.Text = "0";
    }

    private void OnEmptyCashboxClick(object sender, RoutedEventArgs e)
    {
        EmptyCashboxRequested?.Invoke();
        // Optimistic: don't wait for the adapter's ack round-trip; the next
        // snapshot reports the empty reading.
        CashboxText.Text = FormatPence(0L);
        // Caching the painted 0 means a following snapshot that also reads 0 does not repaint.
        _lastCashboxPence = 0L;
    }

    private void OnClearLiveSessionClick(object sender, RoutedEventArgs e)
    {
        // Zero the LIVE session figures: wagered/winnings, P&L and drift.
        // Lifetime is untouched — the base simply moves to the current
        // accumulators.
        _wageredSessBasePence = _lastWageredPence < 0 ? 0L : _lastWageredPence;
        _winningsSessBasePence = _lastWinningsPence < 0 ? 0L : _lastWinningsPence;
        // With no launch expectation the session base is the default.
        _expectedSessBase = _lastLaunchExpected ?? default;
        _liveDrift.ClearSession();
        _livePainted = false; // one forced repaint so the zeros show immediately
        LiveWageredSessText.Text = FormatPence(0L);
        LiveWinningsSessText.Text = FormatPence(0L);
        LivePnlSessText.Text = FormatPence(0L);
        LivePnlSessText.Foreground = _pnlNeutral;
        LiveTargetSessText.Text = FormatTarget(null);
        LivePercentSessText.Text = FormatPercentLong(0L, 0L);
        LiveDriftSessText.Text = FormatPence(0L);
        LiveMaxDriftSessText.Text = FormatPence(0L);
        LiveMinDriftSessText.Text = FormatPence(0L);
    }

    /// <summary>Forget the current machine's readouts (a new machine was detected or connected).</summary>
    public void ResetTracking()
    {
        _meterBaselinesSet = false;
        _metersPainted = false;
        _cashInBaseline = _cashOutBaseline = _tokensInBaseline = _tokensOutBaseline = _refillsBaseline = null;
        _lastCashInLife = _lastCashOutLife = _lastTokensInLife = _lastTokensOutLife = _lastRefillsLife = null;
        _meterDrift.ClearAll();

        LoseStreakText.Text = "0";
        CurrentLoseStreakText.Text = "0";

        EverLoseStreakText.Text = "0";
        _lastCurrentLosingStreak = _lastLongestLosingStreak = 0;
        _longestLosingStreakEver = 0;
        _lastLongestLosingStreakEver = 0;

        _lastGamesPlayed = -1;

        _lastDip = -1;

        // Fresh machine: new accumulators to segment, no anchor, no
        // watermarks, and any retained figures from the previous machine are
        // dead (a relaunch must not re-seed them onto this one).
        _liveSeeded = true;
        _wageredSeedPence = _winningsSeedPence = 0L;
        _wageredSessBasePence = _winningsSessBasePence = 0L;
        // Both records are dropped, so CaptureLifetimeDriftWatermarks cannot carry the old
        // machine's lifetime onto this one.
        _savedLifetime = _paintedLifetime = null;
        _lastWageredPence = _lastWinningsPence = 0L;
        _expectedSessBase = default;
        _lastLaunchExpected = null;
        _livePainted = false;
        _liveDip = -1;
        _liveDrift.ClearAll();
        LiveWageredLifeText.Text = LiveWageredSessText.Text = FormatPence(0L);
        LiveWinningsLifeText.Text = LiveWinningsSessText.Text = FormatPence(0L);
        LivePnlLifeText.Text = LivePnlSessText.Text = FormatPence(0L);
        LivePnlSessText.Foreground = _pnlNeutral;
        LiveTargetLifeText.Text = LiveTargetSessText.Text = FormatTarget(null);
        LivePercentLifeText.Text = LivePercentSessText.Text = FormatPercentLong(0L, 0L);
        LiveDriftLifeText.Text = LiveDriftSessText.Text = FormatPence(0L);
        LiveMaxDriftLifeText.Text = LiveMaxDriftSessText.Text = FormatPence(0L);
        LiveMinDriftLifeText.Text = LiveMinDriftSessText.Text = FormatPence(0L);
    }

    /// <summary>Carry the current meter baselines into a settings snapshot.</summary>
    internal void CaptureTracking(SnapshotStats stats)
    {
        stats.LiveSeeded = _liveSeeded;
        stats.WageredSeedPence = _wageredSeedPence;
        stats.WinningsSeedPence = _winningsSeedPence;
        stats.WageredSessBasePence = _wageredSessBasePence;
        stats.WinningsSessBasePence = _winningsSessBasePence;
        stats.ExpectedSessBaseStakedPence = _expectedSessBase.StakedPence;
        stats.ExpectedSessBaseStakePercentPence = _expectedSessBase.StakePercentPence;
        stats.LiveMaxDriftLife = _liveDrift.MaxLife;
        stats.LiveMinDriftLife = _liveDrift.MinLife;
        stats.LiveMaxDriftSess = _liveDrift.MaxSess;
        stats.LiveMinDriftSess = _liveDrift.MinSess;
        stats.MeterBaselinesSet = _meterBaselinesSet;
        stats.CashInBaseline = _cashInBaseline;
        stats.CashOutBaseline = _cashOutBaseline;
        stats.TokensInBaseline = _tokensInBaseline;
        stats.TokensOutBaseline = _tokensOutBaseline;
        stats.RefillsBaseline = _refillsBaseline;
        stats.MaxDriftLife = (int?)_meterDrift.MaxLife;
        stats.MinDriftLife = (int?)_meterDrift.MinLife;
        stats.MaxDriftSess = (int?)_meterDrift.MaxSess;
        stats.MinDriftSess = (int?)_meterDrift.MinSess;
        // The caches may still hold the -1 sentinel, and a stored count must never be negative.
        stats.LongestLosingStreak = Math.Max(0, _lastLongestLosingStreak);
        stats.CurrentLosingStreak = Math.Max(0, _lastCurrentLosingStreak);
        stats.LongestLosingStreakEver = _longestLosingStreakEver;
    }

    // ---- lifetime-scoped profile figures (the profile carries the session) -

    /// <summary>Current high/low watermarks (pence and tenpence sides).</summary>
    internal DriftWatermarkValues CaptureLifetimeDriftWatermarks() => new DriftWatermarkValues
    {
        LiveMaxDriftLifePence = _liveDrift.MaxLife,
        LiveMinDriftLifePence = _liveDrift.MinLife,
        MaxDriftLifeTenP = (int?)_meterDrift.MaxLife,
        MinDriftLifeTenP = (int?)_meterDrift.MinLife,
        LongestLosingStreakEver = _longestLosingStreakEver,
    }.WithLifetime(_paintedLifetime ?? _savedLifetime);

    /// <summary>Set the watermarks from persisted values (launch / connect).</summary>
    internal void SeedLifetimeDriftWatermarks(DriftWatermarkValues values)
    {
        _liveDrift.MaxLife = values.LiveMaxDriftLifePence;
        _liveDrift.MinLife = values.LiveMinDriftLifePence;
        _meterDrift.MaxLife = values.MaxDriftLifeTenP;
        _meterDrift.MinLife = values.MinDriftLifeTenP;
        // The all-time streak only grows here; a smaller or null (read as 0) persisted value
        // cannot lower it.
        _longestLosingStreakEver = Math.Max(_longestLosingStreakEver, values.LongestLosingStreakEver ?? 0);

        _savedLifetime = values.Lifetime();
        _livePainted = false; // repaint shows the seeded watermarks now
        LiveMaxDriftLifeText.Text = FormatPence(_liveDrift.MaxLife);
        LiveMinDriftLifeText.Text = FormatPence(_liveDrift.MinLife);
        MaxDriftLifeText.Text = FormatPoundsSigned(
            _meterDrift.MaxLife is { } mxdt ? (int)mxdt : null);
        MinDriftLifeText.Text = FormatPoundsSigned(
            _meterDrift.MinLife is { } mndt ? (int)mndt : null);
        EverLoseStreakText.Text =
            _longestLosingStreakEver.ToString("N0");
        // The cache matches the painted text, so no repaint follows.
        _lastLongestLosingStreakEver = _longestLosingStreakEver;
    }

    /// <summary>
    /// Carry a settings snapshot's counters/baselines back in, without resetting anything else.
    /// </summary>
    internal void RestoreTracking(SnapshotStats stats)
    {
        // Session accumulators + baselines.
        _liveSeeded = stats.LiveSeeded;
        _wageredSeedPence = stats.WageredSeedPence;
        _winningsSeedPence = stats.WinningsSeedPence;
        _wageredSessBasePence = stats.WageredSessBasePence;
        _winningsSessBasePence = stats.WinningsSessBasePence;
        _expectedSessBase = new ExpectedReturn(stats.ExpectedSessBaseStakedPence, stats.ExpectedSessBaseStakePercentPence);
        _liveDrift.MaxLife = stats.LiveMaxDriftLife;
        _liveDrift.MinLife = stats.LiveMinDriftLife;
        _liveDrift.MaxSess = stats.LiveMaxDriftSess;
        _liveDrift.MinSess = stats.LiveMinDriftSess;
        _meterBaselinesSet = stats.MeterBaselinesSet;
        _cashInBaseline = stats.CashInBaseline;
        _cashOutBaseline = stats.CashOutBaseline;
        _tokensInBaseline = stats.TokensInBaseline;
        _tokensOutBaseline = stats.TokensOutBaseline;
        _refillsBaseline = stats.RefillsBaseline;
        _meterDrift.MaxLife = stats.MaxDriftLife;
        _meterDrift.MinLife = stats.MinDriftLife;
        _meterDrift.MaxSess = stats.MaxDriftSess;
        _meterDrift.MinSess = stats.MinDriftSess;
        // Restored values must repaint.
        InvalidateRepaintCaches();

        // Locally tracked losing streak — paint, then re-arm the in-flight detection.
        RestoreLosingStreakRequested?.Invoke(stats.CurrentLosingStreak, stats.LongestLosingStreak);
        // Runs after InvalidateRepaintCaches, which set these caches to -1; the restored counts
        // replace that sentinel to match the text painted here.
        LoseStreakText.Text = stats.LongestLosingStreak.ToString("N0");
        CurrentLoseStreakText.Text = stats.CurrentLosingStreak.ToString("N0");
        _lastLongestLosingStreak = stats.LongestLosingStreak;
        _lastCurrentLosingStreak = stats.CurrentLosingStreak;
        // Unlike seeding, a present value replaces the all-time streak outright, and an absent one
        // leaves it as it was.
        if (stats.LongestLosingStreakEver is { } ever) { _longestLosingStreakEver = ever; EverLoseStreakText.Text = ever.ToString("N0"); _lastLongestLosingStreakEver = ever; }

    }

    /// <summary>
    /// Rebase tracking for a new run: the live seeds and session bases reset,
    /// all drift watermarks (live and 10p audit meters) are cleared, the
    /// snapshot-restore meter baselines are dropped, and the session
    /// losing-streak readouts show zero.
    /// </summary>
    public void RelaunchTracking()
    {
        // Unlike ResetTracking, the live seed is cleared rather than set.
        _liveSeeded = false;
        _wageredSeedPence = _winningsSeedPence = 0L;
        _wageredSessBasePence = _winningsSessBasePence = 0L;
        _expectedSessBase = default;
        _liveDrift.MaxLife = _liveDrift.MinLife = null;
        _liveDrift.MaxSess = _liveDrift.MinSess = null;

        _meterBaselinesSet = false;
        _cashInBaseline = _cashOutBaseline = _tokensInBaseline = _tokensOutBaseline = _refillsBaseline = null;
        _meterDrift.MaxLife = _meterDrift.MinLife = null;
        _meterDrift.MaxSess = _meterDrift.MinSess = null;
        InvalidateRepaintCaches();

        // Must follow InvalidateRepaintCaches, which set these caches to -1; 0 matches the "0"
        // painted below. The all-time streak is untouched.
        _lastCurrentLosingStreak = _lastLongestLosingStreak = 0;

        LoseStreakText.Text = "0";
        CurrentLoseStreakText.Text = "0";
    }

    private void InvalidateRepaintCaches()
    {
        _lastOxoCreditPence = -2;
        _lastOxoWinPence = -2;
        _lastOxoBankPence = -2;
        _lastOxoBoxLink = -2;
        _lastGamesPlayed = -1;
        _lastCurrentLosingStreak = -1;
        _lastLongestLosingStreak = -1;
        _lastLongestLosingStreakEver = -1;
        _lastHopperLevelPence = -1;
        _lastTokenHopperLevelPence = -1;
        _lastCashboxPence = -1;
        _lastCoinDivertToCashbox = null;
        // Cached lifetime readings are dropped too, so Clear session cannot baseline against them
        // until the next paint.
        _lastTokensInLife = _lastCashOutLife = _lastCashInLife = null;
        _lastRefillsLife = _lastTokensOutLife = null;
        _metersPainted = false;
        _lastDip = -1;
        _lastWageredPence = _lastWinningsPence = -1;
        _livePainted = false;
        _liveDip = -1;
    }

    // ---- audit-meter helpers: a drop needs both sides present ----

    private static bool MeterDropped(int? current, int? baseline) =>
        current is { } c && baseline is { } b && c < b;

    /// <summary>
    /// Exactly zero gets the neutral brush.
    /// </summary>
    private Brush PnlBrush(long value) =>
        value > 0 ? _pnlPositive : value < 0 ? _pnlNegative : _pnlNeutral;

    // Audit meters count 10p units: ×10 to pence, through the configured
    // machine currency.
    private string FormatPounds(int tenPenceUnits) =>
        MoneyText.Amount(tenPenceUnits * 10L, _currency, silenceZero: true, CultureInfo.CurrentCulture);

    private string FormatPounds(int? tenPenceUnits) =>
        tenPenceUnits is { } value ? FormatPounds(value) : "-";

    // Signed delta form — the same MoneyText formatter.
    private string FormatPoundsSigned(int tenPenceUnits) =>
        FormatPounds(tenPenceUnits);

    private string FormatPoundsSigned(int? tenPenceUnits) =>
        tenPenceUnits is { } value ? FormatPoundsSigned(value) : "-";

    // Live-bet percentage: taken <= 0 is the division guard ("-"),
    // otherwise one decimal place.
    private static string FormatPercentLong(long paid, long taken) =>
        taken > 0 ? $"{paid * 100.0 / taken:0.0}%" : "-";

    // Target strip: one decimal place; "-" when unknown.
    private static string FormatTarget(double? percent) =>
        percent is { } value ? $"{value:0.0}%" : "-";

    // 1p meters: already whole pennies, through the one currency formatter.
    private string FormatPence(long pence) =>
        MoneyText.Amount(pence, _currency, silenceZero: true, CultureInfo.CurrentCulture);

    private string FormatPence(long? pence) =>
        pence is { } value ? FormatPence(value) : "-";

    /// <summary>
    /// "-" whenever AuditMeterMath cannot produce a percentage.
    /// </summary>
    private static string FormatPercent(int? outUnits, int? inUnits)
    {
        return AuditMeterMath.PercentagePaidOut(outUnits, inUnits) is not { } value ? "-" : $"{value:0.0}%";
    }

    private string FormatWinLineSymbols(ReelSymbol[]? symbols)
    {
        // Fewer than three symbols show "-"; only the first three are ever named.
        if (symbols is null || symbols.Length < 3) return "-";
        return $"{SymbolName(symbols[0])} {SymbolName(symbols[1])} {SymbolName(symbols[2])}";
    }

    private string SymbolName(ReelSymbol symbol)
    {
        // A set symbol plan overrides the built-in fallback names, and unlisted symbols show "?".
        if (Symbols is not null) return Symbols.Glyph(symbol);
        return symbol switch
        {
            ReelSymbol.SevenRed => "7",
            ReelSymbol.Bar => "BAR",
            ReelSymbol.NudgeHold => "X",
            _ => "?",
        };
    }
}
