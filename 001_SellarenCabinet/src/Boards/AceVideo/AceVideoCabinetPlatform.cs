using Sellaren.Core.Boards;
using Sellaren.Core.Boards.AceVideo;
using Sellaren.Core.Money;
using Sellaren.Core.Reels;
using Sellaren.Layout;
using Sellaren.Layout.Boards.AceVideo;
using Sellaren.Layout.Bundles;

namespace Sellaren.Cabinet.Boards.AceVideo;

/// <summary>
/// Ace Video cabinet: wires an Ace Video board set and its board to the cabinet, with a 256-byte
/// battery image.
/// </summary>
public sealed class AceVideoCabinetPlatform : RamBatteryCabinetPlatform<AceVideoBoardSet, AceVideoBoard>
{
    public override string Board => "acevideo";

    public override long MoneyRamBase => 0x2000;

    /// <summary>
    /// The battery is 256 bytes, the same size given to RamBattery below, so change both together.
    /// </summary>
    protected override int RamSize => 256;

    protected override AceVideoBoard CreateBoard(AceVideoBoardSet set, byte[]? battery, int sampleRate)
        => set.CreateAceVideoBoard(battery, audio: true, sampleRate);

    protected override byte[]? SetRam(AceVideoBoardSet set) => set.Battery;

    protected override CabinetWiring Wire(AceVideoBoardSet set, AceVideoBoard board) => WireBoard(set, board);

    /// <summary>
    /// Everything one Ace Video cabinet needs: placeholder reel bands, the panel's inputs and coin
    /// values, the coin mech, the money read from the autoplay map's RAM cells, autoplay, the
    /// current frame, audio, the tube hoppers and the battery.
    /// </summary>
    public static CabinetWiring WireBoard(AceVideoBoardSet set, AceVideoBoard board)
    {
        ArgumentNullException.ThrowIfNull(set);
        ArgumentNullException.ThrowIfNull(board);

        var profile = set.Profile;
        // Without an autoplay map there is no money readout and no autoplay.
        var map = profile.Autoplay?.ToMap();

        // Three placeholder reel bands are used whatever the board holds. An empty bank map reads
        // as no bank. Every tube is reported as a hopper.
        return new CabinetWiring
        {
            RomName = set.Name,
            ModelName = set.Name,
            ReelBands = ReelBands.Placeholder(reels: 3, symbols: 16, stepsPerSymbol: 6),
            ControlInput = element => AceVideoPanel.Input(element, profile),
            ButtonInput = button => AceVideoPanel.Input(button, profile),
            CoinPence = coin =>
            {
                var pence = AceVideoPanel.Pence(coin);
                // A coin worth zero pence or less is treated as not a coin, so a Pence of 0 gives
                // null.
                return pence > 0 ? pence : null;
            },
            InsertCoin = board.InsertCoin, CoinMech = board.CoinMech,
            Money = map is null ? null : () =>
            (
                AceVideoRamCell.Sum(map.Credit, board.Ram),
                map.Bank.Count is 0 ? null : AceVideoRamCell.Sum(map.Bank, board.Ram)
            ),
            CreateAutoplay = map is null ? null : seed => AceVideoAutoplay.Seat(board, map, seed, false),
            AutoplayTickCycles = 50000,
            BoardState = board.CurrentFrame,
            ReadAudio = buffer => board.Audio.ReadAudio(buffer),
            Hoppers = () => board.Tubes
                .Select(t => new HopperReading(t.CoinsPaid, t.MotorRunning, t.Settings.PencePerCoin))
                .ToArray(),
            Battery = new RamBattery(board, 256, board.LoadRam)
            {
                SetImage = set.Battery,
            },
        };
    }
}
