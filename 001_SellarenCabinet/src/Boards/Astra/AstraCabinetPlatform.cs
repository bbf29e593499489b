using Sellaren.Core.Boards;
using Sellaren.Core.Boards.Astra;
using Sellaren.Core.Buttons;
using Sellaren.Core.Devices.Hoppers;
using Sellaren.Core.Money;
using Sellaren.Core.Reels;
using Sellaren.Layout;
using Sellaren.Layout.Boards.Astra;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Import;

namespace Sellaren.Cabinet.Boards.Astra;

/// <summary>
/// Astra cabinet: wires an Astra board set and its board to the cabinet, with a 64 KB battery
/// image restored from the saved battery or the set's own.
/// </summary>
public sealed class AstraCabinetPlatform : RamBatteryCabinetPlatform<AstraBoardSet, AstraBoard>
{
    public override string Board => "astra";

    /// <summary>64 KB of battery-backed RAM.</summary>
    protected override int RamSize => 65536;

    protected override AstraBoard CreateBoard(AstraBoardSet set, byte[]? battery, int sampleRate)
        => set.CreateAstraBoard(audio: true, battery, sampleRate);

    protected override byte[]? SetRam(AstraBoardSet set) => set.Battery;

    protected override CabinetWiring Wire(AstraBoardSet set, AstraBoard board) => WireBoard(set, board);

    /// <summary>
    /// Everything one Astra needs from the cabinet: reel bands and strip shapes, the panel's
    /// inputs, the coin mech, the money read from the autoplay map's RAM cells, autoplay, audio,
    /// reel positions, displays, meters, hoppers and the battery.
    /// </summary>
    public static CabinetWiring WireBoard(AstraBoardSet set, AstraBoard board)
    {
        ArgumentNullException.ThrowIfNull(set);
        ArgumentNullException.ThrowIfNull(board);

        var profile = set.Profile;
        var map = profile.Autoplay?.ToMap();
        // The autoplay map's start input wins over the profile's. With neither set, start is null
        // and no element drives start.
        var start = profile.Autoplay?.Start ?? profile.StartInput;

        // Reel bands cover at least three reels, even when the board reports fewer. Only the None
        // button drives start, and empty hopper slots are left out of the readings. Without an
        // autoplay map there is no money readout and no autoplay. An empty bank map reads as no
        // bank. The RamBattery size must match RamSize.
        return new CabinetWiring
        {
            RomName = set.Name,
            ModelName = set.Name,
            ReelBands = ReelBands.Placeholder(Math.Max(3, board.Reels.Count), symbols: 16, stepsPerSymbol: 6),
            StripBands = (theme, reelCount, reel) => ReelStripTheme.BandsFor(theme, reelCount, reel, StepsPerTurn(board, reel)),
            ControlInput = element => Input(element, start),
            ButtonInput = button => button == CabinetButton.None ? start : null,
            CoinPence = AstraFmlBinding.Pence,
            InsertCoin = board.InsertCoin, CoinMech = board.CoinMech,
            Money = map is null ? null : () =>
            (
                (int)AstraRamCell.Sum(map.Credit, board.Ram),
                map.Bank.Count is 0 ? null : (int)AstraRamCell.Sum(map.Bank, board.Ram)
            ),
            CreateAutoplay = map is null ? null : seed => AstraAutoplay.Seat(board, map, seed, false),
            AutoplayTickCycles = 335544,
            ReadAudio = buffer => board.Audio.ReadAudio(buffer),
            ReelTravel = () => board.Reels.Select(r => r.Position).ToArray(),
            Displays = _ => Displays,
            Meters = board.MeterBank,
            Hoppers = () => board.Hoppers
                .Where(h => h is not null)
                .Select(h => new HopperReading(h.CoinsPaid, h.MotorRunning, h.Settings.PencePerCoin))
                .ToArray(),
            Battery = new RamBattery(board, 65536, board.LoadRam) { SetImage = set.Battery },
        };
    }

    /// <summary>
    /// How many positions one full turn of a reel has: the reel's own count when it has one,
    /// otherwise 96.
    /// </summary>
    public static int StepsPerTurn(AstraBoard board, int reel)
    {
        ArgumentNullException.ThrowIfNull(board);
        // The unsigned cast also sends a negative reel out of range. Reel -1, one past the last
        // reel, or a reel reporting zero positions all get 96.
        return (uint)reel < (uint)board.Reels.Count && board.Reels[reel].PositionsPerRevolution > 0
            ? board.Reels[reel].PositionsPerRevolution
            : 96;
    }

    /// <summary>
    /// The input a panel element drives: none for coins and notes, an explicit input number only
    /// when the board can read it, and the start input for an element with no button.
    /// </summary>
    private static int? Input(ButtonElement element, int? start)
    {
        // Coins and notes reach the board through the coin mech, never as an input.
        if (element.Coin is not null || element.CoinPence is not null || element.Note is not null || element.NotePence is not null)
            return null;
        // Invariant culture keeps the parse the same on every locale. A numeric input the board
        // cannot read yields null, not the start input.
        if (int.TryParse(element.Input, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var input))
            return AstraFmlBinding.Readable(input) ? input : null;
        // Only a non-numeric element with no button falls back to start.
        return element.Button == CabinetButton.None ? start : null;
    }

    /// <summary>The display map for the cabinet art.</summary>
    public static DisplayMap Displays { get; } = new(new Dictionary<int, SegmentSource>
    {
        [1] = new SegmentSource(0, 32),
    });
}

/// <summary>
/// Astra Link: an Astra seat driving a linked card; the seat is wired like any Astra, plus the
/// set's seat note.
/// </summary>
public sealed class AstraLinkCabinetPlatform : RamBatteryCabinetPlatform<AstraLinkBoardSet, AstraLinkBoard>
{
    public override string Board => "astra-link";

    protected override int RamSize => 65536;

    protected override AstraLinkBoard CreateBoard(AstraLinkBoardSet set, byte[]? battery, int sampleRate)
        => set.CreateLinkBoard(battery, sampleRate);

    /// <summary>
    /// The link restores from the seat's battery image.
    /// </summary>
    protected override byte[]? SetRam(AstraLinkBoardSet set) => set.SeatBattery;

    /// <summary>
    /// The link keeps the seat's wiring unchanged except for the seat note.
    /// </summary>
    protected override CabinetWiring Wire(AstraLinkBoardSet set, AstraLinkBoard board)
        => AstraCabinetPlatform.WireBoard(set.Seat, board.Seat) with { SeatNote = set.SeatNote };
}
