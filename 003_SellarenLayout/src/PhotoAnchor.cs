namespace Sellaren.Layout;

/// <summary>
/// An element's box on the cabinet photo, as fractions of the photo's own width and height, so the
/// box can be found again wherever and however large the photo is drawn.
/// </summary>
public sealed record PhotoAnchor
{
    /// <summary>The left edge, as a fraction of the photo's width.</summary>
    public double X { get; set; }

    /// <summary>The top edge, as a fraction of the photo's height.</summary>
    public double Y { get; set; }

    /// <summary>The width, as a fraction of the photo's width.</summary>
    public double Width { get; set; }

    /// <summary>The height, as a fraction of the photo's height.</summary>
    public double Height { get; set; }
}
