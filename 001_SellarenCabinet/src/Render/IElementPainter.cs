using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Sellaren.Layout;

namespace Sellaren.Cabinet.Render;

/// <summary>
/// Strategy for drawing one LayoutElement into a destination image.
/// </summary>
internal interface IElementPainter
{
    /// <summary>
    /// The canvas must be Rgba32; images in other pixel formats need converting before this call.
    /// </summary>
    void Paint(Image<Rgba32> canvas, LayoutElement element, CabinetFrame frame);
}
