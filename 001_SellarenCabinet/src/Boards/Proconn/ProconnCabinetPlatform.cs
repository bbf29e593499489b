/*
 * Adapts a Proconn board set to the cabinet. RamSize, SetRam and CreateBoard give the
 * RamBatteryCabinetPlatform base its RAM size, the set's own battery image and a board built from
 * a saved battery, and Wire hands off to the public static WireBoard. WireBoard fills a
 * CabinetWiring mostly with lambdas that read the live board on each call. It adds money reading
 * and autoplay only when the set's profile has an autoplay map.
 */
using Sellaren.Core.Boards.Proconn;
using Sellaren.Core.Reels;
using Sellaren.Layout;
using Sellaren.Layout.Boards.Proconn;
using Sellaren.Layout.Import;

namespace Sellaren.Cabinet.Boards.Proconn;

public sealed class ProconnCabinetPlatform : RamBatteryCabinetPlatform<ProconnBoardSet, ProconnBoard>
{
    /// <summary>
    /// Only display 0 is mapped, taking 8 segments from offset 0.
    /// </summary>
    public static DisplayMap Displays { get; } = new(new Dictionary<int, SegmentSource>
    {
        [0] = new SegmentSource(Offset: 0, Count: 8)
    });

    public override string Board => "proconn";

    public override long MoneyRamBase => 0xF000;

    /// <summary>
    /// Keep equal to the 2048-byte RamBattery built in WireBoard.
    /// </summary>
    protected override int RamSize => 2048;

    protected override ProconnBoard CreateBoard(ProconnBoardSet set, byte[]? battery, int sampleRate) =>
        set.CreateProconnBoard(true, battery, sampleRate);

    protected override byte[] SetRam(ProconnBoardSet set) => set.Battery;

    protected override CabinetWiring Wire(ProconnBoardSet set, ProconnBoard board) => WireBoard(set, board);

    public static CabinetWiring WireBoard(ProconnBoardSet set, ProconnBoard board)
    {
        ArgumentNullException.ThrowIfNull(set);
        ArgumentNullException.ThrowIfNull(board);
        var profile = set.Profile;
        // Null when the profile has no autoplay section, which leaves Money and CreateAutoplay
        // null.
        var map = profile.Autoplay?.ToMap();

        // CoinPence turns a zero or negative value into null. Money reports bank as null when the
        // map has no bank cells. Hoppers yields one reading when a hopper is fitted and an empty
        // array otherwise.
        return new CabinetWiring
        {
            RomName = set.Name,
            ModelName = set.Name,
            ReelBands = ReelBands.Placeholder(Math.Max(3, board.Reels.Count), 16, 25),
            StripBands = (theme, reelCount, reel) =>
                ReelStripTheme.BandsFor(theme, reelCount, reel, StepsPerTurn(board, reel)),

            ControlInput = element => ProconnPanel.Input(element, profile),
            ButtonInput = button => ProconnPanel.Input(button, profile),
            CoinPence = coin => { var pence = ProconnPanel.Pence(coin); return pence > 0 ? pence : null; },
            InsertCoin = board.InsertCoin,
            CoinMech = board.CoinMech,
            Money = map is null ? null :
                () => (ProconnRamCell.Sum(map.Credit, board.Ram), map.Bank.Count > 0 ? ProconnRamCell.Sum(map.Bank, board.Ram) : null),
            CreateAutoplay = map is null ? null : seed => ProconnAutoplay.Seat(board, map, seed, false),
            AutoplayTickCycles = 80000,

            ReadAudio = buffer => board.Audio.ReadAudio(buffer),

            ReelTravel = () => board.Reels.Select(r => r.Position).ToArray(),

            Displays = _ => Displays,

            Meters = board.Meters,

            Hoppers = () => board.Hopper is { } hopper
                ? [new HopperReading(hopper.CoinsPaid, hopper.MotorRunning, hopper.Settings.PencePerCoin)]
                : Array.Empty<HopperReading>(),

            Battery = new RamBattery(board, 2048, board.LoadRam)
            {
                SetImage = set.Battery
            }
        };
    }

    public static int StepsPerTurn(ProconnBoard board, int reel)
    {
        ArgumentNullException.ThrowIfNull(board);
        // Falls back to 400 when the index is out of range or the reel reports no positive count,
        // so on a 3-reel board reel 5 gets 400.
        return reel >= 0 && reel < board.Reels.Count && board.Reels[reel].PositionsPerRevolution > 0
            ? board.Reels[reel].PositionsPerRevolution
            : 400;
    }
}
