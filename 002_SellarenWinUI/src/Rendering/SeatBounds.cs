namespace Sellaren.WinUI.Rendering;

/// <summary>
/// One board's outer extent, in the <i>source image's</i> own pixels.
/// </summary>
public readonly record struct SeatBounds(double X, double Y, double Width, double Height)
{
    public double Right  => X + Width;
    public double Bottom => Y + Height;

    /// <summary>
    /// Edges are inclusive, so a point on a shared border lies in both.
    /// </summary>
    public bool Contains(double x, double y) => x >= X && x <= Right && y >= Y && y <= Bottom;
}
