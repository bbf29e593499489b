/*
 * Fits the Space board onto the shared RAM-battery platform base. The overrides supply the board
 * name, the 8 KB RAM size, board creation from the set, and the set's own RAM image. Wire hands
 * off to the static WireBoard, which maps panel inputs through the profile, coin values, money and
 * autoplay, meters, the coin tubes as hoppers, and an 8 KB RamBattery preloaded with the set's
 * image.
 */
using Sellaren.Core.Boards.Space;
using Sellaren.Core.Devices.Hoppers;
using Sellaren.Core.Devices.Reels;
using Sellaren.Core.Reels;
using Sellaren.Layout.Boards.Space;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Import;

namespace Sellaren.Cabinet.Boards.Space;

/// <summary>The Space board's cabinet platform: an 8 KB battery-backed RAM, the panel's inputs, the coin
/// mech, the hoppers and the LED display.</summary>
public sealed class SpaceCabinetPlatform : RamBatteryCabinetPlatform<SpaceBoardSet, SpaceBoard>
{
    public override string Board => "space";

    /// <summary>
    /// 8192 bytes, the same size that WireBoard gives its RamBattery.
    /// </summary>
    protected override int RamSize => 8 * 1024;

    /// <summary>
    /// Money cells are addressed from zero within the board's RAM.
    /// </summary>
    public override long MoneyRamBase => 0;

    protected override SpaceBoard CreateBoard(SpaceBoardSet set, byte[] battery, int sampleRate)
        => set.CreateSpaceBoard(true, battery, sampleRate);

    /// <summary>
    /// The set's own RAM image. The same image becomes the RamBattery's SetImage in WireBoard.
    /// </summary>
    protected override byte[] SetRam(SpaceBoardSet set) => set.Battery;

    protected override CabinetWiring Wire(SpaceBoardSet set, SpaceBoard board)
        => WireBoard(set, board);

    /// <summary>The platform's wiring, on its own so the cabinet's tests can aim probes at it directly.</summary>
    public static CabinetWiring WireBoard(SpaceBoardSet set, SpaceBoard board)
    {
        ArgumentNullException.ThrowIfNull(set);
        ArgumentNullException.ThrowIfNull(board);

        var profile = set.Profile;
        // Null when the profile has no autoplay, which leaves Money and CreateAutoplay null.
        var autoplay = profile.Autoplay?.ToMap();

        // CoinPence turns a zero or negative value into null, meaning an unknown coin. The bank
        // reads null when autoplay lists no bank cells. Every reel strip is fixed at 96 steps.
        // Reel bands are placeholders for at least three reels. Each tube reports its own pence
        // per coin. Autoplay ticks every 40000 cycles.
        return new CabinetWiring
        {
            RomName = set.Name,
            ModelName = set.Name,
            ReelBands = ReelBands.Placeholder(Math.Max(3, board.Reels.Count)),
            StripBands = (theme, reelCount, reel) => ReelStripTheme.BandsFor(theme, reelCount, reel, 96),
            ControlInput = element => SpacePanel.Input(element, profile),
            ButtonInput = button => SpacePanel.Input(button, profile),
            CoinPence = coin => SpacePanel.Pence(coin) is var pence && pence > 0 ? pence : null,
            InsertCoin = board.InsertCoin,
            CoinMech = board.CoinMech,
            Money = autoplay is null
                ? null
                : () => (SpaceRamCell.Sum(autoplay.Credit, board.Ram),
                        autoplay.Bank.Count == 0 ? null : SpaceRamCell.Sum(autoplay.Bank, board.Ram)),
            CreateAutoplay = autoplay is null
                ? null
                : seed => SpaceAutoplay.Seat(board, autoplay, seed),
            AutoplayTickCycles = 40000,
            ReadAudio = buffer => board.Audio.ReadAudio(buffer),
            ReelTravel = () => [.. board.Reels.Select(r => r.Position)],
            Displays = _ => Displays,
            Meters = board.Meters,
            Hoppers = () => [.. board.Tubes.Select(t => new HopperReading(t.CoinsPaid, t.MotorRunning, t.Settings.PencePerCoin))],
            Battery = new RamBattery(board, 8 * 1024, board.LoadRam) { SetImage = set.Battery },
        };
    }

    /// <summary>The board's LED display.</summary>
    public static DisplayMap Displays { get; } = new(
        new Dictionary<int, SegmentSource> { [0] = new(0, 32, null) });
}
