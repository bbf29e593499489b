using System.Collections.Frozen;
using System.Linq;
using Sellaren.Core.Boards.M1ab;
using Sellaren.Core.Buttons;
using Sellaren.Core.Devices.Hoppers;
using Sellaren.Layout;
using Sellaren.Layout.Boards.M1ab;
using Sellaren.Layout.Import;

namespace Sellaren.Cabinet.Boards.M1ab;

/// <summary>
/// The m1a/m1b boards' binding of <see cref="RamBatteryCabinetPlatform{TSet,TBoard}"/>: the panel, the reels, the coins, the meters, the
/// hoppers, the audio, the autoplay and an 8 KiB RAM battery.
/// </summary>
public sealed class M1abCabinetPlatform : RamBatteryCabinetPlatform<M1abBoardSet, M1abBoard>
{
    /// <summary>
    /// The latched service buttons, converted with BoardInput so they use the same numbers that
    /// ControlInput and ButtonInput return.
    /// </summary>
    private static readonly IReadOnlySet<int> Latched = M1abPanel.ServiceButtons
        .Where(static b => b.Latched)
        .Select(static b => M1abPanel.BoardInput(b.Input))
        .ToFrozenSet();

    public override string Board => "m1ab";
    /// <summary>
    /// 8 &lt;&lt; 10 is 8,192 bytes, the same size given to the RamBattery below; keep the two
    /// equal.
    /// </summary>
    protected override int RamSize => 8 << 10;

    protected override M1abBoard CreateBoard(M1abBoardSet set, byte[] battery, int sampleRate) => set.CreateM1abBoard(true, battery, sampleRate);
    protected override byte[] SetRam(M1abBoardSet set) => set.Battery;
    protected override CabinetWiring Wire(M1abBoardSet set, M1abBoard board) => WireBoard(set, board);

    /// <summary>
    /// The pinout of <see cref="M1abBoard"/> for the cabinet; the money readout and the autoplay are only wired when the set carries an
    /// autoplay map.
    /// </summary>
    public static CabinetWiring WireBoard(M1abBoardSet set, M1abBoard board)
    {
        ArgumentNullException.ThrowIfNull(set);
        ArgumentNullException.ThrowIfNull(board);
        // With no autoplay in the profile the map is null, and then Money and CreateAutoplay are
        // left unwired.
        M1abAutoplayMap map = set.Profile.Autoplay?.ToMap();

        return new CabinetWiring
        {
            RomName = set.Name,
            ModelName = set.Name,
            ReelBands = Sellaren.Core.Reels.ReelBands.Placeholder(Math.Max(3, set.Profile.Reels), 16, 6),
            StripBands = ReelStripTheme.BandsFor,
            ControlInput = static element => M1abPanel.TryGetInput(element, out int input) ? input : null,
            ButtonInput = static button => M1abPanel.TryGetInput(button, out int input) ? input : null,
            LatchedInputs = Latched,
            CoinPence = M1abPanel.Pence,
            InsertCoin = board.InsertCoin,
            CoinMech = board.CoinMech,
            Money = map is null ? null : () => (M1abRamCell.Sum(map.Credit, board.Ram), M1abRamCell.Sum(map.Bank, board.Ram)),
            CreateAutoplay = map is null ? null : seed => M1abAutoplay.Seat(board, map, seed),
            AutoplayTickCycles = 20_000,
            ReadAudio = board.Audio.ReadAudio,
            ReelTravel = () => board.Reels.Select(static r => r.Position).ToArray(),
            Meters = board.Meters,
            Hoppers = () => board.Slides.Select(static s => new HopperReading(s.CoinsPaid, s.MotorRunning, s.Settings.PencePerCoin)).ToArray(),
            Battery = new RamBattery(board, 8 << 10, board.LoadRam) { SetImage = set.Battery },
        };
    }
}
