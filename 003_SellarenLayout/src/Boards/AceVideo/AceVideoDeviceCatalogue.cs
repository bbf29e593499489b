using Sellaren.Core.Boards.AceVideo;
using Sellaren.Core.Boards.AceVideo.Binding;
using Sellaren.Core.Devices.CoinMechs;
using Sellaren.Core.Devices.Fitment;
using Sellaren.Core.Money;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Devices;

namespace Sellaren.Layout.Boards.AceVideo;

/// <summary>
/// What an ACE Video cabinet is carrying: the solenoid tubes behind the latch at $A004, the
/// coin inputs it reads, and the lamp latches at $A000 and $A001.
/// </summary>
public sealed class AceVideoDeviceCatalogue : IDeviceCatalogue
{
    /// <summary>The three kinds of device an ACE Video cabinet carries.</summary>
    private static readonly DeviceKind[] CarriedKinds = [DeviceKind.Hopper, DeviceKind.CoinMech, DeviceKind.Lamps];

    /// <summary>
    /// The constructor is private so Instance stays the only catalogue.
    /// </summary>
    private AceVideoDeviceCatalogue()
    {
    }

    /// <summary>The one catalogue an ACE Video board has: its devices do not change between builds.</summary>
    public static AceVideoDeviceCatalogue Instance { get; } = new();

    /// <inheritdoc />
    public string Board => AceVideoBoardSet.BoardKey;

    /// <inheritdoc />
    public IReadOnlyList<DeviceKind> Kinds => CarriedKinds;

    /// <inheritdoc />
    public IReadOnlyList<string> Interfaces(DeviceKind kind) => kind switch
    {
        DeviceKind.Hopper => ["tube"],
        DeviceKind.CoinMech => ["parallelLines"],
        DeviceKind.Lamps => ["latched"],
        _ => [],
    };

    /// <inheritdoc />
    public IReadOnlyList<ConnectionPoint> Points(DeviceKind kind, string iface)
    {
        // An interface the kind does not offer yields no points rather than throwing.
        if (!Interfaces(kind).Contains(iface)) return [];
        return kind switch
        {
            DeviceKind.Hopper => [.. AceVideoConnections.Tubes.Select(
                (name, i) => new ConnectionPoint("motor", name, ConnectionDirection.Output, $"Solenoid latch $A004 bit {i}"))],
            DeviceKind.CoinMech => [.. Enumerable.Range(0, 8).Select(
                i => new ConnectionPoint("lines", AceVideoConnections.CoinPoint(i), ConnectionDirection.Input, $"IN2 bit {i} (input {16 + i})"))],
            _ => [new ConnectionPoint("drives", "a000",
                ConnectionDirection.Output, "The lamp latches at $A000 and $A001")],
        };
    }

    /// <inheritdoc />
    public DeviceFitment Default(DeviceKind kind, string iface, IBoardSet set)
        => DefaultSpecs(set).First(kind) is { } device
            ? DeviceCatalogueSupport.ToJson(device, AceVideoFitment.Timing)
            : DeviceCatalogueSupport.ToJson(GenericSpec(kind), AceVideoFitment.Timing);

    /// <inheritdoc />
    public CabinetFitment DefaultFitment(IBoardSet set)
        => new(DefaultSpecs(set).Devices.Select(d => DeviceCatalogueSupport.ToJson(d, AceVideoFitment.Timing)).ToArray());

    /// <summary>
    /// The fitment an ACE Video has by default from its set: what its profile says it carries,
    /// or, for a set that is no ACE Video set, the coin mechs of the known RAM maps.
    /// </summary>
    public BoardFitment DefaultSpecs(IBoardSet set)
    {
        if (set is not AceVideoBoardSet ace)
        {
            // A set that is not ACE Video has no profile, so its coin mechs come from the known
            // RAM maps. The one-byte ROMs only fill the required fields.
            var generic = new AceVideoConfiguration
            {
                ProgramRom = new byte[1],
                GraphicsRom = new byte[1],
                Coins = AceVideoKnownRamMaps.Coins.Select(c => ((byte)c.Line, c.Pence)).ToArray(),
            };
            return AceVideoFitment.Default(generic);
        }
        return DefaultSpecs(ace.Profile);
    }

    /// <summary>The fitment a set's profile says the cabinet carries.</summary>
    public BoardFitment DefaultSpecs(AceVideoProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        return AceVideoFitment.Default(new AceVideoConfiguration
        {
            ProgramRom = new byte[1],
            GraphicsRom = new byte[1],
            TubePence = profile.TubePence(),
            Coins = profile.Coins(),
        });
    }

    /// <inheritdoc />
    public FitmentIssue? Validate(DeviceFitment device)
    {
        ArgumentNullException.ThrowIfNull(device);
        // The shared check is told that roles starting with "lines." are allowed. Each such role
        // must then name a parseable coin line, or the device is rejected.
        if (DeviceCatalogueSupport.Validate(this, device, "ACE Video", r => r.StartsWith("lines.", StringComparison.Ordinal)) is { } issue)
            return issue;

        foreach (var (role, point) in device.ToConnection().Points)
            if (role.StartsWith("lines.", StringComparison.Ordinal) && !AceVideoConnections.TryParseCoin(point, out _))
                return new FitmentIssue(device.Id, $"'{role}' must name a coin line such as coin0.");
        return null;
    }

    /// <inheritdoc />
    /// <exception cref="ArgumentNullException"><paramref name="fitment"/> is null.</exception>
    /// <exception cref="InvalidDataException">The fitment asks for something this board does not carry.</exception>
    public BoardFitment Resolve(CabinetFitment fitment, IBoardSet set)
    {
        ArgumentNullException.ThrowIfNull(fitment);
        var defaults = DefaultSpecs(set);
        var specs = new List<DeviceSpec>();
        foreach (var device in fitment.Devices)
        {
            // The first invalid device throws, so no partial fitment is ever returned.
            if (Validate(device) is { } issue)
                throw new InvalidDataException($"{issue.DeviceId}: {issue.Message}");

            var connection = device.ToConnection();
            // Settings are read over the set's own default of that kind, or over the generic spec
            // when the defaults carry none.
            object settings = DeviceCatalogueSupport.ReadSettings(device, defaults.First(device.Kind) ?? GenericSpec(device.Kind), AceVideoFitment.Timing);
            // Coin mechs are also wired point by point, each to the bit of input byte 2 it names.
            if (settings is CoinMechSettings mech)
                settings = DeviceCatalogueSupport.WireCoins(device, mech, connection, CoinLine);
            specs.Add(new DeviceSpec(device.Id, device.Kind, settings, connection));
        }
        return new BoardFitment(specs);
    }

    /// <summary>The bit a coin mech's point names: coin N is bit N of input byte 2 (input 16 + N).</summary>
    private static PortBit? CoinLine(string point)
        => AceVideoConnections.TryParseCoin(point, out var line)
            ? new PortBit(2, (byte)(1 << line))
            : null;

    /// <summary>
    /// The device spec a kind stands for when the set's defaults carry none of it.
    /// </summary>
    private static DeviceSpec GenericSpec(DeviceKind kind) => kind switch
    {
        DeviceKind.Hopper => AceVideoFitment.Tube(1, 10),
        DeviceKind.CoinMech => AceVideoFitment.CoinMech(AceVideoKnownRamMaps.Coins.Select(c => ((byte)c.Line, c.Pence))),
        DeviceKind.Lamps => AceVideoFitment.Lamps(),
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "The ACE Video board does not carry this kind."),
    };
}
