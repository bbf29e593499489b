/*
 * Describes which devices an IMPACT cabinet can hold, the single interface each kind uses, and the
 * connection points that interface offers. It also converts between core DeviceSpec fitments and
 * the JSON-backed DeviceFitment records. Defaults come from DefaultSpecs, which builds an
 * ImpactConfiguration from the set's profile and replaces the coin mech with one built from the
 * profile's coin map; Default and DefaultFitment serialize those through ToJson. Resolve checks
 * each cabinet device with Validate, which relies on Interfaces and Points, then reads its
 * settings over a matching default spec. Coin channels then get their lines from WireCoins. The
 * class keeps no mutable state and is reached through Instance.
 */
using System.IO;
using Sellaren.Core.Boards.Impact;
using Sellaren.Core.Boards.Impact.Binding;
using Sellaren.Core.Devices;
using Sellaren.Core.Devices.CoinMechs;
using Sellaren.Core.Devices.Fitment;
using Sellaren.Core.Devices.Hoppers;
using Sellaren.Core.Devices.Lamps;
using Sellaren.Core.Devices.Reels;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Devices;

namespace Sellaren.Layout.Boards.Impact;

/// <summary>
/// The devices the IMPACT board carries: the reel controller, the hopper
/// link, the six-line coin mech, the sixteen lamp strobes and the dip bank.
/// </summary>
public sealed class ImpactDeviceCatalogue : IDeviceCatalogue
{
    /// <summary>
    /// Validate rejects any kind outside this array before it looks at interfaces, and Kinds
    /// reports the kinds in this order.
    /// </summary>
    private static readonly DeviceKind[] CarriedKinds =
    [
        DeviceKind.Reel, DeviceKind.Hopper, DeviceKind.CoinMech, DeviceKind.Lamps,
        DeviceKind.DipBank,
    ];

    /// <summary>
    /// Private, so Instance is the only way to obtain the catalogue.
    /// </summary>
    private ImpactDeviceCatalogue() { }

    /// <summary>The shared instance.</summary>
    public static ImpactDeviceCatalogue Instance { get; } = new();

    public string Board => "impact";

    public IReadOnlyList<DeviceKind> Kinds => CarriedKinds;

    /// <summary>
    /// Each carried kind has exactly one interface name; any other kind gets an empty list, which
    /// makes Points return nothing and Validate reject the device.
    /// </summary>
    public IReadOnlyList<string> Interfaces(DeviceKind kind) => kind switch
    {
        DeviceKind.Reel => ["coilPort"],
        DeviceKind.Hopper => ["ppiHopper"],
        DeviceKind.CoinMech => ["parallelLines"],
        DeviceKind.Lamps => ["multiplexed"],
        DeviceKind.DipBank => ["dipBank"],
        _ => [],
    };

    /// <summary>
    /// For reels the coil points come first and the opto points after. In the coil label, reel
    /// index 5 gives i &amp; 3 = 1, so reel 6 is described as $4800A4 bits 4 to 7.
    /// </summary>
    public IReadOnlyList<ConnectionPoint> Points(DeviceKind kind, string iface)
    {
        // An interface the kind does not use yields no points, rather than the points of the
        // kind's real interface.
        if (!Interfaces(kind).Contains(iface)) { return []; }
        // After the guard, only Lamps reaches the discard arm, which offers a single "strobes"
        // point. Dip banks offer no points at all.
        return kind switch
        {
            DeviceKind.Reel =>
            [
                // Each reel's coils take four bits. The first four reels hang
                // on $4800A2, the rest on $4800A4.
                .. ImpactConnections.ReelCoils.Select((p, i) => new ConnectionPoint("coils", p,
                    ConnectionDirection.Output,
                    $"Reel {i + 1} coils, {(i < 4 ? "$4800A2" : "$4800A4")} "
                    + $"bits {(i & 3) * 4} to {(i & 3) * 4 + 3}")),
                .. ImpactConnections.ReelOptos.Select((p, i) => new ConnectionPoint("index", p,
                    ConnectionDirection.Input, $"$480040 bit {i}")),
            ],
            DeviceKind.Hopper =>
            [
                // The PPI: port B is the opto inputs, port A the motor relays,
                // bit 4 the payout enable.
                .. ImpactConnections.HopperMotors.Select((p, i) =>
                    new ConnectionPoint("motor", p, ConnectionDirection.Output,
                        $"PPI port A bit {ImpactConnections.MotorBits[i]}, "
                        + "with the payout enable on bit 4")),
                .. ImpactConnections.HopperOptos.Select((p, i) =>
                    new ConnectionPoint("opto", p, ConnectionDirection.Input,
                        $"PPI port B bit {ImpactConnections.OptoBits[i]}")),
            ],
            DeviceKind.CoinMech =>
                [.. Enumerable.Range(0, 6).Select(line =>
                    new ConnectionPoint("lines", ImpactConnections.CoinPoint(line),
                        ConnectionDirection.Input, $"Input row 9 bit {line}"))],
            DeviceKind.DipBank => [],
            _ => [new ConnectionPoint("strobes", "strobes", ConnectionDirection.Output,
                "Sixteen lamp strobes of sixteen, 256 lamps")],
        };
    }

    public DeviceFitment Default(DeviceKind kind, string iface, IBoardSet set)
    {
        // Dip banks bypass the spec lookup because GenericSpec throws for them.
        if (kind == DeviceKind.DipBank) { return DipBanks.Fitted("dip", 0); }
        var fitment = DefaultSpecs(set);
        // Falls back to the generic spec when the defaults hold no device of this kind.
        var spec = fitment.First(kind) ?? GenericSpec(kind);
        return ToJson(spec);
    }

    /// <summary>
    /// Every default device is serialized, then the dip banks are appended from DipValues: one
    /// byte, holding the profile's Dip1 for an ImpactBoardSet and 0 for any other set.
    /// </summary>
    public CabinetFitment DefaultFitment(IBoardSet set) => new(
        DefaultSpecs(set).Devices.Select(ToJson).Concat(DipBanks.Defaults(DipValues(set))).ToArray());

    /// <summary>The dip settings the set's own files fit.</summary>
    private static byte[] DipValues(IBoardSet set) => set is ImpactBoardSet impact
        ? [(byte)impact.Profile.Dip1]
        : [0];

    /// <summary>
    /// Asks the core device for the fitment its settings produce.
    ///
    /// The program ROM is a placeholder and only
    /// <see cref="ImpactFitment.Default"/>'s answer is kept.
    /// </summary>
    public BoardFitment DefaultSpecs(IBoardSet set)
    {
        // A set that is not an ImpactBoardSet gets a configuration with only ProgramRom set.
        if (set is not ImpactBoardSet impact) { return ImpactFitment.Default(new ImpactConfiguration { ProgramRom = [0] }); }
        return DefaultSpecs(impact.Profile);
    }

    /// <summary>The fitment the profile's reels and coins produce.</summary>
    public BoardFitment DefaultSpecs(ImpactProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);

        // Clamps the reel count, so 8 becomes 6 and -1 becomes 0. The clamped count also sizes
        // both per-reel arrays, so their lengths always equal Reels.
        int reels = Math.Clamp(profile.Reels, 0, 6);
        var configuration = new ImpactConfiguration
        {
            ProgramRom = [0],
            Reels = reels, ReelHalfSteps = profile.ReelHalfSteps,
            ReelIndexStart = profile.ReelIndexStart, ReelIndexEnd = profile.ReelIndexEnd,
            ReelIndexWindows = [.. Enumerable.Range(0, reels).Select(i =>
            {
                // Matches the per-reel override by zero-based reel index, and the first entry wins
                // on duplicates. A null ReelOptos or a missing entry uses the profile-wide index
                // window.
                var opto = profile.ReelOptos?.FirstOrDefault(o => o.Reel == i);
                return opto is null ? (profile.ReelIndexStart, profile.ReelIndexEnd) : (opto.IndexStart, opto.IndexEnd);
            })],
            ReelSteps = [.. Enumerable.Range(0, reels).Select(i =>
            {
                var opto = profile.ReelOptos?.FirstOrDefault(o => o.Reel == i);
                // Only positive Steps override. An entry with Steps 0 and a profile ReelHalfSteps
                // of 96 yields 96.
                return opto is not null && opto.Steps > 0 ? opto.Steps : profile.ReelHalfSteps;
            })],
        };

        // The coin mech's pence come from this cabinet's own coin map rather
        // than the fitted defaults.
        return new BoardFitment(ImpactFitment.Default(configuration).Devices
            .Select(d => d.Kind == DeviceKind.CoinMech
                ? ImpactFitment.CoinMech(profile.Coins)
                : d).ToArray());
    }

    // -----------------------------------------------------------------
    //  Resolution.
    // -----------------------------------------------------------------

    public FitmentIssue? Validate(DeviceFitment device)
    {
        ArgumentNullException.ThrowIfNull(device);
        // The device must be of a carried kind and name that kind's interface.
        if (!CarriedKinds.Contains(device.Kind) || !Interfaces(device.Kind).Contains(device.Interface))
        {
            return new FitmentIssue(device.Id, $"An IMPACT cabinet cannot carry a {device.Kind} on '{device.Interface}'.");
        }

        var points = Points(device.Kind, device.Interface);
        // Every role and point in the device's connection must match. The first miss returns, so a
        // device reports at most one issue.
        foreach (var (role, point) in device.ToConnection().Points)
        {
            // A coin mech's lines are whole coin numbers named by pence, so
            // the match is on the number rather than the name.
            bool matched = device.Kind == DeviceKind.CoinMech
                ? role.StartsWith("lines.", StringComparison.Ordinal) && ImpactConnections.TryParseCoin(point, out _)
                : points.Any(p => p.Role == role && p.Name == point);
            if (!matched) { return new FitmentIssue(device.Id, $"The IMPACT board has no '{point}' for the {role}."); }
        }
        // Null means the device passed.
        return null;
    }

    /// <summary>Resolves the cabinet's fitment against the board's defaults.</summary>
    public BoardFitment Resolve(CabinetFitment fitment, IBoardSet set)
    {
        ArgumentNullException.ThrowIfNull(fitment);
        // Defaults come from the same set, so the base settings reflect that cabinet's profile.
        var defaults = DefaultSpecs(set);
        DeviceTiming timing = ImpactFitment.Timing;
        var devices = new List<DeviceSpec>();
        foreach (var device in fitment.Devices)
        {
            // One invalid device aborts the whole resolve with the device id prefixed, and no
            // partial fitment is returned.
            if (Validate(device) is { } issue) { throw new InvalidDataException($"{issue.DeviceId}: {issue.Message}"); }
            if (device.Kind == DeviceKind.DipBank) { devices.Add(DipBanks.Resolve(device)); continue; }

            // Looks up by kind and id first, then by the first device of the kind, then by the
            // generic spec. A reel whose id is absent from the defaults therefore starts from the
            // first default reel's settings.
            var spec = defaults.Devices.FirstOrDefault(d => d.Kind == device.Kind && d.Id == device.Id)
                       ?? defaults.First(device.Kind)
                       ?? GenericSpec(device.Kind);

            var connection = device.ToConnection();
            // Each reader gets the device's JSON settings along with the default spec's typed
            // settings. Hopper and coin readers also take the board timing, and coin settings pass
            // on through WireCoins.
            object settings = device.Kind switch
            {
                DeviceKind.Reel => DeviceSettingsJson.ReadReel(device.Settings, spec.SettingsAs<ReelSettings>()),
                DeviceKind.Hopper => DeviceSettingsJson.ReadHopper(device.Settings, spec.SettingsAs<HopperSettings>(), timing),
                DeviceKind.CoinMech => WireCoins(device,
                    DeviceSettingsJson.ReadCoinMech(device.Settings, spec.SettingsAs<CoinMechSettings>(), timing), connection),
                _ => DeviceSettingsJson.ReadLampBank(device.Settings, spec.SettingsAs<LampBankSettings>()),
            };
            // Stores the device's own connection, not the default spec's.
            devices.Add(new DeviceSpec(device.Id, device.Kind, settings, connection));
        }
        return new BoardFitment(devices);
    }

    /// <summary>
    /// A stand-in device of each kind, for a kind the defaults lack.
    /// </summary>
    private static DeviceSpec GenericSpec(DeviceKind kind) => kind switch
    {
        DeviceKind.Reel => ImpactFitment.Reel(0, 96, 6, 8, 0),
        DeviceKind.Hopper => ImpactFitment.Hopper(0, ImpactFitment.HopperPence[0]),
        DeviceKind.CoinMech => ImpactFitment.CoinMech(ImpactFitment.StandardCoins),
        DeviceKind.Lamps => ImpactFitment.Lamps(),
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "The IMPACT board does not carry this kind."),
    };

    /// <summary>
    /// Rebuilds the channel list in its original order, giving each channel a coin line or failing
    /// on the first channel that cannot get one.
    /// </summary>
    private static CoinMechSettings WireCoins(
        DeviceFitment device, CoinMechSettings settings, DeviceConnection connection)
    {
        var channels = new List<CoinChannel>();
        foreach (var channel in settings.Channels)
        {
            // Formats with the invariant culture so the point name, such as "lines.100", does not
            // depend on the machine's culture.
            var named = connection.Point("lines." + channel.Pence.ToString(System.Globalization.CultureInfo.InvariantCulture));
            if (ImpactConnections.TryParseCoin(named, out var line))
            {
                channels.Add(channel with { Line = new PortBit(0, (byte)(1 << line)) });
                continue;
            }
            // Without a named point, a channel keeps its existing line only if that line is on
            // port 0 with a nonzero mask.
            if (channel.Line is { Port: 0, Mask: var mask } && mask != 0)
            {
                channels.Add(channel);
                continue;
            }
            throw new InvalidDataException($"{device.Id}: the {channel.Pence}p coin has no coin line.");
        }
        return settings with { Channels = channels };
    }

    /// <summary>
    /// Writes the settings for each kind using the same timing the readers use in Resolve, and
    /// keeps the spec's id, kind and connection.
    /// </summary>
    private static DeviceFitment ToJson(DeviceSpec spec)
    {
        DeviceTiming timing = ImpactFitment.Timing;
        return DeviceFitment.Create(spec.Id, spec.Kind, spec.Kind switch
        {
            DeviceKind.Reel => DeviceSettingsJson.WriteReel(spec.SettingsAs<ReelSettings>()),
            DeviceKind.Hopper => DeviceSettingsJson.WriteHopper(spec.SettingsAs<HopperSettings>(), timing),
            DeviceKind.CoinMech => DeviceSettingsJson.WriteCoinMech(spec.SettingsAs<CoinMechSettings>(), timing),
            _ => DeviceSettingsJson.WriteLampBank(spec.SettingsAs<LampBankSettings>()),
        }, spec.Connection);
    }
}
