namespace Sellaren.Layout;

/// <summary>The reel disc's angular slot layout, exposed separately from the bitmap render.</summary>
public static class DiscGeometry
{
    /// <summary>Angular width of one printed slot: 360° divided by the symbol count.</summary>
    public static double SlotDegrees(int symbolCount)
    {
        // A zero or negative count gives 0, so every slot collapses onto the pointer.
        if (symbolCount <= 0) return 0;
        return 360.0 / symbolCount;
    }

    /// <summary>
    /// Angle for one symbol position. Position <c>0</c> sits at the pointer, <c>1</c> is
    /// one slot along the spin direction, <c>-1</c> one slot the other way.
    ///
    /// The step uses the <em>exact</em> slot width, not a whole-degree rounding of it.
    /// </summary>
    public static double AngleFor(
        double pointerDegrees,
        bool anticlockwise,
        double symbolUnderPointer,
        int symbolCount)
    {
        // NaN/±infinity positions and an empty reel degrade to 0.
        if (symbolCount < 1 || !double.IsFinite(symbolUnderPointer)) return 0;

        var direction = anticlockwise ? -1 : 1;
        // Example: pointer 90, 12 symbols, position 1 gives 60 clockwise and 120 anticlockwise.
        return Normalise(pointerDegrees - direction * symbolUnderPointer * SlotDegrees(symbolCount));
    }

    /// <summary>
    /// <paramref name="scrollFraction"/> is the reel's fractional scroll in symbols, and may
    /// be negative or exceed <paramref name="symbolCount"/>; it is <em>not</em> a 0..1
    /// fraction.
    /// </summary>
    public static double Angle(
        double pointerDegrees,
        bool anticlockwise,
        int paintIndex,
        double scrollFraction,
        int symbolCount)
    {
        // Example: paint index 2 with scroll 0.5 sits at position 1.5.
        return AngleFor(pointerDegrees, anticlockwise, paintIndex - scrollFraction, symbolCount);
    }

    /// <summary>The pointer-relative angle of absolute printed slot <paramref name="slot"/>.</summary>
    public static double PrintedSlotDegrees(int slot, bool anticlockwise, int symbolCount)
    {
        return Normalise((anticlockwise ? -1 : 1) * slot * SlotDegrees(symbolCount));
    }

    /// <summary>
    /// Disc angle of a discrete paint position: position <c>0</c> sits at the pointer,
    /// each further step one slot along the disc — a slot is <c>360 / symbols</c> of the
    /// circle, which is not a whole number of degrees.
    /// </summary>
    public static double LampSlotDegrees(double pointerDegrees, double position, int symbolCount)
    {
        // Direction is never applied here; positions always add to the pointer angle.
        return Normalise(pointerDegrees + position * SlotDegrees(symbolCount));
    }

    public static double Side(double boxWidth, double boxHeight, double rim = 2)
    {
        // Example: a 101.5 by 80 box with rim 2 gives 78. The result is never negative.
        return Math.Max(0, Math.Floor(Math.Min(boxWidth, boxHeight) - rim));
    }

    public static double Normalise(double degrees)
    {
        // % keeps the sign of the dividend, so -30 becomes 330 and 720 becomes 0.
        var value = degrees % 360;
        return value < 0 ? value + 360 : value;
    }
}
