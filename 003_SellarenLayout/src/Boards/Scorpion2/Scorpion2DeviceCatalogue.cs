using System.Globalization;
using System.Text.Json;
using Sellaren.Core.Boards.Scorpion2;
using Sellaren.Core.Boards.Scorpion2.Binding;
using Sellaren.Core.Devices.CoinMechs;
using Sellaren.Core.Devices.Fitment;
using Sellaren.Core.Devices.Hoppers;
using Sellaren.Core.Devices.Lamps;
using Sellaren.Core.Devices.Reels;
using Sellaren.Core.Money;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Devices;

namespace Sellaren.Layout.Boards.Scorpion2;

/// <summary>
/// The working devices of a 'Scorpion 2' UK game cabinet: its reel, one coin hopper per
/// payout slide, its two coin mechs and its lamp bank.
/// </summary>
public sealed class Scorpion2DeviceCatalogue : IDeviceCatalogue
{
    /// <summary>
    /// The four kinds this board carries. Validate rejects any device whose kind is not listed
    /// here.
    /// </summary>
    private static readonly DeviceKind[] CarriedKinds = { DeviceKind.Reel, DeviceKind.Hopper, DeviceKind.CoinMech, DeviceKind.Lamps };

    private Scorpion2DeviceCatalogue()
    {
    }

    public static Scorpion2DeviceCatalogue Instance { get; } = new();

    public string Board => "scorpion2";

    public IReadOnlyList<DeviceKind> Kinds => CarriedKinds;

    /// <summary>
    /// Each kind has one interface. Any other kind gets none, so Points returns nothing for it and
    /// Validate rejects it.
    /// </summary>
    public IReadOnlyList<string> Interfaces(DeviceKind kind) => kind switch
    {
        DeviceKind.Reel => new[] { "coilPort" },
        DeviceKind.Hopper => new[] { "slide" },
        DeviceKind.CoinMech => new[] { "parallelLines" },
        DeviceKind.Lamps => new[] { "latched" },
        _ => Array.Empty<string>(),
    };

    /// <summary>
    /// Each point a device may cable to, and the role it carries there. A reel's coils
    /// come first and then its opto-interrupters.
    /// </summary>
    public IReadOnlyList<ConnectionPoint> Points(DeviceKind kind, string iface)
    {
        // An interface the kind does not use yields no points rather than throwing.
        if (!Interfaces(kind).Contains(iface))
        {
            return Array.Empty<ConnectionPoint>();
        }
        // Only carried kinds get this far, so the last arm serves the lamp bank alone. Reel coils
        // pair up per latch address, so reel 4 (i = 3) is "$2100 high nibble". Slide 3 (i = 2)
        // gets payout latch $04. Hopper sensors take switches 0-4 on each of the 12 strobes, 60
        // points in all. Strobe 1 switch 5 (x = 13) is left out.
        return kind switch
        {
            DeviceKind.Reel => Scorpion2Connections.ReelCoils
                .Select((p, i) => new ConnectionPoint("coils", p, ConnectionDirection.Output,
                    $"Reel {i + 1} coils, {(i < 2 ? "$2000" : i < 4 ? "$2100" : "$2200")} {((i & 1) == 0 ? "low" : "high")} nibble"))
                .Concat(Scorpion2Connections.ReelOptos.Select((p, i) => new ConnectionPoint(
                    "index", p, ConnectionDirection.Input, $"$2000 bit {i}")))
                .ToArray(),
            DeviceKind.Hopper => Scorpion2Connections.Slides
                .Select((p, i) => new ConnectionPoint("motor", p, ConnectionDirection.Output, $"Slide {i + 1} (payout latch ${1 << i:X2})"))
                .Concat(Enumerable.Range(0, 96).Where(x => x % 8 <= 4)
                    .Select(x => new ConnectionPoint("opto", Scorpion2Connections.InputPoint(x), ConnectionDirection.Input, $"Sensor on strobe {x / 8} switch {x % 8}")))
                .ToArray(),
            DeviceKind.CoinMech => Enumerable.Range(0, 8)
                .Select(line => new ConnectionPoint("lines", Scorpion2Connections.CoinPoint(line), ConnectionDirection.Input, $"$3FFF bit {line}"))
                .ToArray(),
            _ => new[] { new ConnectionPoint("latches", "$2300-$231F", ConnectionDirection.Output, "Lamp latches $2300-$231F, 256 lamps") },
        };
    }

    /// <summary>The default fitment for one device, at the default cabling.</summary>
    public DeviceFitment Default(DeviceKind kind, string iface, IBoardSet set)
    {
        // Falls back to the generic spec when the defaults hold nothing of this kind. The iface
        // argument does not change the result.
        var spec = DefaultSpecs(set).First(kind) ?? GenericSpec(kind);
        return ToJson(spec);
    }

    public CabinetFitment DefaultFitment(IBoardSet set)
        => new(DefaultSpecs(set).Devices.Select(ToJson).ToArray());

    public BoardFitment DefaultSpecs(IBoardSet set)
    {
        // Describing the cabinet costs no ROM image. The bundle is required only where a
        // ROM has been chosen, and a new cabinet has none.
        if (set is not Scorpion2BoardSet bundle)
        {
            // Any set that is not a Scorpion 2 bundle, null included, gets the board's own
            // defaults rather than a profile's.
            return Scorpion2Fitment.Default(new Scorpion2Configuration { ProgramRom = new[] { new byte[1] } });
        }
        return DefaultSpecs(bundle.Profile);
    }

    /// <summary>
    /// The default fitment for one profile, without the ROM images it would need to be
    /// turned into <see cref="BoardFitment"/>'s configuration. Used where no bundle is
    /// loaded.
    /// </summary>
    public BoardFitment DefaultSpecs(Scorpion2Profile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        // A missing payout list means no slides, not an error.
        var configuration = new Scorpion2Configuration
        {
            ProgramRom = new[] { new byte[1] },
            Reels = profile.Reels,
            ReelIndexStart = profile.ReelIndexStart,
            ReelIndexEnd = profile.ReelIndexEnd,
            PayoutSlides = profile.Payout?.Select(s => s.ToSlide()).ToArray() ?? Array.Empty<Scorpion2Slide>(),
            CoinsPence = profile.CoinsPence,
        };
        return Scorpion2Fitment.Default(configuration);
    }

    /// <summary>
    /// Returns the first problem found, or null when every point checks out. A device with no
    /// points passes.
    /// </summary>
    public FitmentIssue? Validate(DeviceFitment device)
    {
        ArgumentNullException.ThrowIfNull(device);
        if (!CarriedKinds.Contains(device.Kind) || !Interfaces(device.Kind).Contains(device.Interface))
        {
            return new FitmentIssue(device.Id, $"A Scorpion 2 cabinet cannot carry a {device.Kind} on '{device.Interface}'.");
        }
        var allowed = Points(device.Kind, device.Interface);
        foreach (var (role, point) in device.ToConnection().Points)
        {
            // Coin roles are named "lines.<pence>" per denomination, so they never equal the
            // single "lines" role that Points lists. Any real coin line is accepted instead. Other
            // kinds must match a listed role and point name exactly.
            var known = device.Kind == DeviceKind.CoinMech
                ? role.StartsWith("lines.", StringComparison.Ordinal) && Scorpion2Connections.TryParseCoin(point, out _)
                : allowed.Any(p => p.Role == role && p.Name == point);
            if (!known)
            {
                return new FitmentIssue(device.Id, $"The Scorpion 2 has no '{point}' for the {role}.");
            }
        }
        return null;
    }

    public BoardFitment Resolve(CabinetFitment fitment, IBoardSet set)
    {
        ArgumentNullException.ThrowIfNull(fitment);
        var defaults = DefaultSpecs(set);
        var timing = Scorpion2Fitment.Timing;
        var specs = new List<DeviceSpec>();
        foreach (var device in fitment.Devices)
        {
            // The first invalid device aborts the whole resolve with InvalidDataException, and no
            // partial fitment is returned.
            if (Validate(device) is { } issue)
            {
                throw new InvalidDataException($"{issue.DeviceId}: {issue.Message}");
            }
            // Settings the row leaves out come from the default of the same kind, or from the
            // generic spec if the defaults have none.
            var fallback = defaults.First(device.Kind) ?? GenericSpec(device.Kind);
            var connection = device.ToConnection();
            // Hoppers and coin mechs read with the same timing that ToJson writes with.
            object settings = device.Kind switch
            {
                DeviceKind.Reel => DeviceSettingsJson.ReadReel(device.Settings, fallback.SettingsAs<ReelSettings>()),
                DeviceKind.Hopper => DeviceSettingsJson.ReadHopper(device.Settings, fallback.SettingsAs<HopperSettings>(), timing),
                DeviceKind.CoinMech => WireCoins(device, DeviceSettingsJson.ReadCoinMech(device.Settings, fallback.SettingsAs<CoinMechSettings>(), timing), connection),
                _ => DeviceSettingsJson.ReadLampBank(device.Settings, fallback.SettingsAs<LampBankSettings>()),
            };
            specs.Add(new DeviceSpec(device.Id, device.Kind, settings, connection));
        }
        return new BoardFitment(specs);
    }

    /// <summary>
    /// The settings for a device at its out-of-the-box cabling.
    /// </summary>
    private static DeviceSpec GenericSpec(DeviceKind kind) => kind switch
    {
        DeviceKind.Reel => Scorpion2Fitment.Reel(0, 1, 3),
        DeviceKind.Hopper => Scorpion2Fitment.Slide(0, 100, -1),
        DeviceKind.CoinMech => Scorpion2Fitment.CoinMech(Scorpion2Fitment.StandardCoinsPence),
        DeviceKind.Lamps => Scorpion2Fitment.Lamps(),
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "The Scorpion 2 does not carry this kind."),
    };

    /// <summary>
    /// A coin mech wired to the lines it was patched to. Each denomination takes the line
    /// the editor numbers it on; one it carries no line for keeps its own, where that line
    /// is real on the board.
    /// </summary>
    private static CoinMechSettings WireCoins(DeviceFitment device, CoinMechSettings settings, DeviceConnection connection)
    {
        var channels = new List<CoinChannel>();
        foreach (var channel in settings.Channels)
        {
            // Roles carry the pence in invariant form, so a 20p coin is "lines.20".
            var point = "lines." + channel.Pence.ToString(CultureInfo.InvariantCulture);
            if (Scorpion2Connections.TryParseCoin(connection.Point(point), out var line))
            {
                channels.Add(channel with { Line = new PortBit(0, (byte)(1 << line)) });
            }
            else if (channel.Line.Port != 0 || channel.Line.Mask == 0)
            {
                // Without a patched line, the coin keeps its own line only if that line is a
                // nonzero mask on port 0. Anything else aborts the resolve.
                throw new InvalidDataException($"{device.Id}: the {channel.Pence}p coin has no coin line.");
            }
            else
            {
                channels.Add(channel);
            }
        }
        // Channels keep their original order.
        return settings with { Channels = channels };
    }

    /// <summary>
    /// A device's settings in the JSON the Cabinet Editor's table rows read and write.
    /// </summary>
    private static DeviceFitment ToJson(DeviceSpec spec)
    {
        // Uses the same timing Resolve reads with.
        var timing = Scorpion2Fitment.Timing;
        var settings = spec.Kind switch
        {
            DeviceKind.Reel => DeviceSettingsJson.WriteReel(spec.SettingsAs<ReelSettings>()),
            DeviceKind.Hopper => DeviceSettingsJson.WriteHopper(spec.SettingsAs<HopperSettings>(), timing),
            DeviceKind.CoinMech => DeviceSettingsJson.WriteCoinMech(spec.SettingsAs<CoinMechSettings>(), timing),
            _ => DeviceSettingsJson.WriteLampBank(spec.SettingsAs<LampBankSettings>()),
        };
        return DeviceFitment.Create(spec.Id, spec.Kind, settings, spec.Connection);
    }
}
