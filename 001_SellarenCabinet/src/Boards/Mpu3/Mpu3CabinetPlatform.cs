/*
 * Wires an MPU3 board into the cabinet through RamBatteryCabinetPlatform. The board has 2 KiB of
 * RAM, but a 1 KiB battery also fits. WireBoard reads the set's profile once and maps controls,
 * buttons and coins through it. It adds RAM-read money and autoplay when the profile has an
 * autoplay map. On top of the reels, slides and meters, it wires a single static segment display
 * map, and it wires no audio reader.
 */
using Sellaren.Core.Boards;
using Sellaren.Core.Boards.Mpu3;
using Sellaren.Layout.Boards.Mpu3;
using Sellaren.Layout.Import;

namespace Sellaren.Cabinet.Boards.Mpu3;

public sealed class Mpu3CabinetPlatform : RamBatteryCabinetPlatform<Sellaren.Layout.Boards.Mpu3.Mpu3BoardSet, Sellaren.Core.Boards.Mpu3.Mpu3Board>
{
    /// <summary>The segment display map every snapshot reads.</summary>
    public static DisplayMap Displays { get; } = new(new Dictionary<int, SegmentSource>
    {
        [0] = new(0, 8, null, false),
    }, null);

    public override string Board => "mpu3";

    /// <summary>2 KiB of RAM.</summary>
    protected override int RamSize => 2048;

    /// <summary>Takes a 2 KiB or a 1 KiB battery.</summary>
    protected override bool FitsBattery(int length) => length is 2048 or 1024;

    /// <summary>
    /// The sample rate is not passed on, because CreateMpu3Board takes only the battery.
    /// </summary>
    protected override Sellaren.Core.Boards.Mpu3.Mpu3Board CreateBoard(Sellaren.Layout.Boards.Mpu3.Mpu3BoardSet set, byte[]? battery, int sampleRate)
        => set.CreateMpu3Board(battery);

    protected override byte[]? SetRam(Sellaren.Layout.Boards.Mpu3.Mpu3BoardSet set) => set.Battery;

    protected override CabinetWiring Wire(Sellaren.Layout.Boards.Mpu3.Mpu3BoardSet set, Sellaren.Core.Boards.Mpu3.Mpu3Board board) => WireBoard(set, board);

    /// <summary>The wiring for a board, separated out for testing.</summary>
    public static CabinetWiring WireBoard(Sellaren.Layout.Boards.Mpu3.Mpu3BoardSet set, Sellaren.Core.Boards.Mpu3.Mpu3Board board)
    {
        ArgumentNullException.ThrowIfNull(set, nameof(set));
        ArgumentNullException.ThrowIfNull(board, nameof(board));
        Sellaren.Layout.Boards.Mpu3.Mpu3Profile profile = set.Profile;
        // A null map leaves Money and CreateAutoplay null, so no credit readout and no autoplay
        // are offered for this set.
        Sellaren.Core.Boards.Mpu3.Mpu3AutoplayMap? map = profile.Autoplay?.ToMap();
        // Money re-reads the credit cells from RAM on every call and gives a null bank when no
        // bank cells are mapped. Displays ignores its argument and always returns the one static
        // map. The RamBattery is sized at 2048 bytes, the full RAM.
        return new CabinetWiring
        {
            RomName = set.Name,
            ModelName = set.Name,
            ReelBands = Sellaren.Core.Reels.ReelBands.Placeholder(Math.Max(3, board.Reels.Count), 16, 6),
            StripBands = ReelStripTheme.BandsFor,
            ControlInput = element => Mpu3Panel.Input(element, profile),
            ButtonInput = button => Mpu3Panel.Input(button, profile),
            CoinPence = coin => Mpu3Panel.Pence(coin) is > 0 and var p ? p : null,
            InsertCoin = board.InsertCoin,
            CoinMech = board.CoinMech,
            Money = map is null ? null : () => (AutoplayRamCell.Sum(map.Credit, board.Ram), map.Bank.Count == 0 ? null : AutoplayRamCell.Sum(map.Bank, board.Ram)),
            CreateAutoplay = map is null ? null : seed => Mpu3Autoplay.Seat(board, map, seed, false),
            AutoplayTickCycles = 20_000,
            ReelTravel = () => board.Reels.Select(r => r.Position).ToArray(),
            Displays = _ => Displays,
            Meters = board.Meters,
            Hoppers = () => board.Slides.Select(s => new HopperReading(s.CoinsPaid, s.MotorRunning, s.Settings.PencePerCoin)).ToArray(),
            Battery = new RamBattery(board, 2048, board.LoadRam) { SetImage = set.Battery },
        };
    }
}
