/*
 * Describes what an MPU5 cabinet can carry: the device kinds, one interface name per kind, and the
 * named connection points each interface offers. Default specs come from Mpu5Fitment.Default,
 * built either from an MPU5 set's profile or from a placeholder configuration. ToJson turns those
 * specs back into JSON-settings fitments, while dip banks go through DipBanks instead. Resolve
 * validates each device and stops at the first issue, then reads the device's settings over the
 * default spec for its kind. For coin mechs, Resolve also moves each coin channel onto the door
 * line that the fitment's connection names.
 */
using System.Text.Json;
using Sellaren.Core.Boards.Mpu5;
using Sellaren.Core.Boards.Mpu5.Binding;
using Sellaren.Core.Devices.CoinMechs;
using Sellaren.Core.Devices.Fitment;
using Sellaren.Core.Devices.Hoppers;
using Sellaren.Core.Devices.Lamps;
using Sellaren.Core.Devices.SegmentDisplays;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Devices;

namespace Sellaren.Layout.Boards.Mpu5;

/// <summary>The MPU5 cabinet's point directory.</summary>
/// <remarks>
/// What an MPU5 can carry: both hoppers, the coin validator's door lines, the ASIC lamp and segment ports and
/// the dip banks.
/// </remarks>
public sealed class Mpu5DeviceCatalogue : IDeviceCatalogue
{
    /// <summary>
    /// Validate refuses any kind outside this list, so Resolve never reaches GenericSpec's throwing
    /// arm.
    /// </summary>
    private static readonly DeviceKind[] CarriedKinds =
    [
        DeviceKind.Hopper, DeviceKind.CoinMech, DeviceKind.SegmentDisplay,
        DeviceKind.Lamps, DeviceKind.DipBank,
    ];

    /// <summary>The shared instance.</summary>
    public static Mpu5DeviceCatalogue Instance { get; } = new();

    /// <summary>
    /// Private, so Instance is the only instance.
    /// </summary>
    private Mpu5DeviceCatalogue() { }

    /// <inheritdoc />
    public string Board => "mpu5";

    /// <inheritdoc />
    public IReadOnlyList<DeviceKind> Kinds => CarriedKinds;

    /// <inheritdoc />
    public IReadOnlyList<string> Interfaces(DeviceKind kind) => kind switch
    {
        DeviceKind.Hopper => ["parallel"],
        DeviceKind.CoinMech => ["parallelLines"],
        DeviceKind.Lamps => ["strobed"],
        DeviceKind.SegmentDisplay => ["muxedDigits"],
        DeviceKind.DipBank => ["dipBank"],
        _ => [],
    };

    /// <inheritdoc />
    public IReadOnlyList<ConnectionPoint> Points(DeviceKind kind, string iface)
    {
        // A kind and interface pair that Interfaces does not list, such as Hopper with "strobed",
        // yields an empty list rather than an error.
        if (!Interfaces(kind).Contains(iface))
        {
            return [];
        }

        // The discard arm serves only SegmentDisplay, because the guard admits just the carried
        // kinds and the rest have their own arms. DipBank lists no points, so a dip bank fitment
        // with any connection point fails Validate.
        return kind switch
        {
            DeviceKind.Hopper =>
            [
                new ConnectionPoint("motor", "duart.op0", ConnectionDirection.Output,
                    "DUART output OP0, the first hopper"),
                new ConnectionPoint("motor", "duart.op2", ConnectionDirection.Output,
                    "DUART output OP2, a twin's second hopper"),
                new ConnectionPoint("opto", "asic.hopper1", ConnectionDirection.Input,
                    "The first hopper's opto, in the switch column"),
                new ConnectionPoint("opto", "asic.hopper2", ConnectionDirection.Input,
                    "The second hopper's opto, in the switch column"),
            ],
            DeviceKind.CoinMech =>
                [.. Mpu5Fitment.CoinCodes.Select(c => new ConnectionPoint(
                    "lines", Mpu5Connections.DoorPoint(c.Code), ConnectionDirection.Input,
                    $"Door inputs code ${c.Code:X2}"))],
            DeviceKind.Lamps =>
            [
                new ConnectionPoint("asic", "asic.f1", ConnectionDirection.Output, "ASIC lamp port, lamps 0 to 63"),
                new ConnectionPoint("nodes", "barbus.mux5", ConnectionDirection.Output,
                    "Mux5 lamp boards, lamps from 64"),
            ],
            DeviceKind.DipBank => [],
            _ => [new ConnectionPoint("data", "asic.f3", ConnectionDirection.Output, "ASIC segment port, eight digits")],
        };
    }

    /// <inheritdoc />
    public DeviceFitment Default(DeviceKind kind, string iface, IBoardSet set) => kind switch
    {
        DeviceKind.DipBank => DipBanks.Fitted("dip"),
        _ => ToJson(DefaultSpecs(set).First(kind) ?? GenericSpec(kind)),
    };

    /// <inheritdoc />
    /// <remarks>
    /// A door machine's eight switches, and the cream's two dip switches, because both are switch pins that
    /// the transport can force.
    /// </remarks>
    public CabinetFitment DefaultFitment(IBoardSet set) => new(
        [.. DefaultSpecs(set).Devices.Select(ToJson).Concat(DipBanks.Defaults(DipValues(set)))]);

    /// <summary>
    /// Sets that are not MPU5 get two zero bytes, one value per dip bank.
    /// </summary>
    private static byte[] DipValues(IBoardSet set) => set is Mpu5BoardSet mpu5
        ? [(byte)mpu5.Profile.Dip1, (byte)mpu5.Profile.Dip2]
        : new byte[2];

    /// <inheritdoc />
    public BoardFitment DefaultSpecs(IBoardSet set) => set is Mpu5BoardSet mpu5
        ? DefaultSpecs(mpu5.Profile)
        : Mpu5Fitment.Default(new Mpu5Configuration { ProgramRom = [new byte[1]] }, 100, 0);

    /// <summary>The fitment a real profile implies, a second hopper only where its cabinet has one.</summary>
    public BoardFitment DefaultSpecs(Mpu5Profile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);

        // The configuration holds a single one-byte program ROM, and only the hopper type and the
        // two hopper coin values come from the profile.
        return Mpu5Fitment.Default(
            new Mpu5Configuration { ProgramRom = [new byte[1]], HopperType = profile.HopperType },
            profile.HopperCoinPence,
            profile.SecondHopperCoinPence);
    }

    /// <inheritdoc />
    public FitmentIssue? Validate(DeviceFitment device)
    {
        ArgumentNullException.ThrowIfNull(device);

        // The checks run in a fixed order (kind, then interface, then each point), and the first
        // failure is the one returned.
        if (!CarriedKinds.Contains(device.Kind))
        {
            return new FitmentIssue(device.Id, $"An MPU5 cabinet cannot carry a {device.Kind}.");
        }

        if (!Interfaces(device.Kind).Contains(device.Interface))
        {
            return new FitmentIssue(device.Id, $"The MPU5 has no '{device.Interface}' interface for a {device.Kind}.");
        }

        // Computed once, outside the loop, because every non-coin point is checked against this
        // list.
        IReadOnlyList<ConnectionPoint> known = Points(device.Kind, device.Interface);

        // The coin validator has one line per coin and the contacts in use are numbered by the door, so that
        // one accepts any door-input code rather than a fixed name.
        foreach (KeyValuePair<string, string> point in device.ToConnection().Points)
        {
            var (role, name) = point;
            // Coin mech points are never matched against the known list; only the role's "lines."
            // prefix and a parsable door name are checked.
            if (device.Kind == DeviceKind.CoinMech)
            {
                if (role.StartsWith("lines.", StringComparison.Ordinal) && Mpu5Connections.TryParseDoor(name, out _))
                {
                    continue;
                }

                // Any other role, or a name TryParseDoor rejects, fails the whole device.
                return new FitmentIssue(device.Id, $"'{role}' must name a door-input code such as sw10:0x58.");
            }

            // Both role and name must equal a listed point exactly, so "duart.op1" for a hopper
            // motor is refused.
            if (!known.Any(p => p.Role == role && p.Name == name))
            {
                return new FitmentIssue(device.Id, $"The MPU5 has no '{name}' for the {role}.");
            }
        }

        // Null means no issue, and a device with no connection points passes.
        return null;
    }

    /// <inheritdoc />
    /// <remarks>A device the cabinet cannot carry is refused.</remarks>
    public BoardFitment Resolve(CabinetFitment fitment, IBoardSet set)
    {
        ArgumentNullException.ThrowIfNull(fitment);

        // Built once per call, these defaults supply every device's fallback settings.
        BoardFitment defaults = DefaultSpecs(set);
        DeviceTiming timing = Mpu5Fitment.Timing;
        var specs = new List<DeviceSpec>();

        // Specs are appended in the fitment's device order.
        foreach (DeviceFitment device in fitment.Devices)
        {
            if (Validate(device) is { } issue)
            {
                // The first invalid device aborts the whole resolve, and specs built so far are
                // discarded.
                throw new InvalidDataException($"{issue.DeviceId}: {issue.Message}");
            }

            if (device.Kind == DeviceKind.DipBank)
            {
                // The dip banks are the same switch-pin contract as every other cabinet.
                specs.Add(DipBanks.Resolve(device));
                continue;
            }

            // If the defaults lack this kind, GenericSpec supplies the fallback, and the fitment's
            // JSON settings are read over it.
            DeviceSpec spec = defaults.First(device.Kind) ?? GenericSpec(device.Kind);
            DeviceConnection connection = device.ToConnection();
            // Hopper and coin mech settings also take the shared timing, the same timing ToJson
            // writes with, so a round trip reads what was written.
            object settings = device.Kind switch
            {
                DeviceKind.Hopper => DeviceSettingsJson.ReadHopper(device.Settings,
                    spec.SettingsAs<HopperSettings>(), timing),
                DeviceKind.CoinMech => WireCoins(device,
                    DeviceSettingsJson.ReadCoinMech(device.Settings, spec.SettingsAs<CoinMechSettings>(), timing),
                    connection),
                DeviceKind.Lamps => DeviceSettingsJson.ReadLampBank(device.Settings,
                    spec.SettingsAs<LampBankSettings>()),
                _ => DeviceSettingsJson.ReadSegmentDisplay(device.Settings, spec.SettingsAs<SegmentDisplaySettings>()),
            };
            // The spec keeps the fitment's id and connection, not the default spec's.
            specs.Add(new DeviceSpec(device.Id, device.Kind, settings, connection));
        }

        return new BoardFitment(specs);
    }

    /// <summary>
    /// The generic hopper is a single one on DUART OP0 with the first hopper opto and a 100 pence
    /// coin value.
    /// </summary>
    private static DeviceSpec GenericSpec(DeviceKind kind) => kind switch
    {
        DeviceKind.Hopper => Mpu5Fitment.Hopper("hopper", "duart.op0", "asic.hopper1", 100),
        DeviceKind.CoinMech => Mpu5Fitment.CoinMech(Mpu5Fitment.CoinCodes),
        DeviceKind.Lamps => Mpu5Fitment.Lamps(),
        DeviceKind.SegmentDisplay => Mpu5Fitment.Leds(),
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "The MPU5 does not carry this kind."),
    };

    /// <summary>
    /// Each coin the emulator counts is carried by the door line its code comes from, and nothing else.
    /// </summary>
    /// <exception cref="InvalidDataException">A coin's code has no door-input id.</exception>
    private static CoinMechSettings WireCoins(DeviceFitment device, CoinMechSettings settings,
        DeviceConnection connection)
    {
        var channels = new List<CoinChannel>();

        foreach (CoinChannel channel in settings.Channels)
        {
            // For a 20p channel the role is "lines.20"; the invariant culture keeps the digits the
            // same in every locale.
            string role = "lines." + channel.Pence.ToString(System.Globalization.CultureInfo.InvariantCulture);

            // A parsable door name rewires the channel to port 10 with that code as the mask, so
            // code 0x58 gives PortBit(10, 0x58).
            if (Mpu5Connections.TryParseDoor(connection.Point(role), out byte code))
            {
                channels.Add(channel with { Line = new PortBit(10, code) });
            }
            else if (channel.Line.Port != 10 || channel.Line.Mask == 0)
            {
                // Without a door name, a channel is kept only if it already sits on port 10 with a
                // nonzero mask; otherwise it throws.
                throw new InvalidDataException($"{device.Id}: the {channel.Pence}p coin has no door-input code.");
            }
            else
            {
                channels.Add(channel);
            }
        }

        // Only Channels is replaced; every other coin mech setting is kept as it was.
        return settings with { Channels = channels };
    }

    /// <summary>A default spec back as a fitment, its blueprint settings and its fitted connection.</summary>
    private static DeviceFitment ToJson(DeviceSpec spec)
    {
        DeviceTiming timing = Mpu5Fitment.Timing;

        // Each writer mirrors the reader Resolve uses for the same kind, and the discard arm
        // handles segment displays.
        JsonElement settings = spec.Kind switch
        {
            DeviceKind.Hopper => DeviceSettingsJson.WriteHopper(spec.SettingsAs<HopperSettings>(), timing),
            DeviceKind.CoinMech => DeviceSettingsJson.WriteCoinMech(spec.SettingsAs<CoinMechSettings>(), timing),
            DeviceKind.Lamps => DeviceSettingsJson.WriteLampBank(spec.SettingsAs<LampBankSettings>()),
            _ => DeviceSettingsJson.WriteSegmentDisplay(spec.SettingsAs<SegmentDisplaySettings>()),
        };

        // The fitment keeps the spec's id and connection, so DefaultFitment's output passes
        // Validate's point check.
        return DeviceFitment.Create(spec.Id, spec.Kind, settings, spec.Connection);
    }
}
