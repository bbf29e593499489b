/*
 * Builds a window that lists the reels of each distinct program image plugged into the cabinet
 * whose bands are catalogued, one row per reel. Each row has home and rest step steppers, a Reset
 * button, and live text comparing what SELLAREN draws with what the running machine reports. Rows
 * are built once during construction. A 200 ms dispatcher timer then re-reads every row from the
 * default program record store and the cabinet's engine snapshot, and it stops when the window
 * closes. Stepper and Reset clicks both hand a gesture to the cabinet through Commit, which
 * reloads that row's catalogue and writes the outcome to the shared status line.
 */
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Sellaren.Cabinet.Boards.Pluto6.Engine;
using Sellaren.Core.Boards.Pluto6.Programs;
using Sellaren.Core.Boards.Pluto6.Reels;
using Sellaren.Layout.Boards.Pluto6;
using Sellaren.Layout.Boards.Pluto6.Editing;
using Application = Microsoft.UI.Xaml.Application;

namespace Sellaren.WinUI;

/// <summary>
/// Aligns the reel bands of the programs the cabinet is running: a home and a rest step for every reel,
/// shown beside what the running machine reports on its win line.
/// </summary>
internal sealed class Pluto6ReelAlignmentWindow : Window
{
    /// <summary>
    /// At 200 ms every row is re-read about five times a second, so the machine's win line text
    /// trails the drums by at most one interval.
    /// </summary>
    private static readonly TimeSpan RefreshInterval = TimeSpan.FromMilliseconds(200);

    private readonly Pluto6Cabinet _host;
    /// <summary>
    /// Filled only by BuildRow while Build runs. After that it is read by each timer tick, and by
    /// Build itself to decide whether to show the no-bands message.
    /// </summary>
    private readonly List<LiveRow> _rows = new();
    private readonly DispatcherTimer _timer = new() { Interval = RefreshInterval };
    /// <summary>
    /// Single status line shared by every row; Nudge and Commit overwrite it with the result of the
    /// latest click.
    /// </summary>
    private readonly TextBlock _status = Pluto6WindowLayout.Caption(string.Empty);

    public Pluto6ReelAlignmentWindow(Pluto6Cabinet host)
    {
        // A null cabinet throws here, before any window state or timer is set up.
        _host = host ?? throw new ArgumentNullException(nameof(host));

        Title = "Reel alignment";
        Content = Build();
        Pluto6WindowLayout.Prepare(this, 880, 640);

        // The tick is wired and the timer started only after Content is built, so the first tick
        // already sees every row. Stopping on Closed keeps ticks from rewriting controls of a
        // closed window.
        _timer.Tick += (_, _) => Refresh();
        Closed += (_, _) => _timer.Stop();
        _timer.Start();
    }

    private FrameworkElement Build()
    {
        StackPanel panel = Pluto6WindowLayout.Stack(16,
            Pluto6WindowLayout.Title("Reel alignment"));

        panel.Children.Add(Pluto6WindowLayout.Caption(
            "Where this machine's bands sit on its drums. Home moves the band by whole symbols and " +
            "changes which symbol the win line names; rest step moves only the paint, so a band that " +
            "names the right symbol while sitting part of a cell high or low is a rest step, not a home. " +
            "Both are saved in this layout, so everyone you share it with sees the reels as you set them. " +
            "To check them, put the machine into its own reel test (open the service door, press TEST, " +
            "then TRANSFER to 2.1 for the bottom reels or 2.2 for the top box, and START to enter): the " +
            "hold buttons step each drum and the machine names what it has on the win line, which appears " +
            "below beside what SELLAREN is drawing. Go by the name there, and judge the rest step only on a " +
            "reel stopped after a game: on some machines the test parks the drums part of a symbol off the " +
            "line on purpose, and a rest step set to match it is wrong in play."));

        panel.Children.Add(_status);

        ReelStripLibrary library = Pluto6ReelLibrary.Shipped;
        ProgramRecordStore store = ProgramRecordStore.Default;
        // Hashes are compared ignoring case. When several boards carry the same image, only the
        // first fitment in PlugFitments gets a section, and its board number labels it.
        HashSet<string> seen = new(StringComparer.OrdinalIgnoreCase);

        // Fitments with an empty hash are dropped before de-duplication. The resulting count
        // drives the BOARD prefix below even when some images are later skipped as uncatalogued.
        CabinetBoardFitment[] strips = _host.PlugFitments
            .Where(f => f.ImageSha256.Length > 0 && seen.Add(f.ImageSha256))
            .ToArray();

        foreach (CabinetBoardFitment fitment in strips)
        {
            // A missing library or an image the library does not catalogue gives no section at
            // all, not an empty one.
            if (library is null || !library.IsCatalogued(fitment.ImageSha256, store))
                continue;

            ReelStripCatalog catalogue = library.ForImage(fitment.ImageSha256, store);
            if (catalogue.Reels.Count == 0)
                continue;

            ProgramRecord? record = store.TryGet(fitment.ImageSha256, out ProgramRecord owned) ? owned : null;
            // A non-empty recorded title wins; a missing record or an empty title falls back to
            // the catalogue's program name.
            string program = record?.Title is { Length: > 0 } recorded ? recorded : catalogue.Program;

            // With two surviving images the header reads like "BOARD 2: <PROGRAM>"; with one it is
            // just the upper-cased program name.
            StackPanel section = Pluto6WindowLayout.Stack(8,
                Pluto6WindowLayout.Header(
                    (strips.Length > 1 ? $"BOARD {fitment.Board}: {program}" : program).ToUpperInvariant()));

            foreach (ReelStripDefinition reel in catalogue.Reels)
                section.Children.Add(BuildRow(library, fitment, catalogue, reel));

            panel.Children.Add(section);
        }

        // Rows are only added by BuildRow, so an empty list means no catalogued image had any
        // reels.
        if (_rows.Count == 0)
            panel.Children.Add(Pluto6WindowLayout.Body(
                "This machine states no reel bands of its own, so there are no drums to align."));

        return Pluto6WindowLayout.Root(panel);
    }

    private FrameworkElement BuildRow(
        ReelStripLibrary library,
        CabinetBoardFitment fitment,
        ReelStripCatalog catalogue,
        ReelStripDefinition reel)
    {
        ProgramRecordStore.Default.TryGet(fitment.ImageSha256, out ProgramRecord? record);

        // The machine's own steps per symbol, when its electronics stated them.
        int stepsPerSymbol = ProgramReelAlignmentEdit.StepsPerSymbolOf(record!, reel.RomReelIndex, 0);

        TextBlock name = new()
        {
            Text = $"Reel {reel.RomReelIndex + 1}",
            FontWeight = FontWeights.SemiBold,
            MinWidth = 76,
            VerticalAlignment = VerticalAlignment.Center,
        };

        // Steps per symbol appears only when positive: 20 symbols at 16 steps reads "20 symbols,
        // 16 steps each", while a 0 from the record leaves just "20 symbols".
        TextBlock size = new()
        {
            Text = stepsPerSymbol > 0
                ? $"{reel.SymbolCount} symbols, {stepsPerSymbol} steps each"
                : $"{reel.SymbolCount} symbols",
            Foreground = (Brush)Application.Current.Resources["TextSecondaryBrush"],
            MinWidth = 168,
            VerticalAlignment = VerticalAlignment.Center,
        };

        TextBlock homeValue = ValueBlock();
        TextBlock restValue = ValueBlock();

        TextBlock drawing = new()
        {
            Foreground = (Brush)Application.Current.Resources["TextSecondaryBrush"],
            TextWrapping = TextWrapping.Wrap,
        };

        TextBlock machine = new() { TextWrapping = TextWrapping.Wrap };

        // Starts hidden. Refresh shows it only when ReelAlignmentGuide returns a hand-set rest
        // warning for this reel.
        TextBlock handSet = new()
        {
            TextWrapping = TextWrapping.Wrap,
            Foreground = (Brush)Application.Current.Resources["WarningBrush"],
            Visibility = Visibility.Collapsed,
        };

        Button reset = new()
        {
            Content = "Reset",
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 0, 0),
        };

        ToolTipService.SetToolTip(reset,
            "Forget the home and rest step you set on this reel, and use SELLAREN's own values for this " +
            "machine again. Ctrl+Z in the cabinet window puts yours back.");

        // Keeps the controls Refresh must rewrite, so a tick updates text in place rather than
        // rebuilding the row.
        LiveRow live = new(fitment.ImageSha256, fitment.Board, reel.RomReelIndex, catalogue,
            homeValue, restValue, drawing, machine, handSet, reset);
        _rows.Add(live);

        reset.Click += (_, _) => Reset(library, live);

        // One stepper each for home and rest step: home moves the whole band a symbol at a time and moves
        // what the win line names; the rest step moves the paint within a cell and names nothing.
        StackPanel homeStepper = new() { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        homeStepper.Children.Add(new TextBlock { Text = "Home", VerticalAlignment = VerticalAlignment.Center });
        // Each button moves one axis by one: (-1,0) and (+1,0) for home, (0,-1) and (0,+1) for
        // rest step.
        homeStepper.Children.Add(Stepper("-", () => Nudge(library, live, -1, 0)));
        homeStepper.Children.Add(homeValue);
        homeStepper.Children.Add(Stepper("+", () => Nudge(library, live, 1, 0)));

        homeStepper.Children.Add(new TextBlock { Text = "   Rest step", VerticalAlignment = VerticalAlignment.Center });
        homeStepper.Children.Add(Stepper("-", () => Nudge(library, live, 0, -1)));
        homeStepper.Children.Add(restValue);
        homeStepper.Children.Add(Stepper("+", () => Nudge(library, live, 0, 1)));
        homeStepper.Children.Add(reset);

        StackPanel topLine = new() { Orientation = Orientation.Horizontal, Spacing = 12 };
        topLine.Children.Add(name);
        topLine.Children.Add(size);
        topLine.Children.Add(homeStepper);

        StackPanel row = new() { Spacing = 2 };
        row.Children.Add(topLine);
        row.Children.Add(drawing);
        row.Children.Add(machine);
        row.Children.Add(handSet);

        // Filled once here so the row shows its values before the first timer tick.
        Refresh(live);

        return new Border
        {
            Padding = new Thickness(10, 8, 10, 8),
            Background = (Brush)Application.Current.Resources["PanelBackgroundBrush"],
            BorderBrush = (Brush)Application.Current.Resources["PanelBorderBrush"],
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Child = row,
        };
    }

    private static TextBlock ValueBlock() => new()
    {
        MinWidth = 28,
        TextAlignment = TextAlignment.Center,
        VerticalAlignment = VerticalAlignment.Center,
    };

    /// <summary>
    /// Wraps a parameterless action so the steppers can be declared inline without repeating the
    /// Click signature.
    /// </summary>
    private static Button Stepper(string glyph, Action onClick)
    {
        Button button = new() { Content = glyph, MinWidth = 34, VerticalAlignment = VerticalAlignment.Center };
        button.Click += (_, _) => onClick();
        return button;
    }

    /// <summary>
    /// Looks up the current record, asks ReelAlignmentGuide for the next home and rest step, and
    /// commits those absolute values. A missing record only sets the status line.
    /// </summary>
    private void Nudge(ReelStripLibrary library, LiveRow live, int home, int rest)
    {
        if (!ProgramRecordStore.Default.TryGet(live.ImageSha256, out ProgramRecord? record) || record is null)
        {
            _status.Text = "SELLAREN no longer holds a record for this program, so its reels cannot be aligned.";
            return;
        }

        // A null result ends the click silently, leaving both the record and the status line
        // unchanged.
        if (ReelAlignmentGuide.Nudge(record, live.RomReelIndex, home, rest)
            is not { } next)
        {
            return;
        }

        Commit(library, live,
            store => ReelAlignmentAction.Apply(store, live.ImageSha256, live.RomReelIndex, next.Home, next.RestingStep),
            "That reel could not be aligned");
    }

    /// <summary>
    /// Same path as a nudge, but the gesture clears this reel's hand-set values instead of writing
    /// new ones.
    /// </summary>
    private void Reset(ReelStripLibrary library, LiveRow live) => Commit(library, live,
        store => ReelAlignmentAction.Reset(store, live.ImageSha256, live.RomReelIndex),
        "That reel could not be reset");

    /// <summary>
    /// The cabinet runs the gesture against the store and returns a message. Only the four listed
    /// exception types become status text; any other exception propagates out of the click handler.
    /// </summary>
    private void Commit(
        ReelStripLibrary library,
        LiveRow live,
        Func<ProgramRecordStore, ReelAlignmentAction> gesture,
        string failure)
    {
        string? error;
        try
        {
            error = _host.ApplyReelAlignment(live.ImageSha256, gesture);
        }
        catch (Exception exception) when (exception is InvalidOperationException
            or IOException or UnauthorizedAccessException or InvalidDataException)
        {
            _status.Text = failure + ": " + exception.Message;
            return;
        }

        // null is a gesture that changed nothing: the reel is already on its own values.
        if (error is null)
        {
            // This early return skips the catalogue reload and Refresh, so the row keeps whatever
            // the last tick drew.
            _status.Text = $"Reel {live.RomReelIndex + 1} is already on SELLAREN's own values.";
            return;
        }

        // The Drawing text is read from live.Catalogue, which would otherwise still hold the bands
        // from before the change.
        live.Catalogue = library.ForImage(live.ImageSha256, ProgramRecordStore.Default);
        Refresh(live);

        ProgramRecordStore.Default.TryGet(live.ImageSha256, out ProgramRecord? record);
        // Reads back what was stored rather than echoing the request. For example, "Reel 3: home
        // 2, rest step …. " is followed by the cabinet's returned message.
        _status.Text = $"Reel {live.RomReelIndex + 1}: " +
            $"home {ProgramReelAlignmentEdit.HomeOffsetOf(record!, live.RomReelIndex)}, " +
            $"rest step {ReelAlignmentGuide.Describe(ProgramReelAlignmentEdit.RestingStepOf(record!, live.RomReelIndex))}. " +
            error;
    }

    /// <summary>
    /// Timer entry point. It walks the rows in build order, and each row rereads the store itself.
    /// </summary>
    private void Refresh()
    {
        foreach (LiveRow row in _rows)
            Refresh(row);
    }

    private void Refresh(LiveRow live)
    {
        ProgramRecordStore.Default.TryGet(live.ImageSha256, out ProgramRecord? record);

        live.HomeValue.Text = ProgramReelAlignmentEdit.HomeOffsetOf(record!, live.RomReelIndex).ToString();
        live.RestValue.Text = ReelAlignmentGuide.RestStepText(record!, live.RomReelIndex);

        // Reset is only clickable while this reel carries a hand-set alignment, so it turns off as
        // soon as a reset succeeds.
        live.ResetButton.IsEnabled =
            ProgramRecordOverlay.HasHandSetAlignment(record!, live.RomReelIndex);

        // The shipped record is the baseline for the hand-set rest warning; the live record is
        // what the user has changed.
        ProgramRecordStore.Default.TryGetShipped(live.ImageSha256, out ProgramRecord? shipped);
        string? handSet = ReelAlignmentGuide.HandSetRestWarning(record!, shipped, live.RomReelIndex);
        live.HandSet.Text = handSet ?? string.Empty;
        live.HandSet.Visibility = handSet is null ? Visibility.Collapsed : Visibility.Visible;

        // With no engine attached, running and display stay null and attached is false, so Read
        // reports only the drawing side.
        bool attached = _host.TryGetEngineSnapshot(out Pluto6CabinetSnapshot? snapshot);
        ReelAlignmentSample? running = null;
        string? display = null;

        if (attached && snapshot is not null)
        {
            // Falls back to the cabinet-wide reel and display data when no board entry matches
            // this row's board number.
            IReadOnlyList<ReelSnapshot> reels = snapshot.Boards
                .FirstOrDefault(board => board.Board == live.Board)?.Reels
                ?? snapshot.Reels;

            display = snapshot.Boards
                .FirstOrDefault(board => board.Board == live.Board)?.VfdText
                ?? snapshot.VfdText;

            // Reels are matched by index, so a machine that does not report this reel leaves
            // running null even while attached.
            ReelSnapshot? reel = reels.FirstOrDefault(reel => reel.Index == live.RomReelIndex);
            if (reel is not null)
                running = new ReelAlignmentSample(reel.Position, reel.SymbolCount, reel.StepsPerSymbol);
        }

        ReelAlignmentReading reading = ReelAlignmentGuide.Read(
            live.Catalogue,
            live.RomReelIndex,
            attached,
            running,
            display,
            ProgramReelAlignmentEdit.RestingStepOf(record!, live.RomReelIndex));

        live.Drawing.Text = reading.Drawing;
        live.Machine.Text = reading.Machine;

        // The colour only changes when Agrees has a value; a null reading keeps whatever colour
        // the last definite reading set.
        if (reading.Agrees is bool agrees)
            live.Machine.Foreground = (Brush)Application.Current.Resources[agrees ? "SuccessBrush" : "WarningBrush"];
    }

    /// <summary>
    /// Per-row state shared by BuildRow, Refresh, Nudge, Reset and Commit. Everything is fixed
    /// except the catalogue.
    /// </summary>
    private sealed class LiveRow
    {
        public LiveRow(
            string imageSha256,
            int board,
            int romReelIndex,
            ReelStripCatalog catalogue,
            TextBlock homeValue,
            TextBlock restValue,
            TextBlock drawing,
            TextBlock machine,
            TextBlock handSet,
            Button resetButton)
        {
            ImageSha256 = imageSha256;
            Board = board;
            RomReelIndex = romReelIndex;
            Catalogue = catalogue;
            HomeValue = homeValue;
            RestValue = restValue;
            Drawing = drawing;
            Machine = machine;
            HandSet = handSet;
            ResetButton = resetButton;
        }

        public string ImageSha256 { get; }
        public int Board { get; }
        public int RomReelIndex { get; }
        /// <summary>
        /// Settable because Commit swaps in a freshly loaded catalogue after each successful
        /// change.
        /// </summary>
        public ReelStripCatalog Catalogue { get; set; }
        public TextBlock HomeValue { get; }
        public TextBlock RestValue { get; }
        public TextBlock Drawing { get; }
        public TextBlock Machine { get; }
        public TextBlock HandSet { get; }
        public Button ResetButton { get; }
    }
}
