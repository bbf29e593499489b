/*
 * Answers what a Scorpion 5 board can carry and how it is fitted, through one shared instance.
 * Kinds, Interfaces and Points describe the carried device kinds, their interfaces and their
 * connection points. DefaultSpecs builds a board's default devices from a game profile's reel
 * data, and DefaultFitment turns those devices into fitment JSON, adding dip banks seeded from the
 * profile's two dip values. Resolve takes a cabinet fitment and validates each device in it. Each
 * device's settings are filled in from the default spec of its kind, or from GenericSpec when the
 * defaults have none.
 */
using Sellaren.Core.Boards.Scorpion5;
using Sellaren.Core.Boards.Scorpion5.Binding;
using Sellaren.Core.Devices.Fitment;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Devices;

namespace Sellaren.Layout.Boards.Scorpion5;

/// <summary>
/// The Scorpion 5 fitment catalogue: what is carried (coil-driven electro-mechanicals,
/// the lamp and LED rows on chip select 2, the module's dip banks), its interfaces with
/// their connection points, the power-on defaults, and the checks a fitment must pass.
/// </summary>
public sealed class Scorpion5DeviceCatalogue : IDeviceCatalogue
{
    private static readonly DeviceKind[] CarriedKinds =
    [
        DeviceKind.Reel,
        DeviceKind.MiniUnderfloor,
        DeviceKind.Lamps,
        DeviceKind.SegmentDisplay,
        DeviceKind.MimicDualReel,
        DeviceKind.MimicReel,
        DeviceKind.Mechanics,
        DeviceKind.Wheels,
        DeviceKind.MimicWheels,
        DeviceKind.DipBank,
    ];

    // The reel coil places, for the connections the UI offers.
    private static readonly string[] CoilPlaces = ["left", "right", "top", "bottom"];

    /// <summary>
    /// Private, so Instance is the only catalogue object.
    /// </summary>
    private Scorpion5DeviceCatalogue()
    {
    }

    /// <summary>The one shared instance.</summary>
    public static Scorpion5DeviceCatalogue Instance { get; } = new();

    /// <inheritdoc/>
    public string Board => Scorpion5BoardSet.BoardKey;

    /// <inheritdoc/>
    public IReadOnlyList<DeviceKind> Kinds => CarriedKinds;

    /// <inheritdoc/>
    public IReadOnlyList<string> Interfaces(DeviceKind kind) => kind switch
    {
        DeviceKind.Reel => ["coilPort"],
        DeviceKind.Lamps => ["latched"],
        DeviceKind.SegmentDisplay => ["ledRows"],
        DeviceKind.DipBank => ["dipBank"],
        _ => [],
    };

    /// <inheritdoc/>
    public IReadOnlyList<ConnectionPoint> Points(DeviceKind kind, string iface)
    {
        // Kinds with no interfaces (mechanics, wheels, mimics, underfloor) get nothing for any
        // interface name, as does an interface the kind lacks.
        if (!Interfaces(kind).Contains(iface))
        {
            return [];
        }
        // After the interface check, only SegmentDisplay reaches the last arm, so that arm
        // describes the LED rows.
        return kind switch
        {
            DeviceKind.Reel =>
            [.. Scorpion5Connections.ReelCoils.Select((p, i) =>
                new ConnectionPoint("coils", p, ConnectionDirection.Output, $"Reel {i + 1} coils, {CoilPlaces[i]}")),
               .. Scorpion5Connections.ReelOptos.Select((p, i) =>
                new ConnectionPoint("index", p, ConnectionDirection.Input, $"DUART 1 IP{i}"))],
            DeviceKind.Lamps =>
                [new ConnectionPoint("rows", "$20000-$201F0", ConnectionDirection.Output, "The 32 lamp rows on chip select 2, 256 lamps")],
            DeviceKind.DipBank => [],
            _ => [new ConnectionPoint("rows", "$10000-$101F0", ConnectionDirection.Output, "The 32 LED rows on chip select 2, one digit each")],
        };
    }

    /// <inheritdoc/>
    public DeviceFitment Default(DeviceKind kind, string iface, IBoardSet set) => kind == DeviceKind.DipBank
        ? DipBanks.Fitted("dip", 0)
        : DeviceCatalogueSupport.ToJson(DefaultSpecs(set).First(kind) ?? GenericSpec(kind), Scorpion5Fitment.Timing);

    /// <inheritdoc/>
    public CabinetFitment DefaultFitment(IBoardSet set) =>
        new([.. DefaultSpecs(set).Devices.Select(d => DeviceCatalogueSupport.ToJson(d, Scorpion5Fitment.Timing)),
            .. DipBanks.Defaults(DipValues(set))]);

    /// <summary>
    /// Index 0 holds Dip1 and index 1 holds Dip2, the same bank order Configuration uses. A set
    /// that is not a Scorpion 5 game gets two zero bytes.
    /// </summary>
    private static byte[] DipValues(IBoardSet set) => set is Scorpion5BoardSet game
        ? [(byte)game.Profile.Dip1, (byte)game.Profile.Dip2]
        : new byte[2];

    /// <inheritdoc/>
    public BoardFitment DefaultSpecs(IBoardSet set) => set is Scorpion5BoardSet game
        ? DefaultSpecs(game.Profile)
        : Scorpion5Fitment.Default(new Scorpion5Configuration { ProgramRom = [0] });

    /// <summary>The board's devices, their configured shapes, for the given profile.</summary>
    public BoardFitment DefaultSpecs(Scorpion5Profile profile)
    {
        // Passes the profile's reel count, positions, index windows and steps through the same
        // configuration type the board is built from.
        ArgumentNullException.ThrowIfNull(profile);
        // The same reel shapes the built configuration materialises, so the fitment
        // and the board's default agree.
        return Scorpion5Fitment.Default(new Scorpion5Configuration
        {
            ProgramRom = [0],
            Reels = profile.Reels,
            ReelPositions = profile.ReelPositions,
            ReelIndexWindows = profile.ReelIndexWindows(),
            ReelSteps = profile.ReelSteps(),
        });
    }

    /// <inheritdoc/>
    public FitmentIssue? Validate(DeviceFitment device)
    {
        ArgumentNullException.ThrowIfNull(device);
        return DeviceCatalogueSupport.Validate(this, device, "Scorpion 5", _ => false);
    }

    /// <inheritdoc/>
    public BoardFitment Resolve(CabinetFitment fitment, IBoardSet set)
    {
        ArgumentNullException.ThrowIfNull(fitment);
        // Computed once, so every device in this fitment falls back to the same defaults.
        var defaults = DefaultSpecs(set);
        var specs = new List<DeviceSpec>();
        foreach (var device in fitment.Devices)
        {
            // The first invalid device throws, prefixed with its id, and no partial fitment is
            // returned.
            if (Validate(device) is { } issue)
            {
                throw new InvalidDataException($"{issue.DeviceId}: {issue.Message}");
            }
            // Dip banks skip the settings merge and are resolved as a whole.
            if (device.Kind == DeviceKind.DipBank)
            {
                specs.Add(DipBanks.Resolve(device));
                continue;
            }
            // First(kind) gives the first default of that kind. A second reel that lacks settings
            // therefore falls back to the first reel's default spec.
            var fallback = defaults.First(device.Kind) ?? GenericSpec(device.Kind);
            var settings = DeviceCatalogueSupport.ReadSettings(device, fallback, Scorpion5Fitment.Timing);
            // The id and connection come from the fitted device; only the settings are merged.
            specs.Add(new DeviceSpec(device.Id, device.Kind, settings, device.ToConnection()));
        }
        return new BoardFitment(specs);
    }

    /// <summary>
    /// Used when the profile's defaults have no spec of the kind. Carried kinds other than reels,
    /// lamps and segment displays throw here, so those kinds resolve only when the defaults already
    /// hold one.
    /// </summary>
    private static DeviceSpec GenericSpec(DeviceKind kind) => kind switch
    {
        DeviceKind.Reel => Scorpion5Fitment.Reel(0, 6, 8, 0, 96.0),
        DeviceKind.Lamps => Scorpion5Fitment.Lamps(),
        DeviceKind.SegmentDisplay => Scorpion5Fitment.Leds(),
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "The Scorpion 5 does not carry this kind."),
    };
}
