/*
 * Builds the cabinet wiring for the scorpion4 board, and for the linked variant, which wires its
 * seat board through the same WireBoard. Optional profile sections decide which features exist. An
 * autoplay map enables money reading and autoplay. An accounting map enables stake and board-state
 * readouts, which share one cached accounting reading. A note validator adds note insertion, a
 * ccTalk acceptor and a hook run after RAM is cleared.
 */
using System.Globalization;
using Sellaren.Core.Buttons;
using Sellaren.Core.Reels;
using Sellaren.Core.Money;
using Sellaren.Core.Sound;
using Sellaren.Cabinet.Sound;
using Sellaren.Core.Boards;
using Sellaren.Core.Boards.Scorpion4;
using Sellaren.Core.Devices.CoinMechs;
using Sellaren.Core.Devices.Hoppers;
using Sellaren.Core.Devices.Reels;
using Sellaren.Layout;
using Sellaren.Layout.Boards.Scorpion4;
using Sellaren.Layout.Import;

namespace Sellaren.Cabinet.Boards.Scorpion4;

public sealed class Scorpion4CabinetPlatform : RamBatteryCabinetPlatform<Scorpion4BoardSet, Scorpion4Board>,
    ICabinetPlatform
{
    /// <summary>
    /// One display entry keyed 1, returned by every wiring's Displays whatever argument it gets.
    /// </summary>
    private static readonly DisplayMap Leds = new(new Dictionary<int, SegmentSource>
    {
        [1] = new SegmentSource(0, 32)
    });

    public override string Board => "scorpion4";


    /// <summary>
    /// Readouts that turn the accounting reading held in BoardState into diagnostics figures.
    /// </summary>
    public IBoardReadouts Readouts { get; } = new Scorpion4Readouts();

    protected override int RamSize => 65536;

    protected override Scorpion4Board CreateBoard(Scorpion4BoardSet set, byte[] battery, int sampleRate) =>
        set.CreateScorpion4Board(true, battery, sampleRate);

    protected override byte[] SetRam(Scorpion4BoardSet set) => set.Battery;

    protected override CabinetWiring Wire(Scorpion4BoardSet set, Scorpion4Board board) => WireBoard(set, board);

    public static CabinetWiring WireBoard(Scorpion4BoardSet set, Scorpion4Board board)
    {
        ArgumentNullException.ThrowIfNull(set);
        ArgumentNullException.ThrowIfNull(board);
        var map = set.Profile.Autoplay?.ToMap();
        var accountingMap = set.Profile.Accounting?.ToMap();
        var accounting = accountingMap is null ? null : new Scorpion4Accounting(accountingMap);
        // The start input is chosen in order: the autoplay start, then the profile StartInput,
        // then 17. With no autoplay and StartInput 5, the result is 5.
        var start = set.Profile.Autoplay?.Start ?? set.Profile.StartInput ?? 17;
        // Only 1 to 100 is accepted. A set percent of 0 or 150 becomes null, and TargetPercent is
        // then left null.
        int? percent = set.Profile.SetPercent is { } p and > 0 and <= 100 ? p : null;
        // Captured by the BoardState and Stakes closures. BoardState observes RAM only while this
        // is still null, and afterwards returns whatever reading was stored last.
        Scorpion4AccountingReading? lastReading = null;

        CabinetWiring wire = new()
        {
            RomName = set.Name,
            ModelName = set.Name,
            ReelBands = ReelBands.Placeholder(Math.Max(3, set.Profile.Reels)),
            StripBands = (theme, reelCount, reel) =>
                ReelStripTheme.BandsFor(theme, reelCount, reel, StepsPerTurn(board, reel)),

            ControlInput = element => Input(element, start),
            ButtonInput = button => button == CabinetButton.Start ? start : null,
            LatchedInputs = Scorpion4Panel.LatchedInputs,
            CoinPence = Scorpion4Panel.Pence,
            InsertCoin = board.InsertCoin,
            CoinMech = board.CoinMech,

            InsertNoteInput = board.NoteValidator is null
                ? null
                : note => board.InsertNote(CcTalkNoteCashIn.Code(note)),

            CoinAcceptors = board.NoteValidator is { } notes
                ? new ICoinAcceptor[] { new CcTalkNoteCashIn(notes) }
                : Array.Empty<ICoinAcceptor>(),
            Money = map is not null
                ? () => ((int?)Scorpion4RamCell.Sum(map.Credit, board.Ram), (int?)Scorpion4RamCell.Sum(map.Bank, board.Ram))
                : accountingMap is { Credit.Count: > 0 }
                    ? () => ((int?)Scorpion4RamCell.Sum(accountingMap.Credit, board.Ram), null)
                    : null,
            BoardState = accounting is null ? null : () => lastReading ?? (lastReading = accounting.Observe(board.Ram)),
            Stakes = accounting is null
                ? null
                : () =>
                {
                    // Each Stakes call reads RAM afresh.
                    var r = accounting.Observe(board.Ram);
                    // The stored reading is what BoardState returns from then on.
                    lastReading = r;
                    return new StakeReading(r.WageredPence, r.WinningsPence, r.GamePercent);
                },
            TargetPercent = percent is { } value ? () => value : null,
            CreateAutoplay = map is not null ? seed => Scorpion4Autoplay.Seat(board, map, seed) : null,
            AutoplayTickCycles = 333400,
            ReadAudio = buffer => board.Audio!.ReadAudio(buffer),
            ReelTravel = () => board.Reels.Select(r => r.Position).ToArray(),
            Displays = _ => Leds,
            Meters = board.MeterBank,
            Hoppers = () => Hoppers(board),
            Battery = new RamBattery(board, 65536, board.LoadRam)
                { SetImage = set.Battery },

            AfterRamClear = board.NoteValidator is { } validator ? validator.RestoreFactoryMemory : null
        };
        return wire;
    }

    /// <summary>
    /// Casting to uint turns a negative reel into a large value, so it fails the bounds check. A
    /// reel index of -1, one past the last reel, or a reel with no positive PositionsPerRevolution
    /// all give 96.
    /// </summary>
    public static int StepsPerTurn(Scorpion4Board board, int reel)
    {
        ArgumentNullException.ThrowIfNull(board);
        return (uint)reel < (uint)board.Reels.Count && board.Reels[reel].PositionsPerRevolution is > 0 and var steps
            ? steps
            : 96;
    }

    /// <summary>
    /// Coin and note elements return null so they are never mapped to an input line. A numeric
    /// Input such as "12" is parsed with the invariant culture and kept only if the line is
    /// readable. A non-numeric Input maps only the Start button, to the chosen start line.
    /// </summary>
    private static int? Input(ButtonElement element, int start)
    {
        if (element.Coin is not null || element.CoinPence is not null
            || element.Note is not null || element.NotePence is not null)
            return null;
        if (int.TryParse(element.Input, NumberStyles.Integer, CultureInfo.InvariantCulture, out var line))
            return Scorpion4FmlBinding.Readable(line) ? line : null;
        return element.Button == CabinetButton.Start ? start : null;
    }

    private static IReadOnlyList<HopperReading> Hoppers(Scorpion4Board board)
    {
        // There can be up to four hoppers, in the order Hopper1, Hopper2, the first pay unit, then
        // the second. Absent ones are skipped, so a list index does not always match the same
        // hopper.
        var readings = new List<HopperReading>(4);
        foreach (var hopper in new Hopper?[] { board.Hopper1, board.Hopper2, board.PayUnit?.Hopper, board.PayUnit2?.Hopper })
        {
            if (hopper is not null)
                readings.Add(new HopperReading(hopper.CoinsPaid, hopper.MotorRunning, hopper.Settings.PencePerCoin));
        }
        return readings;
    }
}

/// <summary>
/// The linked variant takes its RAM image from the set's seat and wires only the seat board, using
/// the same scorpion4 wiring.
/// </summary>
public sealed class Scorpion4LinkCabinetPlatform : RamBatteryCabinetPlatform<Scorpion4LinkBoardSet, Scorpion4LinkBoard>,
    ICabinetPlatform
{
    public override string Board => "scorpion4-link";

    public IBoardReadouts Readouts { get; } = new Scorpion4Readouts();

    protected override int RamSize => 65536;

    protected override Scorpion4LinkBoard CreateBoard(Scorpion4LinkBoardSet set, byte[] battery, int sampleRate) =>
        set.CreateLinkBoard(battery, sampleRate);

    protected override byte[] SetRam(Scorpion4LinkBoardSet set) => set.Seat.Battery;

    protected override CabinetWiring Wire(Scorpion4LinkBoardSet set, Scorpion4LinkBoard board) =>
        Scorpion4CabinetPlatform.WireBoard(set.Seat, board.Seat);
}
