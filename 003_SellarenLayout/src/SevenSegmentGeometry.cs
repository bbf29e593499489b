namespace Sellaren.Layout;

/// <summary>
/// The seven-segment display's geometry, in design units: one digit's outlines lie in a cell
/// <see cref="DesignWidth"/> wide and <see cref="DesignHeight"/> high, and a digit drawn at the
/// default size takes a slot of <see cref="SlotWidth"/> by <see cref="SlotHeight"/> with
/// <see cref="SlotMargin"/> on either side.
/// </summary>
public static class SevenSegmentGeometry
{
    /// <summary>A cell's width, in design units.</summary>
    public const double DesignWidth = 112;

    /// <summary>A cell's height, in design units.</summary>
    public const double DesignHeight = 180;

    /// <summary>How much of a cell a digit spans: <c>0.2111111111111111</c>.</summary>
    public const double DigitScale = 38.0 / DesignHeight;

    /// <summary>A digit's height at the default size, in design units: 38.</summary>
    public const double SlotHeight = 38;

    /// <summary>A digit's width at the default size, in design units: 24.</summary>
    public const double SlotWidth = 24;

    /// <summary>The margin on each side of a digit slot, in design units.</summary>
    public const double SlotMargin = 2;

    /// <summary>The radius of the decimal point, in design units.</summary>
    public const double PointRadius = 9;

    /// <summary>Where the decimal point's centre sits within the cell, in design units.</summary>
    public static readonly (double X, double Y) PointCentre = (107, 169);

    // Segments a b c d e f g.
    private static readonly double[][] Outlines =
    [
        [25, 0, 87, 0, 100, 13, 87, 26, 25, 26, 12, 13],
        [88, 24, 112, 38, 112, 84, 99, 98, 86, 84, 86, 38],
        [88, 96, 112, 110, 112, 156, 99, 180, 86, 156, 86, 110],
        [25, 154, 87, 154, 100, 167, 87, 180, 25, 180, 12, 167],
        [00, 96, 26, 110, 26, 156, 13, 180, 00, 156],
        [00, 24, 26, 38, 26, 84, 13, 98, 00, 84],
        [25, 77, 87, 77, 100, 90, 87, 103, 25, 103, 12, 90],
    ];

    /// <summary>A digit's segment outline as (x, y) design points, in design units.</summary>
    public static IReadOnlyList<(double X, double Y)> Segment(int segment)
    {
        // Segments are indexed 0-6 for a to g, matching the seven rows of Outlines and IsLit's bit
        // order; anything else throws rather than reading past the table.
        ArgumentOutOfRangeException.ThrowIfNegative(segment);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(segment, 6);
        var outline = Outlines[segment];
        // Each row is flat x, y pairs: six points for the hexagonal bars, five for e and f, whose
        // left edge lies flat at x = 0.
        var points = new (double X, double Y)[outline.Length / 2];
        for (var point = 0; point < points.Length; point++)
        {
            // For segment a, the pairs (25, 0) and (87, 0) give the bar's top edge.
            points[point] = (outline[2 * point], outline[(2 * point) + 1]);
        }

        // A new array each call, so writing into it leaves Outlines untouched.
        return points;
    }

    /// <summary>Whether a digit segment (0-6) is lit in a segment byte: bit 6 is segment a, bit 0 segment g.</summary>
    public static bool IsLit(byte value, int segment) => (value & (1 << (6 - segment))) != 0;

    /// <summary>A value's width at the default digit size, in design units: each digit's slot and its margins.</summary>
    public static double RowWidth(int digits) => Math.Max(1, digits) * (SlotWidth + (2 * SlotMargin));
}
