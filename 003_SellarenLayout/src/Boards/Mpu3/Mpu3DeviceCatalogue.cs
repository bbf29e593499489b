/*
 * Describes the MPU3 board's devices to the layout tool: the kinds it carries, the one interface
 * name each kind uses, the connection points each offers, and the fitment a cabinet starts with.
 * Default specs come from an Mpu3Configuration built from the board set's profile, and GenericSpec
 * fills in any kind those defaults lack. DIP banks skip the spec path and go through DipBanks.
 * Resolve turns a saved CabinetFitment back into device specs: it validates each device, then
 * reads its settings against the same defaults.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Sellaren.Core.Boards.Mpu3;
using Sellaren.Core.Boards.Mpu3.Binding;
using Sellaren.Core.Devices.Fitment;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Devices;

namespace Sellaren.Layout.Boards.Mpu3;

public sealed class Mpu3DeviceCatalogue : IDeviceCatalogue
{
    /// <summary>
    /// Kinds reports the kinds in this order.
    /// </summary>
    private static readonly DeviceKind[] CarriedKinds =
    [
        DeviceKind.Hopper, DeviceKind.Reel, DeviceKind.CoinMech, DeviceKind.Lamps,
        DeviceKind.SegmentDisplay, DeviceKind.DipBank,
    ];

    /// <summary>
    /// Private, so the catalogue exists only as the shared Instance; per-cabinet data arrives
    /// through the IBoardSet arguments.
    /// </summary>
    private Mpu3DeviceCatalogue()
    {
    }

    public static Mpu3DeviceCatalogue Instance { get; } = new();

    public string Board => "mpu3";

    public IReadOnlyList<DeviceKind> Kinds => CarriedKinds;

    /// <summary>
    /// Each carried kind has exactly one interface name. Any other kind gets an empty list, so
    /// Points returns nothing for it.
    /// </summary>
    public IReadOnlyList<string> Interfaces(DeviceKind kind) => kind switch
    {
        DeviceKind.Reel => ["linePair"],
        DeviceKind.Hopper => ["slide"],
        DeviceKind.CoinMech => ["parallelLines"],
        DeviceKind.Lamps => ["strobed"],
        DeviceKind.SegmentDisplay => ["muxedDigits"],
        DeviceKind.DipBank => ["dipBank"],
        _ => []
    };

    public IReadOnlyList<ConnectionPoint> Points(DeviceKind kind, string iface)
    {
        // A kind paired with the wrong interface gets no points, so Points(DeviceKind.Reel,
        // "slide") is empty.
        if (!Interfaces(kind).Contains(iface)) return [];
        // Reel i's coil lines are described as IC5 PA2i and PA2i+1, so index 1 reads "Reel 2
        // lines, IC5 PA2 and PA3". Coin mech points cover only those of inputs 0 to 47 that
        // InputSwitch maps to a switch.
        return kind switch
        {
            DeviceKind.Reel =>
            [
                .. Mpu3Connections.ReelLines.Select((p, i) => new ConnectionPoint(
                    "coils", p, ConnectionDirection.Output, $"Reel {i + 1} lines, IC5 PA{2 * i} and PA{2 * i + 1}")),
                .. Mpu3Connections.ReelOptos.Select((p, i) => new ConnectionPoint(
                    "index", p, ConnectionDirection.Input, $"IC5 PB{i}, gated by PB7")),
            ],
            DeviceKind.Hopper =>
            [
                .. Mpu3Connections.Triacs.Select((p, i) => new ConnectionPoint(
                    "motor", p, ConnectionDirection.Output, $"Triac {i} (IC3 PB{i})")),
            ],
            DeviceKind.CoinMech =>
            [
                .. Enumerable.Range(0, 48).Where(i => Mpu3Board.InputSwitch(i).Input >= 0)
                    .Select(i => new ConnectionPoint("lines", Mpu3Connections.InputPoint(i),
                        ConnectionDirection.Input, $"Input {i}")),
            ],
            DeviceKind.Lamps =>
            [
                new ConnectionPoint("drive", "ic4.pb", ConnectionDirection.Output,
                    "IC4 port B, eight lamps per strobe"),
            ],
            DeviceKind.SegmentDisplay =>
            [
                new ConnectionPoint("data", "ic4.pa", ConnectionDirection.Output,
                    "IC4 port A, the AUX connector's segments"),
            ],
            DeviceKind.DipBank => [],
            _ => [],
        };
    }

    public DeviceFitment Default(DeviceKind kind, string iface, IBoardSet set)
    {
        // DIP banks are fitted directly because GenericSpec would throw for them. Every other kind
        // takes its default spec, or GenericSpec when the defaults have none.
        if (kind == DeviceKind.DipBank) return DipBanks.Fitted("dip", 0);
        return DeviceCatalogueSupport.ToJson(DefaultSpecs(set).First(kind) ?? GenericSpec(kind), Mpu3Fitment.Timing);
    }

    /// <summary>
    /// Every default device comes first, as JSON fitment, followed by the DIP banks built from the
    /// set's two switch values.
    /// </summary>
    public CabinetFitment DefaultFitment(IBoardSet set) => new(
    [
        .. DefaultSpecs(set).Devices.Select(d => DeviceCatalogueSupport.ToJson(d, Mpu3Fitment.Timing)),
        .. DipBanks.Defaults(DipValues(set)),
    ]);

    // The physical DIP switches decide what this cabinet's software does, so the default
    // fitment carries the dump's own pair rather than a common guess.
    private static byte[] DipValues(IBoardSet set) => set is Mpu3BoardSet mpu
        ? [(byte)mpu.Profile.Dip1, (byte)mpu.Profile.Dip2]
        : [0, 0];

    // Only the shape matters to the specs a default fitment describes, so a still-reading
    // set supplies its empty profile rather than having the defaults guarded at every turn.
    public BoardFitment DefaultSpecs(IBoardSet set) => set is Mpu3BoardSet mpu
        ? DefaultSpecs(mpu.Profile)
        : DefaultSpecs(new Mpu3Profile { ProgramRomSha1 = string.Empty });

    // Characterising a unit asks about devices before it commits to a binding, so the
    // profile stands in for the board set it will become.
    public BoardFitment DefaultSpecs(Mpu3Profile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        // Reels, aux port, slide values and coins come from the profile. SlidePence is null when
        // the profile has no Autoplay, and the program ROM is a single zero byte.
        return Mpu3Fitment.Default(
            new Mpu3Configuration
            {
                ProgramRom = [new byte[1]],
                Reels = profile.Reels,
                AuxPort = profile.AuxPort,
                SlidePence = profile.Autoplay?.SlidePence,
                Coins = profile.Coins(),
            });
    }

    public FitmentIssue? Validate(DeviceFitment device)
    {
        ArgumentNullException.ThrowIfNull(device);
        // The shared check runs first and any issue it finds is returned unchanged. Roles prefixed
        // "lines." are then required to parse as an input, such as in5.
        var issue = DeviceCatalogueSupport.Validate(this, device, "MPU3", r => r.StartsWith("lines.", StringComparison.Ordinal));
        if (issue is not null) return issue;
        foreach (var (role, point) in device.ToConnection().Points)
        {
            if (role.StartsWith("lines.", StringComparison.Ordinal)
                && !Mpu3Connections.TryParseInput(point, out _))
                return new FitmentIssue(device.Id, $"'{role}' must name an input a switch has, such as in5.");
        }
        return null;
    }

    public BoardFitment Resolve(CabinetFitment fitment, IBoardSet set)
    {
        ArgumentNullException.ThrowIfNull(fitment);
        var defaults = DefaultSpecs(set);
        var devices = new List<DeviceSpec>();
        foreach (var device in fitment.Devices)
        {
            var issue = Validate(device);
            // The first invalid device aborts the whole resolve with its id and message, so no
            // partial fitment is ever returned.
            if (issue is not null) throw new InvalidDataException($"{issue.DeviceId}: {issue.Message}");
            if (device.Kind == DeviceKind.DipBank) { devices.Add(DipBanks.Resolve(device)); continue; }
            var connection = device.ToConnection();
            var settings = DeviceCatalogueSupport.ReadSettings(device, defaults.First(device.Kind) ?? GenericSpec(device.Kind), Mpu3Fitment.Timing);
            // Coin mech settings also get their coin lines wired, with InputLine turning each
            // point into a switch row and bit.
            if (settings is Sellaren.Core.Devices.CoinMechs.CoinMechSettings mech)
                settings = DeviceCatalogueSupport.WireCoins(device, mech, connection, InputLine);
            devices.Add(new DeviceSpec(device.Id, device.Kind, settings, connection));
        }
        return new BoardFitment(devices);
    }

    /// <summary>
    /// Returns null both for a point that does not parse as an input and for an input that
    /// InputSwitch puts on a negative row.
    /// </summary>
    private static PortBit? InputLine(string point)
    {
        if (!Mpu3Connections.TryParseInput(point, out var input)) return null;
        var (row, bit) = Mpu3Board.InputSwitch(input);
        return row >= 0 ? new PortBit(row, bit) : null;
    }

    /// <summary>
    /// Fallback specs for kinds the defaults lack. DipBank and any kind not in CarriedKinds throw
    /// ArgumentOutOfRangeException.
    /// </summary>
    private static DeviceSpec GenericSpec(DeviceKind kind) => kind switch
    {
        DeviceKind.Reel => Mpu3Fitment.Reel(0),
        DeviceKind.Hopper => Mpu3Fitment.Slide(0, 10),
        DeviceKind.CoinMech => Mpu3Fitment.CoinMech([(24, 20), (25, 10)]),
        DeviceKind.Lamps => Mpu3Fitment.Lamps(),
        DeviceKind.SegmentDisplay => Mpu3Fitment.Leds(),
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "The MPU3 does not carry this kind."),
    };
}
