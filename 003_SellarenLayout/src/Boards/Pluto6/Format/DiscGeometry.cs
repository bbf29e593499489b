namespace Sellaren.Layout.Boards.Pluto6.Format;

/// <summary>
/// The rotation arithmetic every drawing path of a disc must agree about, kept in one place so a
/// test pins it once.
/// </summary>
public static class DiscGeometry
{
    /// <summary>
    /// The angular pitch of a slot, in degrees; zero when there are no symbols.
    /// </summary>
    public static double SlotDegrees(int symbolCount) =>
        symbolCount <= 0 ? 0 : 360.0 / symbolCount;

    /// <summary>
    /// The angular <i>offset</i> of the printed slot <paramref name="slot"/>, in cw-positive
    /// degrees, normalised into [0, 360).
    /// </summary>
    public static double PrintedSlotDegrees(int slot, bool anticlockwise, int symbolCount) =>
        Normalise((anticlockwise ? -1 : 1) * slot * SlotDegrees(symbolCount));

    /// <summary>
    /// Where the lamp band sits: <c>Normalise(pointer + position × pitch)</c>.
    /// </summary>
    public static double LampSlotDegrees(double pointerDegrees, double position, int symbolCount) =>
        Normalise(pointerDegrees + position * SlotDegrees(symbolCount));

    /// <summary>
    /// The disc angle that brings <paramref name="paintIndex"/>, less
    /// <paramref name="scrollFraction"/> of a slot, to the pointer; zero when there are no symbols.
    /// </summary>
    public static double Angle(
        double pointerDegrees, bool anticlockwise, int paintIndex, double scrollFraction, int symbolCount) =>
        symbolCount < 1
            ? 0
            : Normalise(pointerDegrees - (anticlockwise ? -1 : 1) * (paintIndex - scrollFraction)
                                              * SlotDegrees(symbolCount));

    /// <summary>The side of the largest whole square that fits the box with two units to spare,
    /// never negative.</summary>
    public static double Side(double boxWidth, double boxHeight) =>
        Math.Max(0, Math.Floor(Math.Min(boxWidth, boxHeight) - 2));

    /// <summary>Into [0, 360).</summary>
    public static double Normalise(double degrees)
    {
        // C# % keeps the dividend's sign, so -30 stays -30 here and becomes 330 below; 720 gives
        // 0.
        var wrapped = degrees % 360;
        return wrapped < 0 ? wrapped + 360 : wrapped;
    }
}
