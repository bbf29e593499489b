namespace Sellaren.Core.Devices.Fitment;

/// <summary>
/// Where a device is wired: the interface it is on and each role's point
/// ("coils" = "ic6.pb.low", "lines.20" = "aux2:0x40"), nested names joined by dots.
/// </summary>
public sealed record DeviceConnection(string Interface, IReadOnlyDictionary<string, string> Points)
{
    /// <summary>A connection on an interface with the given points (none for a device that needs none);
    /// a role given twice (two coin lines of one value) keeps its first point.</summary>
    public static DeviceConnection Of(string @interface, params (string Role, string Point)[] points)
        => new(@interface, points.DistinctBy(p => p.Role).ToDictionary(p => p.Role, p => p.Point, StringComparer.Ordinal));

    /// <summary>The point a role is wired to, or null when the role is not wired.</summary>
    public string? Point(string role) => Points.TryGetValue(role, out var point) ? point : null;
}
