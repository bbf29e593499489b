namespace Sellaren.Layout;

/// <summary>
/// A fixed image from <see cref="LayoutManifest.Assets"/>: a bezel surround, a cabinet view.
/// <see cref="LayoutElement"/> holds the rectangle.
/// </summary>
public sealed record StaticImageElement : LayoutElement
{
    /// <summary>The asset holding the image's pixels.</summary>
    public string Image { get; init; }

    /// <summary>How the pixels meet the rectangle.</summary>
    public ImageFit Fit { get; init; }
}
