namespace Sellaren.Core.Devices.Fitment;

/// <summary>The devices one board carries, in fitment order.</summary>
public sealed record BoardFitment(IReadOnlyList<DeviceSpec> Devices)
{
    /// <summary>The first device of a kind, or null when the board carries none.</summary>
    public DeviceSpec? First(DeviceKind kind) => Devices.FirstOrDefault(d => d.Kind == kind);

    /// <summary>Every device of a kind, in fitment order.</summary>
    public IEnumerable<DeviceSpec> OfKind(DeviceKind kind) => Devices.Where(d => d.Kind == kind);
}
