using Sellaren.Layout.Editing;

namespace Sellaren.Layout;

/// <summary>
/// Carries element boxes between the canvas and a backdrop photo's own pixels, so an element pinned
/// to the photo (<see cref="LayoutElement.PhotoAnchor"/>) follows it when the backdrop is moved,
/// resized or re-fitted.
/// </summary>
public static class PhotoAnchorGeometry
{
    /// <summary>
    /// Where a picture of <paramref name="sourceWidth"/> by <paramref name="sourceHeight"/> pixels is drawn
    /// inside an element of the given size by <paramref name="fit"/>, relative to the element; all zero
    /// when either has no size.
    /// </summary>
    public static (double X, double Y, double W, double H) DisplayedImageBounds(
        double elementWidth, double elementHeight, ImageFit fit, double sourceWidth, double sourceHeight)
    {
        if (ImagePlacement.Of(fit, elementWidth, elementHeight, (int)sourceWidth, (int)sourceHeight)
            is not var (scaleX, scaleY, offsetX, offsetY))
        {
            return (0, 0, 0, 0);
        }

        return (offsetX, offsetY, (int)sourceWidth * scaleX, (int)sourceHeight * scaleY);
    }

    /// <summary>The frame of a backdrop placed at the given box and fit, whose picture is the given size in pixels.</summary>
    public static PhotoFrame Frame(double x, double y, double width, double height, ImageFit fit, int pixelWidth, int pixelHeight)
    {
        var (ix, iy, iw, ih) = DisplayedImageBounds(width, height, fit, pixelWidth, pixelHeight);
        return pixelWidth <= 0 || pixelHeight <= 0
            ? default
            : new PhotoFrame(x + ix, y + iy, iw / pixelWidth, ih / pixelHeight);
    }

    /// <summary>A canvas box as the photo pixels it covers.</summary>
    public static PhotoAnchor AnchorFor(double x, double y, double width, double height, in PhotoFrame frame) => new()
    {
        X = (x - frame.OriginX) / frame.ScaleX,
        Y = (y - frame.OriginY) / frame.ScaleY,
        Width = width / frame.ScaleX,
        Height = height / frame.ScaleY,
    };

    /// <summary>The canvas box the photo pixels of <paramref name="anchor"/> are drawn in.</summary>
    public static (double X, double Y, double Width, double Height) DeriveBox(PhotoAnchor anchor, in PhotoFrame frame)
    {
        ArgumentNullException.ThrowIfNull(anchor);
        return (frame.OriginX + anchor.X * frame.ScaleX, frame.OriginY + anchor.Y * frame.ScaleY,
            anchor.Width * frame.ScaleX, anchor.Height * frame.ScaleY);
    }

    /// <summary>
    /// The elements with every pinned one placed where its anchor now lands on its board's backdrop.
    /// The backdrops themselves, unpinned elements and boards with no usable photo are left as they are.
    /// </summary>
    public static IReadOnlyList<LayoutElement> DeriveBoxes(IReadOnlyList<LayoutElement> elements, Func<string, (int Width, int Height)?> pixelSize)
    {
        ArgumentNullException.ThrowIfNull(elements);
        ArgumentNullException.ThrowIfNull(pixelSize);
        var frames = new Dictionary<int, PhotoFrame>();
        foreach (var backdrop in elements.OfType<BackgroundElement>())
        {
            // The first backdrop with a readable picture anchors its board.
            if (!frames.ContainsKey(backdrop.BoardIndex) && backdrop.Image is { Length: > 0 } image && pixelSize(image) is var (w, h)
                && Frame(backdrop.X, backdrop.Y, backdrop.Width, backdrop.Height, backdrop.Fit, w, h) is { IsUsable: true } frame)
            {
                frames[backdrop.BoardIndex] = frame;
            }
        }

        return [.. elements.Select(element =>
            element is not BackgroundElement && element.PhotoAnchor is { } anchor && frames.TryGetValue(element.BoardIndex, out var frame)
                && DeriveBox(anchor, frame) is var (x, y, width, height)
                ? element with { X = x, Y = y, Width = width, Height = height }
                : element)];
    }
}
