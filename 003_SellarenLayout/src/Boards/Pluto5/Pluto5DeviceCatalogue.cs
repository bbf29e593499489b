using Sellaren.Core;
using Sellaren.Core.Boards.Pluto5.Binding;
using Sellaren.Core.Devices;
using Sellaren.Core.Devices.Fitment;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Devices;

namespace Sellaren.Layout.Boards.Pluto5;

/// <summary>
/// The Pluto 5/MPU5's device catalogue — the <see cref="IDeviceCatalogue"/> behind its fitment tab and its fitments.
/// <para>It lists the device kinds the board carries, their interfaces and connection points, and builds, validates and resolves the board's fitments; the defaults are <see cref="Pluto5Fitment"/>'s, sliced from the set's profile.</para>
/// </summary>
public sealed class Pluto5DeviceCatalogue : IDeviceCatalogue
{
    private const string TechName = "Pluto 5";
    private const string InvertedRole = "inverted";

    private static readonly DeviceKind[] CarriedKinds = [
        DeviceKind.Reel, DeviceKind.Hopper, DeviceKind.CoinMech,
        DeviceKind.Lamps, DeviceKind.SegmentDisplay, DeviceKind.DipBank];

    /// <summary>
    /// The constructor is private, so Instance is the only catalogue.
    /// </summary>
    private Pluto5DeviceCatalogue() { }
    /// <summary>The Pluto5-board device catalogue.</summary>
    public static Pluto5DeviceCatalogue Instance { get; } = new();

    /// <inheritdoc/>
    public string Board => Pluto5BoardSet.BoardKey;

    /// <inheritdoc/>
    public IReadOnlyList<DeviceKind> Kinds => CarriedKinds;

    /// <inheritdoc/>
    public IReadOnlyList<string> Interfaces(DeviceKind kind) => kind switch
    {
        DeviceKind.Reel => ["coilPort"],
        DeviceKind.Hopper => ["parallel"],
        DeviceKind.CoinMech => ["coinValidator"],
        DeviceKind.Lamps => ["multiplexed"],
        DeviceKind.SegmentDisplay => ["muxedDigits"],
        DeviceKind.DipBank => ["dipBank"],
        _ => [],
    };

    /// <inheritdoc/>
    public IReadOnlyList<ConnectionPoint> Points(DeviceKind kind, string iface)
    {
        // An interface the kind lacks gives no points, the same as a kind the board does not
        // carry.
        if (!Interfaces(kind).Contains(iface)) return [];
        // Coil points come first for all reels, then the index optos. Two reels share an output
        // word: reel 1 is $40 low nibble, reel 2 is $40 high, and reel 3 is $42 low.
        return kind switch
        {
            DeviceKind.Reel => [.. Pluto5Connections.ReelCoils.Select((p, i) =>
                new ConnectionPoint("coils", p, ConnectionDirection.Output, $"Reel {i + 1} coils, output word ${0x40 + 2 * (i / 2):X2} {((i & 1) == 0 ? "low" : "high")} nibble")),
                .. Pluto5Connections.ReelOptos.Select((p, i) =>
                    new ConnectionPoint("index", p, ConnectionDirection.Input, $"Input $40 bit {i}"))],
            DeviceKind.Hopper => [new ConnectionPoint("motor", "out4a.5", ConnectionDirection.Output, "Output $4A bit 5"),
                new ConnectionPoint("opto", "in44.4", ConnectionDirection.Input, "Input $44 bit 4, high while the beam is clear")],
            DeviceKind.CoinMech => [new ConnectionPoint("lines", "a1-a5", ConnectionDirection.Input, "Lines A1 to A5 on switches 14, 16, 17, 18 and 24")],
            DeviceKind.Lamps => [new ConnectionPoint("matrix", "fpga.80", ConnectionDirection.Output, "FPGA $80, sixteen columns of sixteen lamps")],
            DeviceKind.SegmentDisplay => [new ConnectionPoint("data", "fpga.82", ConnectionDirection.Output, "FPGA $82, one digit a column")],
            DeviceKind.DipBank => [],
            _ => [],
        };
    }

    /// <inheritdoc/>
    public DeviceFitment Default(DeviceKind kind, string iface, IBoardSet set)
    {
        // DIP banks never come from the profile's specs; the default is one bank, all off, under the id "dip".
        if (kind == DeviceKind.DipBank)
            return DipBanks.Fitted("dip");
        // If a kind is absent from the profile's defaults, GenericSpec fills in, and it throws for
        // a kind outside CarriedKinds.
        return DeviceCatalogueSupport.ToJson(DefaultSpecs(set).First(kind) ?? GenericSpec(kind),
            Pluto5Fitment.Timing);
    }

    /// <inheritdoc/>
    public CabinetFitment DefaultFitment(IBoardSet set) => new([
        .. DefaultSpecs(set).Devices.Select(d => DeviceCatalogueSupport.ToJson(d, Pluto5Fitment.Timing)),
        .. DipBanks.Defaults(DipValues(set)),
    ]);

    /// <summary>
    /// Only a Pluto 5 set supplies DIP values; any other set gets two zero banks. The byte cast
    /// keeps the low 8 bits of each profile value.
    /// </summary>
    private static byte[] DipValues(IBoardSet set)
        => set is Pluto5BoardSet board ? [(byte)board.Profile.Dip1, (byte)board.Profile.Dip2] : [0, 0];

    /// <summary>The set's default fitment, sliced from its profile; a set of another board gets the stock fitment of a stand-in configuration.</summary>
    public BoardFitment DefaultSpecs(IBoardSet set)
        => set is Pluto5BoardSet board
            ? DefaultSpecs(board.Profile)
            : Pluto5Fitment.Default(new Core.Boards.Pluto5.Pluto5Configuration { ProgramRom = new byte[1] }, 100);

    /// <summary>The defaults sliced from a profile's own data, over its configuration shape and hopper coin value.</summary>
    public BoardFitment DefaultSpecs(Pluto5Profile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        return Pluto5Fitment.Default(profile.ToConfigurationShape(), profile.HopperCoinPence);
    }

    /// <summary>Checks a device fitment: the shared checks, and an <c>inverted</c> flag only on a reel mechanism, as true or false.</summary>
    public FitmentIssue? Validate(DeviceFitment device)
    {
        ArgumentNullException.ThrowIfNull(device);
        FitmentIssue? failure = DeviceCatalogueSupport.Validate(this, device,
            TechName,
            role => role == InvertedRole);
        if (failure != null) return failure;
        string? inverted = device.ToConnection().Point(InvertedRole);
        // bool.TryParse ignores case and surrounding white space. The flag on any kind other than
        // a reel is rejected, whatever its value.
        if (inverted != null && (device.Kind != DeviceKind.Reel || !bool.TryParse(inverted, out _)))
            return new FitmentIssue(device.Id, "'inverted' is a reel's flag, true or false.");
        return null;
    }

    /// <summary>The fitment's devices with their settings read over the set's defaults; any device that fails to validate is rejected.</summary>
    public BoardFitment Resolve(CabinetFitment? fitment, IBoardSet set)
    {
        // A null fitment throws, even though the parameter is nullable.
        ArgumentNullException.ThrowIfNull(fitment);
        BoardFitment defaults = DefaultSpecs(set);
        var specs = new List<DeviceSpec>();
        foreach (DeviceFitment device in fitment.Devices)
        {
            // The first invalid device aborts the whole resolve, so no partial fitment is
            // returned.
            if (Validate(device) is { } issue)
                throw new System.IO.InvalidDataException(issue.DeviceId + ": " + issue.Message);
            // DIP banks skip the default settings and are resolved by DipBanks alone.
            if (device.Kind == DeviceKind.DipBank)
            {
                specs.Add(DipBanks.Resolve(device));
                continue;
            }
            // Every device of a kind reads its settings over the first default of that kind. A
            // kind missing from the defaults uses GenericSpec, which throws for kinds the board
            // does not carry.
            DeviceSpec fallback = defaults.First(device.Kind) ?? GenericSpec(device.Kind);
            object settings = DeviceCatalogueSupport.ReadSettings(device, fallback, Pluto5Fitment.Timing);
            specs.Add(new DeviceSpec(device.Id, device.Kind, settings, device.ToConnection()));
        }
        return new BoardFitment(specs);
    }

    /// <summary>A stand-in spec for a kind the defaults lack.</summary>
    private static DeviceSpec GenericSpec(DeviceKind kind) => kind switch
    {
        DeviceKind.Reel => Pluto5Fitment.Reel(programIndex: 0, strip: 6, count: 8, inverted: false),
        DeviceKind.Hopper => Pluto5Fitment.Hopper(coinPence: 100),
        DeviceKind.CoinMech => Pluto5Fitment.CoinMech(),
        DeviceKind.Lamps => Pluto5Fitment.Lamps(),
        DeviceKind.SegmentDisplay => Pluto5Fitment.Leds(),
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "The Pluto 5 does not carry this kind.")
    };
}
