using Sellaren.Core.Boards;
using Sellaren.Core.Boards.Mps2;
using Sellaren.Core.Buttons;
using Sellaren.Core.Money;
using Sellaren.Layout;
using Sellaren.Layout.Boards.Mps2;

namespace Sellaren.Cabinet.Boards.Mps2;

/// <summary>How the Mps2 board is driven: its panel, coins, tubes and meters,
/// with its money read from cells in its RAM.</summary>
public sealed class Mps2CabinetPlatform : RamBatteryCabinetPlatform<Mps2BoardSet, Mps2Board>
{
    /// <summary>The board's display: one run of sixteen segments.</summary>
    public static DisplayMap Displays { get; } = new(new Dictionary<int, SegmentSource>
    {
        [0] = new(0, 16)
    });

    public override string Board => "mps2";

    public override long MoneyRamBase => 0xE800;

    protected override int RamSize => 2048;

    protected override Mps2Board CreateBoard(Mps2BoardSet set, byte[]? battery, int sampleRate)
        => set.CreateMps2Board(audio: true, battery, sampleRate);

    protected override CabinetWiring Wire(Mps2BoardSet set, Mps2Board board) => WireBoard(set, board);

    /// <summary>Wires the board's panel and meters into the shared cabinet.</summary>
    public static CabinetWiring WireBoard(Mps2BoardSet set, Mps2Board board)
    {
        ArgumentNullException.ThrowIfNull(set);
        ArgumentNullException.ThrowIfNull(board);

        var profile = set.Profile;
        // Without an autoplay section the map is null, which leaves both the money reading and
        // autoplay unwired.
        var map = profile.Autoplay?.ToMap();
        // Falls back to the known tube pence when the profile has no autoplay or its autoplay
        // names none.
        var tubePence = profile.Autoplay?.TubePence ?? Mps2KnownRamMaps.TubePence;

        // Placeholder bands cover at least three reels even when the board reports fewer. Bank
        // reads null, not zero, when the map names no bank cells.
        return new CabinetWiring
        {
            RomName = set.Name,
            ModelName = set.Name,
            ReelBands = Core.Reels.ReelBands.Placeholder(Math.Max(3, board.Reels.Count), symbols: 20, stepsPerSymbol: 10),
            StripBands = (theme, reelCount, reel) => Layout.Import.ReelStripTheme.BandsFor(theme, reelCount, reel, 200),

            ControlInput = element => Mps2Panel.Input(element, profile),
            ButtonInput = button => Mps2Panel.Input(button, profile),
            CoinPence = c =>
            {
                var pence = Mps2Panel.Pence(c);
                // A coin the panel prices at zero or less yields null rather than a zero-pence
                // coin.
                return pence > 0 ? pence : null;
            },
            InsertCoin = board.InsertCoin,
            CoinMech = board.CoinMech,

            // Money is read from the RAM cells the profile's map names.
            Money = map is null ? null : () => (
                Mps2RamCell.Sum(map.Credit, board.Ram),
                map.Bank.Count > 0 ? Mps2RamCell.Sum(map.Bank, board.Ram) : null),

            CreateAutoplay = map is null ? null : seed => Mps2Autoplay.Seat(board, map, seed, false),
            AutoplayTickCycles = 30000,

            ReadAudio = buffer => board.Audio.ReadAudio(buffer),
            ReelTravel = () => board.Reels.Select(r => r.Position).ToArray(),
            Displays = _ => Displays,

            Meters = board.Meters,
            Hoppers = () =>
            {
                // A fitted hopper is reported alone; the four tubes are read only when the board
                // has none.
                if (board.Hopper is { } hopper)
                    return new[] { new HopperReading(hopper.CoinsPaid, hopper.MotorRunning, hopper.Settings.PencePerCoin) };
                // Always four readings; with a three-entry pence table, the fourth tube reads zero
                // pence per coin.
                return Tubes(board, tubePence);
            },
            Battery = new Mps2Battery(board)
        };
    }

    /// <summary>The four tubes' readings, in tube order; a tube the pence table
    /// does not cover reads as zero pence per coin.</summary>
    private static HopperReading[] Tubes(Mps2Board board, IReadOnlyList<int> tubePence)
        => Enumerable.Range(0, 4)
                     .Select(t => new HopperReading(board.TubeCoins(t), board.TubeFiring(t),
                                                    t < tubePence.Count ? tubePence[t] : 0))
                     .ToArray();
}
