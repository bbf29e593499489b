using Sellaren.Core.Boards.Sys83;
using Sellaren.Core.Boards.Sys83.Binding;
using Sellaren.Core.Devices.CoinMechs;
using Sellaren.Core.Devices.Fitment;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Devices;

namespace Sellaren.Layout.Boards.Sys83;

/// <summary>
/// The device catalogue for the System 83.
///
/// <para>The board carries slide motors on its triacs, a coin mech on parallel coin lines,
/// coil-driven reels with index optos, the addressable lamp latches, the BCD digit latches
/// and a DIP bank.</para>
///
/// <para>Validation and resolution delegate to the shared catalogue support. A DIP bank
/// carries both switch banks in one value and a coin mech carries its own coin lines, so
/// each is resolved by its own shape.</para>
/// </summary>
public sealed class Sys83DeviceCatalogue : IDeviceCatalogue
{
    /// <summary>The kinds the System 83 can carry.</summary>
    private static readonly DeviceKind[] CarriedKinds =
    [
        DeviceKind.Hopper,
        DeviceKind.CoinMech,
        DeviceKind.Reel,
        DeviceKind.Lamps,
        DeviceKind.SegmentDisplay,
        DeviceKind.DipBank,
    ];

    /// <summary>
    /// The constructor is private, so Instance is the only catalogue for this board.
    /// </summary>
    private Sys83DeviceCatalogue()
    {
    }

    /// <summary>The single, shared catalogue for the System 83.</summary>
    public static Sys83DeviceCatalogue Instance { get; } = new();

    /// <inheritdoc />
    public string Board => "sys83";

    /// <inheritdoc />
    public IReadOnlyList<DeviceKind> Kinds => CarriedKinds;

    /// <inheritdoc />
    public IReadOnlyList<string> Interfaces(DeviceKind kind) => kind switch
    {
        DeviceKind.Hopper => ["slide"],
        DeviceKind.CoinMech => ["parallelLines"],
        DeviceKind.Reel => ["coilPort"],
        DeviceKind.Lamps => ["latches"],
        DeviceKind.SegmentDisplay => ["digitLatches"],
        DeviceKind.DipBank => ["dipBank"],
        _ => []
    };

    /// <inheritdoc />
    public IReadOnlyList<ConnectionPoint> Points(DeviceKind kind, string iface)
    {
        // A kind offers only the one interface name that Interfaces lists for it. Any other name,
        // or a kind the board does not carry, yields no points rather than an error.
        if (!Interfaces(kind).Contains(iface))
        {
            return [];
        }

        // The guard above lets only carried kinds through, and the DIP bank has its own arm, so
        // the final arm is reached only by Digits.
        return kind switch
        {
            // Each reel's coils are a nibble of a coil latch; each index opto is an input bit.
            DeviceKind.Reel =>
            [
                .. Sys83Connections.ReelCoils.Select((p, i) => new ConnectionPoint(
                    "coils", p, ConnectionDirection.Output,
                    $"Reel {i + 1} coils, {(i < 2 ? "$08C0" : "$0880")} " +
                    $"{(i % 2 == 0 ? "low" : "high")} nibble")),
                .. Sys83Connections.ReelOptos.Select((p, i) => new ConnectionPoint(
                    "index", p, ConnectionDirection.Input,
                    i < 3 ? $"Input byte 4 bit {i + 4}" : "$0BC0 bit 0")),
            ],
            // The first two triacs sit on the control latch, the rest on the $1C00 latch.
            DeviceKind.Hopper =>
            [
                .. Sys83Connections.Triacs.Select((p, i) => new ConnectionPoint(
                    "motor", p, ConnectionDirection.Output,
                    i < 2 ? $"Triac {i} (control latch bit {i + 6})" : $"Triac {i} ($1C00 latch bit {i - 2})")),
            ],
            DeviceKind.CoinMech =>
            [
                .. Enumerable.Range(0, Sys83Board.CoinInputs.Count).Select(line => new ConnectionPoint(
                    "lines", Sys83Connections.CoinPoint(line), ConnectionDirection.Input,
                    $"Coin line {line} (input {Sys83Board.CoinInputs[line]})")),
            ],
            // The whole addressable lamp latch.
            DeviceKind.Lamps =>
            [
                new ConnectionPoint("latches", "lampLatches", ConnectionDirection.Output,
                    "The addressable lamp latches, 138 lamps"),
            ],
            // A DIP bank has no points of its own.
            DeviceKind.DipBank => [],
            _ =>
            [
                new ConnectionPoint("data", "bcdDigits", ConnectionDirection.Output,
                    "The BCD digit latches, digits 0 to 13"),
            ],
        };
    }

    /// <inheritdoc />
    public DeviceFitment Default(DeviceKind kind, string iface, IBoardSet set) =>
        kind == DeviceKind.DipBank
            ? DipBanks.Fitted("dip", 0)
            : DeviceCatalogueSupport.ToJson(
                DefaultSpecs(set).First(kind) ?? GenericSpec(kind), Sys83Fitment.Timing);

    /// <inheritdoc />
    public CabinetFitment DefaultFitment(IBoardSet set) => new(
        [
            .. DefaultSpecs(set).Devices.Select(d => DeviceCatalogueSupport.ToJson(d, Sys83Fitment.Timing)),
            .. DipBanks.Defaults(DipValues(set)),
        ]);

    /// <summary>The two switch banks of the set's DIP bank, or two cleared banks for another machine.</summary>
    private static byte[] DipValues(IBoardSet set) => set is Sys83BoardSet sys83
        ? [(byte)sys83.Profile.Dip1, (byte)sys83.Profile.Dip2]
        : [0, 0];

    /// <inheritdoc />
    public BoardFitment DefaultSpecs(IBoardSet set) => set is Sys83BoardSet sys83
        ? DefaultSpecs(sys83.Profile)
        : Sys83Fitment.Default(new Sys83Configuration { ProgramRom = [new byte[1]] });

    /// <summary>
    /// The devices a profile fits: the reels and their index range follow the profile, and
    /// the coin mech carries the profile's coins rather than the standard set.
    /// </summary>
    public BoardFitment DefaultSpecs(Sys83Profile profile)
    {
        // A null profile throws here, before any configuration is built.
        ArgumentNullException.ThrowIfNull(profile);

        // Only the device list of this fitment is kept. The coin mech is replaced by one carrying
        // the profile's coins, and every other device passes through unchanged.
        return new BoardFitment([.. Sys83Fitment.Default(new Sys83Configuration
            {
                ProgramRom = [new byte[1]],
                Reels = profile.Reels,
                ReelIndexStart = profile.ReelIndexStart,
                ReelIndexEnd = profile.ReelIndexEnd,
                SlidePence = profile.Autoplay?.SlidePence,
            })
            .Devices.Select(d => d.Kind == DeviceKind.CoinMech
                ? Sys83Fitment.CoinMech(profile.Coins)
                : d)]);
    }

    /// <inheritdoc />
    public FitmentIssue? Validate(DeviceFitment device)
    {
        ArgumentNullException.ThrowIfNull(device);
        // Any issue from the shared check is returned as it stands. The coin line form is checked
        // only once that check passes.
        if (DeviceCatalogueSupport.Validate(this, device, "System 83", role => role.StartsWith("lines.", StringComparison.Ordinal)) is { } issue)
        {
            return issue;
        }

        // A coin line is named as "coin:N", so its index is read back from the point.
        foreach (var (role, point) in device.ToConnection().Points)
        {
            // The comparison is ordinal, so the prefix must match exactly. Only the first bad coin
            // line is reported.
            if (role.StartsWith("lines.", StringComparison.Ordinal) && !Sys83Connections.TryParseCoin(point, out _))
            {
                return new FitmentIssue(device.Id, $"'{role}' must name a coin line such as coin:0.");
            }
        }

        // Null means the device has no issue.
        return null;
    }

    /// <inheritdoc />
    public BoardFitment Resolve(CabinetFitment fitment, IBoardSet set)
    {
        ArgumentNullException.ThrowIfNull(fitment);
        // The defaults are built once per call and give the base settings for each device of a
        // kind.
        var defaults = DefaultSpecs(set);
        var devices = new List<DeviceSpec>();
        foreach (var device in fitment.Devices)
        {
            // The first invalid device aborts the whole resolve as "id: message", so no partial
            // fitment is returned.
            if (Validate(device) is { } issue)
            {
                throw new InvalidDataException($"{issue.DeviceId}: {issue.Message}");
            }

            // A DIP bank carries both switch banks in one value, so it is resolved as one
            // value rather than as two line runs.
            if (device.Kind == DeviceKind.DipBank)
            {
                // GenericSpec throws for a DIP bank, so this branch must stay ahead of
                // ReadSettings.
                devices.Add(DipBanks.Resolve(device));
                continue;
            }

            var connection = device.ToConnection();
            // A kind with no default device falls back to its generic description.
            var settings = DeviceCatalogueSupport.ReadSettings(
                device, defaults.First(device.Kind) ?? GenericSpec(device.Kind), Sys83Fitment.Timing);

            // A coin mech's single input is its line, not a point on the one port, so its
            // lines are wired from its own points.
            if (settings is CoinMechSettings coins)
            {
                // CoinLine turns "coin:N" into bit N of port 0. For example, coin:2 reads mask
                // 0x04, and a point that does not parse maps to null.
                settings = DeviceCatalogueSupport.WireCoins(device, coins, connection, CoinLine);
            }

            devices.Add(new DeviceSpec(device.Id, device.Kind, settings, connection));
        }

        // Devices keep the order they have in the cabinet fitment.
        return new BoardFitment(devices);
    }

    /// <summary>The one bit a mech's point reads, or <c>null</c> when the point is not one.</summary>
    private static PortBit? CoinLine(string point) =>
        Sys83Connections.TryParseCoin(point, out var line) ? new PortBit(0, (byte)(1 << line)) : null;

    /// <summary>The default description of a kind, for a device not yet present in the cabinet.</summary>
    private static DeviceSpec GenericSpec(DeviceKind kind) => kind switch
    {
        DeviceKind.Reel => Sys83Fitment.Reel(0, 1, 3),
        DeviceKind.Hopper => Sys83Fitment.Slide(0, 20),
        DeviceKind.CoinMech => Sys83Fitment.CoinMech(Sys83Fitment.StandardCoins),
        DeviceKind.Lamps => Sys83Fitment.Lamps(),
        DeviceKind.SegmentDisplay => Sys83Fitment.Digits(),
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "The System 83 does not carry this kind.")
    };
}
