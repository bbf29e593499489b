using System.Text.Json.Serialization;

namespace Sellaren.Layout;

/// <summary>
/// Rectangle of a lamp grid that a layout element covers.
/// </summary>
/// <remarks>
/// Coordinates are fractions of the parent layout, so the same layout works on grids of any
/// size. <see cref="IsEmpty"/> returns true when the rectangle cannot contain a lamp.
/// </remarks>
public sealed record LampCell
{
    private readonly double _x;
    private readonly double _y;
    private readonly double _width;
    private readonly double _height;

    /// <summary>Horizontal start, as a fraction of the grid width from the left edge.</summary>
    public double X
    {
        get => _x;
        // Each value is clamped on its own, so X 0.8 with Width 0.5 is kept and reaches past the
        // right edge.
        init => _x = Fraction(value);
    }

    /// <summary>Vertical start, as a fraction of the grid height from the top edge.</summary>
    public double Y
    {
        get => _y;
        init => _y = Fraction(value);
    }

    /// <summary>Horizontal extent, as a fraction of the grid width.</summary>
    public double Width
    {
        get => _width;
        init => _width = Fraction(value);
    }

    /// <summary>Vertical extent, as a fraction of the grid height.</summary>
    public double Height
    {
        get => _height;
        init => _height = Fraction(value);
    }

    /// <summary>True when this rectangle has no area inside a lamp grid.</summary>
    [JsonIgnore]
    public bool IsEmpty => Width <= 0d || Height <= 0d || X >= 1d || Y >= 1d;

    /// <summary>Clamps imported coordinates and sizes to a valid 0..1 grid fraction.</summary>
    private static double Fraction(double value)
    {
        // NaN and both infinities become 0, so positive infinity yields 0 rather than 1.
        if (!double.IsFinite(value))
        {
            return 0d;
        }

        // Out-of-range values snap to the nearest edge: -0.2 becomes 0 and 1.5 becomes 1.
        return Math.Clamp(value, 0d, 1d);
    }
}
