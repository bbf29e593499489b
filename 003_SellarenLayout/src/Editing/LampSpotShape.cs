namespace Sellaren.Layout.Editing;

/// <summary>
/// The lit area described by a lamp light's centre, elliptical radius and soft
/// edge, in normalised picture coordinates (0–1 across each axis).
///
/// These numbers are stored in an <c>.ufmz</c> and shared with the player, so the
/// edition form and the designer must work out exactly the same shape from the
/// same numbers. Writing the arithmetic once, here, is what guarantees that.
/// </summary>
public readonly record struct LampSpotShape(
    double CentreX,
    double CentreY,
    double UnitX,
    double UnitY,
    double Radius,
    double Feather)
{
    /// <summary>Half of the horizontal axis, in normalised picture units.</summary>
    public double RadiusX => Radius * UnitX;

    /// <summary>Half of the vertical axis, in normalised picture units.</summary>
    public double RadiusY => Radius * UnitY;

    /// <summary>
    /// The radius at which the lamp is at full brightness: its solid core, inside the
    /// soft edge that runs out to <see cref="Radius"/>.
    /// </summary>
    public double InnerRadius => Radius * (1 - Feather);

    /// <summary>Half of the core's horizontal axis, in normalised picture units.</summary>
    public double InnerRadiusX => InnerRadius * UnitX;

    /// <summary>Half of the core's vertical axis, in normalised picture units.</summary>
    public double InnerRadiusY => InnerRadius * UnitY;

    /// <summary>
    /// How far a point lies from the centre, with the ellipse mapped to the unit
    /// circle: 0 at the centre, 1 on the boundary, greater outside it.
    /// </summary>
    public double Reach(double x, double y)
    {
        // A unit of zero or less drops that axis from the distance, which avoids dividing by zero;
        // every point along it then counts as level with the centre.
        double dx = UnitX > 0 ? (x - CentreX) / UnitX : 0;
        double dy = UnitY > 0 ? (y - CentreY) / UnitY : 0;
        // Offsets are divided by the unit only, not by Radius, so the result is in Radius's units.
        // With UnitX 0.5 and CentreX 0.4, x 0.6 gives dx 0.4.
        return Math.Sqrt(dx * dx + dy * dy);
    }
}
