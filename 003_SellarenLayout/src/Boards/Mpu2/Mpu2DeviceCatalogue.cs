using Sellaren.Core.Boards.Mpu2.Binding;
using Sellaren.Core.Devices.Fitment;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Devices;

namespace Sellaren.Layout.Boards.Mpu2;

/// <summary>
/// The connection points each MPU2 device offers, and validation
/// against them. The connector names are <see cref="Mpu2Connections"/>'.
///
/// A reel carries both the stoppers the MPU drives and the optos it
/// reads. A slide is driven through the triacs. A coin mech has nothing
/// to drive and one line per coin.
///
/// Settings are as <see cref="Mpu2Fitment"/> reads them. The defaults
/// come from the set's profile, and a settings value replaces the whole
/// device.
/// </summary>
public sealed class Mpu2DeviceCatalogue : IDeviceCatalogue
{
    /// <summary>
    /// One shared instance; the private constructor keeps it the only one.
    /// </summary>
    public static Mpu2DeviceCatalogue Instance { get; } = new();
    private Mpu2DeviceCatalogue() { }

    public string Board => "mpu2";

    private static readonly DeviceKind[] CarriedKinds =
        [DeviceKind.Reel, DeviceKind.Hopper, DeviceKind.CoinMech, DeviceKind.Lamps];

    public IReadOnlyList<DeviceKind> Kinds => CarriedKinds;

    /// <summary>
    /// Indexed by reel position, so there must be an entry for every entry in
    /// Mpu2Connections.ReelLines. Reel 1 drives through quad 1, and reels 2 to 6 run down from quad
    /// 6.
    /// </summary>
    private static readonly string[] ReelDrives =
        ["quad 1, latch 0", "quad 6, latch 6", "quad 5, latch 5", "quad 4, latch 4", "quad 3, latch 3", "quad 2, latch 2"];

    public IReadOnlyList<string> Interfaces(DeviceKind kind) => kind switch
    {
        DeviceKind.CoinMech => ["coinLines"],
        DeviceKind.Lamps => ["relaySwitched"],
        DeviceKind.Reel => ["fourLine"],
        DeviceKind.Hopper => ["slide"],
        _ => [],
    };

    public IReadOnlyList<ConnectionPoint> Points(DeviceKind kind, string iface)
    {
        // An interface the kind does not offer yields no points rather than throwing.
        if (!Interfaces(kind).Contains(iface)) return [];
        // Only Lamps reaches the last arm, because every other kind returns early above.
        return kind switch
        {
            DeviceKind.Reel => [
                .. Mpu2Connections.ReelLines.Select((p, i) => new ConnectionPoint(
                    "coils", p, ConnectionDirection.Output, $"Reel {i + 1} lines, {ReelDrives[i]}", false)),
                .. Mpu2Connections.ReelOptos.Select((p, i) => new ConnectionPoint(
                    "index", p, ConnectionDirection.Input, $"$2004 PA{i}", false)),
            ],
            DeviceKind.Hopper => Enumerable.Range(0, 14).Select(i => new ConnectionPoint(
                "motor", Mpu2Connections.TriacPoint(i), ConnectionDirection.Output,
                $"Triac {i} (latch {i / 7}, $2000 PB{i % 7})", false)).ToArray(),
            DeviceKind.CoinMech => Mpu2Connections.CoinLinePoints.Select((p, i) => new ConnectionPoint(
                "lines", p, ConnectionDirection.Input, CoinLineNames[i], false)).ToArray(),
            _ => [new ConnectionPoint("drive", "lamps", ConnectionDirection.Output,
                "$2004 port B, the C2 lamp lines and $4000 port B, through the lamp relay", false)],
        };
    }

    /// <summary>
    /// Follows the order of Mpu2Connections.CoinLinePoints, one name per line, so there can be at
    /// most four lines.
    /// </summary>
    private static readonly string[] CoinLineNames = ["coin0", "coin1", "coin2", "coin3"];

    public DeviceFitment Default(DeviceKind kind, string iface, IBoardSet set) =>
        DeviceCatalogueSupport.ToJson(DefaultSpecs(set).First(kind) ?? GenericSpec(kind), Mpu2Fitment.Timing);

    public CabinetFitment DefaultFitment(IBoardSet set) =>
        new CabinetFitment(DefaultSpecs(set).Devices.Select(d => DeviceCatalogueSupport.ToJson(d, Mpu2Fitment.Timing)).ToArray());

    /// <summary>
    /// What a set's configuration gives. A set without its own profile
    /// gets the standard coins.
    /// </summary>
    public BoardFitment DefaultSpecs(IBoardSet set) => set is Mpu2BoardSet m2
        ? DefaultSpecs(m2.Profile)
        : DefaultSpecs(new Mpu2Profile { ProgramRomSha1 = string.Empty, Coins = Mpu2ProfileGenerator.StandardCoins });

    /// <summary>
    /// The same defaults, from a profile.
    /// </summary>
    public BoardFitment DefaultSpecs(Mpu2Profile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);

        var configuration = new Sellaren.Core.Boards.Mpu2.Mpu2Configuration
        {
            ProgramRom = [[0]],
            Reels = profile.Reels,
            ReelOptoWindows = profile.ReelOptos?.Select(r => (r.Start, r.End)).ToArray(),
            ReelSteps = profile.ReelOptos?.Select(r => r.Steps).ToArray(),
            ReelPositions = profile.ReelPositions,
            SlidePence = profile.SlidePence,
            Coins = profile.CoinLines(),
        };
        return Mpu2Fitment.Default(configuration);
    }

    public FitmentIssue? Validate(DeviceFitment device)
    {
        ArgumentNullException.ThrowIfNull(device);
        // Roles starting with "lines." pass the shared check and are checked against the coin
        // lines below.
        var guard = DeviceCatalogueSupport.Validate(this, device, "MPU2", role => role.StartsWith("lines.", StringComparison.Ordinal));
        if (guard is not null) return guard;

        foreach (var (role, point) in device.ToConnection().Points)
        {
            // A wiring role must resolve to coin0 to coin3. Other roles are left to the shared
            // check.
            if (role.StartsWith("lines.", StringComparison.Ordinal) && Mpu2Connections.CoinLine(point) < 0)
                return new FitmentIssue(device.Id, $"'{role}' must name a coin line, coin0 to coin3.");
        }

        // Null means the device fits.
        return null;
    }

    /// <summary>
    /// Resolve typed devices to the fitment the board consumes. A device
    /// that does not fit raises rather than being skipped.
    ///
    /// Each device's settings are read over its default from
    /// <see cref="DefaultSpecs(IBoardSet)"/>.
    /// </summary>
    public BoardFitment Resolve(CabinetFitment fitment, IBoardSet set)
    {
        ArgumentNullException.ThrowIfNull(fitment);
        // The defaults are worked out once and shared by every device in the fitment.
        var defaults = DefaultSpecs(set);
        var specs = new List<DeviceSpec>();
        foreach (var device in fitment.Devices)
        {
            var issue = Validate(device);
            // The first device that does not fit aborts the whole resolve, so no partial fitment
            // is returned.
            if (issue is not null) throw new InvalidDataException($"{issue.DeviceId}: {issue.Message}");
            var connection = device.ToConnection();

            // The settings, with the wiring folded in where the device has
            // any. A coin mech's wiring is named per line.
            var settings = DeviceCatalogueSupport.ReadSettings(device,
                defaults.First(device.Kind) ?? GenericSpec(device.Kind), Mpu2Fitment.Timing);
            // Only a coin mech has its lines mapped to port bits, through CoinLine.
            if (settings is Sellaren.Core.Devices.CoinMechs.CoinMechSettings)
                settings = DeviceCatalogueSupport.WireCoins(device, (Sellaren.Core.Devices.CoinMechs.CoinMechSettings)settings, connection, CoinLine);

            specs.Add(new DeviceSpec(device.Id, device.Kind, settings, connection));
        }
        return new BoardFitment(specs);
    }

    private static PortBit? CoinLine(string point)
    {
        var line = Mpu2Connections.CoinLine(point);
        // Line n is bit n of port 0. Coin2, for example, gives mask 0x04. Lines run from 0 to 3,
        // so the mask fits in a byte.
        return line < 0 ? null : new PortBit(0, (byte)(1 << line));
    }

    /// <summary>
    /// A default for a kind the set named nothing of.
    /// </summary>
    private static DeviceSpec GenericSpec(DeviceKind kind) => kind switch
    {
        DeviceKind.Reel => Mpu2Fitment.Reel(0, null, 96, 0),
        DeviceKind.Hopper => Mpu2Fitment.Slide(3, 10),
        DeviceKind.CoinMech => Mpu2Fitment.CoinMech(Mpu2ProfileGenerator.StandardCoins.Select(c => (c.Line, c.Pence))),
        DeviceKind.Lamps => Mpu2Fitment.Lamps(),
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "The MPU2 does not carry this kind."),
    };
}
