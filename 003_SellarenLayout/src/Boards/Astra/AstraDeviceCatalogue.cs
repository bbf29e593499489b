/*
 * Describes the Astra board's devices to the layout layer: the device kinds it carries, the one
 * interface name each kind takes, the connection points behind each interface and the default
 * fitment for a board set. Presets come from AstraFitment, built from the set's AstraProfile when
 * the set is an AstraBoardSet and from a placeholder configuration otherwise. Resolve works the
 * other way, turning a cabinet fitment into a BoardFitment: it validates each device, reads its
 * settings against the matching preset and wires coin-mech lines to port 2 bits. Dip banks bypass
 * the presets and go through DipBanks in both directions.
 */
using Sellaren.Core.Boards.Astra;
using Sellaren.Core.Boards.Astra.Binding;
using Sellaren.Core.Devices.CoinMechs;
using Sellaren.Core.Devices.Fitment;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Devices;
using BoardFitment = Sellaren.Core.Devices.Fitment.BoardFitment;
using DeviceSpec = Sellaren.Core.Devices.Fitment.DeviceSpec;

namespace Sellaren.Layout.Boards.Astra;

/// <summary>
/// The device kinds and connection points the Astra carries: reels, hoppers, the muxed coin
/// mechanism, the FPGA's lamp matrix, the digit bank and the dip bank.
/// </summary>
public sealed class AstraDeviceCatalogue : IDeviceCatalogue
{
    /// <summary>
    /// Kinds reports the kinds in this order. Each kind listed here has exactly one interface name
    /// in Interfaces, and a kind not listed there gets an empty list.
    /// </summary>
    private static readonly DeviceKind[] CarriedKinds =
    [
        DeviceKind.Reel, DeviceKind.Hopper, DeviceKind.CoinMech, DeviceKind.Lamps, DeviceKind.SegmentDisplay,
        DeviceKind.DipBank,
    ];

    /// <summary>
    /// The class holds no per-instance state, so Instance is the only object ever needed.
    /// </summary>
    private AstraDeviceCatalogue()
    {
    }

    /// <summary>The one catalogue of the Astra's devices.</summary>
    public static AstraDeviceCatalogue Instance { get; } = new();

    /// <inheritdoc />
    public string Board => "astra";

    /// <inheritdoc />
    public IReadOnlyList<DeviceKind> Kinds => CarriedKinds;

    /// <inheritdoc />
    public IReadOnlyList<string> Interfaces(DeviceKind kind) => kind switch
    {
        DeviceKind.Reel => ["coilPort"],
        DeviceKind.Hopper => ["parallel"],
        DeviceKind.CoinMech => ["parallelLines"],
        DeviceKind.Lamps => ["fpga"],
        DeviceKind.SegmentDisplay => ["muxedDigits"],
        DeviceKind.DipBank => ["dipBank"],
        _ => [],
    };

    /// <inheritdoc />
    public IReadOnlyList<ConnectionPoint> Points(DeviceKind kind, string iface)
    {
        // An interface the kind does not take yields no points rather than an error, for example
        // Reel with "parallel".
        if (!Interfaces(kind).Contains(iface))
        {
            return [];
        }
        // Reel coils pair two reels per output, so index 3 reads "Reel 4 coils, output 1 high
        // nibble". Optos 0-3 sit on input code 1 bits 0-3, and later optos sit on input code 7
        // from bit 2 up, so index 4 is bit 2. The coin mech gets one point for each non-zero 5-bit
        // mask, 1 to 31. Only SegmentDisplay can reach the final arm, because the check above
        // already turned away the other kinds.
        return kind switch
        {
            DeviceKind.Reel =>
            [
                .. AstraConnections.ReelCoils.Select((p, i) => new ConnectionPoint("coils", p, ConnectionDirection.Output,
                    $"Reel {i + 1} coils, output {i / 2} {(i % 2 == 0 ? "low" : "high")} nibble")),
                .. AstraConnections.ReelOptos.Select((p, i) => new ConnectionPoint("index", p, ConnectionDirection.Input,
                    i < 4 ? $"Reel {i + 1} opto, input code 1 bit {i}" : $"Reel {i + 1} opto, input code 7 bit {i - 2}")),
            ],
            DeviceKind.Hopper =>
            [
                new ConnectionPoint("motor", "out5.hopper1", ConnectionDirection.Output,
                    "Output 5 bits 0-2 inverted 0: hopper 1"),
                new ConnectionPoint("motor", "out5.hopper2", ConnectionDirection.Output,
                    "Output 5 bits 0-2 inverted 1: hopper 2"),
                new ConnectionPoint("opto", "in3.hopper1", ConnectionDirection.Input,
                    "Hopper 1's opto, input code 3 by the A1 Hopper Type"),
                new ConnectionPoint("opto", "in3.hopper2", ConnectionDirection.Input,
                    "Hopper 2's opto, input code 3 by the A1 Hopper Type"),
            ],
            DeviceKind.CoinMech =>
            [
                .. Enumerable.Range(1, 31).Select((m) => new ConnectionPoint("lines", AstraConnections.CoinPoint((byte)m),
                    ConnectionDirection.Input, $"Coin lines ${m:X2} (switches 16-20)")),
            ],
            DeviceKind.Lamps =>
            [
                new ConnectionPoint("fpga", "fpga.lamps", ConnectionDirection.Output,
                    "The FPGA's lamp matrix (0-191) and direct outputs (192-215)"),
            ],
            DeviceKind.DipBank => [],
            _ =>
            [
                new ConnectionPoint("data", "fpga.digits", ConnectionDirection.Output,
                    "The FPGA's matrix digits (0-15) and output-3 digits (16-31)"),
            ],
        };
    }

    /// <inheritdoc />
    public DeviceFitment Default(DeviceKind kind, string iface, IBoardSet set)
        => kind == DeviceKind.DipBank ? DipBanks.Fitted("dip", 0)
        : ToJson(DefaultSpecs(set).First(kind) ?? GenericSpec(kind));

    /// <inheritdoc />
    public CabinetFitment DefaultFitment(IBoardSet set)
        => new([.. DefaultSpecs(set).Devices.Select(ToJson), .. DipBanks.Defaults(DipValues(set))]);

    // The device region's dip bank follows the loaded programme's profile. A set that cannot carry
    // Astra dips has all dips off.
    private static byte[] DipValues(IBoardSet set)
        => set is AstraBoardSet astra
            ? [(byte)astra.Profile.Dip1, (byte)astra.Profile.Dip2]
            : [0, 0];

    /// <summary>The preset for the programme the set carries, or the default programme without one.</summary>
    public BoardFitment DefaultSpecs(IBoardSet set)
        => set is AstraBoardSet astra
            ? DefaultSpecs(astra.Profile)
            : AstraFitment.Default(new AstraConfiguration { ProgramRom = new byte[1] }, null, null, 100);

    /// <summary>The preset for <paramref name="profile"/>.</summary>
    public BoardFitment DefaultSpecs(AstraProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        // Without an Autoplay section the coin pulse falls back to 100 and the hopper coins stay
        // null.
        return AstraFitment.Default(profile.ToConfigurationShape(), profile.CoinLines(),
            profile.Autoplay?.HopperCoins, profile.Autoplay?.CoinPulseMs ?? 100);
    }

    /// <inheritdoc />
    public FitmentIssue? Validate(DeviceFitment device)
    {
        ArgumentNullException.ThrowIfNull(device);
        // The shared check receives a predicate matching coin-line roles, and the loop below then
        // checks the point syntax of those roles.
        var issue = DeviceCatalogueSupport.Validate(this, device, "Astra", static role => role.StartsWith("lines.", StringComparison.Ordinal));
        if (issue is not null)
        {
            return issue;
        }
        foreach (var (role, point) in device.ToConnection().Points)
        {
            // Only roles starting with "lines." are parsed here. The first point that does not
            // parse ends validation with that role's issue.
            if (role.StartsWith("lines.", StringComparison.Ordinal) && !AstraConnections.TryParseCoin(point, out _))
            {
                return new FitmentIssue(device.Id, $"'{role}' must name coin lines such as sw2:0x04.");
            }
        }
        return null;
    }

    /// <inheritdoc />
    public BoardFitment Resolve(CabinetFitment fitment, IBoardSet set)
    {
        ArgumentNullException.ThrowIfNull(fitment);
        // The preset is built once and serves as the settings template for every device in the
        // fitment.
        var defaults = DefaultSpecs(set);
        List<DeviceSpec> resolved = [];
        foreach (var device in fitment.Devices)
        {
            // The first invalid device aborts the whole resolve with its id in the message, so no
            // partial fitment is returned.
            if (Validate(device) is { } issue)
            {
                throw new InvalidDataException($"{issue.DeviceId}: {issue.Message}");
            }
            // Dip banks skip the settings and timing path, and GenericSpec would throw for this
            // kind.
            if (device.Kind == DeviceKind.DipBank)
            {
                resolved.Add(DipBanks.Resolve(device));
                continue;
            }
            var connection = device.ToConnection();
            // Settings start from the preset's first device of the same kind, or from the generic
            // spec when the preset has none. Hoppers are read with HopperTiming, and every other
            // kind with the common Timing.
            object settings = DeviceCatalogueSupport.ReadSettings(device, defaults.First(device.Kind) ?? GenericSpec(device.Kind), TimingOf(device.Kind));
            if (settings is CoinMechSettings coins)
            {
                // CoinLine maps each coin point to a bit on port 2 and returns null for a point it
                // cannot parse.
                settings = DeviceCatalogueSupport.WireCoins(device, coins, connection, CoinLine);
            }
            resolved.Add(new DeviceSpec(device.Id, device.Kind, settings, connection));
        }
        return new BoardFitment(resolved);
    }

    /// <summary>
    /// ToJson uses the same timing choice, so a default fitment written out reads back in Resolve
    /// with matching timing.
    /// </summary>
    private static DeviceTiming TimingOf(DeviceKind kind) => kind == DeviceKind.Hopper ? AstraFitment.HopperTiming : AstraFitment.Timing;

    private static DeviceFitment ToJson(DeviceSpec spec) => DeviceCatalogueSupport.ToJson(spec, TimingOf(spec.Kind));

    private static PortBit? CoinLine(string point)
        => AstraConnections.TryParseCoin(point, out var line) ? new PortBit(2, line) : null;

    /// <summary>
    /// This is the fallback when the preset lacks a kind. Default and Resolve both route DipBank
    /// away before reaching it, so only unlisted kinds hit the throwing arm.
    /// </summary>
    private static DeviceSpec GenericSpec(DeviceKind kind) => kind switch
    {
        DeviceKind.Reel => AstraFitment.Reel(0, 6, 8, 0, 96),
        DeviceKind.Hopper => AstraFitment.Hopper("hopper1", "out5.hopper1", "in3.hopper1", 100),
        DeviceKind.CoinMech => AstraFitment.CoinMech(AstraFitment.StandardCoins, 100),
        DeviceKind.Lamps => AstraFitment.Lamps(),
        DeviceKind.SegmentDisplay => AstraFitment.Digits(),
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "The Astra does not carry this kind."),
    };
}
