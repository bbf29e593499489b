using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Sellaren.Layout;

namespace Sellaren.Cabinet.Render;

/// <summary>
/// A cabinet drawn as a picture: the layout's backdrop, then every element in layout order
/// through its painter, at the scale the options ask for. One render serves a run of frames, so
/// its decodes, fonts and fades carry from one frame to the next.
/// </summary>
public sealed class CabinetRender : IDisposable
{
    /// <summary>The backdrop where the layout names no colour of its own: a dark walnut.</summary>
    private static readonly Rgba32 Backdrop = new(21, 17, 11);

    private readonly RenderContext _context;
    private readonly IElementPainter[] _painters;

    /// <summary>
    /// Creates the render of <paramref name="bundle"/>'s layout as <paramref name="platform"/> runs it.
    /// </summary>
    /// <param name="bundle">The layout and its pictures and fonts.</param>
    /// <param name="platform">The cabinet's platform.</param>
    /// <param name="wiring">The running cabinet's wiring, or <see langword="null"/> for the layout alone.</param>
    /// <param name="options">How big, and how the reels rest.</param>
    public CabinetRender(LayoutBundle bundle, ICabinetPlatform platform, CabinetWiring? wiring, RenderOptions options)
    {
        _context = new RenderContext(bundle.Manifest, new RenderAssets(bundle.Assets), new RenderFonts(bundle.OtherEntries),
            options, platform, wiring)
        {
            ProfileJson = bundle.ProfileJson,
            ReelWindows = wiring is null ? null : platform.ReelWindows(wiring, bundle),
        };
        var text = new TextPainter(_context);
        var symbols = new PrizeSymbols(_context);
        var segments = new SegmentPainter(_context, text);
        _painters =
        [
            new PicturePainter(_context), new LampPainter(_context, text), new ButtonPainter(_context, text),
            new ReelPainter(_context, text), segments, new LampSegmentPainter(_context), new AlphaPainter(_context, text),
            new DotPainter(_context), new VideoPainter(_context), new PayoutChutePainter(_context),
            new PriceOfPlayPainter(_context, text), new PrizeCardPainter(_context, text, symbols),
            new StatsPanelPainter(_context, text, segments, symbols),
        ];
    }

    /// <summary>Draws <paramref name="frame"/>; the caller owns the picture.</summary>
    public Image<Rgba32> Draw(CabinetFrame frame)
    {
        var manifest = _context.Manifest;
        var canvas = new Image<Rgba32>(
            Math.Max(1, (int)Math.Round(manifest.CanvasWidth * _context.Scale)),
            Math.Max(1, (int)Math.Round(manifest.CanvasHeight * _context.Scale)),
            RenderColour.Parse(manifest.BackgroundColour, Backdrop));
        // Each painter draws only its own kind of element and passes over the rest.
        foreach (var element in manifest.Elements)
        {
            foreach (var painter in _painters)
            {
                painter.Paint(canvas, element, frame);
            }
        }

        return canvas;
    }

    /// <inheritdoc />
    public void Dispose() => _context.Assets.Dispose();
}
