using System.Globalization;
using Sellaren.Core.Boards.Sys5;
using Sellaren.Core.Boards.Sys5.Binding;
using Sellaren.Core.Devices.CoinMechs;
using Sellaren.Core.Devices.Fitment;
using Sellaren.Core.Devices.Hoppers;
using Sellaren.Core.Devices.Lamps;
using Sellaren.Core.Devices.Reels;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Devices;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.Sys5;

/// <summary>
/// Where a device sits on the System 5 board, and how one arrives there.
///
/// The board carries hoppers on triacs, coin mechs on eight coin lines, reels on code
/// ports, the multiplexed lamps and a DIP bank. A device fitted any other way is
/// refused here, before it reaches the emulator.
/// </summary>
public sealed class Sys5DeviceCatalogue : IDeviceCatalogue
{
    /// <summary>The kinds a System 5 cabinet carries.</summary>
    private static readonly DeviceKind[] CarriedKinds =
    [
        DeviceKind.Hopper, DeviceKind.CoinMech, DeviceKind.Reel, DeviceKind.Lamps, DeviceKind.DipBank
    ];

    /// <summary>
    /// Only Instance is ever constructed.
    /// </summary>
    private Sys5DeviceCatalogue()
    {
    }

    /// <summary>The one System 5 catalogue.</summary>
    public static Sys5DeviceCatalogue Instance { get; } = new();

    /// <inheritdoc />
    public string Board => "sys5";

    /// <inheritdoc />
    public IReadOnlyList<DeviceKind> Kinds => CarriedKinds;

    /// <inheritdoc />
    public IReadOnlyList<string> Interfaces(DeviceKind kind)
        => kind switch
        {
            DeviceKind.Reel => ["codePort"],
            DeviceKind.Hopper => ["triac"],
            DeviceKind.CoinMech => ["parallelLines"],
            DeviceKind.Lamps => ["multiplexed"],
            DeviceKind.DipBank => ["dipBank"],
            _ => [],
        };

    /// <inheritdoc />
    public IReadOnlyList<ConnectionPoint> Points(DeviceKind kind, string iface)
    {
        // A pairing the board does not carry has no points; this returns empty rather than
        // throwing.
        if (!Interfaces(kind).Contains(iface))
        {
            return [];
        }

        return kind switch
        {
            // Each reel's coils on a code port; the opto is its index on $48013.
            DeviceKind.Reel => Sys5Connections.ReelCoils
                .Select((p, i) => new ConnectionPoint(
                    "coils", p, ConnectionDirection.Output,
                    $"Reel {i + 1} code, {(i < 4 ? "$48008" : "$4800A")} bits " +
                    $"{4 * (i & 3)} and {4 * (i & 3) + 1}"))
                .Concat(Sys5Connections.ReelOptos.Select((p, i) => new ConnectionPoint(
                    "index", p, ConnectionDirection.Input, $"Reel opto {i + 1}, $48013")))
                .ToArray(),

            // One triac per hopper.
            DeviceKind.Hopper => Sys5Connections.Triacs
                .Select((p, i) => new ConnectionPoint(
                    "motor", p, ConnectionDirection.Output,
                    $"Triac {i} ($48006 low nibble $C, bits 4-5 = {i})"))
                .ToArray(),

            // The eight coin lines, from bit 8 of the coin word.
            DeviceKind.CoinMech => Enumerable.Range(0, 8)
                .Select(line => new ConnectionPoint(
                    "lines", Sys5Connections.CoinPoint(line), ConnectionDirection.Input,
                    $"Coin word bit {8 + line}"))
                .ToArray(),

            DeviceKind.DipBank => [],

            // One point for the whole lamp RAM.
            _ => [new ConnectionPoint(
                "mux", "mux", ConnectionDirection.Output, "The multiplexer RAM, 256 lamps")],
        };
    }

    /// <inheritdoc />
    public DeviceFitment Default(DeviceKind kind, string iface, IBoardSet set)
        => kind == DeviceKind.DipBank
            ? DipBanks.Fitted("dip")
            : ToJson(DefaultSpecs(set).First(kind) ?? GenericSpec(kind));

    /// <inheritdoc />
    public CabinetFitment DefaultFitment(IBoardSet set)
        => new(DefaultSpecs(set).Devices.Select(ToJson).Concat(DipBanks.Defaults(DipValues(set))).ToArray());

    /// <summary>The profile's two DIP switch banks, or both off without a profile.</summary>
    private static byte[] DipValues(IBoardSet set)
        => set is Sys5BoardSet system
            ? [(byte)system.Profile.Dip1, (byte)system.Profile.Dip2]
            : new byte[2];

    /// <inheritdoc />
    public BoardFitment DefaultSpecs(IBoardSet set)
        => set is Sys5BoardSet system
            ? DefaultSpecs(system.Profile)
            : Sys5Fitment.Default(new Sys5Configuration { ProgramRom = new byte[1] });

    /// <summary>The fitment a profile's inferred counts and reel windows describe.</summary>
    public BoardFitment DefaultSpecs(Sys5Profile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        // The clamp keeps Reels and the two per-reel arrays the same length. A negative count fits
        // no reels.
        var reels = Math.Clamp(profile.Reels, 0, 8);
        // Only the devices of this configuration are used, so the program ROM is one byte. The
        // default coin mech is then swapped for one built from the profile's coins.
        return new BoardFitment(Sys5Fitment.Default(new Sys5Configuration
                {
                    ProgramRom = new byte[1],
                    Reels = reels,
                    ReelHalfSteps = profile.ReelHalfSteps,
                    ReelIndexStart = profile.ReelIndexStart,
                    ReelIndexEnd = profile.ReelIndexEnd,
                    ReelIndexWindows = Enumerable.Range(0, reels)
                        .Select(i =>
                        {
                            // Per-reel optos are matched by zero-based reel number, and the first
                            // entry for a reel wins. With no entry, or no list at all, the reel
                            // takes the profile-wide window.
                            var opto = profile.ReelOptos?.FirstOrDefault(o => o.Reel == i);
                            return opto is null
                                ? (profile.ReelIndexStart, profile.ReelIndexEnd)
                                : (opto.IndexStart, opto.IndexEnd);
                        }).ToArray(),
                    ReelSteps = Enumerable.Range(0, reels)
                        .Select(i =>
                        {
                            var opto = profile.ReelOptos?.FirstOrDefault(o => o.Reel == i);
                            // A per-reel step count of zero or less falls back to the profile's
                            // half-steps.
                            return opto is { Steps: > 0 } ? opto.Steps : profile.ReelHalfSteps;
                        }).ToArray(),
                }, profile.TubePence).Devices
            .Select(d => d.Kind == DeviceKind.CoinMech
                ? Sys5Fitment.CoinMech(profile.Coins)
                : d).ToArray());
    }

    /// <inheritdoc />
    public FitmentIssue? Validate(DeviceFitment device)
    {
        ArgumentNullException.ThrowIfNull(device);
        // Checking kind and interface first means Points is only ever asked about a pairing the
        // board carries.
        if (!CarriedKinds.Contains(device.Kind) || !Interfaces(device.Kind).Contains(device.Interface))
        {
            return new FitmentIssue(device.Id,
                $"A System 5 cabinet cannot carry a {device.Kind} on '{device.Interface}'.");
        }

        var carried = Points(device.Kind, device.Interface);
        // Every role the device wires must name a point the board has. Only the first mismatch is
        // reported.
        foreach (var (role, point) in device.ToConnection().Points)
        {
            // A coin mech's lines are wired at whatever denominations the game fitted.
            var known = device.Kind == DeviceKind.CoinMech
                ? role.StartsWith("lines.", StringComparison.Ordinal) &&
                  Sys5Connections.TryParseCoin(point, out _)
                : carried.Any(p => p.Role == role && p.Name == point);
            if (!known)
            {
                return new FitmentIssue(device.Id,
                    $"The System 5 board has no '{point}' for the {role}.");
            }
        }

        // Null means the device fits.
        return null;
    }

    /// <inheritdoc />
    public BoardFitment Resolve(CabinetFitment fitment, IBoardSet set)
    {
        ArgumentNullException.ThrowIfNull(fitment);
        var defaults = DefaultSpecs(set);
        // Hoppers and coin mechs are read with the same timing that ToJson writes them with, so a
        // default fitment reads back unchanged.
        var timing = Sys5Fitment.Timing;
        var specs = new List<DeviceSpec>();
        foreach (var device in fitment.Devices)
        {
            // Any invalid device throws, so Resolve never returns a partial fitment.
            if (Validate(device) is { } issue)
            {
                throw new InvalidDataException($"{issue.DeviceId}: {issue.Message}");
            }

            // DIP banks skip the template lookup, because GenericSpec throws for this kind.
            if (device.Kind == DeviceKind.DipBank)
            {
                specs.Add(DipBanks.Resolve(device));
                continue;
            }

            // The default for the same device, else for its kind.
            var template = defaults.Devices.FirstOrDefault(
                d => d.Kind == device.Kind && d.Id == device.Id) ?? defaults.First(device.Kind)
                ?? GenericSpec(device.Kind);
            // The connection is built once and used both to wire the coins and in the spec.
            var connection = device.ToConnection();
            // Only lamps remain for the fallback arm, since Validate has already refused every
            // other kind.
            object settings = device.Kind switch
            {
                DeviceKind.Reel => DeviceSettingsJson.ReadReel(device.Settings, template.SettingsAs<ReelSettings>()),
                DeviceKind.Hopper => DeviceSettingsJson.ReadHopper(device.Settings,
                    template.SettingsAs<HopperSettings>(), timing),
                DeviceKind.CoinMech => WireCoins(device, DeviceSettingsJson.ReadCoinMech(device.Settings,
                    template.SettingsAs<CoinMechSettings>(), timing), connection),
                _ => DeviceSettingsJson.ReadLampBank(device.Settings, template.SettingsAs<LampBankSettings>()),
            };
            specs.Add(new DeviceSpec(device.Id, device.Kind, settings, connection));
        }

        return new BoardFitment(specs);
    }

    /// <summary>What a kind means to a board that carries no fitment JSON of its own.</summary>
    private static DeviceSpec GenericSpec(DeviceKind kind) => kind switch
    {
        DeviceKind.Reel => Sys5Fitment.Reel(0, 200, 6, 8, 0),
        DeviceKind.Hopper => Sys5Fitment.Tube(0, Sys5Fitment.TubePence[0]),
        // No mechs fitted: the standard coins.
        DeviceKind.CoinMech => Sys5Fitment.CoinMech(Sys5Fitment.StandardCoins),
        DeviceKind.Lamps => Sys5Fitment.Lamps(),
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind,
            "The System 5 board does not carry this kind."),
    };

    /// <summary>
    /// Resolve a mech's per-line wiring onto a System 5's lines.
    ///
    /// Each coin's line comes from the connection's <c>lines.&lt;pence&gt;</c> point. A coin
    /// without one keeps a line it already has on port 0; any other coin is refused.
    /// </summary>
    private static CoinMechSettings WireCoins(
        DeviceFitment device, CoinMechSettings settings, DeviceConnection connection)
    {
        var channels = new List<CoinChannel>();
        foreach (var channel in settings.Channels)
        {
            // Invariant formatting keeps the key in the same form as the lines.<pence> roles the
            // connection carries, whatever the current culture.
            if (Sys5Connections.TryParseCoin(
                connection.Point($"lines.{channel.Pence.ToString(CultureInfo.InvariantCulture)}"),
                out var line))
            {
                channels.Add(channel with { Line = new PortBit(0, (byte)(1 << line)) });
            }
            else if (channel.Line is
                     {
                         // A coin with no lines point keeps its existing wiring only if that
                         // wiring is on port 0 with at least one bit set.
                         Port: 0, Mask: not 0
                     })
            {
                channels.Add(channel);
            }
            else
            {
                // One unwired coin fails the whole Resolve, not just this mech.
                throw new InvalidDataException(
                    $"{device.Id}: the {channel.Pence}p coin has no coin line.");
            }
        }

        return settings with { Channels = channels };
    }

    /// <summary>A fitted spec as the device's JSON row, with its wiring.</summary>
    private static DeviceFitment ToJson(DeviceSpec spec)
    {
        var timing = Sys5Fitment.Timing;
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
