namespace Sellaren.Layout;

/// <summary>
/// An element's box on the cabinet photo, in the photo's own pixels, so the box can be found again
/// wherever and however large the photo is drawn (see <see cref="PhotoAnchorGeometry"/>).
/// </summary>
public sealed record PhotoAnchor
{
    /// <summary>The left edge, in photo pixels.</summary>
    public double X { get; set; }

    /// <summary>The top edge, in photo pixels.</summary>
    public double Y { get; set; }

    /// <summary>The width, in photo pixels.</summary>
    public double Width { get; set; }

    /// <summary>The height, in photo pixels.</summary>
    public double Height { get; set; }
}
