namespace Sellaren.Layout.Editing;

/// <summary>What an editor click lands on — the pure core of "what did I just grab".</summary>
/// <remarks>
/// <para>
/// A painted lamp's bullet is a small glowing lens on a mostly-see-through art frame, so a
/// click that merely lands on its rectangle really grabs nothing, and the press falls through
/// to whatever sits beneath. Pure given a mask-lookup delegate: no files, no UI, no cache.
/// </para>
/// <para>
/// Two photo elements, a static image and a glass overlay, have a pixel map to test against
/// and take part; every other element is a solid rectangle and a rectangle test settles it.
/// </para>
/// </remarks>
public static class EditorHitTest
{
    /// <summary>The top element whose artwork can actually be grabbed at (<paramref name="x"/>, <paramref name="y"/>).</summary>
    /// <param name="elements">The layout, bottom to top — the top of the stack is the last element.</param>
    /// <param name="eligible">Whether an element can be grabbed at all.</param>
    /// <param name="maskFor">
    /// An image's alpha map, keyed by the image as authored — relative to the layout file, the
    /// layout's own <c>'/'</c> separators, null where there is no file or no alpha channel.
    /// Only consulted for the two photo elements.
    /// </param>
    /// <returns><c>null</c> when nothing grabbable is under the point.</returns>
    public static string? TopElementAt(
        IReadOnlyList<LayoutElement> elements,
        double x, double y,
        ElementBounds canvas,
        Func<LayoutElement, bool> eligible,
        Func<string, ArtworkHitMask?> maskFor)
    {
        ArgumentNullException.ThrowIfNull(elements);
        ArgumentNullException.ThrowIfNull(eligible);
        ArgumentNullException.ThrowIfNull(maskFor);

        // Walk from the end, because the last element is the top of the stack and the first one
        // that passes wins.
        for (var i = elements.Count - 1; i >= 0; i--)
        {
            var element = elements[i];
            if (!eligible(element))
                continue;
            // Edges are inclusive: with X 10 and Width 5, both x = 10 and x = 15 are inside.
            if (x < element.X || y < element.Y
                || x > element.X + element.Width || y > element.Y + element.Height)
                continue;

            // In the rectangle is not the same as grabbing something: a painted image is a
            // frame, mostly see-through, around a single bullet — and its alpha
            // map is exactly what finds that opening. Pixels the artwork never paints are
            // handed to whatever sits beneath; a picture with no pixel map (no file to read,
            // no alpha channel) is a solid rectangle, and the rectangle test and this one agree.
            if (PictureOf(element, canvas) is { } picture
                && maskFor(picture.Image) is { } mask
                && !IsPaintedAt(picture, mask, x, y))
                continue;

            // Nothing further down the stack is looked at once an element takes the point.
            return element.Id;
        }

        // An empty layout, or a point every element lets through, grabs nothing.
        return null;
    }

    /// <summary>
    /// The image's own pixel under a point inside <paramref name="box"/> — or <c>null</c> where
    /// the point is off the picture itself (<see cref="ImagePlacement"/>'s letterbox is not
    /// art). The one seam between the picture's continuous placement and the mask's whole
    /// pixels, so truncation is decided here, once — rounding instead would split a pixel
    /// between its two neighbours on the very boundary whose fraction the mask keeps.
    /// </summary>
    public static (int X, int Y)? PixelAt(ImageFit fit,
        ElementBounds box, int imageWidth, int imageHeight, double x, double y)
    {
        // Where no placement comes back, there is no pixel to map the point to.
        if (ImagePlacement.Of(fit, box.Width, box.Height, imageWidth, imageHeight)
            is not var (scaleX, scaleY, offsetX, offsetY))
            return null;

        // Floor rather than a plain cast: a point half a pixel left of the picture gives -0.5,
        // which floors to -1 and is rejected, where a cast would round it to pixel 0. With box X
        // 10, offset 2 and scale 4, x = 21 gives (21 - 10 - 2) / 4 = 2.25, so pixel 2.
        var px = (int)Math.Floor((x - box.X - offsetX) / scaleX);
        var py = (int)Math.Floor((y - box.Y - offsetY) / scaleY);
        // This check drops the letterbox margins on either side of the picture.
        return px >= 0 && py >= 0 && px < imageWidth && py < imageHeight
            ? (px, py) : null;
    }

    /// <summary>
    /// The layout's photo paths, each once in first-use order — what the loader warms its alpha
    /// maps from. Keyed on the path as authored, the same key the mask lookup reads
    /// back with: <see cref="TopElementAt"/> hit-tests on the element's own image, so warming
    /// the resolved file instead would leave its lookup empty and reopen the file on every
    /// press — once per element still stacked under the cursor.
    /// </summary>
    public static IReadOnlyList<string> PicturePaths(IEnumerable<LayoutElement> elements)
    {
        ArgumentNullException.ThrowIfNull(elements);

        // Only the image path is read here, so the canvas box is never used. Ordinal comparison
        // keeps paths that differ only in case as separate entries.
        return elements
            .Select(element => PictureOf(element, default)?.Image)
            .OfType<string>()
            .Distinct(StringComparer.Ordinal)
            .ToList();
    }

    /// <summary>
    /// A point on the letterbox has no pixel, so it counts as unpainted and the click passes
    /// beneath.
    /// </summary>
    private static bool IsPaintedAt(Picture picture, ArtworkHitMask mask, double x, double y) =>
        PixelAt(picture.Fit, picture.Box, mask.Width, mask.Height, x, y) is var (px, py)
        && mask.IsOpaqueAt(px, py);

    /// <summary>
    /// The glass arm with a fit must come before the arm without one, or every glass would be
    /// stretched over the canvas. An empty image gives no picture, so the rectangle test alone
    /// decides.
    /// </summary>
    private static Picture? PictureOf(LayoutElement element, ElementBounds canvas) => element switch
    {
        StaticImageElement { Image: { Length: > 0 } image } still => new Picture(image, still.Fit, ElementBounds.Of(element)),
        GlassOverlayElement { Image: { Length: > 0 } image, Fit: { } fit } => new Picture(image, fit, ElementBounds.Of(element)),
        // A glass with no fit of its own is stretched over the whole canvas.
        GlassOverlayElement { Image: { Length: > 0 } image } => new Picture(image, ImageFit.Fill, canvas),
        _ => null
    };

    /// <summary>What one painted picture renders from where — the artwork, its placement, and its box.</summary>
    private readonly record struct Picture(string Image, ImageFit Fit, ElementBounds Box);
}
