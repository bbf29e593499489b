/*
 * Paints one alphanumeric display element from the frame's text. Paint cuts the text down to the
 * element's cells, turns the frame's duty into a brightness, and draws into a layer faded by that
 * brightness. Elements with a segment style get segment glyphs, and the rest get a font-drawn
 * character strip. Both paths fill the glass first and the ink after, so the glyphs sit on top.
 */
using System.Linq;
using Sellaren.Layout;
using ImageSharp = SixLabors.ImageSharp;
using DrawingPath = SixLabors.ImageSharp.Drawing.IPath;

namespace Sellaren.Cabinet.Render;

// The segment cells and the character text strip. AlphaDuty fades both.
internal sealed class AlphaPainter(RenderContext context, TextPainter text) : IElementPainter
{
    // The strip glass and frame.
    private static readonly ImageSharp.PixelFormats.Rgba32 TextGlass = new(0x0B, 0x10, 0x0C, 0xFF);
    private static readonly ImageSharp.PixelFormats.Rgba32 TextBorder = new(0x2A, 0x33, 0x2C, 0xFF);
    // The strip's glyph ink and the segment display's glass and green ink.
    private static readonly ImageSharp.PixelFormats.Rgba32 TextInk = new(0x55, 0xF2, 0xC7, 0xFF);
    private static readonly ImageSharp.PixelFormats.Rgba32 SegmentGlass = new(0x00, 0x00, 0x00, 0xFF);
    private static readonly ImageSharp.PixelFormats.Rgba32 SegmentInk = new(0x00, 0xFF, 0x00, 0xFF);

    private readonly RenderContext _ = context;
    private readonly TextPainter _text = text;

    /// <summary>
    /// Duty is clamped to 0..31 and mapped linearly onto 0.25..1.0: duty 0 gives 0.25, duty 31
    /// gives 1.0 and duty 15 gives about 0.61, while out-of-range duties take the nearest end.
    /// </summary>
    public void Paint(ImageSharp.Image<ImageSharp.PixelFormats.Rgba32> canvas,
                      LayoutElement element, CabinetFrame frame)
    {
        // Any other element type returns here with nothing drawn.
        if (element is not AlphaDisplayElement display)
            return;

        var box = _.Box(display);
        string shown = AlphaCells.Slice(frame.AlphaText, display.CellOffset, display.Cells);

        // 32 duty steps; the lowest step still shows the display at a quarter brightness.
        float brightness = (float)(0.25 + 0.75 * System.Math.Clamp(frame.AlphaDuty, 0, 31) / 31.0);

        // The fade covers the whole display, faces and cells alike.
        RenderDraw.Layer(canvas, box, brightness, (layer, local) =>
        {
            if (display.Segments is { } segments)
                Segments(layer, display, segments, local, shown);
            else
                Characters(layer, display, local, shown);
        });
    }

    // The alphanumeric strip, a character and its point sharing one cell.
    private void Characters(ImageSharp.Image<ImageSharp.PixelFormats.Rgba32> layer,
                            AlphaDisplayElement display, ImageSharp.RectangleF local, string shown)
    {
        // The strip's glass is a rounded rectangle, filled and then stroked with a one-unit
        // border, in the element's colours when they parse and the built-in ones otherwise.
        var path = RenderDraw.RoundedRect(local, _.Px(display.CornerRadius));
        RenderDraw.Fill(layer, path, RenderColour.Parse(display.GlassColour, TextGlass));
        RenderDraw.Stroke(layer, path, RenderColour.Parse(display.BorderColour, TextBorder), _.Px(1));

        // The cell count is at least one, so the cell width below never divides by zero.
        int cells = System.Math.Max(1, display.Cells);
        float inset = _.Px(2);
        // Cells split the width left after an inset on each side. For example, a 104 px width with
        // 2 px insets and 10 cells gives 10 px per cell.
        float cellWidth = (local.Width - inset * 2) / cells;
        var ink = RenderColour.Parse(display.GlowColour, TextInk);
        string font = display.FontFamily ?? "Cascadia Mono";
        float px = _.Px(display.FontSize);

        // Each pass fills one cell but may consume two characters, so a point that follows a
        // character takes no cell of its own. The loop stops at the end of the text or the cells,
        // whichever comes first.
        for (int cell = 0, index = 0; index < shown.Length && cell < cells; cell++, index++)
        {
            // The bounds check keeps the look-ahead inside the text, so the last character is
            // never tested for a following point.
            bool point = index + 1 < shown.Length && AlphaCells.IsPoint(shown, index + 1);
            var cellBox = new ImageSharp.RectangleF(
                local.X + inset + cell * cellWidth, local.Y, cellWidth, local.Height);

            if (point)
            {
                // Character and point share one cell.
                var left = new ImageSharp.RectangleF(
                    cellBox.X, cellBox.Y, cellBox.Width * 0.7f, cellBox.Height);
                var right = new ImageSharp.RectangleF(
                    cellBox.X + cellBox.Width * 0.6f, cellBox.Y, cellBox.Width * 0.4f, cellBox.Height);

                _text.Text(layer, shown[index].ToString(), left, ink, font, px,
                    bold: true, horizontal: SixLabors.Fonts.HorizontalAlignment.Center,
                    vertical: SixLabors.Fonts.VerticalAlignment.Center,
                    wrap: true, fit: true);
                // The pre-increment consumes the point character here, and the loop's own
                // increment then moves past it.
                _text.Text(layer, shown[++index].ToString(), right, ink, font, px,
                    bold: true, horizontal: SixLabors.Fonts.HorizontalAlignment.Center,
                    vertical: SixLabors.Fonts.VerticalAlignment.Center,
                    wrap: true, fit: true);
            }
            else if (!char.IsWhiteSpace(shown[index]))
            {
                // Whitespace draws nothing but still uses up its cell, which leaves a gap.
                _text.Text(layer, shown[index].ToString(), cellBox, ink, font, px,
                    bold: true, horizontal: SixLabors.Fonts.HorizontalAlignment.Center,
                    vertical: SixLabors.Fonts.VerticalAlignment.Center,
                    wrap: true, fit: true);
            }
        }
    }

    // Seven- or sixteen-segment glyphs in element-local points, lit by the board's own
    // masks.
    private void Segments(ImageSharp.Image<ImageSharp.PixelFormats.Rgba32> canvas,
                          AlphaDisplayElement display, AlphaSegmentStyle style,
                          ImageSharp.RectangleF local, string shown)
    {
        RenderDraw.Fill(canvas, RenderDraw.Rect(local),
            RenderColour.Parse(display.GlassColour, SegmentGlass));

        double width = System.Math.Max(1, display.Width);
        double height = System.Math.Max(1, display.Height);
        // Segment outlines are in element-local points, and these factors stretch them onto the
        // box. For example, a display 200 points wide drawn 400 px wide gives sx = 2. Width and
        // height are floored at 1 first.
        float sx = (float)(local.Width / width);
        float sy = (float)(local.Height / height);

        int cells = System.Math.Max(0, display.Cells);
        int[] masks = AlphaSegmentFont.Cells(shown, cells, style);

        // Lit glyphs over unlit segments.
        var lit = new System.Collections.Generic.List<DrawingPath>();
        var unlit = new System.Collections.Generic.List<DrawingPath>();

        for (int cell = 0; cell < cells; cell++)
        {
            var shapes = AlphaSegmentGeometry.Cell(style, cell, height);
            // Bit n of this mask lights segment n of the cell.
            int mask = AlphaSegmentFont.Painted(masks[cell], style.SixteenSegment);
            for (int segment = 0; segment < shapes.Length; segment++)
            {
                // Segments the font does not paint are skipped, and so are outlines with fewer
                // than three points, which cannot form a polygon.
                if (!AlphaSegmentFont.IsPainted(segment, style.SixteenSegment) || shapes[segment].Length < 3)
                    continue;

                var points = shapes[segment]
                    .Select(p => new ImageSharp.PointF(
                        local.X + (float)p.Item1 * sx, local.Y + (float)p.Item2 * sy)).ToArray();
                (((mask & (1 << segment)) != 0) ? lit : unlit)
                    .Add(new SixLabors.ImageSharp.Drawing.Polygon(points));
            }
        }

        // The unlit tint first, when the style has one, then the lit glyphs over it.
        if (style.UnlitColour is { } uncoloured)
            RenderDraw.Fill(canvas, unlit, RenderColour.Parse(uncoloured, SegmentGlass));
        // Without an unlit tint the unlit segments are never filled, so the glass shows where they
        // are.
        RenderDraw.Fill(canvas, lit, RenderColour.Parse(display.GlowColour, SegmentInk));
    }
}
