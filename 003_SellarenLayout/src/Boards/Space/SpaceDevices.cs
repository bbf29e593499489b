using Sellaren.Core.Boards.Space;
using Sellaren.Core.Boards.Space.Binding;
using Sellaren.Core.Devices.CoinMechs;
using Sellaren.Core.Devices.Fitment;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Devices;

namespace Sellaren.Layout.Boards.Space;

/// <summary>
/// One coin line of a spACE cabinet: <c>Line</c> is the line's index;
/// <c>Pence</c> is the price the line scores.
/// </summary>
public sealed record SpaceCoinProfile(int Line, int Pence);

/// <summary>
/// The spACE board's device catalogue: reel controller outputs, autoplay tubes,
/// a parallel-line coin mech bank, lamps, RAM-driven LED digits and DIP banks.
/// Validation and hardware binding delegate to the shared rules and
/// <see cref="SpaceFitment"/> so the maps and their fallbacks have one home.
/// </summary>
public sealed class SpaceDeviceCatalogue : IDeviceCatalogue
{
    /// <summary>
    /// A single shared instance; the constructor is private, so all callers use this one catalogue.
    /// </summary>
    public static SpaceDeviceCatalogue Instance { get; } = new();

    public string Board => SpaceBoardSet.BoardKey;

    private static readonly DeviceKind[] CarriedKinds =
        [DeviceKind.CoinMech, DeviceKind.Lamps, DeviceKind.Reel, DeviceKind.Hopper, DeviceKind.SegmentDisplay, DeviceKind.DipBank];

    private SpaceDeviceCatalogue()
    {
    }

    public IReadOnlyList<DeviceKind> Kinds => CarriedKinds;

    public IReadOnlyList<string> Interfaces(DeviceKind kind) => kind switch
    {
        DeviceKind.Reel => ["reelController"],
        DeviceKind.Hopper => ["tube"],
        DeviceKind.CoinMech => ["parallelLines"],
        DeviceKind.Lamps => ["latched"],
        DeviceKind.SegmentDisplay => ["ramDigits"],
        DeviceKind.DipBank => ["dipBank"],
        _ => [],
    };

    public IReadOnlyList<ConnectionPoint> Points(DeviceKind kind, string iface)
    {
        // An interface this kind does not offer gives no points, rather than the points of another
        // interface.
        if (!Interfaces(kind).Contains(iface)) return [];
        return kind switch
        {
            // One unit per reel controller output.
            DeviceKind.Reel => SpaceConnections.ReelUnits.Select((p, i) => new ConnectionPoint("unit", p,
                ConnectionDirection.Output, $"Reel controller output {i + 1}", false)).ToArray(),
            // One motor per tube, on output register B.
            DeviceKind.Hopper => SpaceConnections.Tubes.Select((p, i) => new ConnectionPoint("motor", p,
                ConnectionDirection.Output, $"Tube {i + 1}: output register B bit {i + 8}", false)).ToArray(),
            // Eight coin lines on input byte 4.
            DeviceKind.CoinMech => Enumerable.Range(0, 8).Select(i => new ConnectionPoint(
                "lines", SpaceConnections.CoinPoint(i),
                ConnectionDirection.Input, $"Input byte 4 bit {i} (input {32 + i})", false)).ToArray(),
            DeviceKind.Lamps => [new ConnectionPoint("drives", "drives",
                ConnectionDirection.Output, "The lamp drives at $31 and $32, strobed by $33", false)],
            DeviceKind.SegmentDisplay => [new ConnectionPoint("data", "ram1fc0",
                ConnectionDirection.Output, "RAM $1FC0-$1FDF, one byte a digit", false)],
            // The DIP banks expose no connection points.
            DeviceKind.DipBank => [],
            _ => [],
        };
    }

    /// <summary>
    /// Dips are answered before the spec lookup because GenericSpec has no case for them and would
    /// throw.
    /// </summary>
    public DeviceFitment Default(DeviceKind kind, string iface, IBoardSet set) =>
        kind == DeviceKind.DipBank
            ? DipBanks.Fitted("dip", 0)
            : DeviceCatalogueSupport.ToJson(DefaultSpecs(set).First(kind) ?? GenericSpec(kind),
                SpaceFitment.Timing);

    public CabinetFitment DefaultFitment(IBoardSet set)
    {
        // The dip banks ship carrying the profile's own DIP settings.
        return new CabinetFitment([
            .. DefaultSpecs(set).Devices.Select(d => DeviceCatalogueSupport.ToJson(d, SpaceFitment.Timing)),
            .. DipBanks.Defaults(DipValues(set))]);
    }

    /// <summary>
    /// A set that is not a spACE set, or has no profile, gets two banks of zero.
    /// </summary>
    private static byte[] DipValues(IBoardSet set) =>
        set is SpaceBoardSet { Profile: { } p } ? [(byte)p.Dip1, (byte)p.Dip2] : [0, 0];

    public BoardFitment DefaultSpecs(IBoardSet set) => set is SpaceBoardSet { Profile: { } p }
        ? DefaultSpecs(p)
        // Another board's set: a cabinet with only the known coin lines.
        : SpaceFitment.Default(new SpaceConfiguration
        {
            ProgramRom = new byte[1],
            Coins = SpaceKnownRamMaps.Coins.Select(c => ((byte)c.Line, c.Pence)).ToArray(),
        });


    public BoardFitment DefaultSpecs(SpaceProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        return SpaceFitment.Default(new SpaceConfiguration
        {
            ProgramRom = new byte[1],   // the steps already come off the profile
            Reels = profile.Reels,
            ReelSteps = profile.ReelSteps,
            TubePence = profile.Autoplay?.TubePence,
            Coins = profile.Coins(),
        });
    }

    public FitmentIssue? Validate(DeviceFitment device)
    {
        ArgumentNullException.ThrowIfNull(device);
        // Roles under "lines." are passed through here and checked below, where each must parse as
        // a coin line.
        var baseIssue = DeviceCatalogueSupport.Validate(this, device,
            "spACE", role => role.StartsWith("lines.", StringComparison.Ordinal));
        if (baseIssue is not null) return baseIssue;
        // Only the first bad coin line is reported.
        foreach (var (role, point) in device.ToConnection().Points)
            if (role.StartsWith("lines.", StringComparison.Ordinal)
                && !SpaceConnections.TryParseCoin(point, out _))
                return new FitmentIssue(device.Id, $"'{role}' must name a coin line such as coin4.");
        return null;
    }

    public BoardFitment Resolve(CabinetFitment fitment, IBoardSet set)
    {
        ArgumentNullException.ThrowIfNull(fitment);
        var fallback = DefaultSpecs(set);
        var specs = new List<DeviceSpec>();
        foreach (var device in fitment.Devices)
        {
            var issue = Validate(device);
            if (issue is not null) throw new InvalidDataException($"{issue.DeviceId}: {issue.Message}");
            // DIP banks carry no settings or connection to read, so they resolve on their own and
            // skip the rest of the loop.
            if (device.Kind == DeviceKind.DipBank) { specs.Add(DipBanks.Resolve(device)); continue; }
            var connection = device.ToConnection();
            object settings = DeviceCatalogueSupport.ReadSettings(device,
                fallback.First(device.Kind) ?? GenericSpec(device.Kind), SpaceFitment.Timing);
            // Coin binds to the mechs' physical lines, not their channels.
            if (settings is CoinMechSettings mech)
                settings = DeviceCatalogueSupport.WireCoins(device, mech, connection, CoinLine);
            specs.Add(new DeviceSpec(device.Id, device.Kind, settings, connection));
        }
        return new BoardFitment(specs);
    }

    /// <summary>coin1..coin8 name byte 4's lines, one bit each.</summary>
    private static PortBit? CoinLine(string point) =>
        SpaceConnections.TryParseCoin(point, out int bit) ? new PortBit(4, (byte)(1 << bit)) : null;

    /// <summary>
    /// Dips are never passed in here, because both callers branch on them first.
    /// </summary>
    private static DeviceSpec GenericSpec(DeviceKind kind) => kind switch
    {
        DeviceKind.Reel => SpaceFitment.Reel(0, 96),
        DeviceKind.Hopper => SpaceFitment.Tube(0, 0),
        DeviceKind.CoinMech => SpaceFitment.CoinMech(
            SpaceKnownRamMaps.Coins.Select(c => ((byte)c.Line, c.Pence))),
        DeviceKind.Lamps => SpaceFitment.Lamps(),
        DeviceKind.SegmentDisplay => SpaceFitment.Leds(),
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "The spACE board does not carry this kind."),
    };
}
