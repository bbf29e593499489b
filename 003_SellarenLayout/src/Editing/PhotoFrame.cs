namespace Sellaren.Layout.Editing;

/// <summary>
/// Where a backdrop photo's pixels land on the canvas: the canvas point of its pixel (0, 0) and the
/// canvas units one pixel spans across and down (see <see cref="PhotoAnchorGeometry"/>).
/// </summary>
public readonly record struct PhotoFrame(double OriginX, double OriginY, double ScaleX, double ScaleY)
{
    /// <summary>Whether a pixel position can be carried through the frame: both scales finite and above zero.</summary>
    public bool IsUsable => double.IsFinite(OriginX) && double.IsFinite(OriginY)
        && double.IsFinite(ScaleX) && double.IsFinite(ScaleY) && ScaleX > 0 && ScaleY > 0;
}
