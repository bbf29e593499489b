using Sellaren.Layout.ReelSymbols;

namespace Sellaren.Layout.Boards.Pluto6.Format;

/// <summary>
/// IGT reel-band stops: the geometry of a linked reel's art band, carried by value so
/// the preview and the render stages read one definition.
/// </summary>
public static class ReelBandCut
{
    /// <summary>
    /// The source rectangle of one stop in the IGT N·W × H reel-band concatenation.
    /// Delegates to <see cref="ReelBandStops"/>, the one definition of the layout,
    /// so the preview and the conveyance are the same arithmetic by construction.
    /// </summary>
    public static (int X, int Y, int Width, int Height) StopRectangle(
        int width, int height, int stop, int stops, bool horizontal)
    {
        return ReelBandStops.StopRectangle(width, height, stop, stops, horizontal);
    }

    /// <summary>
    /// The stop of the band shown at a given slot: the slot minus the band's start,
    /// wrapped modulo the number of stops, so it is defined for every slot.
    /// </summary>
    public static int StopAtSlot(int slot, int bandStart, int stops)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(stops);
        // Widening to long keeps slot minus bandStart from overflowing. The second modulo lifts a
        // negative remainder into 0..stops-1. For example, slot 1, start 3 and 5 stops give -2 % 5
        // = -2, then +5 = 3, then % 5 = 3.
        return (int)((((long)slot - bandStart) % stops + stops) % stops);
    }

    /// <summary>
    /// The band element's scale and offset for one stop, in units of the cell:
    ///
    /// <list type="bullet">
    /// <item>Horizontal layouts: sx = N, sy = 1, offset = (-stop, 0).</item>
    /// <item>Vertical layouts: sx = 1, sy = N, offset = (0, -stop).</item>
    /// </list>
    /// </summary>
    public static (double ScaleX, double ScaleY, double OffsetX, double OffsetY) StopTransform(
        int stop, int stops, bool horizontal)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(stops);
        // For stop 2 of 5 laid out horizontally, the band is scaled to five cells wide and shifted
        // two cells left, so stop 2 fills the cell. The stop is not range-checked here.
        var (scaleX, scaleY, offsetX, offsetY) = horizontal
            ? (stops, 1, -stop, 0)
            : (1, stops, 0, -stop);
        return (
            scaleX,
            scaleY,
            offsetX,
            offsetY);
    }
}
