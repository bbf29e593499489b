/*
 * Describes which devices a MACH2000A cabinet can carry, and turns a bundle's device list into the
 * board's fitment. Each kind has one interface and its connection points; defaults come from the
 * board set's profile, or from placeholder values when the set is not a MACH2000A one. Resolve
 * validates every listed device and reads its settings over the matching default spec, so
 * DefaultSpecs and GenericSpec feed both Default and Resolve. Coin unit lines are rewired to input
 * byte 2 bits through CoinLine. DIP banks bypass the spec path and are handled by DipBanks
 * throughout.
 */
using Sellaren.Core.Boards.Mach2000;
using Sellaren.Core.Boards.Mach2000.Binding;
using Sellaren.Core.Devices.CoinMechs;
using Sellaren.Core.Devices.Fitment;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Devices;

namespace Sellaren.Layout.Boards.Mach2000;

/// <summary>
/// The MACH2000A devices: the reels and their drive (reelController), the slide (slide), the coin
/// unit (parallelLines), the lamps (latched), and the DIP banks, with their connection points,
/// defaults, validation and resolution into the board's fitment.
/// </summary>
public sealed class Mach2000DeviceCatalogue : IDeviceCatalogue
{
    /// <summary>
    /// The order here is the order Kinds reports.
    /// </summary>
    private static readonly DeviceKind[] CarriedKinds =
    [
        DeviceKind.Reel,
        DeviceKind.Hopper,
        DeviceKind.CoinMech,
        DeviceKind.Lamps,
        DeviceKind.DipBank,
    ];

    /// <summary>
    /// Private so that Instance is the only catalogue.
    /// </summary>
    private Mach2000DeviceCatalogue()
    {
    }

    /// <summary>The one catalogue.</summary>
    public static Mach2000DeviceCatalogue Instance { get; } = new();

    /// <inheritdoc />
    public string Board => Mach2000BoardSet.BoardKey;

    /// <inheritdoc />
    public IReadOnlyList<DeviceKind> Kinds => CarriedKinds;

    /// <inheritdoc />
    public IReadOnlyList<string> Interfaces(DeviceKind kind) => kind switch
    {
        DeviceKind.Reel => ["reelController"],
        DeviceKind.Hopper => ["slide"],
        DeviceKind.CoinMech => ["parallelLines"],
        DeviceKind.Lamps => ["latched"],
        DeviceKind.DipBank => ["dipBank"],
        _ => [],
    };

    /// <inheritdoc />
    public IReadOnlyList<ConnectionPoint> Points(DeviceKind kind, string iface)
    {
        // A kind asked for with an interface other than its own gets no points.
        if (!Interfaces(kind).Contains(iface))
        {
            return [];
        }

        // Lamps has no case of its own and falls to the last arm, which gives the single drive bus
        // point.
        return kind switch
        {
            DeviceKind.Reel =>
            [
                .. Mach2000Connections.ReelUnits.Select((p, i) => new ConnectionPoint(
                    "unit",
                    p,
                    ConnectionDirection.Output,
                    $"Reel controller output {i + 1}")),
            ],
            DeviceKind.Hopper =>
            [
                .. Mach2000Connections.Slides.Select((p, i) => new ConnectionPoint(
                    "motor",
                    p,
                    ConnectionDirection.Output,
                    $"Slide {i + 1}: $31 bit {i}")),
            ],
            DeviceKind.CoinMech =>
            [
                .. Enumerable.Range(0, 8).Select(i => new ConnectionPoint(
                    "lines",
                    Mach2000Connections.CoinPoint(i),
                    ConnectionDirection.Input,
                    $"Input byte 2 bit {i} (input {16 + i})")),
            ],
            DeviceKind.DipBank => [],
            _ => [new ConnectionPoint(
                "drives",
                "drives",
                ConnectionDirection.Output,
                "The lamp drive bus on PIA port A, latched for the strobe (PIA port B bits 4-6) on CA2 falling")],
        };
    }

    /// <inheritdoc />
    public DeviceFitment Default(DeviceKind kind, string iface, IBoardSet set)
    {
        // DIP banks must return here, because GenericSpec throws for this kind.
        if (kind == DeviceKind.DipBank)
        {
            return DipBanks.Fitted("dip", 0);
        }

        // Falls back to the generic spec when the set's defaults have no device of this kind.
        var spec = DefaultSpecs(set).First(kind) ?? GenericSpec(kind);
        return DeviceCatalogueSupport.ToJson(spec, Mach2000Fitment.Timing);
    }

    /// <inheritdoc />
    public CabinetFitment DefaultFitment(IBoardSet set) => new(
    [
        .. DefaultSpecs(set).Devices.Select(d => DeviceCatalogueSupport.ToJson(d, Mach2000Fitment.Timing)),
        .. DipBanks.Defaults(DipValues(set)),
    ]);

    /// <summary>
    /// A set that is not MACH2000A gives two zero DIP bytes.
    /// </summary>
    private static byte[] DipValues(IBoardSet set) =>
        set is Mach2000BoardSet m ? [(byte)m.Profile.Dip1, (byte)m.Profile.Dip2] : new byte[2];

    /// <inheritdoc />
    public BoardFitment DefaultSpecs(IBoardSet set)
    {
        // The placeholder carries a one-byte program and only the known coin values, so its
        // defaults do not depend on any game.
        if (set is not Mach2000BoardSet m)
        {
            // No profile to read: a placeholder program with the known coin values.
            return Mach2000Fitment.Default(new Mach2000Configuration
            {
                ProgramRom = new byte[1],
                Coins = [.. Mach2000KnownRamMaps.Coins.Select(c => ((byte)c.Line, c.Pence))],
            });
        }

        return DefaultSpecs(m.Profile);
    }

    /// <summary>The device fitment a profile carries: its reels (count and steps), its slide, and
    /// its coin unit.</summary>
    public BoardFitment DefaultSpecs(Mach2000Profile profile)
    {
        // Mach2000BoardSet's constructor calls this overload directly, before the set exists.
        ArgumentNullException.ThrowIfNull(profile);
        // The one-byte ROM only fills the required field; the fitment reads just the reel, slide
        // and coin values.
        return Mach2000Fitment.Default(new Mach2000Configuration
        {
            ProgramRom = new byte[1],
            Reels = profile.Reels,
            ReelSteps = profile.ReelSteps,
            SlidePence = profile.Autoplay?.TubePence,
            Coins = profile.Coins(),
        });
    }

    /// <inheritdoc />
    public FitmentIssue? Validate(DeviceFitment device)
    {
        // The first issue found is returned, and the shared checks run before the coin-line check.
        ArgumentNullException.ThrowIfNull(device);

        // The shared checks, with the coin unit's lines.N roles allowed; each of those must name a coin line.
        FitmentIssue? family = DeviceCatalogueSupport.Validate(this, device, "MACH2000A", role => role.StartsWith("lines.", StringComparison.Ordinal));
        if (family is not null)
        {
            return family;
        }

        foreach ((string role, string point) in device.ToConnection().Points)
        {
            // A lines.N role passes the shared checks only through the predicate above, so this is
            // where its point is checked.
            if (role.StartsWith("lines.", StringComparison.Ordinal) && !Mach2000Connections.TryParseCoin(point, out _))
            {
                return new FitmentIssue(device.Id, $"'{role}' must name a coin line such as coin3.");
            }
        }

        return null;
    }

    /// <inheritdoc />
    public BoardFitment Resolve(CabinetFitment fitment, IBoardSet set)
    {
        ArgumentNullException.ThrowIfNull(fitment);

        // The defaults only seed each device's settings; devices not listed in the fitment are not
        // added.
        BoardFitment board = DefaultSpecs(set);
        var specs = new List<DeviceSpec>();
        foreach (DeviceFitment device in fitment.Devices)
        {
            FitmentIssue? issue = Validate(device);
            if (issue is not null)
            {
                // One invalid device stops the whole resolution.
                throw new InvalidDataException($"{issue.DeviceId}: {issue.Message}");
            }

            if (device.Kind == DeviceKind.DipBank)
            {
                specs.Add(DipBanks.Resolve(device));
                // DIP banks skip the settings and coin wiring below.
                continue;
            }

            DeviceConnection connection = device.ToConnection();
            // Settings are read over the first default spec of the device's kind, or the generic
            // one when the defaults have none.
            object settings = DeviceCatalogueSupport.ReadSettings(device, board.First(device.Kind) ?? GenericSpec(device.Kind), Mach2000Fitment.Timing);

            // A coin unit's lines are wired to the board's input bits.
            if (settings is CoinMechSettings mech)
            {
                settings = DeviceCatalogueSupport.WireCoins(device, mech, connection, CoinLine);
            }

            specs.Add(new DeviceSpec(device.Id, device.Kind, settings, connection));
        }

        // The result holds the devices in the fitment's order.
        return new BoardFitment(specs);
    }

    private static PortBit? CoinLine(string point) =>
        Mach2000Connections.TryParseCoin(point, out int line) ? new PortBit(2, (byte)(1 << line)) : null;

    /// <summary>
    /// The defaults a kind has on any MACH2000A board: a reel, a slide, the coin unit on the known
    /// coin values, and the lamps.
    /// </summary>
    private static DeviceSpec GenericSpec(DeviceKind kind) => kind switch
    {
        DeviceKind.Reel => Mach2000Fitment.Reel(0, 400),
        DeviceKind.Hopper => Mach2000Fitment.Slide(0, 0),
        DeviceKind.CoinMech => Mach2000Fitment.CoinMech([.. Mach2000KnownRamMaps.Coins.Select(c => ((byte)c.Line, c.Pence))], 2000000),
        DeviceKind.Lamps => Mach2000Fitment.Lamps(),
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "The MACH2000A board does not carry this kind."),
    };
}
