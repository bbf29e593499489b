using System.Collections.Frozen;
using Sellaren.Core.Boards;
using Sellaren.Core.Boards.Sru;
using Sellaren.Core.Money;
using Sellaren.Core.Reels;
using Sellaren.Layout;
using Sellaren.Layout.Boards.Sru;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Import;

namespace Sellaren.Cabinet.Boards.Sru;

/// <summary>
/// The SRU battery: the whole 256-byte RAM image.
/// </summary>
public sealed class SruBattery(SruBoard board) : ICabinetBattery
{
    /// <summary>
    /// A null board fails here at construction, not at the first capture.
    /// </summary>
    private readonly SruBoard _board = board ?? throw new ArgumentNullException(nameof(board));

    /// <inheritdoc />
    public byte[]? Capture() => _board.Ram.ToArray();

    /// <inheritdoc />
    public string? Restore(ReadOnlySpan<byte> image)
    {
        // Only an exact 256-byte image loads. Otherwise the RAM is left alone and the message says
        // why. A null return means restored.
        if (image.Length != 256)
        {
            return $"it is {image.Length} bytes, not the board's {256}.";
        }

        // The load comes before the reset, here and in ClearAndReset, so the board restarts on the
        // image just loaded.
        _board.LoadRam(image);
        _board.Reset();
        return null;
    }

    /// <inheritdoc />
    /// <remarks>
    /// A cleared battery is not a warm start: the board is reset from an empty RAM image.
    /// </remarks>
    public void ClearAndReset()
    {
        _board.LoadRam(ReadOnlySpan<byte>.Empty);
        _board.Reset();
    }

    /// <inheritdoc />
    public void LoadCompanions(string batteryPath)
    {
    }

    /// <inheritdoc />
    public object? CaptureCompanions() => null;

    /// <inheritdoc />
    public void WriteCompanions(string batteryPath, object? captured)
    {
    }
}

/// <summary>
/// The SRU wiring — the part of the old `CabinetWiring.Sru` that reached for the demo class by
/// name (`_demo.InsertCoin`, a scan of the game's RAM) now lives behind <see cref="ICabinetPlatform"/>
/// (PLATFORM.md §5.5).
/// </summary>
public sealed class SruCabinetPlatform : RamBatteryCabinetPlatform<SruBoardSet, SruBoard>
{
    /// <summary>The displays: segment source 0 alone.</summary>
    public static DisplayMap Displays { get; } = new(
        new Dictionary<int, SegmentSource> { [0] = new(0, 2) },
        null);

    /// <inheritdoc />
    public override string Board => "sru";

    /// <inheritdoc />
    public override long MoneyRamBase => 3072L;

    /// <inheritdoc />
    protected override int RamSize => 256;

    /// <inheritdoc />
    protected override SruBoard CreateBoard(SruBoardSet set, byte[]? battery, int sampleRate) =>
        set.CreateSruBoard(true, battery, sampleRate);

    /// <inheritdoc />
    protected override CabinetWiring Wire(SruBoardSet set, SruBoard board) => WireBoard(set, board);

    /// <summary>The SRU overlay. Nothing concrete: the driver owns the RAM, the set owns its bands.</summary>
    public static CabinetWiring WireBoard(SruBoardSet set, SruBoard board)
    {
        ArgumentNullException.ThrowIfNull(set);
        ArgumentNullException.ThrowIfNull(board);

        var profile = set.Profile;
        // Without an autoplay map, Money and CreateAutoplay stay null, so the cabinet gets neither
        // a money reading nor autoplay.
        var map = profile.Autoplay?.ToMap();

        // The placeholder bands cover at least three reels: a two-reel board still gets three, a
        // five-reel board gets five. Bank reads null when the map lists no bank cells. Input 19 is
        // latched.
        return new CabinetWiring
        {
            RomName = set.Name,
            ModelName = set.Name,
            // Each reel's own strip from the cabinet's theme band, where the archive carries one. The
            // placeholder strip is the fallback for an archive that carries no theme.
            ReelBands = ReelBands.Placeholder(Math.Max(3, board.Reels.Count), 20, stepsPerSymbol: 20),
            StripBands = (theme, reelCount, reel) => ReelStripTheme.BandsFor(theme, reelCount, reel, stepsPerTurn: 400),

            ControlInput = element => SruPanel.Input(element, profile),
            ButtonInput = button => SruPanel.Input(button, profile),

            CoinPence = coin =>
            {
                // A coin priced at zero or less is refused.
                int pence = SruPanel.Pence(coin);
                return pence <= 0 ? null : pence;
            },
            InsertCoin = board.InsertCoin,
            CoinMech = board.CoinMech,

            Money = map is null
                ? null
                : () => (
                    SruRamCell.Sum(map.Credit, board.Ram),
                    map.Bank.Count == 0 ? null : SruRamCell.Sum(map.Bank, board.Ram)),

            LatchedInputs = new HashSet<int> { 19 },

            CreateAutoplay = map is null ? null : seed => SruAutoplay.Seat(board, map, seed, false),
            AutoplayTickCycles = 30_000, // CPU cycles

            ReadAudio = board.Audio.ReadAudio,
            ReelTravel = () => [.. board.Reels.Select(reel => reel.Position)],

            // One view, the glasses.
            Displays = _ => Displays,

            Meters = board.Meters,
            Battery = new SruBattery(board),
        };
    }
}
