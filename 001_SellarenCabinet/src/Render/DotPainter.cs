/*
 * Paints three dot-style display kinds from the frame's snapshot: a character dot matrix, a fixed
 * 96-column lamp matrix and a palette dot grid. Paint picks the routine by element type. Each
 * routine fills the glass, scales the element's natural size onto its box, and sorts every dot
 * path into groups by how it is lit. It then fills each group in one call, with unlit groups
 * before lit ones in the matrix and lamp panels. Column positions outside the snapshot's stores
 * count as dark.
 */
using System.Collections.Generic;
using Sellaren.Core.Boards;
using Sellaren.Layout;
using ImageSharp = SixLabors.ImageSharp;
using DrawingPath = SixLabors.ImageSharp.Drawing.IPath;

namespace Sellaren.Cabinet.Render;

// The LED panels, drawn from the board's column store: one dot per position, lit
// against unlit, over the glass.
internal sealed class DotPainter(RenderContext context) : IElementPainter
{
    private readonly RenderContext _ = context;

    /// <summary>
    /// Elements of none of the three types fall through with nothing drawn.
    /// </summary>
    public void Paint(ImageSharp.Image<ImageSharp.PixelFormats.Rgba32> canvas,
                      LayoutElement element, CabinetFrame frame)
    {
        var box = _.Box(element);

        if (element is DotMatrixDisplayElement matrix)
        {
            Matrix(canvas, matrix, box, frame.Snapshot);
            return;
        }

        if (element is DotAlphaDisplayElement alpha)
        {
            Alpha(canvas, alpha, box, frame.Snapshot);
            return;
        }

        if (element is DotGridDisplayElement grid)
            Grid(canvas, grid, box, frame.Snapshot);
    }

    // The dot-matrix panel: five columns of dots per character, seven rows each,
    // eight where the dot carries a point.
    private static void Matrix(ImageSharp.Image<ImageSharp.PixelFormats.Rgba32> canvas,
        DotMatrixDisplayElement element, ImageSharp.RectangleF box, CabinetSnapshot snapshot)
    {
        RenderDraw.Fill(canvas, RenderDraw.Rect(box), RenderColour.Parse(element.GlassColour, MatrixGlass));

        var (naturalWidth, naturalHeight) = element.NaturalSize();
        // sx and sy map natural units to box pixels. For example, a natural width of 120 in a 360
        // px box gives sx = 3.
        var (sx, sy) = Scale(box, naturalWidth, naturalHeight);

        var littenDots = new List<DrawingPath>();
        var darkDots = new List<DrawingPath>();

        // Each character uses five store columns, and a negative character count yields no dots.
        int dots = System.Math.Max(0, element.Characters) * 5;
        byte[] columns = snapshot.DotColumns;
        for (int dot = 0; dot < dots; dot++)
        {
            int index = element.FirstColumn + dot;
            // Each store byte is one column, with bit n lighting row n. For example, FirstColumn
            // 10 and dot 3 read byte 13, and an index outside the store reads as 0, so all its
            // rows are dark.
            int mask = index >= 0 && index < columns.Length ? columns[index] : 0;

            // Columns carrying a point draw an eighth row, which bit 7 lights.
            int rows = element.HasPoint(dot) ? 8 : 7;
            for (int row = 0; row < rows; row++)
            {
                var (x, y) = element.DotOrigin(dot, row);
                float width = (float)element.DotPitchX * sx;
                float height = (float)element.DotPitchY * sy;
                // Each dot is an ellipse that fills its pitch cell, centred half a pitch right and
                // down from the dot's origin.
                DrawingPath dotPath = new SixLabors.ImageSharp.Drawing.EllipsePolygon(
                    box.X + (float)x * sx + width / 2f,
                    box.Y + (float)y * sy + height / 2f,
                    width, height);
                ((mask & (1 << row)) != 0 ? littenDots : darkDots).Add(dotPath);
            }
        }

        // Dark dots are filled before lit ones, each group in a single fill.
        RenderDraw.Fill(canvas, darkDots, RenderColour.Parse(element.UnlitColour, MatrixUnlit));
        RenderDraw.Fill(canvas, littenDots, RenderColour.Parse(element.LitColour, MatrixLit));
    }

    // The alpha lamp matrix, 96 single lamp columns of seven rows, the lit lamps at
    // the shared brightness level.
    private static void Alpha(ImageSharp.Image<ImageSharp.PixelFormats.Rgba32> canvas,
        DotAlphaDisplayElement element, ImageSharp.RectangleF box, CabinetSnapshot snapshot)
    {
        RenderDraw.Fill(canvas, RenderDraw.Rect(box), RenderColour.Parse(element.GlassColour, Black));

        var (naturalWidth, naturalHeight) = element.NaturalSize();
        var (sx, sy) = Scale(box, naturalWidth, naturalHeight);

        var cyan = RenderColour.Parse(element.LitColour, AlphaLit);
        var deadCyan = RenderColour.Parse(element.UnlitColour, AlphaUnlit);

        // The lit colour is mixed from the unlit one in proportion to the brightness
        // level, so a half-bright frame paints the cyan half as strong.
        int level = DotAlphaDisplayElement.Alpha(snapshot.DotAlphaBrightness);

        // An integer blend from the unlit to the lit channel by level/255, truncating. With on
        // 200, off 40 and level 128, 40 + 160 * 128 / 255 gives 120. Level 0 gives off and level
        // 255 gives on.
        static byte Mix(byte on, byte off, int level)
            => (byte)(off + (on - off) * level / 255);

        var lit = new ImageSharp.PixelFormats.Rgba32(
            Mix(cyan.R, deadCyan.R, level), Mix(cyan.G, deadCyan.G, level),
            Mix(cyan.B, deadCyan.B, level), 255);

        var littenLamps = new List<DrawingPath>();
        var darkLamps = new List<DrawingPath>();

        // The lamp count is fixed, so a shorter store leaves the remaining columns dark.
        const int columns = 96;
        byte[] store = snapshot.DotAlphaColumns;
        for (int index = 0; index < columns; index++)
        {
            int mask = index < store.Length ? store[index] : 0;

            bool point = DotAlphaDisplayElement.IsPointColumn(index);
            // Point columns draw a single lamp instead of seven rows.
            int rows = point ? 1 : 7;
            for (int row = 0; row < rows; row++)
            {
                var (x, y) = element.DotOrigin(index, row);
                var rect = new ImageSharp.RectangleF(
                    box.X + x * sx, box.Y + y * sy,
                    element.DotWidth * sx, element.DotHeight * sy);

                // Whether a lamp is lit is decided from its column index and row together with the
                // mask, not from a mask bit alone.
                bool on = DotAlphaDisplayElement.Lit(index, row, mask);
                (on ? littenLamps : darkLamps).Add(RenderDraw.Rect(rect));
            }
        }

        RenderDraw.Fill(canvas, darkLamps, deadCyan);
        RenderDraw.Fill(canvas, littenLamps, lit);
    }

    // A rectangular dot grid: each dot takes its palette colour at its own level
    // over the unlit colour.
    private static void Grid(ImageSharp.Image<ImageSharp.PixelFormats.Rgba32> canvas,
        DotGridDisplayElement element, ImageSharp.RectangleF box, CabinetSnapshot snapshot)
    {
        RenderDraw.Fill(canvas, RenderDraw.Rect(box), RenderColour.Parse(element.GlassColour, Black));

        // An empty or absent palette falls back to a single lit colour, so palette index 0 always
        // exists.
        var palette = element.Palette is { Count: > 0 }
            ? System.Linq.Enumerable.ToArray(
                System.Linq.Enumerable.Select(element.Palette, c => RenderColour.Parse(c, GridLit)))
            : new[] { RenderColour.Parse(element.LitColour, GridLit) };

        var dead = RenderColour.Parse(element.UnlitColour, Black);

        var (sx, sy) = Scale(box,
            System.Math.Max(1, element.NaturalWidth),
            System.Math.Max(1, element.NaturalHeight));

        // A grid index outside the snapshot gives no state. Every dot then reads level 0 and is
        // painted in the unlit colour.
        var state = element.Grid >= 0 && element.Grid < snapshot.DotGrids.Count
            ? snapshot.DotGrids[element.Grid]
            : null;

        int columns = System.Math.Max(0, element.Columns);
        int rows = System.Math.Max(0, element.Rows);
        // Dot size is floored at half a unit.
        float dot = (float)System.Math.Max(0.5, element.DotSize);

        // Paths are grouped by colour and level so each group paints in one fill.
        var groups = new Dictionary<int, List<DrawingPath>>();

        for (int row = 0; row < rows; row++)
        {
            for (int column = 0; column < columns; column++)
            {
                int x = element.FirstColumn + column;
                int y = element.FirstRow + row;
                int level = state?.Level(x, y) ?? 0;
                // Unlit dots are forced to colour 0 so they all share one group, and colour
                // indexes past the palette are clamped to its last entry.
                int colour = level == 0 ? 0 : System.Math.Min(state?.Colour(x, y) ?? 0, palette.Length - 1);

                var (dx, dy) = element.DotOrigin(column, row);
                var rect = new ImageSharp.RectangleF(
                    box.X + (float)dx * sx, box.Y + (float)dy * sy, dot * sx, dot * sy);
                DrawingPath path = element.RoundDots
                    ? new SixLabors.ImageSharp.Drawing.EllipsePolygon(
                        rect.X + rect.Width / 2f, rect.Y + rect.Height / 2f, rect.Width, rect.Height)
                    : RenderDraw.Rect(rect);

                // The key packs the palette index above the low eight bits, which hold the level.
                // For example, colour 2 at level 128 gives key 640, which the loop below splits
                // back into 2 and 128.
                int key = (colour << 8) | level;
                if (!groups.TryGetValue(key, out var paths))
                    groups[key] = paths = [];
                paths.Add(path);
            }
        }

        foreach ((int key, var paths) in groups)
        {
            // Each group's colour is its palette tint blended over the unlit colour by level/255,
            // so level 0 paints the unlit colour itself.
            int level = key & 0xFF;
            var tint = palette[key >> 8];
            var mixed = new ImageSharp.PixelFormats.Rgba32(
                Mixed(tint.R, dead.R), Mixed(tint.G, dead.G), Mixed(tint.B, dead.B), 255);

            RenderDraw.Fill(canvas, paths, mixed);

            byte Mixed(byte to, byte from)
                => (byte)(from + (to - from) * level / 255);
        }
    }

    /// <summary>
    /// Natural dimensions are floored at 1 so an empty size cannot divide by zero.
    /// </summary>
    private static (float X, float Y) Scale(ImageSharp.RectangleF box, double width, double height)
        => ((float)(box.Width / System.Math.Max(1, width)), (float)(box.Height / System.Math.Max(1, height)));

    // The default colours: dark red glass, red dots and a dim dead dot for the matrix,
    // cyan for the alpha lamps, red for the grid.
    private static readonly ImageSharp.PixelFormats.Rgba32 MatrixGlass = new(0x40, 0x0A, 0x09, 255);
    private static readonly ImageSharp.PixelFormats.Rgba32 MatrixLit = new(0xFF, 0x13, 0x06, 255);
    private static readonly ImageSharp.PixelFormats.Rgba32 MatrixUnlit = new(0x3A, 0x09, 0x05, 255);

    private static readonly ImageSharp.PixelFormats.Rgba32 AlphaLit = new(0x00, 0xFF, 0xFF, 255);
    private static readonly ImageSharp.PixelFormats.Rgba32 AlphaUnlit = new(0x00, 0x2C, 0x2C, 255);
    private static readonly ImageSharp.PixelFormats.Rgba32 Black = new(0x00, 0x00, 0x00, 255);
    private static readonly ImageSharp.PixelFormats.Rgba32 GridLit = new(0xFF, 0x00, 0x00, 255);
}
