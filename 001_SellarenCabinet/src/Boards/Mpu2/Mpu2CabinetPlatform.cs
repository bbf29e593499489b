/*
 * Wires an MPU2 board into the cabinet by filling in the hooks of RamBatteryCabinetPlatform: a RAM
 * size of 128, how to build the board, the set's own RAM image, and the wiring. WireBoard reads
 * the set's profile once and builds every control and button lookup from it. It also adds money
 * readouts and autoplay, but only when the profile supplies an autoplay map.
 */
using Sellaren.Core.Boards;
using Sellaren.Core.Boards.Mpu2;
using Sellaren.Layout.Boards.Mpu2;
using Sellaren.Layout.Import;

namespace Sellaren.Cabinet.Boards.Mpu2;

public sealed class Mpu2CabinetPlatform : RamBatteryCabinetPlatform<Mpu2BoardSet, Mpu2Board>
{
    public override string Board => "mpu2";

    /// <summary>The MPU2's 128 bytes of RAM.</summary>
    protected override int RamSize => 128;

    protected override Mpu2Board CreateBoard(Mpu2BoardSet set, byte[]? battery, int sampleRate)
        => set.CreateMpu2Board(battery, sampleRate);

    protected override byte[]? SetRam(Mpu2BoardSet set) => set.Battery;

    protected override CabinetWiring Wire(Mpu2BoardSet set, Mpu2Board board) => WireBoard(set, board);

    /// <summary>The wiring for a board, separated out for testing.</summary>
    public static CabinetWiring WireBoard(Mpu2BoardSet set, Mpu2Board board)
    {
        ArgumentNullException.ThrowIfNull(set, nameof(set));
        ArgumentNullException.ThrowIfNull(board, nameof(board));
        Mpu2Profile profile = set.Profile;
        // Autoplay is optional. When the profile has none, the map is null, and Money and
        // CreateAutoplay below stay null, so the cabinet gets no credit readout and no autoplay.
        Mpu2AutoplayMap? map = profile.Autoplay?.ToMap();
        // Money sums the credit cells from RAM on each call and reports the bank as null when the
        // map lists no bank cells, so an empty Bank gives (credit, null). CoinPence passes only
        // positive denominations, so a zero result reads as no coin.
        return new CabinetWiring
        {
            RomName = set.Name,
            ModelName = set.Name,
            ReelBands = Sellaren.Core.Reels.ReelBands.Placeholder(Math.Max(3, board.Reels.Count), 16, 6),
            StripBands = ReelStripTheme.BandsFor,
            ControlInput = element => Mpu2Panel.Input(element, profile),
            ButtonInput = button => Mpu2Panel.Input(button, profile),
            CoinPence = coin => Mpu2Panel.Pence(coin) is > 0 and var pence ? pence : null,
            InsertCoin = board.InsertCoin,
            CoinMech = board.CoinMech,
            Money = map is null ? null : () => (AutoplayRamCell.Sum(map.Credit, board.Ram), map.Bank.Count == 0 ? null : AutoplayRamCell.Sum(map.Bank, board.Ram)),
            CreateAutoplay = map is null ? null : seed => Mpu2Autoplay.Seat(board, map, seed, false),
            AutoplayTickCycles = 20_000,
            ReadAudio = buffer => board.Audio.ReadAudio(buffer),
            ReelTravel = () => board.Reels.Select(r => r.Position).ToArray(),
            Hoppers = () => board.Slides.Select(s => new HopperReading(s.CoinsPaid, s.MotorRunning, s.Settings.PencePerCoin)).ToArray(),
            Battery = new RamBattery(board, 128, board.LoadRam) { SetImage = set.Battery },
        };
    }
}
