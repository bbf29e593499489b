using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media.Imaging;
using Sellaren.Core.Boards.Electrocoin;
using Sellaren.Layout;
using Sellaren.WinUI.Rendering;
using Windows.UI;

namespace Sellaren.WinUI.Controls;

/// <summary>
/// The win paytable, rendered straight from the reel bitmaps.
///
/// The core decides which bitmap and prize each row shows
/// (<see cref="PaytableRowViewModel"/>); the arrangement — linear stack, 2x2
/// grid or 2+1 pyramid — belongs to the emulated page (<see
/// cref="WinPlanArrangement"/>), which is why this is a user control rather
/// than a page of its own.
/// </summary>
public sealed partial class WinPlanPanel : UserControl
{
    /// <summary>A row window with its lamps and the tint currently showing.</summary>
    private sealed class LitRow
    {
        public required Border Highlight { get; init; }

        /// <summary>The row's lamps; highlighted at the highest lit level.</summary>
        public required IReadOnlyList<LampBinding> Lamps { get; init; }

        /// <summary>Last shown level (0 none, 1 dim, 2 lit).</summary>
        public int LastLevel { get; set; } = -1;
    }

    private WinPlanArrangement _arrangement;
    private IReadOnlyList<PaytableRowViewModel> _rows = [];
    private readonly List<LitRow> _litRows = [];

    public WinPlanPanel()
    {
        InitializeComponent();
    }

    /// <summary>The arrangement; setting it rebuilds around the current rows.</summary>
    public WinPlanArrangement Arrangement
    {
        get => _arrangement;
        set
        {
            // An unchanged arrangement skips the rebuild, so the highlights keep their current
            // levels.
            if (_arrangement == value) return;
            _arrangement = value;
            Rebuild();
        }
    }

    /// <summary>Set the rows to show; called each render frame.</summary>
    public void Update(IReadOnlyList<PaytableRowViewModel> rows)
    {
        // A null list is treated as empty and shows an empty stack.
        _rows = rows ?? [];
        Rebuild();
    }

    /// <summary>The prize text for a configured award.</summary>
    public static string Award(int pounds) => pounds > 0 ? $"£{pounds}" : "-";

    /// <summary>
    /// The rows of a win plan. Each winning combination shows its own bitmap
    /// against its ladder prize, highest-ranked first; a ladder whose length
    /// does not match the combinations leaves the prize column blank rather
    /// than crashing.
    /// </summary>
    internal static IReadOnlyList<PaytableRowViewModel> BuildRows(
        bool isMasterBox, ElectrocoinCabinet host, LayoutDocument document, DipSwitches dip,
        IReadOnlyList<LampBinding>? winRowLamps = null,
        IReadOnlyList<LampBinding>? winRowValueLamps = null)
    {
        var resolved = host.ResolveDipSettings(dip);

        if (isMasterBox || host.IsOxoCommunityStation || host.IsOxoPatternGame)
        {
            // Fixed-prize plans show three rows built from the first reel
            // images, the first two paid from the start of the ladder.
            var photo = document.ReelImage(2);
            var logo = document.ReelImage(0);
            var masterbox = document.ReelImage(1);
            var prizes = resolved.PrizeLadder;
            // A ladder shorter than the row needs gives "-", and so does a prize of zero or less
            // through Award; a ladder of [10, 5] gives "£10" and "£5".
            var goldPrize = prizes.Count > 0 ? Award(prizes[0]) : "-";
            var silverPrize = prizes.Count > 1 ? Award(prizes[1]) : "-";
            // The third row's prize ignores the ladder: "?" on a master box or pattern game, a
            // fixed "£1" on a community station.
            var doorPrize = isMasterBox || host.IsOxoPatternGame ? "?" : "£1";
            return
            [
                new PaytableRowViewModel(photo, photo, photo, goldPrize),
                new PaytableRowViewModel(logo, logo, logo, silverPrize),
                new PaytableRowViewModel(masterbox, logo, masterbox, doorPrize),
            ];
        }

        var plan = host.Symbols;
        var ladder = resolved.PrizeLadder;
        var jackpotInTokens = resolved.JackpotInTokens;
        // Highest-ranked first — win row 1 is the top combination, its prize
        // first in the ladder.
        var combos = plan.DefinedSymbols
            .Where(plan.IsWinning)
            .OrderByDescending(plan.Rank)
            .ToList();
        // A blank prize column on size mismatch beats an exception here.
        var aligned = ladder.Count == combos.Count;
        var rows = new List<PaytableRowViewModel>(combos.Count);
        for (var i = 0; i < combos.Count; i++)
        {
            // The combination's value is also its reel image index.
            var image = document.ReelImage((int)combos[i]);
            var prize = aligned ? Award(ladder[i]) : "-";
            // The top combination names the prize unit; it pays tokens when
            // the jackpot is configured in tokens, cash otherwise.
            if (i == 0 && prize != "-") prize += jackpotInTokens ? " tokens" : " Cash";
            // The row's win-plan lamp, when one was passed in for this index.
            var rowLamps = winRowLamps != null && i < winRowLamps.Count
                ? winRowLamps[i] : null;
            // The row's prize lamp, when one was passed in for this index.
            var valueLamps = winRowValueLamps != null && i < winRowValueLamps.Count
                ? winRowValueLamps[i] : null;
            // With no lamps passed in, the cabinet's win-plan rows table
            // supplies this row's lamp pair, if it has an entry for it.
            IReadOnlyList<LampBinding>? rowDescriptorLamps = null;
            // Passing either lamp list, even an empty one, turns off the cabinet table, so such
            // rows get only what the lists give.
            if (winRowLamps == null && winRowValueLamps == null)
            {
                var winRows = host.Lamps.WinPlanRows;
                if (winRows != null && i < winRows.Count)
                {
                    var pair = winRows[i];
                    // Both lamps of the pair drive one highlight, which shows the brighter of the
                    // two.
                    rowDescriptorLamps =
                    [
                        new LampBinding(pair.First.Port, pair.First.Bit),
                        new LampBinding(pair.Second.Port, pair.Second.Bit),
                    ];
                }
            }
            rows.Add(new PaytableRowViewModel(image, prize)
            {
                WinLamp = rowLamps,
                ValueLamp = valueLamps,
                RowLamps = rowDescriptorLamps,
            });
        }

        return rows;
    }

    private void Rebuild()
    {
        // Every Update rebuilds, so the old highlights go with the discarded tree; the new ones
        // start at opacity 0 until the next ApplyLampState.
        _litRows.Clear();
        // BuildPyramid and BuildGrid index rows directly, so they are reached only with exactly
        // three or four rows; any other count falls back to the stack.
        Scaler.Child = _arrangement switch
        {
            WinPlanArrangement.Pyramid when _rows.Count == 3 => BuildPyramid(_rows),
            WinPlanArrangement.Grid when _rows.Count == 4 => BuildGrid(_rows),
            _ => BuildStack(_rows),
        };
    }

    /// <summary>
    /// Light each row's highlight from the level of its lamps: 0 is off,
    /// 1 is dim, 2 or more is lit; a row takes the highest level among its
    /// lamps. Rows that are never updated stay dark.
    /// </summary>
    public void ApplyLampState(Func<int, byte, int> level)
    {
        // The check runs before any row is touched, so a null delegate leaves every highlight as
        // it was.
        ArgumentNullException.ThrowIfNull(level);
        foreach (var row in _litRows)
        {
            var strength = 0;
            foreach (var lamp in row.Lamps)
                strength = Math.Max(strength, level(lamp.Port, lamp.Mask));
            // LastLevel starts at -1, which no strength can equal, so the first pass after a
            // rebuild always writes the opacity; after that a Border is touched only when its
            // level changes.
            if (strength == row.LastLevel) continue;
            row.LastLevel = strength;
            // Combined with the brush's alpha of 102/255 (about 0.4), a lit row shows about 0.34
            // net tint and a dim row about 0.16.
            row.Highlight.Opacity = strength >= 2 ? 0.85 : strength == 1 ? 0.4 : 0;
        }
    }

    /// <summary>The rows one under another.</summary>
    private Panel BuildStack(IReadOnlyList<PaytableRowViewModel> rows)
    {
        var stack = new StackPanel { Spacing = 14 };
        foreach (var vm in rows)
            stack.Children.Add(BuildRow(vm));
        return stack;
    }

    /// <summary>The four rows in two columns, read two-by-two.</summary>
    private Panel BuildGrid(IReadOnlyList<PaytableRowViewModel> rows)
    {
        var grid = NewTwoByTwo();
        for (var i = 0; i < 4; i++)
        {
            var row = BuildRow(rows[i]);
            // Row-major: index 0 goes to (0,0), 1 to (0,1), 2 to (1,0) and 3 to (1,1).
            Grid.SetRow(row, i / 2);
            Grid.SetColumn(row, i % 2);
            grid.Children.Add(row);
        }

        return grid;
    }

    /// <summary>Row one centred over two side by side — the pyramid.</summary>
    private Panel BuildPyramid(IReadOnlyList<PaytableRowViewModel> rows)
    {
        var grid = NewTwoByTwo();
        var top = BuildRow(rows[0]);
        top.HorizontalAlignment = HorizontalAlignment.Center;
        Grid.SetRow(top, 0);
        Grid.SetColumn(top, 0);
        // Spanning both columns and centring puts row one midway over the two rows below.
        Grid.SetColumnSpan(top, 2);
        grid.Children.Add(top);
        var left = BuildRow(rows[1]);
        Grid.SetRow(left, 1);
        Grid.SetColumn(left, 0);
        grid.Children.Add(left);
        var right = BuildRow(rows[2]);
        Grid.SetRow(right, 1);
        Grid.SetColumn(right, 1);
        grid.Children.Add(right);
        return grid;
    }

    private static Grid NewTwoByTwo()
    {
        var grid = new Grid { ColumnSpacing = 26, RowSpacing = 12 };
        // Two equal star columns give the lower pair of the pyramid the same width each.
        grid.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
        grid.RowDefinitions.Add(new() { Height = GridLength.Auto });
        grid.RowDefinitions.Add(new() { Height = GridLength.Auto });
        return grid;
    }

    /// <summary>One row's window: its three symbol cells followed by its prize.</summary>
    private FrameworkElement BuildRow(PaytableRowViewModel vm)
    {
        var cellStyle = (Microsoft.UI.Xaml.Style)Application.Current.Resources["PaytableCellStyle"];
        var accent = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["AccentBrush"];
        var strip = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            VerticalAlignment = VerticalAlignment.Center,
        };
        strip.Children.Add(Cell(vm.Symbol1, cellStyle));
        strip.Children.Add(Cell(vm.Symbol2, cellStyle));
        strip.Children.Add(Cell(vm.Symbol3, cellStyle));
        var prize = new TextBlock
        {
            Text = vm.PrizeText,
            VerticalAlignment = VerticalAlignment.Center,
            FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Consolas"),
            FontSize = 14,
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
            Foreground = accent,
        };
        var strings = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Precedence is RowLamps, then ValueLamp, then WinLamp. With a value lamp but no win lamp,
        // LitHost returns the symbol strip unwrapped, so only the prize lights.
        if (vm.RowLamps is { Count: > 0 })
        {
            // The whole row glows together — one tint over cells, prize and
            // every lamp the row names.
            strings.Children.Add(strip);
            strings.Children.Add(prize);
            return LitHost(strings, vm.RowLamps);
        }
        if (vm.ValueLamp != null)
        {
            // Each lamp lights its own part: the win lamp the symbol cells,
            // the value lamp the prize column.
            strings.Children.Add(LitHost(strip, vm.WinLamp));
            strings.Children.Add(LitHost(prize, vm.ValueLamp));
            return strings;
        }

        strings.Children.Add(strip);
        strings.Children.Add(prize);
        return vm.WinLamp == null ? strings : LitHost(strings, vm.WinLamp);
    }

    /// <summary>
    /// The row inside a tinted window that lights under <paramref name="lamp"/>;
    /// when none is bound, the row comes back unwrapped.
    /// The highlight ramps in <see cref="LitRow.LastLevel"/>'s terms.
    /// </summary>
    private FrameworkElement LitHost(FrameworkElement inner, LampBinding? lamp)
        => lamp is null ? inner : LitHost(inner, [lamp]);

    /// <summary>As <see cref="LitHost(FrameworkElement, LampBinding?)"/> but for
    /// any number of lamps; the highlight takes the maximum strength across them.</summary>
    private FrameworkElement LitHost(FrameworkElement inner, IReadOnlyList<LampBinding>? lamps)
    {
        if (lamps is not { Count: > 0 })
            return inner;

        // The negative margin lets the tint overhang the content by 5 px on each side and 3 px
        // above and below.
        var highlight = new Border
        {
            CornerRadius = new(4),
            Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Color.FromArgb(102, 255, 210, 74)),
            Margin = new(-5, -3, -5, -3),
            Opacity = 0,
        };
        var host = new Grid();
        // The highlight goes in first so it draws beneath the row's content in the shared cell.
        host.Children.Add(highlight);
        host.Children.Add(inner);
        _litRows.Add(new LitRow { Highlight = highlight, Lamps = lamps });
        return host;
    }

    private static Border Cell(BitmapImage image, Microsoft.UI.Xaml.Style style)
        => new()
        {
            Style = style,
            Child = new Image { Source = image, Width = 34, Height = 22, Stretch = Microsoft.UI.Xaml.Media.Stretch.Fill },
        };
}
