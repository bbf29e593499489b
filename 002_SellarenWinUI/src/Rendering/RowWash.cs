using System.Globalization;
using System.Linq;
using Sellaren.Cabinet;
using Sellaren.Layout;
using WinColor = Windows.UI.Color;

namespace Sellaren.WinUI.Rendering;

/// <summary>
/// The coloured wash over one reel row: the row's own lamp and every lamp blended with
/// it, mixed into one tint.
/// </summary>
internal sealed class RowWash
{
    /// <summary>Alpha of the wash drawn over a lit row.</summary>
    public const byte LitWashAlpha = 96;

    /// <summary>
    /// One entry per lamp, index for index with Lamps; null where the configured colour is white or
    /// unset.
    /// </summary>
    private readonly LampBlendMixer.Argb?[] _colours;
    private readonly LampBlendMixer.Line[]  _scratch;
    private readonly bool[]                 _ledLit;
    private readonly LampBlendMixer.Argb?[] _ledColours;

    private RowWash(LampBinding[] lamps, LampBlendMixer.Argb?[] colours)
    {
        Lamps       = lamps;
        _colours    = colours;
        Levels      = new double[lamps.Length];
        // One scratch slot per lamp, the most Read can fill, so reading never allocates.
        _scratch    = new LampBlendMixer.Line[lamps.Length];
        _ledLit     = new bool[lamps.Length];
        _ledColours = new LampBlendMixer.Argb?[lamps.Length];
        IsColoured  = colours.Any(colour => colour.HasValue) || lamps.Any(lamp => lamp.IsLed);
    }

    public LampBinding[] Lamps { get; }

    /// <summary>Each lamp's current level, in the order of <see cref="Lamps"/>.</summary>
    public double[] Levels { get; }

    /// <summary>Whether any lamp can tint the row: a non-white lit colour, or an LED.</summary>
    public bool IsColoured { get; }

    public static RowWash For(ReelRowLamp row)
    {
        ArgumentNullException.ThrowIfNull(row);

        // The row's own lamp is always at index 0, then its blends in listed order; a null Blend
        // list gives just the one lamp.
        List<LampBinding> lamps = [row.Lamp];
        List<LampBlendMixer.Argb?> colours = [WashColour(row.LitColour)];
        foreach (LampBlend blend in row.Blend ?? Array.Empty<LampBlend>())
        {
            lamps.Add(blend.Lamp);
            colours.Add(WashColour(blend.LitColour));
        }
        return new RowWash(lamps.ToArray(), colours.ToArray());
    }

    /// <summary>
    /// Takes an LED lamp's colour from the frame. White carries no tint, so it is kept
    /// as no colour at all.
    /// </summary>
    public void SetLedColour(int line, CabinetFrame frame)
    {
        ArgumentNullException.ThrowIfNull(frame);
        if (!Lamps[line].IsLed) return;

        // When the frame has no colour for this lamp, _ledLit is false and Read uses the
        // configured colour, so whatever is stored below goes unused.
        _ledLit[line] = frame.TryLedColour(Lamps[line], out LampBlendMixer.Argb colour);
        _ledColours[line] = colour.R != 255 || colour.G != 255 || colour.B != 255 ? colour : null;
    }

    /// <summary>
    /// The row's brightest lamp level, and the mixed wash of its coloured lamps
    /// (transparent when none of them is lit).
    /// </summary>
    public double Read(out WinColor wash)
    {
        double level = 0;
        int count = 0;
        for (int i = 0; i < Lamps.Length; i++)
        {
            // Levels outside 0..1 are clamped before use. The returned level is the largest of
            // them.
            double lampLevel = Math.Clamp(Levels[i], 0, 1);
            level = Math.Max(level, lampLevel);

            // A lit LED's frame colour replaces the configured one even when it is null (white),
            // which drops that lamp from the mix.
            LampBlendMixer.Argb? colour = _ledLit[i] ? _ledColours[i] : _colours[i];
            if (colour is { } argb)
                _scratch[count++] = new LampBlendMixer.Line(lampLevel, argb);
        }

        // The default colour is all zero, so the wash stays transparent when no lamp has a colour
        // or the mix has no brightness.
        wash = default;
        if (count == 0) return level;

        LampBlendMixer.Mixed mixed = LampBlendMixer.Mix(new ReadOnlySpan<LampBlendMixer.Line>(_scratch, 0, count));
        if (mixed.Brightness > 0)
            wash = WinColor.FromArgb(LitWashAlpha, mixed.Colour.R, mixed.Colour.G, mixed.Colour.B);
        return level;
    }

    private static LampBlendMixer.Argb? WashColour(string? named)
    {
        if (string.IsNullOrEmpty(named)) return null;

        WinColor white  = WinColor.FromArgb(255, 255, 255, 255);
        WinColor colour = HexColor.Parse(named, white);
        // Any colour with R, G and B all 255 yields null, whatever its alpha, so it tints nothing.
        return colour.R != 255 || colour.G != 255 || colour.B != 255
            ? new LampBlendMixer.Argb(colour.A, colour.R, colour.G, colour.B)
            : null;
    }
}

public static class SeatFocus
{
    /// <summary>
    /// Each board's outer extent, in <i>source image</i> pixels: the union of its
    /// elements' rectangles.
    /// </summary>
    /// <remarks>
    /// With exactly one background among the elements it is excluded. With none, or
    /// with more than one, every element counts.
    /// </remarks>
    public static IReadOnlyDictionary<int, SeatBounds> Boxes(IReadOnlyList<LayoutElement> elements)
    {
        ArgumentNullException.ThrowIfNull(elements);

        // A lone background would otherwise stretch its board's box over everything it covers.
        bool skipBacking = elements.OfType<BackgroundElement>().Count() == 1;
        var found = new Dictionary<int, (double Left, double Top, double Right, double Bottom)>();

        foreach (LayoutElement element in elements)
        {
            if (skipBacking && element is BackgroundElement) continue;

            // Negative sizes count as zero, so an element can still add its origin but never pulls
            // an edge inward.
            double right  = element.X + Math.Max(0, element.Width);
            double bottom = element.Y + Math.Max(0, element.Height);
            // Union of rectangles: (0,0,10,10) and (5,5,20,8) give left 0, top 0, right 25, bottom
            // 13.
            found[element.BoardIndex] = found.TryGetValue(element.BoardIndex, out var seen)
                ? (Math.Min(seen.Left,  element.X), Math.Min(seen.Top,    element.Y),
                   Math.Max(seen.Right, right),     Math.Max(seen.Bottom, bottom))
                : (element.X, element.Y, right, bottom);
        }

        var boxes = new Dictionary<int, SeatBounds>(found.Count);
        foreach (var (board, (left, top, right, bottom)) in found)
            boxes[board] = new SeatBounds(left, top, right - left, bottom - top);
        return boxes;
    }

    /// <summary>
    /// The bottom of the laid-out image: the designed canvas, or further if an element
    /// lies outside it.
    /// </summary>
    public static double RenderedBottom(double canvasHeight, IReadOnlyList<LayoutElement> elements)
    {
        ArgumentNullException.ThrowIfNull(elements);

        double bottom = canvasHeight;
        foreach (LayoutElement element in elements)
            bottom = Math.Max(bottom, element.Y + Math.Max(0, element.Height));
        return bottom;
    }

    /// <summary>
    /// Which of <paramref name="boards"/> has its box under the point, if any. Where
    /// boxes overlap the smallest wins; between boxes of the same size, the earlier board.
    /// </summary>
    public static int? BoardAt(
        IReadOnlyDictionary<int, SeatBounds> boxes,
        IReadOnlyList<int>                   boards,
        double x, double y)
    {
        ArgumentNullException.ThrowIfNull(boxes);
        ArgumentNullException.ThrowIfNull(boards);

        int? found = null;
        double smallest = double.PositiveInfinity;
        foreach (int board in boards)
        {
            if (!boxes.TryGetValue(board, out SeatBounds box) || !box.Contains(x, y)) continue;

            double area = box.Width * box.Height;
            // Strict less-than, so on equal areas the board listed earlier is kept.
            if (area < smallest)
            {
                found    = board;
                smallest = area;
            }
        }
        return found;
    }

    /// <summary>
    /// The board under the point across every box, but only when it is not one of the
    /// <paramref name="stations"/>.
    /// </summary>
    public static int? ServiceBoardAt(
        IReadOnlyDictionary<int, SeatBounds> boxes,
        IReadOnlyList<int>                   stations,
        double x, double y)
    {
        ArgumentNullException.ThrowIfNull(boxes);
        ArgumentNullException.ThrowIfNull(stations);

        // Keys sorted ascending, so on equal areas the lowest board number wins.
        return BoardAt(boxes, boxes.Keys.OrderBy(key => key).ToList(), x, y) is int board
               && !stations.Contains(board)
            ? board
            : null;
    }

    /// <summary>The service seat if there is one, else the keyboard's seat, else this board.</summary>
    public static int ServiceTarget(int? serviceSeat, int? keyboardSeat, int ownBoard) =>
        serviceSeat ?? keyboardSeat.GetValueOrDefault(ownBoard);

    /// <summary>
    /// A board's name for display, or null when there is only one station to tell apart.
    /// </summary>
    public static string? UnitName(int board, IReadOnlyList<int> stations)
    {
        ArgumentNullException.ThrowIfNull(stations);
        if (stations.Count < 2) return null;

        // A board's position in stations gives its 1-based station number; a board not among them
        // is named as the top box.
        int index = stations.ToList().IndexOf(board);
        if (index < 0)
            return string.Create(CultureInfo.InvariantCulture, $"top box, board {board}");

        return string.Create(CultureInfo.InvariantCulture,
            $"station {index + 1} of {stations.Count}, board {board}");
    }

    /// <summary>
    /// The next board after <paramref name="current"/>, or the one before it, wrapping at
    /// either end. A board not in the list steps to the first, or backwards to the last.
    /// </summary>
    public static int Step(IReadOnlyList<int> boards, int current, bool forward)
    {
        ArgumentNullException.ThrowIfNull(boards);
        // An empty list leaves the current board unchanged.
        if (boards.Count == 0) return current;

        int index = -1;
        for (int i = 0; i < boards.Count; i++)
        {
            if (boards[i] == current)
            {
                index = i;
                break;
            }
        }

        if (index < 0) return forward ? boards[0] : boards[boards.Count - 1];

        int next = forward ? index + 1 : index - 1;
        // The extra add keeps the index non-negative: stepping back from 0 in 4 boards gives (-1 %
        // 4 + 4) % 4 = 3, and forward from 3 gives 0.
        return boards[(next % boards.Count + boards.Count) % boards.Count];
    }
}
