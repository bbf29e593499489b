using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using Sellaren.Core.Boards.Sys85;
using Sellaren.Core.Boards.Sys85.Binding;
using Sellaren.Core.Devices.CoinMechs;
using Sellaren.Core.Devices.Fitment;
using Sellaren.Core.Devices.Hoppers;
using Sellaren.Core.Devices.Lamps;
using Sellaren.Core.Devices.Reels;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Devices;

namespace Sellaren.Layout.Boards.Sys85;

/// <summary>
/// The device vocabulary of the Bally System 85 cabinet: the reel machine's coils
/// and optos, the slide's triacs, the eight coin lines, the DIP banks, and the
/// 8279's display RAM with its 128 lamps.
/// </summary>
public sealed class Sys85DeviceCatalogue : IDeviceCatalogue
{
    /// <summary>
    /// Validate rejects any kind not listed here, and Kinds exposes this same array.
    /// </summary>
    private static readonly DeviceKind[] CarriedKinds = [DeviceKind.Reel, DeviceKind.Hopper, DeviceKind.CoinMech, DeviceKind.Lamps, DeviceKind.DipBank];

    /// <summary>
    /// A single shared instance is used; the catalogue keeps no state of its own.
    /// </summary>
    private Sys85DeviceCatalogue()
    {
    }

    public static Sys85DeviceCatalogue Instance { get; } = new();

    public string Board => "sys85";

    public IReadOnlyList<DeviceKind> Kinds => CarriedKinds;

    /// <summary>
    /// An unlisted kind gets no interfaces, so both Points and Validate reject it.
    /// </summary>
    public IReadOnlyList<string> Interfaces(DeviceKind kind) => kind switch
    {
        DeviceKind.Reel => new[] { "coilPort" },
        DeviceKind.Hopper => new[] { "slide" },
        DeviceKind.CoinMech => new[] { "parallelLines" },
        DeviceKind.Lamps => new[] { "displayRam" },
        DeviceKind.DipBank => new[] { "dipBank" },
        _ => []
    };

    public IReadOnlyList<ConnectionPoint> Points(DeviceKind kind, string iface)
    {
        // A wrong interface yields no points rather than throwing.
        if (!Interfaces(kind).Contains(iface))
        {
            return [];
        }

        // Reels 1 and 2 use $2200, reels 3 and 4 use $2000, and later reels use $3404. An even
        // index takes the high nibble, so reel 3 (i = 2) reads "$2000 high nibble". A DIP bank has
        // no points, so Validate passes one only if it names no connections.
        return kind switch
        {
            DeviceKind.Reel =>
                Sys85Connections.ReelCoils.Select((p, i) => new ConnectionPoint(
                        "coils", p, ConnectionDirection.Output,
                        $"Reel {i + 1} coils, {(i < 2 ? "$2200" : i < 4 ? "$2000" : "$3404")} {(i % 2 == 0 ? "high" : "low")} nibble"))
                    .Concat(Sys85Connections.ReelOptos.Select((p, i) => new ConnectionPoint(
                        "index", p, ConnectionDirection.Input, $"8279 sensor row 5 bit {i}")))
                    .ToArray(),
            DeviceKind.Hopper => Sys85Connections.Triacs.Select((p, i) => new ConnectionPoint(
                    "motor", p, ConnectionDirection.Output, $"Triac {i} (AY port A bit {i})")).ToArray(),
            DeviceKind.CoinMech => Enumerable.Range(0, 8).Select(line => new ConnectionPoint(
                    "lines", Sys85Connections.CoinPoint(line), ConnectionDirection.Input,
                    $"Coin row bit {line}")).ToArray(),
            DeviceKind.DipBank => [],
            _ => new[] { new ConnectionPoint("display", "i8279", ConnectionDirection.Output, "The 8279's display RAM, 128 lamps") },
        };
    }

    /// <summary>
    /// DIP banks are built by DipBanks, since GenericSpec throws for them. Other kinds take the
    /// profile's spec, or the generic one if the profile has none.
    /// </summary>
    public DeviceFitment Default(DeviceKind kind, string iface, IBoardSet set) => kind switch
    {
        DeviceKind.DipBank => DipBanks.Fitted("dip", 0),
        _ => ToJson(DefaultSpecs(set).First(kind) ?? GenericSpec(kind)),
    };

    /// <summary>
    /// The DIP banks follow the device specs and take the profile's two values, or zeros for a set
    /// of another kind.
    /// </summary>
    public CabinetFitment DefaultFitment(IBoardSet set) => new(
        DefaultSpecs(set).Devices.Select(ToJson)
            .Concat(DipBanks.Defaults(DipValues(set)))
            .ToArray());

    /// <summary>The two DIP banks of a set's profile; a set of another kind gets zeros.</summary>
    private static byte[] DipValues(IBoardSet set) => set is Sys85BoardSet s
        ? [(byte)s.Profile.Dip1, (byte)s.Profile.Dip2]
        : new byte[2];

    /// <summary>
    /// The fitment a set's profile implies; a set of another kind gets the board's
    /// stock fitment.
    /// </summary>
    public BoardFitment DefaultSpecs(IBoardSet set) => set is Sys85BoardSet s
        ? DefaultSpecs(s.Profile)
        : Sys85Fitment.Default(new Sys85Configuration { ProgramRom = [new byte[1]] });

    public BoardFitment DefaultSpecs(Sys85Profile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        // Device order is kept, but the stock coin mech is swapped for one built from the
        // profile's coins.
        return new BoardFitment([.. Sys85Fitment.Default(new Sys85Configuration
        {
            // The fitment constructors read no ROM; an empty stand-in is enough.
            ProgramRom = [new byte[1]],
            Reels = profile.Reels,
            ReelIndexStart = profile.ReelIndexStart,
            ReelIndexEnd = profile.ReelIndexEnd,
            SlidePence = profile.Autoplay?.SlidePence,
        }).Devices.Select(d => d.Kind == DeviceKind.CoinMech
            ? Sys85Fitment.CoinMech(profile.Coins)
            : d)]);
    }

    /// <summary>
    /// Returns null when the device is acceptable.
    /// </summary>
    public FitmentIssue Validate(DeviceFitment device)
    {
        ArgumentNullException.ThrowIfNull(device);
        if (!CarriedKinds.Contains(device.Kind) || !Interfaces(device.Kind).Contains(device.Interface))
        {
            return new FitmentIssue(device.Id, $"A System 85 cabinet cannot carry a {device.Kind} on '{device.Interface}'.");
        }

        // A coin line's role is named by its pence rather than by a connection
        // point: any role under "lines." may name any coin point.
        var points = Points(device.Kind, device.Interface);
        foreach (var (role, point) in device.ToConnection().Points)
        {
            if (device.Kind == DeviceKind.CoinMech
                ? role.StartsWith("lines.", StringComparison.Ordinal) && Sys85Connections.TryParseCoin(point, out _)
                : points.Any(p => p.Role == role && p.Name == point))
            {
                continue;
            }

            // Only the first unknown point is reported.
            return new FitmentIssue(device.Id, $"The System 85 has no '{point}' for the {role}.");
        }

        return null;
    }

    /// <summary>
    /// Resolves a proposed fitment into the plan a machine is built to. Timing is the
    /// board's; settings are read with the set's defaults under them.
    /// </summary>
    public BoardFitment Resolve(CabinetFitment fitment, IBoardSet set)
    {
        ArgumentNullException.ThrowIfNull(fitment);
        var defaults = DefaultSpecs(set);
        var timing = Sys85Fitment.Timing;
        var specs = new List<DeviceSpec>();
        foreach (var device in fitment.Devices)
        {
            // One invalid device aborts the whole resolve. The message is prefixed with the
            // device's id.
            if (Validate(device) is { } issue)
            {
                throw new InvalidDataException(issue.DeviceId + ": " + issue.Message);
            }

            // DIP banks skip settings reading and fallback lookup because GenericSpec throws for
            // them.
            if (device.Kind == DeviceKind.DipBank)
            {
                specs.Add(DipBanks.Resolve(device));
                continue;
            }

            // Settings missing from the device's JSON are filled from the profile's spec of the
            // same kind, or from the generic spec if there is none.
            var fallback = defaults.First(device.Kind) ?? GenericSpec(device.Kind);
            var connection = device.ToConnection();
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
    /// A System 85 spec for each kind the board carries, used where the set's
    /// defaults hold none for a kind.
    /// </summary>
    private static DeviceSpec GenericSpec(DeviceKind kind) => kind switch
    {
        DeviceKind.Reel => Sys85Fitment.Reel(0, 1, 3),
        DeviceKind.Hopper => Sys85Fitment.Slide(0, 20),
        DeviceKind.CoinMech => Sys85Fitment.CoinMech(Sys85Fitment.StandardCoins),
        DeviceKind.Lamps => Sys85Fitment.Lamps(),
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "The System 85 does not carry this kind."),
    };

    /// <summary>
    /// Re-lines each channel from the coin point the fitment names for its pence.
    /// Keeps the channel's own line when the fitment names nothing for its pence.
    /// </summary>
    private static CoinMechSettings WireCoins(
        DeviceFitment device, CoinMechSettings settings, DeviceConnection connection)
    {
        var channels = new List<CoinChannel>();
        foreach (var channel in settings.Channels)
        {
            var role = "lines." + channel.Pence.ToString(CultureInfo.InvariantCulture);
            if (Sys85Connections.TryParseCoin(connection.Point(role), out var line))
            {
                channels.Add(channel with { Line = new PortBit(0, (byte)(1 << line)) });
            }
            else if (channel.Line is not (0, 0))
            {
                // A channel keeps its own line only if that line is not port 0 with mask 0.
                channels.Add(channel);
            }
            else
            {
                // A coin with neither a named point nor a line of its own cannot be fitted.
                throw new InvalidDataException($"{device.Id}: the {channel.Pence}p coin has no coin line.");
            }
        }

        return settings with { Channels = channels };
    }

    private static DeviceFitment ToJson(DeviceSpec spec)
    {
        // The same board timing is used here and in Resolve, so written hopper and coin settings
        // read back to the same values.
        var timing = Sys85Fitment.Timing;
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
