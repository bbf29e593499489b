using System.Globalization;
using Sellaren.Core.Boards.M1ab;
using Sellaren.Core.Boards.M1ab.Binding;
using Sellaren.Core.Devices.CoinMechs;
using Sellaren.Core.Devices.Fitment;
using Sellaren.Core.Devices.Hoppers;
using Sellaren.Core.Devices.Lamps;
using Sellaren.Core.Devices.Reels;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Devices;

namespace Sellaren.Layout.Boards.M1ab;

/// <summary>
/// The device vocabulary of an M1A/B cabinet. Sellaren.Layout owns it: the cabinet is built in the
/// app, not loaded, and its vocabulary is what a user connects, named in these terms. The
/// runtime's <c>M1abFitment</c> stays the binding — the classic cabinet, and a loaded game's
/// implied cabinet — and its defaults are what a new cabinet is seeded with.
/// </summary>
public sealed class M1abDeviceCatalogue : IDeviceCatalogue
{
    /// <summary>
    /// Only these four kinds pass Validate; any other kind is refused before its settings are read.
    /// </summary>
    private static readonly DeviceKind[] CarriedKinds =
    {
        DeviceKind.Reel, DeviceKind.Hopper, DeviceKind.CoinMech, DeviceKind.Lamps,
    };

    private M1abDeviceCatalogue() { }

    public static M1abDeviceCatalogue Instance { get; } = new();

    public string Board => "m1ab";

    public IReadOnlyList<DeviceKind> Kinds => CarriedKinds;

    /// <summary>
    /// Each carried kind has exactly one interface. A kind not carried gets an empty list, so
    /// Points and Validate refuse it.
    /// </summary>
    public IReadOnlyList<string> Interfaces(DeviceKind kind) => kind switch
    {
        DeviceKind.Reel => new[] { "coilPort" },
        DeviceKind.Hopper => new[] { "slide" },
        DeviceKind.CoinMech => new[] { "parallelLines" },
        DeviceKind.Lamps => new[] { "displayRam" },
        _ => Array.Empty<string>(),
    };

    public IReadOnlyList<ConnectionPoint> Points(DeviceKind kind, string iface)
    {
        // This check guards the switch below. Its last arm can stand for the lamp bank only
        // because every kind not carried has already returned empty here.
        if (!Interfaces(kind).Contains(iface)) return Array.Empty<ConnectionPoint>();

        // Reels 1–2 name $2000, 3–4 name $2010 and later reels $2020. An even index is the low
        // nibble and an odd one the high: index 3 reads "Reel 4 coils, $2010 high nibble".
        return kind switch
        {
            // A reel is its coil outputs and its index inputs.
            DeviceKind.Reel => M1abConnections.ReelCoils
                .Select((p, i) => new ConnectionPoint(
                    "coils", p, ConnectionDirection.Output,
                    $"Reel {i + 1} coils, {(i < 2 ? "$2000" : i < 4 ? "$2010" : "$2020")} "
                    + ((i & 1) == 0 ? "low" : "high") + " nibble"))
                .Concat(M1abConnections.ReelOptos.Select((p, i) => new ConnectionPoint(
                    "index", p, ConnectionDirection.Input, $"DUART IP{i}"))).ToArray(),

            // A hopper's motor is driven by a triac.
            DeviceKind.Hopper => M1abConnections.Triacs
                .Select((p, i) => new ConnectionPoint(
                    "motor", p, ConnectionDirection.Output, $"Triac {i} (PIA port B bit {i})"))
                .ToArray(),

            DeviceKind.CoinMech => Enumerable.Range(0, 8).Select(line => new ConnectionPoint(
                    "lines", M1abConnections.CoinPoint(line), ConnectionDirection.Input,
                    $"Coin row bit {line}")).ToArray(),

            _ => new[] { new ConnectionPoint("display", "i8279x2", ConnectionDirection.Output,
                "The two 8279s' display RAM, 256 lamps") },
        };
    }

    /// <summary>
    /// Takes the first default of the kind, or the generic spec where the defaults hold none. The
    /// interface does not change the result.
    /// </summary>
    public DeviceFitment Default(DeviceKind kind, string iface, IBoardSet set)
    {
        var hopper = DefaultSpecs(set).First(kind) ?? GenericSpec(kind);
        return ToJson(hopper);
    }

    public CabinetFitment DefaultFitment(IBoardSet set)
        => new(DefaultSpecs(set).Devices.Select(ToJson).ToArray());

    /// <summary>
    /// A set that is not an M1abBoardSet gets the runtime defaults with no profile's reels, slides
    /// or coins applied.
    /// </summary>
    public BoardFitment DefaultSpecs(IBoardSet set)
        => set is M1abBoardSet m
            ? DefaultSpecs(m.Profile)
            : M1abFitment.Default(new M1abConfiguration { ProgramRom = new[] { new byte[1] } });

    /// <summary>
    /// The defaults as device specifications — what a new cabinet is seeded with: the runtime's
    /// defaults for the profile's reels and slides, and the profile's coins on the coin mech.
    /// </summary>
    public BoardFitment DefaultSpecs(M1abProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        // SlidePence is null when the profile has no autoplay, leaving the runtime to choose the
        // slides.
        var defaults = M1abFitment.Default(new M1abConfiguration
        {
            ProgramRom = new[] { new byte[1] },
            Reels = profile.Reels,
            ReelIndexStart = profile.ReelIndexStart,
            ReelIndexEnd = profile.ReelIndexEnd,
            SlidePence = profile.Autoplay?.SlidePence,
        });

        // Every coin mech in the defaults is replaced by one carrying the profile's coins. Other
        // devices keep their order.
        return new BoardFitment(defaults.Devices.Select(d =>
            d.Kind == DeviceKind.CoinMech
                ? M1abFitment.CoinMech(profile.Coins)
                : d).ToArray());
    }

    /// <summary>
    /// Returns the first issue found, or null when the device fits. Only a null device throws.
    /// </summary>
    public FitmentIssue? Validate(DeviceFitment device)
    {
        ArgumentNullException.ThrowIfNull(device);

        if (!CarriedKinds.Contains(device.Kind) || !Interfaces(device.Kind).Contains(device.Interface))
            return new FitmentIssue(device.Id,
                $"A M1A/B cabinet cannot carry a {device.Kind} on '{device.Interface}'.");

        var points = Points(device.Kind, device.Interface);
        // A coin mech may name any point that parses as a coin line, not just the eight Points
        // lists. Its role must still start with "lines.". Every other role and point must match a
        // vocabulary entry exactly.
        foreach (var (role, point) in device.ToConnection().Points)
        {
            // A coin mech's inputs are its coin lines; the rest name a point from the vocabulary.
            var okay = device.Kind == DeviceKind.CoinMech
                ? role.StartsWith("lines.", StringComparison.Ordinal)
                    && M1abConnections.TryParseCoin(point, out _)
                : points.Any(p => p.Role == role && p.Name == point);
            if (!okay)
                return new FitmentIssue(device.Id, $"The M1A/B has no '{point}' for the {role}.");
        }

        return null;
    }

    /// <summary>
    /// All or nothing: the first invalid device throws InvalidDataException and no fitment is
    /// returned.
    /// </summary>
    public BoardFitment Resolve(CabinetFitment fitment, IBoardSet set)
    {
        ArgumentNullException.ThrowIfNull(fitment);

        // A device's settings resolve over what the configured set carries.
        var defaults = DefaultSpecs(set);
        var timing = M1abFitment.Timing;
        var devices = new List<DeviceSpec>();
        foreach (var device in fitment.Devices)
        {
            var issue = Validate(device);
            if (issue is not null)
                throw new InvalidDataException($"{issue.DeviceId}: {issue.Message}");

            // Every device of a kind reads over the first default of that kind. A third reel's
            // template is therefore the first reel's.
            var template = defaults.First(device.Kind) ?? GenericSpec(device.Kind);
            var connection = device.ToConnection();
            // The last arm is the lamp bank, because Validate has already refused every other
            // kind.
            object settings = device.Kind switch
            {
                DeviceKind.Reel => DeviceSettingsJson.ReadReel(device.Settings, template.SettingsAs<ReelSettings>()),
                DeviceKind.Hopper => DeviceSettingsJson.ReadHopper(device.Settings,
                    template.SettingsAs<HopperSettings>(), timing),
                DeviceKind.CoinMech => WireCoins(device, DeviceSettingsJson.ReadCoinMech(
                    device.Settings, template.SettingsAs<CoinMechSettings>(), timing), connection),
                _ => DeviceSettingsJson.ReadLampBank(device.Settings, template.SettingsAs<LampBankSettings>()),
            };
            devices.Add(new DeviceSpec(device.Id, device.Kind, settings, connection));
        }

        return new BoardFitment(devices);
    }

    /// <summary>
    /// Throws for a kind the board does not carry.
    /// </summary>
    private static DeviceSpec GenericSpec(DeviceKind kind) => kind switch
    {
        DeviceKind.Reel => M1abFitment.Reel(0, 1, 3),
        DeviceKind.Hopper => M1abFitment.Slide(0, 20),
        DeviceKind.CoinMech => M1abFitment.CoinMech(M1abFitment.StandardCoins),
        DeviceKind.Lamps => M1abFitment.Lamps(),
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind,
            "The M1A/B does not carry this kind."),
    };

    /// <summary>
    /// Puts each coin on the coin line its point names. A coin whose point names no line keeps
    /// a line it already has on port 0; any other coin has no line and is refused.
    /// </summary>
    private static CoinMechSettings WireCoins(DeviceFitment device,
        CoinMechSettings settings, DeviceConnection connection)
    {
        // Channels keep their order. Each one looks up its point by pence in the invariant
        // culture, so a 50p coin reads the role "lines.50".
        var channels = new List<CoinChannel>();
        foreach (var c in settings.Channels)
        {
            var point = connection.Point("lines." + c.Pence.ToString(CultureInfo.InvariantCulture));
            if (M1abConnections.TryParseCoin(point, out var line))
            {
                channels.Add(c with { Line = new PortBit(0, (byte)(1 << line)) });
                continue;
            }

            // A coin already on a line of port 0 keeps it.
            if (c.Line is { Port: 0, Mask: not 0 })
            {
                channels.Add(c);
                continue;
            }

            // One unwired coin fails the whole resolve.
            throw new InvalidDataException(
                $"{device.Id}: the {c.Pence}p coin has no coin line.");
        }

        // Only the channels are replaced; every other coin mech setting is kept.
        return settings with { Channels = channels };
    }

    /// <summary>
    /// Writes the settings with the same timing Resolve reads them with, so a seeded device reads
    /// back as it was written.
    /// </summary>
    private static DeviceFitment ToJson(DeviceSpec spec)
    {
        var t = M1abFitment.Timing;
        var settings = spec.Kind switch
        {
            DeviceKind.Reel => DeviceSettingsJson.WriteReel(spec.SettingsAs<ReelSettings>()),
            DeviceKind.Hopper => DeviceSettingsJson.WriteHopper(spec.SettingsAs<HopperSettings>(), t),
            DeviceKind.CoinMech => DeviceSettingsJson.WriteCoinMech(spec.SettingsAs<CoinMechSettings>(), t),
            _ => DeviceSettingsJson.WriteLampBank(spec.SettingsAs<LampBankSettings>()),
        };
        return DeviceFitment.Create(spec.Id, spec.Kind, settings, spec.Connection);
    }
}
