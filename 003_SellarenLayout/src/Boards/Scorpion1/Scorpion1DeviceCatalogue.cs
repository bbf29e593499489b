using System.Globalization;
using Sellaren.Core.Boards.Scorpion1.Binding;
using Sellaren.Core.Devices.CoinMechs;
using Sellaren.Core.Devices.Fitment;
using Sellaren.Core.Devices.Hoppers;
using Sellaren.Core.Devices.Lamps;
using Sellaren.Core.Devices.Reels;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Devices;
using DeviceFitment = Sellaren.Layout.Devices.DeviceFitment;

namespace Sellaren.Layout.Boards.Scorpion1;

/// <summary>
/// The devices a Scorpion 1 cabinet can carry: the slide's triacs, the coin
/// strobe lines, the reels' coils and optos, and the lamp multiplexers, with
/// their connection points, default settings and checks.
/// </summary>
public sealed class Scorpion1DeviceCatalogue : IDeviceCatalogue
{
    /// <summary>
    /// The only kinds Validate accepts; Interfaces gives each of them exactly one interface name.
    /// </summary>
    private static readonly DeviceKind[] CarriedKinds =
    [
        DeviceKind.Hopper,
        DeviceKind.CoinMech,
        DeviceKind.Reel,
        DeviceKind.Lamps
    ];

    /// <summary>
    /// The catalogue holds no state, so a single shared Instance serves every caller.
    /// </summary>
    private Scorpion1DeviceCatalogue() { }

    public static Scorpion1DeviceCatalogue Instance { get; } = new();

    /// <summary>
    /// Matches Scorpion1FmlBinding.BoardKey, so the two must change together.
    /// </summary>
    public string Board => "scorpion1";

    public IReadOnlyList<DeviceKind> Kinds => CarriedKinds;

    public IReadOnlyList<string> Interfaces(DeviceKind kind) => kind switch
    {
        DeviceKind.Reel => ["coilPort"],
        DeviceKind.Hopper => ["slide"],
        DeviceKind.CoinMech => ["parallelLines"],
        DeviceKind.Lamps => ["multiplexed"],
        _ => []
    };

    public IReadOnlyList<ConnectionPoint> Points(DeviceKind kind, string iface)
    {
        // An interface the kind does not offer yields no points, so Validate then rejects every
        // role named for it.
        if (!Interfaces(kind).Contains(iface))
            return [];

        return kind switch
        {
            // Each reel's coils on its coil window and nibble, then the reels'
            // optos on the multiplexer's input bits in reel order.
            DeviceKind.Reel =>
            [
                .. Scorpion1Connections.ReelCoils.Select((p, i) => new ConnectionPoint(
                    "coils", p, ConnectionDirection.Output,
                    $"Reel {i + 1} coils, {(i < 2 ? "$2200" : i < 4 ? "$2000" : "$3800")} "
                        + $"{(i % 2 == 0 ? "high" : "low")} nibble")),
                .. Scorpion1Connections.ReelOptos.Select((p, i) => new ConnectionPoint(
                    "index", p, ConnectionDirection.Input, $"Multiplexer 2 input bit {i}"))
            ],

            // The slide's triacs at $2800; triac n is bit n.
            DeviceKind.Hopper =>
                [.. Scorpion1Connections.Triacs.Select((p, i) => new ConnectionPoint(
                    "motor", p, ConnectionDirection.Output, $"Triac {i} ($2800 bit {i})"))],

            // The coin strobe: eight inputs, one per bit.
            DeviceKind.CoinMech =>
                [.. Enumerable.Range(0, 8).Select(line => new ConnectionPoint(
                    "lines", Scorpion1Connections.CoinPoint(line),
                    ConnectionDirection.Input, $"Coin strobe bit {line}"))],

            // The two lamp multiplexers, wired as one bank.
            _ => [new ConnectionPoint("muxes", "mux1+mux2", ConnectionDirection.Output,
                "Lamp multiplexers 1 and 2, 256 lamps")]
        };
    }

    /// <summary>
    /// Uses the set's row for the kind, or the generic row; GenericSpec throws for a kind this
    /// board does not carry.
    /// </summary>
    public DeviceFitment Default(DeviceKind kind, string iface, IBoardSet set) =>
        ToJson(DefaultSpecs(set).First(kind) ?? GenericSpec(kind));

    public CabinetFitment DefaultFitment(IBoardSet set) =>
        new(DefaultSpecs(set).Devices.Select(ToJson).ToArray());

    /// <summary>The canonical rows: from the set's profile, or the board's defaults for any other set.</summary>
    public BoardFitment DefaultSpecs(IBoardSet set) =>
        set is Scorpion1BoardSet sc
            ? DefaultSpecs(sc.Profile)
            : Scorpion1Fitment.Default(new() { ProgramRom = [new byte[1]] });

    /// <summary>
    /// Canonical rows for one profile: the reels and their RAM indexes and the
    /// slide from the profile, the coin mech from the profile's coins.
    /// </summary>
    public BoardFitment DefaultSpecs(Scorpion1Profile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);

        // Only the reels, their RAM index range and the slide's pence come from the profile; the
        // coin mech row is replaced below.
        var defaults = Scorpion1Fitment.Default(new()
        {
            ProgramRom = [new byte[1]],
            Reels = profile.Reels,
            ReelIndexStart = profile.ReelIndexStart,
            ReelIndexEnd = profile.ReelIndexEnd,
            SlidePence = profile.Autoplay?.SlidePence
        });

        // Swaps the default coin mech row for one built from the profile's coins, keeping every
        // other row and the order.
        return new(defaults.Devices.Select(d => d.Kind == DeviceKind.CoinMech
            ? Scorpion1Fitment.CoinMech(profile.Coins)
            : d).ToArray());
    }

    public FitmentIssue? Validate(DeviceFitment device)
    {
        ArgumentNullException.ThrowIfNull(device);

        // A foreign kind or interface fails before any connection point is looked at.
        if (!CarriedKinds.Contains(device.Kind) || !Interfaces(device.Kind).Contains(device.Interface))
            return new(device.Id, $"A Scorpion 1 cabinet cannot carry a {device.Kind} on '{device.Interface}'.");

        // A coin strobe point is any coin line on a "lines." role; anything
        // else is checked against the listed points.
        var accepted = Points(device.Kind, device.Interface);
        // The first bad point ends the check; a device with no points passes.
        foreach (var (role, point) in device.ToConnection().Points)
            if (device.Kind == DeviceKind.CoinMech
                ? !(role.StartsWith("lines.", StringComparison.Ordinal)
                    && Scorpion1Connections.TryParseCoin(point, out _))
                : !accepted.Any(p => p.Role == role && p.Name == point))
                return new(device.Id, $"The Scorpion 1 has no '{point}' for the {role}.");

        return null;
    }

    public BoardFitment Resolve(CabinetFitment fitment, IBoardSet set)
    {
        ArgumentNullException.ThrowIfNull(fitment);

        var defaults = DefaultSpecs(set);
        var timing = Scorpion1Fitment.Timing;
        var specs = new List<DeviceSpec>();

        foreach (var device in fitment.Devices)
        {
            // One invalid device aborts the whole resolve with no partial result.
            if (Validate(device) is { } issue)
                throw new System.IO.InvalidDataException($"{issue.DeviceId}: {issue.Message}");

            // Each reader below is given this row's settings alongside the device's own JSON.
            var baseline = defaults.First(device.Kind) ?? GenericSpec(device.Kind);
            var connection = device.ToConnection();

            // The lamp bank falls to the last arm, matching ToJson.
            object settings = device.Kind switch
            {
                DeviceKind.Reel => DeviceSettingsJson.ReadReel(
                    device.Settings, baseline.SettingsAs<ReelSettings>()),
                DeviceKind.Hopper => DeviceSettingsJson.ReadHopper(
                    device.Settings, baseline.SettingsAs<HopperSettings>(), timing),
                DeviceKind.CoinMech => WireCoins(device, DeviceSettingsJson.ReadCoinMech(
                    device.Settings, baseline.SettingsAs<CoinMechSettings>(), timing), connection),
                _ => DeviceSettingsJson.ReadLampBank(
                    device.Settings, baseline.SettingsAs<LampBankSettings>())
            };

            specs.Add(new(device.Id, device.Kind, settings, connection));
        }

        return new(specs);
    }

    /// <summary>
    /// The numbers here are the generic rows' arguments; any kind outside CarriedKinds throws.
    /// </summary>
    private static DeviceSpec GenericSpec(DeviceKind kind) => kind switch
    {
        DeviceKind.Reel => Scorpion1Fitment.Reel(0, 1, 3),
        DeviceKind.Hopper => Scorpion1Fitment.Slide(0, 20),
        DeviceKind.CoinMech => Scorpion1Fitment.CoinMech(Scorpion1Fitment.StandardCoins),
        DeviceKind.Lamps => Scorpion1Fitment.Lamps(),
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "The Scorpion 1 does not carry this kind.")
    };

    /// <summary>
    /// Puts each coin channel on the strobe bit the cabinet wires its
    /// <c>lines.{pence}</c> role to; a channel the cabinet does not wire keeps
    /// its own line if that is a port-0 bit.
    /// </summary>
    private static CoinMechSettings WireCoins(
        DeviceFitment device, CoinMechSettings settings, DeviceConnection connection)
    {
        var channels = new List<CoinChannel>();
        foreach (var channel in settings.Channels)
        {
            var point = "lines." + channel.Pence.ToString(CultureInfo.InvariantCulture);
            if (Scorpion1Connections.TryParseCoin(connection.Point(point), out var bit))
            {
                // A wired role overrides the channel's own line: bit 3 gives port 0, mask 0x08.
                channels.Add(channel with { Line = new(0, (byte)(1 << bit)) });
                continue;
            }
            // An unwired channel needs a line of its own on port 0.
            if (channel.Line.Port != 0 || channel.Line.Mask == 0)
                throw new System.IO.InvalidDataException(
                    $"{device.Id}: the {channel.Pence}p coin has no coin line.");
            channels.Add(channel);
        }

        // Channels keep their original order.
        return settings with { Channels = channels };
    }

    /// <summary>
    /// Mirrors Resolve's switch, so that each kind is written by the counterpart of the reader used
    /// to load it.
    /// </summary>
    private static DeviceFitment ToJson(DeviceSpec spec)
    {
        var timing = Scorpion1Fitment.Timing;
        var settings = spec.Kind switch
        {
            DeviceKind.Reel => DeviceSettingsJson.WriteReel(spec.SettingsAs<ReelSettings>()),
            DeviceKind.Hopper => DeviceSettingsJson.WriteHopper(spec.SettingsAs<HopperSettings>(), timing),
            DeviceKind.CoinMech => DeviceSettingsJson.WriteCoinMech(spec.SettingsAs<CoinMechSettings>(), timing),
            _ => DeviceSettingsJson.WriteLampBank(spec.SettingsAs<LampBankSettings>())
        };

        return DeviceFitment.Create(spec.Id, spec.Kind, settings, spec.Connection);
    }
}
