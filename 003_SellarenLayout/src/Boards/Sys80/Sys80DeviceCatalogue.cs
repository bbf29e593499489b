/*
 * Describes the System 80 board to the fitment layer: the device kinds it carries, the interface
 * and connection points each kind offers, and default device specs built from a game's profile.
 * Resolve turns a cabinet's saved fitment into board specs. It validates each device first, then
 * reads its settings against the profile's defaults, or a generic spec where the defaults hold
 * none of that kind, and wires coin mechs to input-line port bits. The class keeps no state, and
 * one shared instance serves every board set.
 */
using Sellaren.Core.Boards.Sys80.Binding;
using Sellaren.Core.Devices;
using Sellaren.Core.Boards.Sys80;
using Sellaren.Core.Money;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Devices;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Sellaren.Core.Devices.CoinMechs;
using Sellaren.Core.Devices.Fitment;

namespace Sellaren.Layout.Boards.Sys80;

/// <summary>
/// What Fitment knows of the System 80: its reels and their index optos, coin mechs on
/// the input lines, the lamps and the digits.
/// </summary>
public sealed class Sys80DeviceCatalogue : IDeviceCatalogue
{
    public static Sys80DeviceCatalogue Instance { get; } = new();

    private Sys80DeviceCatalogue() { }

    public string Board => Sys80BoardSet.BoardKey;

    private static readonly DeviceKind[] CarriedKinds =
    [
        DeviceKind.CoinMech,
        DeviceKind.Reel,
        DeviceKind.Lamps,
        DeviceKind.SegmentDisplay,
    ];

    public IReadOnlyList<DeviceKind> Kinds => CarriedKinds;

    public IReadOnlyList<string> Interfaces(DeviceKind kind) => kind switch
    {
        DeviceKind.CoinMech => ["parallelLines"],
        DeviceKind.Reel => ["coilPort"],
        DeviceKind.Lamps => ["latched"],     // the outputs the table calls lamps, on CRU
        DeviceKind.SegmentDisplay => ["digitLatches"],
        _ => [],
    };

    public IReadOnlyList<ConnectionPoint> Points(DeviceKind kind, string iface)
    {
        // An interface not listed for the kind yields no points rather than an error, so a caller
        // can ask about any kind and interface pair.
        if (!Interfaces(kind).Contains(iface))
            return [];
        return kind switch
        {
            DeviceKind.Reel => [
                    .. Sys80Connections.ReelCoils.Select((p, i) => new ConnectionPoint(
                        "coils",
                        p,
                        ConnectionDirection.Output,
                        $"Reel {(char)('A' + i)} coils (the output table's coil lines, or CRU ${i * 4:X2}-${i * 4 + 3:X2})")),
                    .. Sys80Connections.ReelOptos.Select((p, i) => new ConnectionPoint(
                        "index",
                        p,
                        ConnectionDirection.Input,
                        $"Input {i}")),
                ],
            DeviceKind.CoinMech => [.. Enumerable.Range(0, 32).Select(i => new ConnectionPoint(
                    "lines",
                    Sys80Connections.InputPoint(i),
                    ConnectionDirection.Input,
                    $"Input {i}"))],
            DeviceKind.Lamps => [new ConnectionPoint(
                    "outputs",
                    "cru.lamps",
                    ConnectionDirection.Output,
                    "The outputs the table calls lamps, lamp n on CRU address n")],
            _ => [new ConnectionPoint(
                    "data",
                    "cru.digits",
                    ConnectionDirection.Output,
                    "The table's segment and BCD latches and digit strobes")],
        };
    }

    /// <summary>
    /// The interface argument is not consulted; the first default spec of the kind is used, or the
    /// generic spec where there is none.
    /// </summary>
    public DeviceFitment Default(DeviceKind kind, string iface, IBoardSet set) =>
        DeviceCatalogueSupport.ToJson(
            DefaultSpecs(set).First(kind) ?? GenericSpec(kind),
            Sys80Fitment.Timing);

    public CabinetFitment DefaultFitment(IBoardSet set) => new(
        DefaultSpecs(set).Devices.Select(d => DeviceCatalogueSupport.ToJson(d, Sys80Fitment.Timing)).ToArray());

    /// <summary>
    /// A set that is not a System 80 set gets the fitment of a configuration holding a one-byte
    /// program image and no profile data.
    /// </summary>
    public BoardFitment DefaultSpecs(IBoardSet set) => set is Sys80BoardSet sys80
        ? DefaultSpecs(sys80.Profile)
        : Sys80Fitment.Default(new Sys80Configuration { ProgramImage = new byte[1] });

    /// <summary>
    /// The specs this machine's profile describes.
    /// </summary>
    public BoardFitment DefaultSpecs(Sys80Profile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        return Sys80Fitment.Default(new Sys80Configuration
        {
            ProgramImage = new byte[1],
            Reels = profile.Reels,
            ReelHalfSteps = profile.ReelHalfSteps,
            ReelSteps = profile.ReelSteps(),
            ReelIndexWindows = profile.ReelIndexWindows(),
            ReelPositions = profile.ReelPositions,
            Coins = profile.CoinList(),
        });
    }

    public FitmentIssue? Validate(DeviceFitment device)
    {
        ArgumentNullException.ThrowIfNull(device);
        FitmentIssue? basic = DeviceCatalogueSupport.Validate(this, device, "System 80",
            role => role.StartsWith("lines.", StringComparison.Ordinal));
        if (basic is not null)
            return basic;
        // Past the shared checks, every role beginning "lines." must name a parseable input point,
        // and the first that does not is reported.
        foreach (var (role, point) in device.ToConnection().Points)
            if (role.StartsWith("lines.", StringComparison.Ordinal) && !Sys80Connections.TryParseInput(point, out _))
                return new FitmentIssue(device.Id, "'" + role + "' must name an input such as in20.");
        return null;
    }

    public BoardFitment Resolve(CabinetFitment fitment, IBoardSet set)
    {
        ArgumentNullException.ThrowIfNull(fitment);
        BoardFitment defaults = DefaultSpecs(set);
        var specs = new List<DeviceSpec>();
        foreach (var device in fitment.Devices)
        {
            // One invalid device aborts the whole resolve with an InvalidDataException naming that
            // device, so no partial fitment is ever returned.
            FitmentIssue? problem = Validate(device);
            if (problem is not null)
                throw new InvalidDataException(problem.DeviceId + ": " + problem.Message);
            DeviceConnection connection = device.ToConnection();
            // Settings the device leaves out come from the profile's first spec of its kind, or
            // the generic spec when the profile has none.
            object? settings = DeviceCatalogueSupport.ReadSettings(device, defaults.First(device.Kind) ?? GenericSpec(device.Kind), Sys80Fitment.Timing);
            // Only coin mechs are rewired, mapping each coin's line through InputLine to a port
            // bit.
            if (settings is CoinMechSettings mech)
                settings = DeviceCatalogueSupport.WireCoins(device, mech, connection, InputLine);
            specs.Add(new DeviceSpec(device.Id, device.Kind, settings, connection));
        }
        return new BoardFitment(specs);
    }

    /// <summary>
    /// Input n is bit n&amp;7 of port n&gt;&gt;3: input 20 gives port 2, mask 0x10. A point that
    /// does not parse as an input gives null.
    /// </summary>
    private static PortBit? InputLine(string point) => !Sys80Connections.TryParseInput(point, out int input)
        ? null
        : new PortBit(input >> 3, (byte)(1 << (input & 7)));

    /// <summary>
    /// Kinds outside the four this board carries throw ArgumentOutOfRangeException rather than
    /// yielding an empty spec.
    /// </summary>
    private static DeviceSpec GenericSpec(DeviceKind kind) => kind switch
    {
        DeviceKind.Reel => Sys80Fitment.Reel(0, 96, 6, 8),
        DeviceKind.CoinMech => Sys80Fitment.CoinMech([(24, 10)]),
        DeviceKind.Lamps => Sys80Fitment.Lamps(),
        DeviceKind.SegmentDisplay => Sys80Fitment.Digits(),
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "The System 80 does not carry this kind."),
    };
}
