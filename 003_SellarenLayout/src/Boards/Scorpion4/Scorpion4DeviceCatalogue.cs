using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using Sellaren.Core.Boards.Scorpion4;
using Sellaren.Core.Boards.Scorpion4.Binding;
using Sellaren.Core.Devices.CoinMechs;
using Sellaren.Core.Devices.Fitment;
using Sellaren.Core.Devices.Hoppers;
using Sellaren.Core.Devices.Lamps;
using Sellaren.Core.Devices.Reels;
using Sellaren.Core.Devices.SegmentDisplays;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Devices;

namespace Sellaren.Layout.Boards.Scorpion4;

/// <summary>
/// What the Scorpion 4 cabinet can carry, and how to fit each device to it.
///
/// A Scorpion 4 carries reels, hoppers, a coin mech, lamps, seven-segment
/// digits and its dipswitch banks, and nothing else.
/// </summary>
public sealed class Scorpion4DeviceCatalogue : IDeviceCatalogue
{
    private static readonly DeviceKind[] CarriedKinds =
    {
        // The coin and token path reports through the same TMP68901 that runs
        // the pulse lines, so the host never tells the two apart.
        DeviceKind.Reel, DeviceKind.Hopper, DeviceKind.CoinMech,
        DeviceKind.Lamps, DeviceKind.SegmentDisplay, DeviceKind.DipBank
    };

    /// <summary>
    /// Indexed by the reel's position in ReelCoils, for the label only. It must have at least as
    /// many entries as ReelCoils, or Points throws.
    /// </summary>
    private static readonly string[] ReelDrives = { "io200", "io210", "io220", "io230", "io250", "io260" };
    /// <summary>
    /// Indexed by position in ReelOptos, for the label only. It must have at least as many entries
    /// as ReelOptos.
    /// </summary>
    private static readonly string[] ReelOptoInputs = { "io216", "io226", "io236", "io246", "io216", "io226" };

    /// <summary>
    /// The constructor is private, so Instance is the only catalogue.
    /// </summary>
    private Scorpion4DeviceCatalogue() { }

    /// <summary>The one instance.</summary>
    public static Scorpion4DeviceCatalogue Instance { get; } = new();

    /// <inheritdoc />
    public string Board => "scorpion4";

    /// <inheritdoc />
    public IReadOnlyList<DeviceKind> Kinds => CarriedKinds;

    /// <inheritdoc />
    public IReadOnlyList<string> Interfaces(DeviceKind kind) => kind switch
    {
        // A reel has its own socket and nothing else; the optos come down the
        // same plug as the coils.
        DeviceKind.Reel    => new[] { "coilPort" },
        DeviceKind.Hopper  => new[] { "parallel", "ccTalk" },
        DeviceKind.CoinMech => new[] { "parallelLines" },
        DeviceKind.Lamps    => new[] { "rows" },
        DeviceKind.SegmentDisplay => new[] { "digitRows" },
        DeviceKind.DipBank => new[] { "dipBank" },
        _ => Array.Empty<string>()
    };

    /// <inheritdoc />
    public IReadOnlyList<ConnectionPoint> Points(DeviceKind kind, string iface)
    {
        if (!Interfaces(kind).Contains(iface)) return Array.Empty<ConnectionPoint>();

        return kind switch
        {
            // A reel offers both its coil outputs and its opto inputs, so
            // Validate accepts the optos as well as the coils.
            DeviceKind.Reel => Scorpion4Connections.ReelCoils
                .Select((p, i) => new ConnectionPoint("coils", p, ConnectionDirection.Output,
                    $"Reel {i + 1} coils, {ReelDrives[i]}"))
                .Concat(Scorpion4Connections.ReelOptos
                    .Select((p, i) => new ConnectionPoint("index", p, ConnectionDirection.Input,
                        $"Reel opto {i + 1}, {ReelOptoInputs[i]}"))).ToArray(),

            // ccTalk addresses come from a dipswitch on the Scorpion 4, not from
            // fitment; a number that did not match the dipswitch would be dead.
            DeviceKind.Hopper when iface == "ccTalk" => new[]
            {
                new ConnectionPoint("bus", "duart1.b:3", ConnectionDirection.Output, "ccTalk address 3 on DUART 1 channel B"),
                new ConnectionPoint("bus", "duart1.b:4", ConnectionDirection.Output, "ccTalk address 4 on DUART 1 channel B")
            },

            DeviceKind.Hopper => new[]
            {
                new ConnectionPoint("motor", "io300.hopper1", ConnectionDirection.Output, "Hopper 1: I/O $300 bits 0 or 2"),
                new ConnectionPoint("motor", "io300.hopper2", ConnectionDirection.Output, "Hopper 2: I/O $300 bit 1"),
                new ConnectionPoint("opto", "io241.bit0", ConnectionDirection.Input, "Hopper 1's opto: I/O $241 bit 0"),
                new ConnectionPoint("opto", "io241.bit1", ConnectionDirection.Input, "Hopper 2's opto: I/O $241 bit 1")
            },

            // One input per coin line, switches 96 upwards on I/O $240.
            DeviceKind.CoinMech => Enumerable.Range(0, 6).Select(line =>
                new ConnectionPoint("lines", Scorpion4Connections.CoinPoint(line), ConnectionDirection.Input,
                    $"Switch {96 + line} (I/O $240 bit {line})")).ToArray(),

            DeviceKind.Lamps => new[]
            {
                new ConnectionPoint("rows", "io.000-1f0", ConnectionDirection.Output, "Lamp rows I/O $000-$1F0, lamps 0 to 255")
            },

            // A dipswitch bank offers no connection points.
            DeviceKind.DipBank => Array.Empty<ConnectionPoint>(),

            _ => new[]
            {
                new ConnectionPoint("data", "io.1000-11f0", ConnectionDirection.Output, "Digit rows I/O $1000-$11F0, 32 digits")
            }
        };
    }

    /// <inheritdoc />
    public DeviceFitment Default(DeviceKind kind, string iface, IBoardSet set)
    {
        // The default device on the interface asked for comes first; a device of
        // the same kind elsewhere, then the generic spec, are the fallbacks.
        if (kind == DeviceKind.DipBank) return DipBanks.Fitted("dip");

        var match = DefaultSpecs(set).Devices
            .FirstOrDefault(d => d.Kind == kind && d.Connection.Interface == iface);

        // GenericSpec throws for a kind the board does not carry, so an uncarried kind fails here
        // rather than yielding a fitment.
        return ToJson((match ?? DefaultSpecs(set).First(kind) ?? GenericSpec(kind, iface))!);
    }

    /// <inheritdoc />
    public CabinetFitment DefaultFitment(IBoardSet set) => new(
        DefaultSpecs(set).Devices.Select(ToJson).Concat(DipBanks.Defaults(DipValues(set))).ToArray());

    /// <summary>The dipswitch values of the set's profile, or all off for any other set.</summary>
    private static byte[] DipValues(IBoardSet set) => set is Scorpion4BoardSet board
        ? new[] { (byte)board.Profile.Dip1, (byte)board.Profile.Dip2 }
        : new byte[2];

    /// <summary>
    /// The Scorpion 4's out-of-the-box fitment, for a run with no cabinet JSON - so
    /// the brick wall reads the same fitment whether or not the settings browser
    /// was opened.
    ///
    /// A set that is not a Scorpion 4 set gets the fitment of a bare configuration.
    /// </summary>
    public BoardFitment DefaultSpecs(IBoardSet set) => set is Scorpion4BoardSet board
        ? DefaultSpecs(board.Profile)
        : Scorpion4Fitment.Default(new Scorpion4Configuration { ProgramRom = new byte[1] });

    /// <summary>The out-of-the-box fitment carrying a specific profile.</summary>
    public BoardFitment DefaultSpecs(Scorpion4Profile profile)
    {
        // A null profile throws here rather than inside FitmentConfiguration.
        ArgumentNullException.ThrowIfNull(profile);
        return Scorpion4Fitment.Default(profile.FitmentConfiguration());
    }

    /// <inheritdoc />
    public FitmentIssue? Validate(DeviceFitment device)
    {
        ArgumentNullException.ThrowIfNull(device);

        // Both checks are needed to give this message. An unknown interface on a carried kind
        // would otherwise reach the point loop with no sockets.
        if (!CarriedKinds.Contains(device.Kind) || !Interfaces(device.Kind).Contains(device.Interface))
            return new FitmentIssue(device.Id, $"A Scorpion 4 cabinet cannot carry a {device.Kind} on '{device.Interface}'.");

        // A dip bank's sockets are empty. A dip bank passes only if it names no connection points
        // at all.
        var sockets = Points(device.Kind, device.Interface);
        foreach (var (role, point) in device.ToConnection().Points)
        {
            // A coin line's name is a bitmask, not an entry in sockets: a credit
            // line is named by whatever set of lines it claims. Any other role is
            // matched against sockets.
            if (device.Kind == DeviceKind.CoinMech && role.StartsWith("lines.", StringComparison.Ordinal)
                    ? Scorpion4Connections.TryParseCoinLines(point, out _)
                    : sockets.Any(p => p.Role == role && p.Name == point))
                continue;

            // Only the first bad point is reported, even when several are wrong.
            return new FitmentIssue(device.Id, $"The Scorpion 4 has no '{point}' for the {role}.");
        }

        // Null means the device fits. Every point matched a socket or, for a coin line, parsed as
        // a line set.
        return null;
    }

    /// <inheritdoc />
    public BoardFitment Resolve(CabinetFitment fitment, IBoardSet set)
    {
        ArgumentNullException.ThrowIfNull(fitment);

        // The defaults are built once here and shared by every device's template.
        var defaults = DefaultSpecs(set);
        var timing = Scorpion4Fitment.Timing;
        var specs = new List<DeviceSpec>();

        foreach (var device in fitment.Devices)
        {
            // The first bad device aborts the whole Resolve, so no partial fitment is ever
            // returned.
            if (Validate(device) is { } issue)
                throw new InvalidDataException($"{issue.DeviceId}: {issue.Message}");

            // A dipswitch bank is not a Scorpion 4 device - the board reads the
            // switches in one go at power-on, the way the FML reads the board's
            // own Port A - and a left-to-right scan of the devices assumed one.
            if (device.Kind == DeviceKind.DipBank)
            {
                specs.Add(DipBanks.Resolve(device));
                continue;
            }

            // The connection is taken once and used for the template, the coin wiring and the spec
            // alike.
            var connection = device.ToConnection();

            // The template keeps the kind's own defaults - a Scorpion 2 reel's
            // 360-step geometry says nothing about a Scorpion 4 reel - and only
            // the edited settings are laid over them.
            var template = Template(defaults, device.Kind, connection);

            // The last arm is reached only by SevenSegment. Validate has already thrown for kinds
            // the board does not carry, and dip banks took the continue above.
            object settings = device.Kind switch
            {
                DeviceKind.Reel => DeviceSettingsJson.ReadReel(device.Settings, template.SettingsAs<ReelSettings>()),
                DeviceKind.Hopper => DeviceSettingsJson.ReadHopper(device.Settings, template.SettingsAs<HopperSettings>(), timing),
                DeviceKind.CoinMech => WireCoins(device, DeviceSettingsJson.ReadCoinMech(device.Settings, template.SettingsAs<CoinMechSettings>(), timing), connection),
                DeviceKind.Lamps => DeviceSettingsJson.ReadLampBank(device.Settings, template.SettingsAs<LampBankSettings>()),
                _ => DeviceSettingsJson.ReadSegmentDisplay(device.Settings, template.SettingsAs<SegmentDisplaySettings>())
            };

            // Specs keep the order of fitment.Devices, with dip banks left where they stood.
            specs.Add(new DeviceSpec(device.Id, device.Kind, settings, connection));
        }

        return new BoardFitment(specs);
    }

    /// <summary>
    /// The template's device of this kind on this interface, or its generic spec.
    /// A reel keeps its coil socket: a default reel on the same coils is preferred
    /// over any other reel.
    /// </summary>
    private static DeviceSpec Template(BoardFitment defaults, DeviceKind kind, DeviceConnection connection) =>
        defaults.Devices
            .FirstOrDefault(d => d.Kind == kind && d.Connection.Interface == connection.Interface
                && (kind != DeviceKind.Reel || d.Connection.Point("coils") == connection.Point("coils")))
            ?? defaults.Devices.FirstOrDefault(d => d.Kind == kind && d.Connection.Interface == connection.Interface)
            ?? GenericSpec(kind, connection.Interface);

    /// <summary>
    /// With no interface given, a hopper gets the parallel spec. Dip banks are never passed here,
    /// because Default and Resolve handle them first.
    /// </summary>
    private static DeviceSpec GenericSpec(DeviceKind kind, string? iface = null) => kind switch
    {
        DeviceKind.Reel => Scorpion4Fitment.Reel(0, 6, 8, 0, 96),
        DeviceKind.Hopper => iface == "ccTalk"
            ? Scorpion4Fitment.PayUnit(100, false)
            : Scorpion4Fitment.Hopper(0, 100),
        DeviceKind.CoinMech => Scorpion4Fitment.CoinMech(Enumerable.Range(0, 6)
            .Select(l => (line: l, pence: Scorpion4FmlBinding.PenceOfLine(l).GetValueOrDefault()))),
        DeviceKind.Lamps => Scorpion4Fitment.Lamps(),
        DeviceKind.SegmentDisplay => Scorpion4Fitment.Leds(),
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "The Scorpion 4 does not carry this kind.")
    };

    /// <summary>
    /// Wires each channel's credit line: a coin unit has to be told which of I/O
    /// $240's bits marks the coin. Where the cabinet's own fitment wrote a line,
    /// that is where the plug went; where it did not, a channel keeps the line it
    /// came in with, and a channel with no line at all is rejected.
    /// </summary>
    private static CoinMechSettings WireCoins(DeviceFitment device, CoinMechSettings settings, DeviceConnection connection)
    {
        var channels = new List<CoinChannel>();

        foreach (var channel in settings.Channels)
        {
            // The credit line is looked up by the coin's value, so a 20p channel reads the point
            // "lines.20". Two channels of the same value get the same lines.
            var point = "lines." + channel.Pence.ToString(CultureInfo.InvariantCulture);
            // A line written in the cabinet fitment wins over the one the channel came in with. A
            // channel with no channels at all yields an empty list rather than an error.
            if (Scorpion4Connections.TryParseCoinLines(connection.Point(point), out var lines))
                channels.Add(channel with { Line = new PortBit(12, lines) });
            else if (channel.Line is { Port: 12, Mask: not 0 })
                channels.Add(channel);
            else
                throw new InvalidDataException($"{device.Id}: the {channel.Pence}p coin has no coin line.");
        }

        return settings with { Channels = channels };
    }

    /// <summary>One spec in the cabinet JSON, for its device kind.</summary>
    private static DeviceFitment ToJson(DeviceSpec spec)
    {
        // This is the same timing Resolve reads with, so writing a spec and resolving it again
        // uses one time base.
        var timing = Scorpion4Fitment.Timing;

        var settings = spec.Kind switch
        {
            DeviceKind.Reel => DeviceSettingsJson.WriteReel(spec.SettingsAs<ReelSettings>()),
            DeviceKind.Hopper => DeviceSettingsJson.WriteHopper(spec.SettingsAs<HopperSettings>(), timing),
            DeviceKind.CoinMech => DeviceSettingsJson.WriteCoinMech(spec.SettingsAs<CoinMechSettings>(), timing),
            DeviceKind.Lamps => DeviceSettingsJson.WriteLampBank(spec.SettingsAs<LampBankSettings>()),
            _ => DeviceSettingsJson.WriteSegmentDisplay(spec.SettingsAs<SegmentDisplaySettings>())
        };

        return DeviceFitment.Create(spec.Id, spec.Kind, settings, spec.Connection);
    }
}
