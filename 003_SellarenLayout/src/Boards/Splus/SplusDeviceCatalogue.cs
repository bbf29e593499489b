/*
 * Describes which device kinds the S-Plus carries, the interfaces and connection points each kind
 * exposes, and the fitments it defaults to. Default specs come from SplusFitment.Default, built on
 * a configuration with a one-byte program ROM and only the profile's reel count, steps, positions
 * and coin value. Resolve validates each device of a cabinet fitment in turn. It reads each
 * device's settings over the matching default spec, or a generic one, and wires coin mech lines to
 * the coin switch. The result is the board fitment SplusBoardSet keeps.
 */
using System.Text.Json;
using Sellaren.Core.Boards.Splus;
using Sellaren.Core.Boards.Splus.Binding;
using Sellaren.Core.Devices.CoinMechs;
using Sellaren.Core.Devices.Fitment;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Devices;

namespace Sellaren.Layout.Boards.Splus;

/// <summary>The devices an S-Plus carries, the points a cabinet fitment wires them to, and the
/// fitment a profile implies.</summary>
public sealed class SplusDeviceCatalogue : IDeviceCatalogue
{
    /// <summary>
    /// Every DeviceKind is listed, but Interfaces gives names only to the kinds in its switch.
    /// </summary>
    private static readonly DeviceKind[] CarriedKinds = Enum.GetValues<DeviceKind>();
    private SplusDeviceCatalogue() { }
    public static SplusDeviceCatalogue Instance { get; } = new();

    public string Board => SplusBoardSet.BoardKey;
    public IReadOnlyList<DeviceKind> Kinds => CarriedKinds;

    /// <summary>
    /// Each kind named here has exactly one interface. Any other kind has none, so Points returns
    /// nothing for it.
    /// </summary>
    public IReadOnlyList<string> Interfaces(DeviceKind kind) => kind switch
    {
        DeviceKind.Reel => new[] { "stepLine" },
        DeviceKind.Hopper => new[] { "chainHopper" },
        DeviceKind.CoinMech => new[] { "coinOptics" },
        DeviceKind.Lamps => new[] { "chainLamps" },
        DeviceKind.SegmentDisplay => new[] { "digitStrobe" },
        DeviceKind.DipBank => new[] { "dipBank" },
        _ => Array.Empty<string>()
    };

    public IReadOnlyList<ConnectionPoint> Points(DeviceKind kind, string iface)
    {
        // A kind and interface that do not pair yield no points instead of throwing.
        if (!Interfaces(kind).Contains(iface)) return Array.Empty<ConnectionPoint>();
        // After the guard, only Lamps reaches the default arm, since it is the one kind with an
        // interface that is not matched explicitly.
        return kind switch
        {
            DeviceKind.Reel => SplusConnections.ReelLines.Select((p, i) => new ConnectionPoint("step", p,
                ConnectionDirection.Output, $"Reel {i + 1}: port 1 bit {i}, direction chain bit 29")).ToArray(),
            DeviceKind.Hopper => new[]
            {
                new ConnectionPoint("motor", "chain13and28", ConnectionDirection.Output,
                    "Serial chain bits 13 and 28, both on"),
                new ConnectionPoint("opto", "in1b4", ConnectionDirection.Input,
                    "Input byte 1 bit 4, high while a coin is in the beam")
            },
            DeviceKind.CoinMech => new[]
            {
                new ConnectionPoint("lines", "coin", ConnectionDirection.Input,
                    "The coin switch (input 0), which starts the board's coin optic sequence")
            },
            DeviceKind.SegmentDisplay => SplusConnections.DigitBanks.Select((p, i) => new ConnectionPoint("strobe", p,
                ConnectionDirection.Output, $"Digits {16 * i} to {16 * i + 15}: port 1 bit {5 + i}")).ToArray(),
            DeviceKind.DipBank => Array.Empty<ConnectionPoint>(),
            _ => new[]
            {
                new ConnectionPoint("drives", "chain", ConnectionDirection.Output,
                    "The serial chain's lamp bits (lamps 0 to 14) and the coin-accept bit (lamp 16)")
            }
        };
    }

    public DeviceFitment Default(DeviceKind kind, string iface, IBoardSet set)
    {
        // A DIP bank has no device spec, so it is built directly as bank 0.
        if (kind == DeviceKind.DipBank) return DipBanks.Fitted("dip", 0);
        // The default spec for the kind comes first, then the generic one.
        var spec = DefaultSpecs(set).First(kind) ?? GenericSpec(kind);
        return DeviceCatalogueSupport.ToJson(spec, SplusFitment.Timing);
    }

    public CabinetFitment DefaultFitment(IBoardSet set)
        => new(DefaultSpecs(set).Devices.Select(d => DeviceCatalogueSupport.ToJson(d, SplusFitment.Timing))
            .Concat(DipBanks.Defaults(DipValues(set))).ToArray());

    // An S-Plus set's first DIP bank comes from its profile; any other set gets one zero bank.
    private static byte[] DipValues(IBoardSet set)
        => set is SplusBoardSet s ? new[] { (byte)s.Profile.Dip1 } : new byte[1];

    /// <summary>The default fitment for a board set.</summary>
    public BoardFitment DefaultSpecs(IBoardSet set)
    {
        // A set that is not an S-Plus set has no profile, so its fitment comes from a
        // configuration carrying nothing but the one-byte ROM.
        if (set is not SplusBoardSet indulged) return SplusFitment.Default(new SplusConfiguration { ProgramRom = new byte[1] });
        return DefaultSpecs(indulged.Profile, indulged.Battery != null);
    }

    /// <summary>The fitment a profile implies.</summary>
    public BoardFitment DefaultSpecs(SplusProfile profile, bool warm = true)
    {
        ArgumentNullException.ThrowIfNull(profile);
        return SplusFitment.Default(new SplusConfiguration
        {
            ProgramRom = new byte[1], Reels = profile.Reels, ReelSteps = profile.ReelSteps,
            // Only a warm start carries the profile's reel positions.
            ReelPositions = warm ? profile.ReelPositions : null,
            CoinPence = profile.CoinPence
        });
    }

    public FitmentIssue? Validate(DeviceFitment device)
    {
        ArgumentNullException.ThrowIfNull(device);
        // Shared checks run first, with "lines." roles passed in by prefix. Then each such role
        // must point at "coin".
        if (DeviceCatalogueSupport.Validate(this, device, "S-Plus", role => role.StartsWith("lines.", StringComparison.Ordinal)) is { } named) return named;
        foreach (var (role, point) in device.ToConnection().Points)
        {
            if (role.StartsWith("lines.", StringComparison.Ordinal) && point != "coin")
                return new FitmentIssue(device.Id, $"'{role}' must name the coin switch (coin).");
        }

        return null;
    }


    public BoardFitment Resolve(CabinetFitment fitment, IBoardSet set)
    {
        ArgumentNullException.ThrowIfNull(fitment);
        var defaults = DefaultSpecs(set);
        var specs = new List<DeviceSpec>();
        foreach (var device in fitment.Devices)
        {
            var issue = Validate(device);
            if (issue != null) throw new InvalidDataException($"{issue.DeviceId}: {issue.Message}");
            // DIP banks skip settings reading and coin wiring.
            if (device.Kind == DeviceKind.DipBank) { specs.Add(DipBanks.Resolve(device)); continue; }
            var connection = device.ToConnection();
            // Settings are read over the kind's default spec, so fields the device omits keep
            // their defaults.
            var settings = DeviceCatalogueSupport.ReadSettings(device, defaults.First(device.Kind) ?? GenericSpec(device.Kind), SplusFitment.Timing);
            if (settings is CoinMechSettings mech) settings = DeviceCatalogueSupport.WireCoins(device, mech, connection, CoinLine);
            specs.Add(new DeviceSpec(device.Id, device.Kind, settings, connection));
        }
        return new BoardFitment(specs);
    }

    /// <summary>
    /// Only "coin" maps to a port bit; any other point yields null.
    /// </summary>
    private static PortBit? CoinLine(string point) => point == "coin" ? new PortBit(0, 1) : null;

    /// <summary>
    /// DipBank and the kinds without an interface throw here. Default and Resolve handle DipBank
    /// before reaching this point.
    /// </summary>
    private static DeviceSpec GenericSpec(DeviceKind kind) => kind switch
    {
        DeviceKind.Reel => SplusFitment.Reel(0, 400, 0),
        DeviceKind.Hopper => SplusFitment.Hopper(0),
        DeviceKind.CoinMech => SplusFitment.CoinMech(5),
        DeviceKind.Lamps => SplusFitment.Lamps(),
        DeviceKind.SegmentDisplay => SplusFitment.Digits(0),
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "The S-Plus board does not carry this kind.")
    };
}
