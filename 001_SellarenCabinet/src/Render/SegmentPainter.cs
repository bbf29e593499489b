/*
 * Renders one segment-display layout element onto the canvas. Paint fills and outlines its rounded
 * backing. It then either hands decoded text to the shared TextPainter, or gathers one segment
 * byte per digit from the frame's channel and passes them to Row. Row is static and keeps no
 * state, so other painters can draw a digit row into any rectangle with their own colours. It
 * scales the seven-segment geometry to fit the room, sorts every segment and decimal point into a
 * lit or an unlit path list, and fills the two lists at the end.
 */
using SixLabors.Fonts;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Drawing;
using SixLabors.ImageSharp.PixelFormats;
using Sellaren.Layout;

namespace Sellaren.Cabinet.Render;

/// <summary>
/// Draws a 7-segment LED readout (credits / bank) from the game's segment bytes.
/// </summary>
internal sealed class SegmentPainter : IElementPainter
{
    private readonly RenderContext context;
    private readonly TextPainter textPainter;
    /// <summary>
    /// Elements on this channel get only their backing and border, because Paint returns before
    /// drawing any numerals or text.
    /// </summary>
    private const  int StarburstChannel = 80;

    /// <summary>
    /// Row geometry in layout units before scaling: each digit starts DigitAdvance units after the
    /// previous one, offset by LeadingGap, and the row is DigitHeight units tall.
    /// </summary>
    private const double DigitHeight = 38d;
    private const double DigitAdvance = 28d;
    private const double LeadingGap = 2d;
    /// <summary>
    /// Multiplier that turns SevenSegmentGeometry point coordinates into layout units; PointRadius
    /// is in those same geometry units.
    /// </summary>
    private const double SegmentUnit = 0.2111111111111111;
    private const double PointRadius = 9d;

    private static readonly Rgba32 DefaultLit = new(255, 59, 30);
    private static readonly Rgba32 DefaultUnlit = new(58, 20, 16);
    private static readonly Rgba32 Black = new(0, 0, 0);
    private static readonly Rgba32 Edge = new(128, 128, 128);

    public SegmentPainter(RenderContext context, TextPainter text)
    {
        this.context = context;
        this.textPainter = text;
    }

    public void Paint(Image<Rgba32> canvas, LayoutElement element, CabinetFrame frame)
    {
        if (element is not SegmentDisplayElement display)
        {
            return;
        }

        var box = this.context.Box(display);
        // An explicit CornerRadius wins; otherwise bezel housings get 3 px corners and plain ones
        // get square corners.
        var backing = RenderDraw.RoundedRect(box, (float)this.context.Px(display.CornerRadius ?? (display.Bezel ? 3 : 0)));
        RenderDraw.Fill(canvas, backing, RenderColour.Parse(display.BackgroundColour, Black));
        var border = display.BorderColour;
        if (!string.IsNullOrEmpty(border))
        {
            RenderDraw.Stroke(canvas, backing, RenderColour.Parse(border, Edge), (float)this.context.Px(1));
        }

        if (display.Channel == StarburstChannel)
        {
            return;
        }

        // Bezel readouts inset the numerals inside the housing.
        var room = display.Bezel
            ? new RectangleF(
                box.X + (float)this.context.Px(6),
                box.Y + (float)this.context.Px(4),
                Math.Max(1, box.Width  - (float)this.context.Px(12)),
                Math.Max(1, box.Height - (float)this.context.Px(8)))
            : box;

        var (style, unlitDefault) = display.Style.Colours();

        var lit = RenderColour.Parse(display.LitColour ?? style, DefaultLit);

        var segments = frame.SegmentsFor(display.Channel);
        if (SegmentDisplayText.DrawsAsText(display))
        {
            var text = SegmentDisplayText.Text(segments, display);
            this.textPainter.Text(canvas, text, room, lit, SegmentDisplayText.FontFamilyOf(display),
                (float)this.context.Px(SegmentDisplayText.FontSizeOf(display)), true,
                HorizontalAlignment.Center, VerticalAlignment.Center, false, true);
            return;
        }

        var unlit = RenderColour.Parse(display.UnlitColour ?? unlitDefault, DefaultUnlit);

        // Positions outside the channel's bytes read as 0, so DigitOffset may run past either end;
        // with offset 2 and 4 digits over a 5-byte channel, the sources are 2 to 5 and the last
        // digit gets 0.
        var digits = Math.Max(1, display.Digits);
        var values = new byte[digits];
        for (var i = 0; i < digits; i++)
        {
            var source = display.DigitOffset + i;
            values[i] = source >= 0 && source < segments.Length ? segments[source] : (byte)0;
        }

        Row(canvas, room, values, display.ReverseDigits, display.DecimalDigit, lit, unlit);
    }

    /// <summary>Lays out one digit row.</summary>
    public static void Row(
        Image<Rgba32> canvas,
        RectangleF room,
        byte[] values,
        bool reverse,
        int decimalDigit,
        Rgba32 lit,
        Rgba32 unlit)
    {
        var count = values.Length;
        var widthUnits = SevenSegmentGeometry.RowWidth(count);
        // Fits the row by the tighter of width and height and centres the space left over; a 50 px
        // tall room limited by height gives scale 50/38 ≈ 1.32 and no vertical margin.
        var scale = Math.Min(room.Width / widthUnits, room.Height / DigitHeight);
        var left = room.X + (room.Width  - widthUnits * scale) / 2f;
        var top = room.Y + (room.Height - DigitHeight * scale) / 2f;

        var litPaths = new List<IPath>();
        var unlitPaths = new List<IPath>();
        var unit = SegmentUnit * scale;

        for (var digit = 0; digit < count; digit++)
        {
            // With reverse set, values[0] is drawn rightmost, so the byte order runs leftward from
            // the last digit.
            var value = values[reverse ? count - 1 - digit : digit];
            var x0 = left + (digit * DigitAdvance + LeadingGap) * scale;

            for (var segment = 0; segment < 7; segment++)
            {
                var points = SevenSegmentGeometry.Segment(segment).Select(p => new PointF(
                        (float)(x0 + p.Item1 * unit),
                        (float)(top + p.Item2 * unit))).ToArray();
                (SevenSegmentGeometry.IsLit(value, segment) ? litPaths : unlitPaths)
                    .Add(new Polygon(points));
            }

            var centre = SevenSegmentGeometry.PointCentre;

            var radius = (float)(PointRadius * unit * 2);

            IPath point = new EllipsePolygon(
                (float)(x0 + centre.Item1 * unit),
                (float)(top + centre.Item2 * unit),
                radius, radius);
            (digit + 1 == decimalDigit ? litPaths : unlitPaths).Add(point);
        }

        // Unlit shapes go down first so lit colour is never covered by them.
        RenderDraw.Fill(canvas, unlitPaths, unlit);
        RenderDraw.Fill(canvas, litPaths, lit);
    }
}
