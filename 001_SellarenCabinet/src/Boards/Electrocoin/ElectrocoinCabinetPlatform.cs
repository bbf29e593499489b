using System.Collections.Frozen;
using Sellaren.Cabinet.Punters;
using Sellaren.Core;
using Sellaren.Core.Boards;
using Sellaren.Core.Boards.Electrocoin;
using Sellaren.Core.Boards.Electrocoin.Harness.Punters;
using Sellaren.Core.Buttons;
using Sellaren.Core.Money;
using Sellaren.Core.Punters;
using Sellaren.Core.Reels;
using Sellaren.Layout;
using Sellaren.Layout.Boards.Electrocoin;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Import;

namespace Sellaren.Cabinet.Boards.Electrocoin;

/// <summary>
/// The Electrocoin board and game family, presented to the Cabinet. One
/// per <see cref="Machine"/>. Adapts the machine's displays, lamps,
/// buttons and money onto the Cabinet's generic
/// <see cref="CabinetWiring"/> surface.
/// </summary>
public sealed class ElectrocoinCabinetPlatform : ICabinetPlatform
{
    /// <summary>
    /// Ordinal comparison, so view names match case-sensitively.
    /// </summary>
    private static readonly FrozenSet<string> AllViews = new[]
    {
        "club", "dip-switches", "operator-switches", "engineer-display",
        "program-variants", "sound-rom", "win-plan", "percentage-setting",
        "autoplay", "hopper-settings", "machine-info", "rom-profile-editor", "soak-test",
    }.ToFrozenSet(StringComparer.Ordinal);

    public string Board => "electrocoin";
    public IReadOnlySet<string> Views => AllViews;
    /// <summary>
    /// The settings page must be one of the views listed above.
    /// </summary>
    public string SettingsPage => "hopper-settings";

    // The fleet's two four-digit counts, each read as a negated 4-bit
    // field; the same field also feeds the top display.
    private static readonly DisplayMap FleetDisplays = new(
        new Dictionary<int, SegmentSource>
        {
            [13] = new(0, 4, Negate: true),
            [15] = new(4, 4, Negate: true),
        },
        new SegmentSource(0, 4, Negate: true));

    public IBoardReadouts Readouts { get; } = new ElectrocoinReadouts();

    public CabinetWiring Wire(IBoardSet set, IBoard board)
    {
        // No input log and no states here. The cast throws InvalidCastException for any board that
        // isn't a Machine, before the money layer is applied.
        return CabinetMoney.Apply(WireMachine((Machine)board, null, null), this, set, board);
    }

    /// <summary>
    /// Builds one floor-run seat. The ROMs, profile and DIP byte are the
    /// set's, and the battery file is used only when the request names one.
    /// </summary>
    public FloorSeat CreateFloorSeat(FloorSeatRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The cast throws InvalidCastException when the request carries another board's set.
        var set = (ElectrocoinBoardSet)request.Set;
        // A set without its own DIP byte gives the spec 0.
        var spec = new FloorMachineSpec
        {
            Name = request.Name,
            Rom = set.GameRom,
            RomPageB = set.GameRomPageB,
            Profile = set.Profile,
            DipByte = set.DipByte ?? 0,
        };
        // No battery path gives a seat with no persistence.
        IFloorPersistence? persistence = request.BatteryPath is { } path
            ? new FloorBatteryFile(path) : null;
        return new FloorMachine(spec, persistence, ElectrocoinFloorSeats.OptionsFor(request.Config));
    }

    /// <summary>
    /// The protocol's free-work-RAM (money) base in a device's own address
    /// space, for the generic <c>/api/state</c> <c>mem</c> introspection.
    /// </summary>
    public long MoneyRamBase => 0x8000;

    // A machine names its own work RAM base; anything else falls back to
    // the fleet's 0x8000.
    /// <inheritdoc/>
    public long MoneyRamBaseFor(IBoard board)
        => board is Machine machine ? machine.WorkRamBase : MoneyRamBase;

    /// <summary>
    /// Adapts one Electrocoin machine onto the Cabinet — the game's
    /// read-back (reel bands, displays, win-plan lamps, prize card, price
    /// of play) and the programmed numbers from the machine's own profile.
    /// </summary>
    /// <param name="machine">The machine.</param>
    /// <param name="inputLog">
    /// Optional observer of every physical input (<c>coin</c> |
    /// <c>button</c> | <c>note</c>): coin refused as well as taken, every
    /// faceplate control.
    /// </param>
    public static CabinetWiring WireMachine(
        Machine machine, Action<string, string, string>? inputLog = null, ElectrocoinStates? states = null)
    {
        ArgumentNullException.ThrowIfNull(machine);
        // The programmed positions read straight from the machine's own
        // profile, so they follow whatever livery you load.
        var wiring = new CabinetWiring
        {
            RomName = machine.Profile.Name,
            ModelName = machine.Profile.ModelName,
            ReelBands = machine.Profile.ReelBands,
            StripBands = (theme, reelCount, reel) =>
                ReelStripTheme.BandsFor(theme, reelCount, reel, machine.Profile.StepsPerRevolution),
            Displays = _ => FleetDisplays,
            LivePrizeRows = frame => LivePrizeRowsOf(machine, frame),
            PriceOfPlay = frame => PriceOfPlayOf(machine, frame),
            WinPlanRowLamps = machine.Profile.Lamps.WinPlanRows?
                .Select(pair => (IReadOnlyList<LampBinding>)
                    [new(pair.First.Port, pair.First.Bit), new(pair.Second.Port, pair.Second.Bit)])
                .ToArray(),
            WinBankDecimalDigit = frame =>
            {
                // A digit the frame carries directly takes precedence; otherwise it comes from the
                // machine's bank, and with neither the reading is null.
                if (ElectrocoinFrameAccess.Electrocoin(frame) is { WinBankDecimalDigit: { } directDigit })
                    return directDigit;
                return machine.OxoBank is { } bank ? ElectrocoinBankPoint.DigitFor(bank) : null;
            },
            // No input-port bits: buttons and coins are driven on the
            // machine directly.
            ControlInput = _ => null,
            ButtonInput = _ => null,
            PressButtonInput = button =>
            {
                machine.PressButton(button);
                inputLog?.Invoke("button", "press", button.ToString());
                // The press is always reported as handled, and it is logged only after the machine
                // has seen it.
                return true;
            },
            ReleaseButtonInput = button =>
            {
                machine.ReleaseButton(button);
                inputLog?.Invoke("button", "release", button.ToString());
                return true;
            },
            CoinPence = coin => Sellaren.Core.Money.CoinDenominations.Pence(coin),
            InsertCoinInput = coin => InsertCoin(machine, coin, inputLog),
            InsertCoin = pence => CoinFor(pence) is { } coin && InsertCoin(machine, coin, inputLog),
            InsertNoteInput = note =>
            {
                // Refused notes are logged too, as physical events, the same as refused coins.
                var accepted = machine.InsertNote(note);
                inputLog?.Invoke("note", accepted ? "in" : "refused", note.ToString());
                return accepted;
            },
            Money = () => ElectrocoinMoney.Read(machine),
            CoinMech = machine.CoinMech,
            TakenCoins =
            [
                .. System.Enum.GetValues<CoinDenomination>()
                    .Where(coin => machine.Profile.AllCoinLooms().Any(loom => loom.LightOn(coin))),
            ],
            Battery = new ElectrocoinBattery(machine),
            States = states,
        };
        return wiring;
    }

    /// <summary>
    /// The machine's price of play under the frame's own settings. The
    /// frame publishes the raw DIP switch byte, and the machine resolves
    /// the stake and percentage from it; the percentage is shown only when
    /// the DIPs control the economics.
    /// </summary>
    private static PriceOfPlayReading PriceOfPlayOf(Machine machine, CabinetFrame frame)
    {
        // Only an Electrocoin frame carries a DIP byte. Any other frame resolves the machine's
        // defaults through null, as the prize card does, so both readouts agree for the same
        // frame.
        var settings = frame.BoardState is ElectrocoinFrame electrocoin
            ? machine.ResolveDipSettings(DipSwitches.FromByte(electrocoin.DipSwitches))
            : machine.ResolveDipSettings(null);
        // When the DIPs don't control the economics, the percentage stays null and only the stake
        // label is shown.
        return new PriceOfPlayReading(
            settings.StakeLabel, machine.Profile.DipsControlEconomics ? settings.DisplayPercent : null);
    }

    /// <summary>
    /// One coin presented to the machine, observed whatever it decides:
    /// accepted or refused — both are the operator's physical events.
    /// </summary>
    private static bool InsertCoin(Machine machine, CoinDenomination coin, Action<string, string, string>? inputLog)
    {
        var accepted = machine.InsertCoin(coin);
        inputLog?.Invoke("coin", accepted ? "in" : "refused", coin.ToString());
        return accepted;
    }

    /// <summary>
    /// Harness convenience: the coin a pence value names, if any.
    /// </summary>
    private static CoinDenomination? CoinFor(int pence) => pence switch
    {
        5 => CoinDenomination.FivePence,
        10 => CoinDenomination.TenPence,
        20 => CoinDenomination.TwentyPence,
        50 => CoinDenomination.FiftyPence,
        100 => CoinDenomination.Pound,
        200 => CoinDenomination.TwoPounds,
        _ => null,
    };

    /// <summary>
    /// The machine's own prize card: its winning symbols from the profile's
    /// symbol plan, highest rank on top, each paired with the award from
    /// the DIP-resolved prize ladder when the ladder lines up with the
    /// symbols, otherwise "-".
    /// </summary>
    private static IReadOnlyList<PrizeCardRow> LivePrizeRowsOf(Machine machine, CabinetFrame frame)
    {
        var plan = machine.Profile.Symbols;
        // Highest rank first; this order is what the ladder is indexed against below.
        var shapes = plan.DefinedSymbols.Where(plan.IsWinning)
            .OrderByDescending(plan.Rank).ToList();
        // The ladder recomputed from the frame's DIP byte, or the defaults
        // when the frame carries none.
        var settings = frame.BoardState is ElectrocoinFrame electrocoin
            ? machine.ResolveDipSettings(DipSwitches.FromByte(electrocoin.DipSwitches))
            : machine.ResolveDipSettings(null);
        var validLadder = settings.PrizeLadder;
        // Pairing is by position, so the ladder's first entry goes with the highest-ranked symbol.
        // A ladder whose length differs from the number of winning symbols pairs nothing, and
        // every row shows "-". For example, ladder [10, 5, 0] against three winning symbols gives
        // £10, £5 and "-", since a zero award also shows "-".
        var aligned = validLadder.Count == shapes.Count;
        return shapes.Select((shape, index) =>
        {
            var code = plan.CodeName(shape);
            return new PrizeCardRow
            {
                Symbols = [code, code, code],
                Award = aligned && validLadder[index] > 0 ? $"£{validLadder[index]}" : "-",
            };
        }).ToList();
    }
}
