using Sellaren.Core.Boards;
using Sellaren.Layout;
using ImageSharp = SixLabors.ImageSharp;

namespace Sellaren.Cabinet.Render;

// The pushbuttons. A face shows its image when one loads, else a flat plate lit by
// its lamp, by its toggle state, or in the plain style.
internal sealed class ButtonPainter(RenderContext context, TextPainter text) : IElementPainter
{
    private readonly RenderContext _ = context;
    private readonly TextPainter _text = text;

    public void Paint(ImageSharp.Image<ImageSharp.PixelFormats.Rgba32> canvas,
                      LayoutElement element, CabinetFrame frame)
    {
        // Any other element draws nothing.
        if (element is not ButtonElement button)
            return;

        var box = _.Box(button);

        // A button with a loadable image paints its on or off image at the lamp's
        // opacity instead of the flat plate below.
        int amount = button.Lamp is { } lamp ? frame.LampLevel(lamp) : 0;
        // Only the on image is checked for loading; the off image is then taken as given.
        if (_.Assets.PixelSize(button.OnImage).HasValue)
        {
            // Any lamp level from 1 up shows the on image. A button without a lamp always shows
            // the off image.
            string filename = amount >= 1 ? button.OnImage : button.OffImage;
            RenderDraw.Picture(canvas, _.Assets, filename, box, ImageFit.Fill,
                opacity: LampLevels.Opacity(amount));
            return;
        }

        var bright = RenderColour.Parse(button.LitColour, LampPainter.DefaultOn);
        var dim = RenderColour.Parse(button.DimColour, LampPainter.DefaultOff);

        bool closed;
        ImageSharp.PixelFormats.Rgba32 face;
        if (button.Lamp is { } backLamp)
        {
            // A lamp-backed face: dark, half way or lit by the lamp level.
            closed = amount >= 1;
            // Level 1 counts as closed, so it already gets the lit border and caption, while its
            // face sits half way between dim and bright. Negative levels stay dim.
            face = amount switch
            {
                >= 2 => bright,
                1 => Mix(dim, bright, 0.5),
                _ => dim
            };
        }
        else if (button.Toggle)
        {
            // A toggle shows its state at power-on.
            closed = button.ClosedAtPowerOn;
            // The face follows the power-on state only, not any later press.
            face = closed ? bright : dim;
        }
        else
        {
            // Any other button keeps the plain style face.
            closed = false;
            // A plain button is never closed, so it never gets the lit border or stroke.
            face = StyleFace;
        }

        // A lit face gets the lit border and a thicker stroke; the authored corner
        // radius wins over the default.
        bool lit = closed;
        // An authored border colour wins over both the lit and the plain border.
        var border = RenderColour.TryParse(button.BorderColour, out var authored)
            ? authored
            : lit ? LampPainter.BorderLit : StyleBorder;
        float stroke = _.Px(lit ? 2 : 1);
        // A radius of zero or less falls back to the default of 6.
        float radius = _.Px(button.CornerRadius > 0 ? button.CornerRadius : StyleCorner);

        // The stroke is centred on the path, so insetting by half the stroke keeps its outer edge
        // on the box. For example, a 100-wide box with stroke 2 gets a path at x+1, 98 wide.
        var path = RenderDraw.RoundedRect(Inset(box, stroke / 2f), radius);
        RenderDraw.Fill(canvas, path, face);
        // The border strokes after the fill so it sits on top of the face.
        RenderDraw.Stroke(canvas, path, border, stroke);

        _text.ButtonCaption(canvas, button, box, lit);
    }

    /// <summary>
    /// Channel-wise blend, alpha included, rounded. At t = 0.5, channels 0 and 255 give 128.
    /// </summary>
    private static ImageSharp.PixelFormats.Rgba32 Mix(
        ImageSharp.PixelFormats.Rgba32 from, ImageSharp.PixelFormats.Rgba32 to, double t)
        => new(
            (byte)System.Math.Round(from.R + (to.R - from.R) * t),
            (byte)System.Math.Round(from.G + (to.G - from.G) * t),
            (byte)System.Math.Round(from.B + (to.B - from.B) * t),
            (byte)System.Math.Round(from.A + (to.A - from.A) * t));

    /// <summary>
    /// Widths clamp at zero, so a box smaller than twice the inset yields an empty rectangle rather
    /// than a negative one.
    /// </summary>
    private static ImageSharp.RectangleF Inset(ImageSharp.RectangleF r, float by)
        => new(r.X + by, r.Y + by,
               System.Math.Max(0f, r.Width - 2 * by), System.Math.Max(0f, r.Height - 2 * by));

    // The plain face: a dark amber at a fifth of its opacity.
    private static readonly ImageSharp.PixelFormats.Rgba32 StyleFace = new(0x27, 0x14, 0x09, 0x33);

    // The plain border.
    private static readonly ImageSharp.PixelFormats.Rgba32 StyleBorder = new(0x4A, 0x3F, 0x2C, 0xFF);

    // The default button corner radius.
    private const double StyleCorner = 6d;
}
