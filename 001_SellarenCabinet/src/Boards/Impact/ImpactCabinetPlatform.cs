using System.Collections.Frozen;
using System.Linq;
using Sellaren.Core.Boards.Impact;
using Sellaren.Core.Buttons;
using Sellaren.Core.Devices.Hoppers;
using Sellaren.Layout;
using Sellaren.Layout.Boards.Impact;
using Sellaren.Layout.Import;

namespace Sellaren.Cabinet.Boards.Impact;

/// <summary>
/// The Impact board's binding of <see cref="RamBatteryCabinetPlatform{TSet,TBoard}"/>: the panel, the reels, the coins, the meters, the
/// hoppers, the audio, the autoplay, a 16 KiB RAM battery and one segment display.
/// </summary>
public sealed class ImpactCabinetPlatform : RamBatteryCabinetPlatform<ImpactBoardSet, ImpactBoard>
{
    /// <summary>
    /// The service buttons' inputs are taken as the panel lists them, with no conversion.
    /// </summary>
    private static readonly IReadOnlySet<int> Latched = ImpactPanel.ServiceButtons
        .Where(static b => b.Latched)
        .Select(static b => b.Input)
        .ToFrozenSet();

    /// <summary>
    /// One display, index 0, read from source 0x10. The wiring below returns this same map whatever
    /// its argument.
    /// </summary>
    public static DisplayMap Displays { get; } = new(new Dictionary<int, SegmentSource> { [0] = new(Offset: 0x10, Count: 16) });

    public override string Board => "impact";
    public override long MoneyRamBase => 0x400000;
    /// <summary>
    /// 16 &lt;&lt; 10 is 16,384 bytes, the same size given to the RamBattery below; keep the two
    /// equal.
    /// </summary>
    protected override int RamSize => 16 << 10;

    protected override ImpactBoard CreateBoard(ImpactBoardSet set, byte[] battery, int sampleRate) => set.CreateImpactBoard(true, battery, sampleRate);
    protected override byte[] SetRam(ImpactBoardSet set) => set.Battery;
    protected override CabinetWiring Wire(ImpactBoardSet set, ImpactBoard board) => WireBoard(set, board);

    /// <summary>
    /// The Impact board's pinout for the cabinet, with its inputs offset by the set's start input; the money readout and the autoplay are
    /// only wired when the set carries an autoplay map.
    /// </summary>
    public static CabinetWiring WireBoard(ImpactBoardSet set, ImpactBoard board)
    {
        ArgumentNullException.ThrowIfNull(set);
        ArgumentNullException.ThrowIfNull(board);
        ImpactAutoplayMap? map = set.Profile.Autoplay?.ToMap();
        // Read once here. The input lambdas capture it, so unlike the m1ab ones they cannot be
        // static.
        int start = set.Profile.StartInput;

        return new CabinetWiring
        {
            RomName = set.Name,
            ModelName = set.Name,
            ReelBands = Sellaren.Core.Reels.ReelBands.Placeholder(Math.Max(3, set.Profile.Reels), 16, 6),
            StripBands = ReelStripTheme.BandsFor,
            ControlInput = element => ImpactPanel.TryGetInput(element, start, out int input) ? input : null,
            ButtonInput = button => ImpactPanel.TryGetInput(button, start, out int input) ? input : null,
            LatchedInputs = Latched,
            CoinPence = ImpactPanel.Pence,
            InsertCoin = board.InsertCoin,
            CoinMech = board.CoinMech,
            Money = map is null ? null : () => (ImpactRamCell.Sum(map.Credit, board.Ram), ImpactRamCell.Sum(map.Bank, board.Ram)),
            CreateAutoplay = map is null ? null : seed => ImpactAutoplay.Seat(board, map, seed),
            AutoplayTickCycles = ImpactAutoplay.TickCycles,
            ReadAudio = board.Audio.ReadAudio,
            Displays = static _ => Displays,
            ReelTravel = () => board.Reels.Select(static r => r.Position).ToArray(),
            Meters = board.MeterBank,
            Hoppers = () => board.Hoppers.Select(static h => new HopperReading(h.CoinsPaid, h.MotorRunning, h.Settings.PencePerCoin)).ToArray(),
            Battery = new RamBattery(board, 16 << 10, board.LoadRam) { SetImage = set.Battery },
        };
    }
}
