/*
 * Answers the MPU4 Plasma board's fitment questions by passing each one to the MPU4 catalogue
 * singleton. Defaults and resolution unwrap a plasma set to its MPU4 profile; any other set, or
 * null, goes to the MPU4 catalogue with no set.
 */
using Sellaren.Core.Boards.Mpu4;
using Sellaren.Core.Devices.Fitment;
using Sellaren.Layout.Boards.Mpu4;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Devices;

namespace Sellaren.Layout.Boards.Mpu4Plasma;

/// <summary>
/// The MPU4 Plasma board's catalogue: its device kinds, interfaces, points and
/// checks are the MPU4's, and its defaults and resolution are the MPU4's for the
/// set's MPU4 profile.
/// </summary>
public sealed class Mpu4PlasmaDeviceCatalogue : IDeviceCatalogue
{
    public static Mpu4PlasmaDeviceCatalogue Instance { get; } = new();

    private static readonly Mpu4DeviceCatalogue Mpu4 = Mpu4DeviceCatalogue.Instance;

    /// <summary>
    /// The private constructor makes Instance the only instance.
    /// </summary>
    private Mpu4PlasmaDeviceCatalogue() { }

    public string Board => "mpu4plasma";
    public IReadOnlyList<DeviceKind> Kinds => Mpu4.Kinds;
    public IReadOnlyList<string> Interfaces(DeviceKind kind) => Mpu4.Interfaces(kind);
    public IReadOnlyList<ConnectionPoint> Points(DeviceKind kind, string iface) => Mpu4.Points(kind, iface);

    /// <summary>
    /// Looks in the set's default fitment for the first device of this kind, whatever its
    /// interface, and asks the MPU4 catalogue without a set only when there is none.
    /// </summary>
    public DeviceFitment? Default(DeviceKind kind, string iface, IBoardSet? set) =>
        DefaultFitment(set).Devices.FirstOrDefault(d => d.Kind == kind)
        ?? Mpu4.Default(kind, iface, null);

    /// <summary>
    /// The cast calls the interface member, which takes a set, and passes null to it.
    /// </summary>
    public CabinetFitment DefaultFitment(IBoardSet? set) =>
        set is Mpu4PlasmaBoardSet plasma ? Mpu4.DefaultFitment(plasma.Profile.Mpu4) : ((IDeviceCatalogue)Mpu4).DefaultFitment(null);

    public FitmentIssue? Validate(DeviceFitment device) => Mpu4.Validate(device);

    public BoardFitment? Resolve(CabinetFitment fitment, IBoardSet? set) =>
        set is Mpu4PlasmaBoardSet plasma ? Mpu4.Resolve(fitment, plasma.Profile.Mpu4) : ((IDeviceCatalogue)Mpu4).Resolve(fitment, null);
}
