using Sellaren.Core.Devices.Fitment;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Devices;
using Sellaren.Layout.Boards.Mpu4;

namespace Sellaren.Layout.Boards.Mpu4Video;

/// <summary>The MPU-4 Video cabinet's devices: its MPU-4's, as a cabinet without reels.</summary>
public sealed class Mpu4VideoDeviceCatalogue : IDeviceCatalogue
{
	/// <summary>The single instance — the cabinet's devices have no per-machine state.</summary>
	public static Mpu4VideoDeviceCatalogue Instance { get; } = new();

    /// <summary>
    /// Private: Instance is the only catalogue of this board.
    /// </summary>
    private Mpu4VideoDeviceCatalogue()
    {
    }

    /// <summary>
    /// Kinds, interfaces, points and validation are the MPU-4's unchanged. Only the cabinet
    /// differs.
    /// </summary>
    private static readonly IDeviceCatalogue Mpu4 = Mpu4DeviceCatalogue.Instance;

	public string Board => Mpu4VideoBoardSet.BoardKey;

	public IReadOnlyList<DeviceKind> Kinds => Mpu4.Kinds;

    public IReadOnlyList<string> Interfaces(DeviceKind kind) => Mpu4.Interfaces(kind);

    public IReadOnlyList<ConnectionPoint> Points(DeviceKind kind, string iface) => Mpu4.Points(kind, iface);

    /// <summary>
    /// The kind's device from the cabinet's default fitment, else the MPU-4 default for no
    /// particular set.
    /// </summary>
    public DeviceFitment Default(DeviceKind kind, string iface, IBoardSet set) =>
        DefaultFitment(set).Devices.FirstOrDefault(d => d.Kind == kind) ?? Mpu4.Default(kind, iface, null);

    public CabinetFitment DefaultFitment(IBoardSet set) =>
        Mpu4DeviceCatalogue.Instance.DefaultFitment(Cabinet(CoinMechOf(set)));

    public static BoardFitment DefaultSpecs(string? coinMech = null) => Mpu4DeviceCatalogue.Instance.DefaultSpecs(Cabinet(coinMech));

    public FitmentIssue? Validate(DeviceFitment device) => Mpu4.Validate(device);

    public BoardFitment Resolve(CabinetFitment fitment, IBoardSet set) =>
        Mpu4DeviceCatalogue.Instance.Resolve(fitment, Cabinet(CoinMechOf(set)));

    /// <summary>
    /// Any other kind of set gets a null coin mech, and with it the MPU-4 default.
    /// </summary>
    private static string? CoinMechOf(IBoardSet set) => set is Mpu4VideoBoardSet video ? video.Profile.CoinMech : null;

    /// <summary>The MPU-4 Video cabinet as the MPU-4 catalogue sees it: no reels, and the set's coin mech.</summary>
    private static Mpu4Profile Cabinet(string? coinMech) =>
        new() { ProgramRomSha1 = "00", Reels = 0, CoinMech = coinMech };
}
