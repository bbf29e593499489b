using Sellaren.Core.Boards.Sru;
using Sellaren.Core.Boards.Sru.Binding;
using Sellaren.Core.Devices.CoinMechs;
using Sellaren.Core.Devices.Fitment;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Devices;

namespace Sellaren.Layout.Boards.Sru;

/// <summary>The SRU's catalogue: reel coils, the coin mech, lamps and the display. The defaults come from the set's geometry; a fitment is checked against the SRU's wiring and resolved over that geometry.</summary>
public sealed class SruDeviceCatalogue : IDeviceCatalogue
{
    /// <summary>
    /// The private constructor leaves Instance as the only object, so callers can share it and
    /// compare against it.
    /// </summary>
    private SruDeviceCatalogue() { }
    /// <summary>The one shared instance. Stateless and immutable, so sharing is safe.</summary>
    public static SruDeviceCatalogue Instance { get; } = new();

    /// <summary>The board key in mappings, fmls and recordings.</summary>
    public string Board => "sru";

    /// <summary>The kinds the SRU carries.</summary>
    private static readonly DeviceKind[] CarriedKinds =
    [
        DeviceKind.CoinMech, DeviceKind.Reel, DeviceKind.Reel, DeviceKind.Lamps, DeviceKind.SegmentDisplay,
    ];

    /// <summary>The kinds this board carries.</summary>
    /// <seealso cref="CarriedKinds"/>
    public IReadOnlyList<DeviceKind> Kinds => CarriedKinds;

    /// <summary>The interfaces a kind has here: one for each kind the board wires, none for any other.</summary>
    /// <seealso cref="DeviceKind"/>
    public IReadOnlyList<string> Interfaces(DeviceKind kind) => kind switch
    {
        DeviceKind.Reel => ["coilPort"],
        DeviceKind.CoinMech => ["parallelLines"],
        DeviceKind.Lamps => ["latched"],
        DeviceKind.SegmentDisplay => ["bcdDigits"],
        _ => Array.Empty<string>(),
    };

    /// <summary>The connection points the SRU has for a kind and interface; none where the interface is not the kind's.</summary>
    public IReadOnlyList<ConnectionPoint> Points(DeviceKind kind, string iface) =>
        !Interfaces(kind).Contains(iface) ? [] : kind switch
        {
            DeviceKind.Reel => [
                // Each reel's coils, then each reel's index opto.
                ..SruConnections.ReelCoils.Select((p, i) => new ConnectionPoint("coils", p, ConnectionDirection.Output, $"Reel {(char)('A' + i)} coils, CRU ${i * 4:X2}-${i * 4 + 3:X2}")),
                ..SruConnections.ReelOptos.Select((p, i) => new ConnectionPoint("index", p, ConnectionDirection.Input, $"Input {i}")),
            ],
            DeviceKind.CoinMech => Enumerable.Range(0, 24).Select(i => new ConnectionPoint("lines", SruConnections.InputPoint(i), ConnectionDirection.Input, $"Input {i}")).ToArray(),
            // Lamps 0 to 39 on the CRU outputs, 40 to 55 on the extension.
            DeviceKind.Lamps => [
                new ConnectionPoint("outputs", "cru.10-37", ConnectionDirection.Output, "CRU outputs $10-$37, lamps 0 to 39"),
                new ConnectionPoint("extension", "cru.40-4f", ConnectionDirection.Output, "Mini Logic Extension $40-$4F, lamps 40 to 55"),
            ],
            _ => [new ConnectionPoint("data", "cru.display", ConnectionDirection.Output, "The game's display outputs: BCD digit and two selects")],
        };

    /// <summary>The default fitment for a kind and interface, from the set's geometry.</summary>
    /// <seealso cref="DeviceKind"/>
    public DeviceFitment Default(DeviceKind kind, string iface, IBoardSet set) =>
        DeviceCatalogueSupport.ToJson(DefaultSpecs(set).First(kind) ?? GenericSpec(kind), SruFitment.Timing);

    /// <summary>The default fitment: every device the set's geometry carries.</summary>
    public CabinetFitment DefaultFitment(IBoardSet set) =>
        new(DefaultSpecs(set).Devices.Select(d => DeviceCatalogueSupport.ToJson(d, SruFitment.Timing)).ToArray());

    /// <summary>The set's own geometry where the set is an SRU set; otherwise the default geometry.</summary>
    public BoardFitment DefaultSpecs(IBoardSet set) => set is SruBoardSet sru
        ? DefaultSpecs(sru.Profile)
        // No SRU set: the default geometry, two coins and the Each Way Nudger's outputs.
        : SruFitment.Default(new SruConfiguration { ProgramImage = new byte[1], Coins = [(20, 5), (21, 10)], Outputs = SruKnownGames.EachWayNudger });

    /// <summary>The geometry a profile describes: its reels, outputs and coins.</summary>
    public BoardFitment DefaultSpecs(SruProfile profile)
    {
        // A null profile throws here, before any configuration is built.
        ArgumentNullException.ThrowIfNull(profile);
        // Only the reels, outputs and coins come from the profile. Every other setting is whatever
        // SruFitment.Default gives.
        return SruFitment.Default(new SruConfiguration
        {
            ProgramImage = new byte[1],
            Reels = profile.Reels,
            Outputs = profile.Outputs,
            Coins = profile.Coins(),
        });
    }

    /// <summary>Whether a fitment fits, and why not. An input line must name one of the SRU's inputs.</summary>
    public FitmentIssue? Validate(DeviceFitment device)
    {
        ArgumentNullException.ThrowIfNull(device);
        // A shared issue is returned first, so the SRU input check below runs only on a device
        // that passed the shared checks. Only one issue is ever reported.
        if (DeviceCatalogueSupport.Validate(this, device, "SRU", r => r.StartsWith("lines.", StringComparison.Ordinal)) is { } shared) return shared;
        foreach (var (role, point) in device.ToConnection().Points)
        {
            // An ordinal prefix match keeps culture out of the role test. Roles without the prefix
            // are left to the shared checks.
            if (role.StartsWith("lines.", StringComparison.Ordinal) && !SruConnections.TryParseInput(point, out _))
                return new FitmentIssue(device.Id, $"'{role}' must name an input such as in20.");
        }
        // Null means the device fits.
        return null;
    }

    /// <summary>The <c>BoardFitment</c> a cabinet fitment describes, over the set's geometry.</summary>
    public BoardFitment Resolve(CabinetFitment fitment, IBoardSet set)
    {
        // The set may be any board set; a non-SRU set resolves over the default geometry.
        ArgumentNullException.ThrowIfNull(fitment);
        // The set's own geometry supplies the settings a device leaves out.
        var geometry = DefaultSpecs(set);
        var specs = new List<DeviceSpec>();
        // Specs keep the fitment's device order. An empty fitment gives an empty BoardFitment.
        foreach (var device in fitment.Devices)
        {
            // Each device is validated again here. The first invalid one aborts the whole resolve
            // with InvalidDataException, and no partial fitment is returned.
            if (Validate(device) is { } issue) throw new InvalidDataException($"{issue.DeviceId}: {issue.Message}");
            var connection = device.ToConnection();
            // Settings a device leaves out come from the geometry's first device of that kind, or
            // from GenericSpec when the geometry has none. GenericSpec throws for a kind the SRU
            // does not carry.
            object settings = DeviceCatalogueSupport.ReadSettings(device, geometry.First(device.Kind) ?? GenericSpec(device.Kind), SruFitment.Timing);
            if (settings is CoinMechSettings coins)
                // Coin lines are wired to the port bits their inputs sit on.
                settings = DeviceCatalogueSupport.WireCoins(device, coins, connection, InputLine);
            // The connection is stored exactly as the device declared it.
            specs.Add(new DeviceSpec(device.Id, device.Kind, settings, connection));
        }
        return new BoardFitment(specs);
    }

    /// <summary>Line <c>n</c> as a port bit: <c>n >> 3</c> is the port and <c>1 &lt;&lt; (n &amp; 7)</c> the bit; <c>null</c> where the point names no input.</summary>
    private static PortBit? InputLine(string point) =>
        SruConnections.TryParseInput(point, out var line) ? new PortBit(line >> 3, (byte)(1 << (line & 7))) : null;
    /// <summary>The specification a kind keeps where the set's geometry has none.</summary>
    /// <param name="kind">The kind to assume.</param>
    /// <returns>The carried specification for <paramref name="kind"/>.</returns>
    private static DeviceSpec GenericSpec(DeviceKind kind) => kind switch
    {
        DeviceKind.Reel => SruFitment.Reel(0, 0),
        DeviceKind.CoinMech => SruFitment.CoinMech([(20, 5), (21, 10)]),
        DeviceKind.Lamps => SruFitment.Lamps(true),
        DeviceKind.SegmentDisplay => SruFitment.Display(),
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "The SRU does not carry this kind."),
    };
}
