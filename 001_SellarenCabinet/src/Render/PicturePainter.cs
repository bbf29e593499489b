/*
 * Paints still picture elements: backgrounds with an optional colour fill beneath their image,
 * plain static images, and glass overlays drawn at a clamped opacity.
 */
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Sellaren.Layout;

namespace Sellaren.Cabinet.Render;

/// <summary>Still pictures and backgrounds.</summary>
internal sealed class PicturePainter : IElementPainter
{
    private readonly RenderContext _context;

    public PicturePainter(RenderContext context)
    {
        _context = context;
    }

    public void Paint(Image<Rgba32> canvas, LayoutElement element, CabinetFrame frame)
    {
        var rect = _context.Box(element);
        // Element types not matched by any case below draw nothing.
        switch (element)
        {
            case BackgroundElement background:
                // A colour that parses fills the rect beneath the image.
                if (RenderColour.TryParse(background.Colour, out var backing))
                {
                    RenderDraw.Fill(canvas, RenderDraw.Rect(rect), backing);
                }

                RenderDraw.Picture(canvas, _context.Assets, background.Image, rect, background.Fit);
                break;
            case StaticImageElement still:
                RenderDraw.Picture(canvas, _context.Assets, still.Image, rect, still.Fit);
                break;
            case GlassOverlayElement glass:
                // With no fit set, the overlay covers the whole canvas instead of the element's
                // box, and the fit passed on is the enum's default value.
                var over = glass.Fit is { } fit
                    ? rect
                    : new RectangleF(0, 0, canvas.Width, canvas.Height);
                // Opacity is clamped to 0..1, so a stored 1.4 is drawn as 1 and -0.2 is passed as
                // 0.
                RenderDraw.Picture(
                    canvas, _context.Assets, glass.Image, over, glass.Fit.GetValueOrDefault(),
                    (float)Math.Clamp(glass.Opacity, 0, 1));
                break;
        }
    }
}
