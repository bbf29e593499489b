using System;
using System.Collections.Generic;
using System.Linq;
using Sellaren.Core.Boards.PclMaxi;
using Sellaren.Core.Boards.PclMaxi.Binding;
using Sellaren.Core.Devices.Fitment;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Devices;

namespace Sellaren.Layout.Boards.PclMaxi;

/// <summary>
/// The device catalogue for the PCL Maxi engine (ADR-054 § Card fitment specs): the reel coil
/// port, the lamp rows and the two digit latches.
/// </summary>
public sealed class PclMaxiDeviceCatalogue : IDeviceCatalogue
{
    /// <summary>
    /// The order is the one Kinds reports, the default set's order.
    /// </summary>
    private static readonly DeviceKind[] CarriedKinds =
    [
        DeviceKind.Reel,
        DeviceKind.Lamps,
        DeviceKind.SegmentDisplay,
    ];

    /// <summary>The single instance.</summary>
    public static PclMaxiDeviceCatalogue Instance { get; } = new();

    /// <summary>
    /// Private, so Instance is the only catalogue.
    /// </summary>
    private PclMaxiDeviceCatalogue() { }

    /// <summary>The board key ("pclmaxi").</summary>
    public string Board => PclMaxiBoardSet.BoardKey;

    /// <summary>The kinds this board carries, in the default set's order.</summary>
    public IReadOnlyList<DeviceKind> Kinds => CarriedKinds;

    /// <summary>The kind's interfaces: the coil port, the lamp rows, the two digit latches.</summary>
    public IReadOnlyList<string> Interfaces(DeviceKind kind) => kind switch
    {
        DeviceKind.Reel => ["coilPort"],
        DeviceKind.Lamps => ["lampRows"],
        DeviceKind.SegmentDisplay => ["bcdDigits"],                     // The units digit at $1C18, tens at $1C20.
        _ => Array.Empty<string>(),
    };

    /// <summary>The kind's connection points: a coil point to every reel port, the lamp rows,
    /// and the units and tens latches.</summary>
    public IReadOnlyList<ConnectionPoint> Points(DeviceKind kind, string iface)
    {
        // An interface the kind does not carry gives no points, so the switch below meets only the
        // kinds' own interfaces.
        if (!Interfaces(kind).Contains(iface)) return [];
        // The last arm is reached only for Display, the only other kind with an interface.
        return kind switch
        {
            DeviceKind.Reel => PclMaxiConnections.ReelPorts
                .Select((p, i) => new ConnectionPoint("coils", p, ConnectionDirection.Output,
                    $"Reel {i + 1} coils at ${p}, active low")).ToArray(),
            DeviceKind.Lamps =>
            [
                new ConnectionPoint("drives", "rows", ConnectionDirection.Output,
                    "Lamp rows 0-5 at $1C00-$1C05 and 6-13 at $1C08-$1C0F, six bits each"),
            ],
            _ =>
            [
                new ConnectionPoint("latches", "units1C18tens1C20", ConnectionDirection.Output,
                    "Units digit at $1C18, tens at $1C20, BCD"),
            ],
        };
    }

    /// <summary>The interface's default card: the binding's default for the set's reel count
    /// (ADR-028 § Port bindings).</summary>
    public DeviceFitment Default(DeviceKind kind, string iface, IBoardSet set) =>
        DeviceCatalogueSupport.ToJson(
            DefaultSpecs(set).First(kind) ?? GenericSpec(kind),
            PclMaxiFitment.Timing);

    /// <summary>The board's default fitment.</summary>
    public CabinetFitment DefaultFitment(IBoardSet set) => new(
        DefaultSpecs(set).Devices.Select(d => DeviceCatalogueSupport.ToJson(d, PclMaxiFitment.Timing)).ToArray());

    /// <summary>The default fitment as specs: the binding's own default for a PCL Maxi set
    /// (ADR-028 § Port bindings). A set of another engine gets the binding's default for an
    /// empty configuration.</summary>
    public BoardFitment DefaultSpecs(IBoardSet set) => set is PclMaxiBoardSet p
        ? DefaultSpecs(p.Profile)
        : PclMaxiFitment.Default(new PclMaxiConfiguration { ProgramImage = new byte[1] });

    /// <summary>The default fitment for a PCL Maxi profile: the binding's own default for its
    /// reel count (ADR-028 § Port bindings).</summary>
    public BoardFitment DefaultSpecs(PclMaxiProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        // Only the reel count and reel positions are taken from the profile.
        return PclMaxiFitment.Default(new PclMaxiConfiguration
        {
            ProgramImage = new byte[1],   // The binding reads the profile only (CPU-free).
            Reels = profile.Reels,
            ReelPositions = profile.ReelPositions,
        });
    }

    /// <summary>Validates a fitment entry (ADR-054): the kind is carried, the connection's
    /// interface is the kind's, and the settings decode under the same rule the builder reads.</summary>
    public FitmentIssue? Validate(DeviceFitment device)
    {
        ArgumentNullException.ThrowIfNull(device);
        return DeviceCatalogueSupport.Validate(this, device, "PCL Maxi", _ => false);
    }

    /// <summary>The board file as specs: each entry of the fitment validated and read over the
    /// board's defaults (ADR-054).</summary>
    public BoardFitment Resolve(CabinetFitment fitment, IBoardSet set)
    {
        ArgumentNullException.ThrowIfNull(fitment);
        // Each entry's settings are read against a base card from these defaults.
        var defaults = DefaultSpecs(set);
        var specs = new List<DeviceSpec>();
        foreach (var device in fitment.Devices)
        {
            // An entry that does not validate is refused.
            if (Validate(device) is { } issue) throw new System.IO.InvalidDataException($"{issue.DeviceId}: {issue.Message}");
            // The base card is the first default of the entry's kind, or the generic card when the
            // defaults hold none.
            var settings = DeviceCatalogueSupport.ReadSettings(device, defaults.First(device.Kind) ?? GenericSpec(device.Kind), PclMaxiFitment.Timing);
            specs.Add(new DeviceSpec(device.Id, device.Kind, settings, device.ToConnection()));
        }
        // Only the entries the fitment lists are kept; a default it leaves out is not added, and
        // an empty fitment gives an empty board fitment.
        return new BoardFitment(specs);
    }

    /// <summary>A card of the kind when the defaults hold none.</summary>
    static DeviceSpec GenericSpec(DeviceKind kind) => kind switch
    {
        DeviceKind.Reel => PclMaxiFitment.Reel(0, 0),
        DeviceKind.Lamps => PclMaxiFitment.Lamps(),
        DeviceKind.SegmentDisplay => PclMaxiFitment.Digits(),
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "The PCL Maxi board does not carry this kind."),
    };
}
