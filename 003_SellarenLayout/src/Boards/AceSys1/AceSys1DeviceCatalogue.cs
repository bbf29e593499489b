/*
 * Describes which devices a System 1 cabinet can carry, which interfaces each kind offers and
 * where each connects on the board, and turns a cabinet's device list into the board's fitment.
 * Resolve runs every device through Validate, hands dip banks to DipBanks, and reads every other
 * device's settings over the default spec for its kind. Those defaults come from the set's System
 * 1 profile, or from the known coin map when the set is not a System 1 set. Coin mechs are then
 * rewired so that each coin line maps to a bit of input port 0. The catalogue keeps no state, and
 * its one instance is shared.
 */
using Sellaren.Core.Boards.AceSys1;
using Sellaren.Core.Boards.AceSys1.Binding;
using Sellaren.Core.Devices.CoinMechs;
using Sellaren.Core.Devices.Fitment;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Devices;

namespace Sellaren.Layout.Boards.AceSys1;

/// <summary>
/// What the System 1 board carries and the cabinet may differ in: reels, tubes, coin lines, lamps, digits and
/// dip banks, and where each connects on the board.
/// </summary>
public sealed class AceSys1DeviceCatalogue : IDeviceCatalogue
{
    /// <summary>
    /// Each of these six kinds has a non-empty list in Interfaces, and any other kind gets an empty
    /// list there.
    /// </summary>
    private static readonly DeviceKind[] CarriedKinds = [DeviceKind.CoinMech, DeviceKind.Hopper, DeviceKind.Reel,
        DeviceKind.Lamps, DeviceKind.SegmentDisplay, DeviceKind.DipBank];

    /// <summary>
    /// The constructor is private, so Instance is the only catalogue.
    /// </summary>
    private AceSys1DeviceCatalogue()
    {
    }

    /// <summary>The catalogue's single instance.</summary>
    public static AceSys1DeviceCatalogue Instance { get; } = new();

    /// <inheritdoc />
    public string Board => AceSys1BoardSet.BoardKey;

    /// <inheritdoc />
    public IReadOnlyList<DeviceKind> Kinds => CarriedKinds;

    /// <inheritdoc />
    public IReadOnlyList<string> Interfaces(DeviceKind kind) => kind switch
    {
        DeviceKind.Reel => ["stepDirection", "latched"],
        DeviceKind.Hopper => ["tube"],
        DeviceKind.CoinMech => ["parallelLines"],
        DeviceKind.Lamps => ["strobed"],
        DeviceKind.SegmentDisplay => ["muxedDigits"],
        DeviceKind.DipBank => ["dipBank"],
        _ => []
    };

    /// <inheritdoc />
    public IReadOnlyList<ConnectionPoint> Points(DeviceKind kind, string iface)
    {
        // A kind paired with an interface it does not offer, such as a reel with "tube", gets no
        // points.
        if (!Interfaces(kind).Contains(iface))
        {
            return [];
        }

        // In the latched descriptions the address repeats every three drives: drive 1 is address
        // 7, drive 2 is 5 and drive 3 is 3. Drive 4 goes back to 7, which is why it also sets port
        // B bit 6.
        return kind switch
        {
            DeviceKind.Reel when iface == "latched" =>
                AceSys1Connections.ReelUnits.Select((p, i) =>
                    new ConnectionPoint("unit", p, ConnectionDirection.Bidirectional,
                        $"Latched coil drive {i + 1}: IC25 port C address {7 - 2 * (i % 3)}"
                        + (i == 3 ? " with port B bit 6 set" : null))).Append(
                new ConnectionPoint("opto", "ic37c", ConnectionDirection.Input,
                    "Opto and symbol pulses on IC37 port C (bits 4-7 and 0-3, by drive)", Shared: true)).ToArray(),
            DeviceKind.Reel => AceSys1Connections.ReelUnits.Select((p, i) =>
                new ConnectionPoint("unit", p, ConnectionDirection.Output,
                    $"Reel drive {i + 1}: step IC25 port C bit {i}, direction bit {i + 4}")).Concat([
                new ConnectionPoint("opto", "ic37c", ConnectionDirection.Input,
                    "Opto and symbol pulses on IC37 port C (bits 4-7 and 0-3, by drive)", Shared: true),
                new ConnectionPoint("opto", "ic37b7", ConnectionDirection.Input,
                    "Opto on IC37 port B bit 7, no symbol pulses (one reel only)")]).ToArray(),
            DeviceKind.Hopper =>
                AceSys1Connections.Tubes.Select((p, i) =>
                    new ConnectionPoint("motor", p, ConnectionDirection.Output,
                        $"Tube {i + 1}: IC25 port A bit {i}")).ToArray(),
            DeviceKind.CoinMech =>
                Enumerable.Range(0, 7).Select(i => new ConnectionPoint(
                    "lines", AceSys1Connections.CoinPoint(i), ConnectionDirection.Input,
                    $"Matrix column 0 bit {i} (input {i}, IC37 port A)")).ToArray(),
            DeviceKind.Lamps =>
            [
                new ConnectionPoint("drives", "ic24b", ConnectionDirection.Output,
                    "IC24 port B strobed by IC24 port C, and the extenders on IC25")
            ],
            DeviceKind.SegmentDisplay =>
            [
                new ConnectionPoint("data", "ic24a", ConnectionDirection.Output,
                    "IC24 port A strobed by IC24 port C, digit d on strobe d + 1")
            ],
            DeviceKind.DipBank => [],
            _ => []
        };
    }

    /// <inheritdoc />
    public DeviceFitment Default(DeviceKind kind, string iface, IBoardSet set) => kind == DeviceKind.DipBank
        ? DipBanks.Fitted("dip", 0)
        : DeviceCatalogueSupport.ToJson(DefaultSpecs(set).First(kind) ?? GenericSpec(kind), AceSys1Fitment.Timing);

    /// <inheritdoc />
    public CabinetFitment DefaultFitment(IBoardSet set) => new(
        DefaultSpecs(set).Devices.Select(d => DeviceCatalogueSupport.ToJson(d, AceSys1Fitment.Timing))
            .Concat(DipBanks.Defaults(DipValues(set))).ToArray());

    /// <summary>
    /// A set that is not System 1 gets two zero bytes. For a System 1 set, each profile dip value
    /// is cast to byte, which keeps its low eight bits.
    /// </summary>
    private static byte[] DipValues(IBoardSet set) => set is AceSys1BoardSet a
        ? [(byte)a.Profile.Dip1, (byte)a.Profile.Dip2] : new byte[2];

    /// <inheritdoc />
    public BoardFitment DefaultSpecs(IBoardSet set) => set is AceSys1BoardSet a
        ? DefaultSpecs(a.Profile)
        : AceSys1Fitment.Default(new AceSys1Configuration
        {
            ProgramRom = new byte[1],
            Coins = AceSys1KnownRamMaps.Coins.Select(c => ((byte)c.Line, c.Pence)).ToArray()
        });

    /// <summary>The fittings one profile carries, its reels, coin mech, tube and drive lines.</summary>
    public BoardFitment DefaultSpecs(AceSys1Profile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        // Only the fields that shape the fitment are filled from the profile. TubePence stays null
        // when the profile has no Autoplay section.
        return AceSys1Fitment.Default(new AceSys1Configuration
        {
            ProgramRom = new byte[1],
            Reels = profile.Reels,
            ReelSteps = profile.ReelSteps,
            ReelStops = profile.ReelStops,
            SwitchIndexReel = profile.SwitchIndexReel,
            LatchedReels = profile.LatchedReels,
            TubePence = profile.Autoplay?.TubePence,
            Coins = profile.Coins()
        });
    }

    /// <inheritdoc />
    public FitmentIssue? Validate(DeviceFitment device)
    {
        ArgumentNullException.ThrowIfNull(device);
        // The generic check is given a predicate that picks out the roles starting with "lines.".
        // The loop below checks those points against the coin-line form.
        var generic = DeviceCatalogueSupport.Validate(this, device, "System 1",
            role => role.StartsWith("lines.", StringComparison.Ordinal));
        if (generic != null)
        {
            // A generic issue is returned at once, before any coin line is looked at.
            return generic;
        }

        // The first coin-line point that does not parse is reported. Other roles pass here
        // untouched.
        foreach (var (role, point) in device.ToConnection().Points)
        {
            if (role.StartsWith("lines.", StringComparison.Ordinal)
                && !AceSys1Connections.TryParseCoin(point, out _))
            {
                return new FitmentIssue(device.Id, $"'{role}' must name a coin line such as coin4.");
            }
        }

        // Null means the device has no issue.
        return null;
    }

    /// <inheritdoc />
    public BoardFitment Resolve(CabinetFitment fitment, IBoardSet set)
    {
        ArgumentNullException.ThrowIfNull(fitment);
        // The defaults are worked out once per call and shared by every device in the loop.
        var defaults = DefaultSpecs(set);
        var devices = new List<DeviceSpec>();
        foreach (var device in fitment.Devices)
        {
            // A single invalid device stops the whole resolve with an InvalidDataException naming
            // its id. No partial fitment is returned.
            var issue = Validate(device);
            if (issue != null)
            {
                throw new InvalidDataException($"{issue.DeviceId}: {issue.Message}");
            }

            // Dip banks take no settings or connection from the defaults, and DipBanks builds
            // their spec directly.
            if (device.Kind == DeviceKind.DipBank)
            {
                devices.Add(DipBanks.Resolve(device));
                continue;
            }

            var connection = device.ToConnection();
            // The settings are read over the set's default spec for this kind. When the defaults
            // hold no device of that kind, the generic spec is used instead.
            var settings = DeviceCatalogueSupport.ReadSettings(device,
                defaults.First(device.Kind) ?? GenericSpec(device.Kind), AceSys1Fitment.Timing);
            if (settings is CoinMechSettings mech)
            {
                // Only coin mechs are rewired here, with CoinLine turning each point into an input
                // bit.
                settings = DeviceCatalogueSupport.WireCoins(device, mech, connection, CoinLine);
            }

            devices.Add(new DeviceSpec(device.Id, device.Kind, settings, connection));
        }

        return new BoardFitment(devices);

        static PortBit? CoinLine(string point) => AceSys1Connections.TryParseCoin(point, out var line)
            ? new PortBit(0, (byte)(1 << line)) : null;
    }

    /// <summary>
    /// This is the fallback when the defaults lack a kind. It throws for a dip bank, which is why
    /// Default and Resolve handle dip banks before reaching this spec.
    /// </summary>
    private static DeviceSpec GenericSpec(DeviceKind kind) => kind switch
    {
        DeviceKind.Reel => AceSys1Fitment.Reel(0, 120),
        DeviceKind.Hopper => AceSys1Fitment.Tube(),
        DeviceKind.CoinMech => AceSys1Fitment.CoinMech(AceSys1KnownRamMaps.Coins.Select(c => ((byte)c.Line, c.Pence))),
        DeviceKind.Lamps => AceSys1Fitment.Lamps(),
        DeviceKind.SegmentDisplay => AceSys1Fitment.Leds(),
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "The System 1 board does not carry this kind.")
    };
}
