using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Drawing;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using Sellaren.Layout;

namespace Sellaren.Cabinet.Render;

/// <summary>
/// The cabinet's lamp segment display. It draws a rounded glass panel with a border. Each digit
/// has seven bars and a decimal point, and each segment's brightness follows the lamp it is bound
/// to: full when lit, dimmed at half level, and faintly ghosted when off.
/// </summary>
internal sealed class LampSegmentPainter : IElementPainter
{
    /// <summary>
    /// Default glass fill, used when the element's GlassColour does not parse.
    /// </summary>
    private static readonly SixLabors.ImageSharp.PixelFormats.Rgba32 Glass = new(11, 16, 12, 255);

    private static readonly SixLabors.ImageSharp.PixelFormats.Rgba32 Border = new(42, 51, 44, 255);

    // An arcade budget lamp's orange; the render has no lighting layer and no bloom, so the
    // glow is the paint itself.
    private static readonly SixLabors.ImageSharp.PixelFormats.Rgba32 Glow = new(255, 74, 42, 255);

    /// <summary>
    /// Opacity of an unlit segment, so the bars that are off still show faintly through the glass.
    /// </summary>
    private const double GhostOpacity = 0.08;

    /// <summary>
    /// Opacity of a segment whose lamp is at level 1. Level 2 and above is full, and level 0 is
    /// ghosted.
    /// </summary>
    private const double DimOpacity = 0.45;

    // The seven bars as (x, y, width, height) inside a 124 x 180 digit; the eighth segment is
    // the decimal point at the digit's bottom right.
    private const double DigitWidth = 124;

    private const double DigitHeight = 180;

    /// <summary>
    /// Listed in the order top, upper right, lower right, bottom, lower left, upper left, middle.
    /// Index s here must match digit.Segments[s].
    /// </summary>
    private static readonly (double X, double Y, double Width, double Height)[] Bars =
    [
        (14, 4, 72, 16), (82, 12, 16, 74), (82, 94, 16, 74),
        (14, 160, 72, 16), (2, 94, 16, 74), (2, 12, 16, 74), (14, 82, 72, 16),
    ];

    private readonly RenderContext _context;

    public LampSegmentPainter(RenderContext context)
    {
        _context = context;
    }

    public void Paint(Image<Rgba32> canvas, LayoutElement element, CabinetFrame frame)
    {
        if (element is not LampSegmentDisplayElement lamp)
        {
            return;
        }

        var rect = _context.Box(lamp);
        var shape = RenderDraw.RoundedRect(rect, _context.Px(lamp.CornerRadius));
        RenderDraw.Fill(canvas, shape, RenderColour.Parse(lamp.GlassColour, Glass));
        RenderDraw.Stroke(canvas, shape, RenderColour.Parse(lamp.BorderColour, Border), _context.Px(1));

        var numerals = lamp.Digits.Count;
        // With no digits, only the panel is drawn. Returning here also keeps the cell width from
        // dividing by zero.
        if (numerals == 0)
        {
            return;
        }

        float inset = _context.Px(10);
        float gap = _context.Px(8);
        float pad = _context.Px(8);
        // Width left for each digit. For example, a 300 px panel with 3 digits gives (300 - 20 -
        // 16) / 3 = 88.
        float cell = (rect.Width - (2 * inset) - ((numerals - 1) * gap)) / numerals;
        float height = rect.Height - (2 * pad);
        var glow = RenderColour.Parse(lamp.GlowColour, Glow);

        for (int d = 0; d < numerals; d++)
        {
            // This fits the 124 x 180 digit inside the cell without changing its shape. A 88 x 164
            // space gives min(0.71, 0.91) = 0.71. The clamp stops a panel that is too small from
            // giving a negative, mirrored scale.
            double scale = Math.Max(0, Math.Min(cell / DigitWidth, height / DigitHeight));
            float left = rect.X + inset + (d * (cell + gap)) + (float)((cell - (DigitWidth * scale)) / 2);
            float top = rect.Y + pad + (float)((height - (DigitHeight * scale)) / 2);
            var digit = lamp.Digits[d];
            for (int s = 0; s < 8; s++)
            {
                // A segment with no binding is drawn ghosted.
                var binding = s < digit.Segments.Count ? digit.Segments[s] : null;
                int level = binding is null ? 0 : frame.LampLevel(binding);
                double opacity = level >= 2 ? 1 : level == 1 ? DimOpacity : GhostOpacity;
                IPath seg;
                if (s < Bars.Length)
                {
                    var (segX, segY, segWidth, segHeight) = Bars[s];
                    seg = RenderDraw.RoundedRect(
                        new RectangleF(left + (float)(segX * scale), top + (float)(segY * scale), (float)(segWidth * scale), (float)(segHeight * scale)),
                        (float)(3 * scale));
                }
                else
                {
                    float dot = (float)(16 * scale);
                    // The decimal point sits at (112, 168) in digit units, past the right-hand
                    // bars, which end at x = 98.
                    seg = new EllipsePolygon(left + (float)(112 * scale), top + (float)(168 * scale), dot, dot);
                }

                RenderDraw.Fill(canvas, seg, RenderColour.Fade(glow, opacity));
            }
        }
    }
}
