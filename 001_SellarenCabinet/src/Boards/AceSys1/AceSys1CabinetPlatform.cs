using Sellaren.Core.Boards.AceSys1;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Boards.AceSys1;

namespace Sellaren.Cabinet.Boards.AceSys1;

/// Wiring for the AceSys 1 game generation.
public sealed class AceSys1CabinetPlatform : RamBatteryCabinetPlatform<AceSys1BoardSet, AceSys1Board>
{
    public override string Board => "acesys1";

    /// <summary>
    /// The battery below is built with 2048 bytes, so keep this equal to that size.
    /// </summary>
    public override long MoneyRamBase => 0x8000;

    protected override int RamSize => 2048;

    protected override AceSys1Board CreateBoard(AceSys1BoardSet set, byte[] battery, int sampleRate)
    {
        var board = set.CreateAceSys1Board(true, battery, sampleRate);
        // The board is handed over already restarted, as after a RAM clear.
        board.RestartAfterClearedRam();
        return board;
    }

    protected override CabinetWiring Wire(AceSys1BoardSet set, AceSys1Board board) => WireBoard(set, board);

    /// <summary>The one place an AceSys 1 cabinet is put together, for the cabinet and for its tests alike.</summary>
    public static CabinetWiring WireBoard(AceSys1BoardSet set, AceSys1Board board)
    {
        ArgumentNullException.ThrowIfNull(set);
        ArgumentNullException.ThrowIfNull(board);
        var profile = set.Profile;
        // A profile without autoplay gives a null map, which leaves Money and CreateAutoplay null.
        var map = profile.Autoplay?.ToMap();
        // StripBands falls back to 120 positions for a reel index outside the board's reels.
        return new CabinetWiring
        {
            RomName = set.Name,
            ModelName = set.Name,
            // Placeholders for at least three reels.
            ReelBands = Sellaren.Core.Reels.ReelBands.Placeholder(Math.Max(3, board.Reels.Count), 16, 6),
            // The imported strips, placed by each reel's positions per revolution.
            StripBands = (theme, reelCount, reel) => Sellaren.Layout.Import.ReelStripTheme.BandsFor(
                theme, reelCount, reel, reel >= 0 && reel < board.Reels.Count ? board.Reels[reel].PositionsPerRevolution : 120),
            ControlInput = element => AceSys1Panel.Input(element, profile),
            ButtonInput = button => AceSys1Panel.Input(button, profile),
            // A denomination the ROM cannot count is not a coin it reads.
            CoinPence = coin =>
            {
                var pence = AceSys1Panel.Pence(coin);
                // A zero or negative value comes back as null, not as a coin.
                return pence > 0 ? pence : null;
            },
            InsertCoin = board.InsertCoin,
            CoinMech = board.CoinMech,
            // Read from the RAM cells the map names. No bank where the map lists none.
            Money = map == null ? null : () => (Profile: AceSys1RamCell.Sum(map.Credit, board.Ram),
                Cabinet: map.Bank.Count == 0 ? null : AceSys1RamCell.Sum(map.Bank, board.Ram)),
            CreateAutoplay = map == null ? null : seed => AceSys1Autoplay.Seat(board, map, seed, false),
            AutoplayTickCycles = 80_000,
            ReadAudio = buffer => board.Audio.ReadAudio(buffer),
            ReelTravel = () => board.Reels.Select(r => r.Position).ToArray(),
            Displays = _ => Displays,
            Meters = board.Meters,
            Hoppers = () => board.Tubes.Select(t => new HopperReading(t.CoinsPaid, t.MotorRunning, t.Settings.PencePerCoin)).ToArray(),
            AfterRamClear = () => board.RestartAfterClearedRam(),
            Battery = new RamBattery(board, 2048, board.LoadRam),
        };
    }

    public static DisplayMap Displays { get; } = new(new Dictionary<int, SegmentSource>
    {
        [0] = new(0, 16),
    });
}
