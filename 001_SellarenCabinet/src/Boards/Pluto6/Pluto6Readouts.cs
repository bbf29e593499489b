/*
 * Turns the board state of a cabinet frame into diagnostics readings, and into the list of boards
 * a technician can pick from. Read checks that the state is a Pluto6CabinetSnapshot. FiguresFor
 * then flattens one station's figures, the master's figures or the summed cabinet figures into a
 * Figures record. Build turns that record into a readings object with two meter blocks and its
 * warnings. Because every source is reduced to the same Figures shape, the block builders never
 * see which station or total the numbers came from, and the class keeps no state between calls.
 */
using Sellaren.Cabinet.Boards.Pluto6.Engine;
using Sellaren.Core.Boards.Pluto6.Soak;

namespace Sellaren.Cabinet.Boards.Pluto6;

/// <summary>
/// Diagnostics readouts for a PLUTO 6 cabinet: the ROM's own meter cells, the cabinet's
/// coin counts and the warnings that go with them.
/// </summary>
public sealed class Pluto6Readouts : IBoardReadouts
{
    /// <summary>
    /// Warnings adds each of these three texts in the order they are declared here, one for each
    /// flag that is set.
    /// </summary>
    public const string UnverifiedWarning =
        "Unverified on this program: the ROM METERS are read from cells located on another machine.";
    public const string MoneyUnknownWarning =
        "LIVE Wagered and Winnings not read: this program's credit, stake and bank words have not been located.";
    public const string DeviceErrorWarning =
        "Device error latched: the machine has stopped its meters until the fault is cleared.";

    /// <summary>£1 = 100p.</summary>
    private const long PoundCoinPence = 100;

    /// <summary>
    /// With no board pick, a cabinet that has stations is shown as its summed whole-cabinet figures
    /// rather than as any one station.
    /// </summary>
    public DiagnosticsReadings Read(CabinetFrame frame) => Read(frame, board: null);

    /// <summary>
    /// What the "Which board" chooser lists: the top box first, then every station of the cabinet.
    /// </summary>
    public IReadOnlyList<KeyValuePair<int, string>> ReadoutBoards(CabinetFrame frame)
    {
        ArgumentNullException.ThrowIfNull(frame);
        // A frame from another board type, or a cabinet whose station list is null or empty, gives
        // an empty list, so the chooser shows nothing, not even the top box.
        if (frame.BoardState is not Pluto6CabinetSnapshot snapshot ||
            snapshot.Boards is not { Count: > 0 })
            return Array.Empty<KeyValuePair<int, string>>();

        // Capacity is one more than the station count to make room for the top-box entry at key 0.
        // Each station's key is its own Board number, which FiguresFor later matches against the
        // technician's pick.
        var boards = new List<KeyValuePair<int, string>>(snapshot.Boards.Count + 1)
        {
            new(0, "Top box"),
        };
        foreach (BoardSnapshot board in snapshot.Boards)
            boards.Add(new KeyValuePair<int, string>(board.Board, $"Station {board.Board}"));
        return boards;
    }

    /// <summary>
    /// Board is a key from ReadoutBoards: 0 for the top box, otherwise a station number, and null
    /// asks for the whole cabinet.
    /// </summary>
    public DiagnosticsReadings Read(CabinetFrame frame, int? board)
    {
        ArgumentNullException.ThrowIfNull(frame);

        // Any other board state gives DiagnosticsReadings.None instead of throwing; only a null
        // frame throws.
        if (frame.BoardState is not Pluto6CabinetSnapshot snapshot)
            return DiagnosticsReadings.None;

        return Build(FiguresFor(snapshot, board));
    }

    /// <summary>
    /// The one station the technician picked, the master's own figures for station 0, or the
    /// whole cabinet's figures with the stations' lifetimes summed when there is no such pick.
    /// A cabinet without stations gives its own figures.
    /// </summary>
    private static Figures FiguresFor(Pluto6CabinetSnapshot snapshot, int? board)
    {
        // When the totals count no stations, the pick is ignored and the snapshot's own stats and
        // lifetime are used.
        if (snapshot.Totals.Boards <= 0)
            return Figures.Of(snapshot.Stats, snapshot.Lifetime);

        // The else belongs to the inner if. A station whose number matches always wins, even for
        // 0, and 0 falls back to the master's stats with no lifetime only when no station has that
        // number. Any other unmatched number, like no pick at all, drops through to the summed
        // cabinet view.
        if (board is int chosen)
            if (snapshot.Boards.FirstOrDefault(station => station.Board == chosen) is { } station)
                return Figures.Of(station.Stats, station.Lifetime);
            else if (chosen == 0)
                return Figures.Of(snapshot.MasterStats, lifetime: null);

        // Lifetime games and money add up across stations, while the losing-streak record keeps
        // the largest value: stations with records of 3 and 7 give 7, not 10.
        var captured = new CabinetLifetimeStats();
        foreach (BoardSnapshot station in snapshot.Boards)
        {
            captured.GamesPlayed += station.Lifetime.GamesPlayed;
            captured.StakedPence += station.Lifetime.StakedPence;
            captured.WinningsPence += station.Lifetime.WinningsPence;
            captured.CashInPence += station.Lifetime.CashInPence;
            captured.HighestLosingSpinsEver = Math.Max(
                captured.HighestLosingSpinsEver, station.Lifetime.HighestLosingSpinsEver);
        }

        // Money and meter figures come from the totals, while streaks, price, target, device error
        // and the money-words flag come from the cabinet's own Stats.
        return Figures.Of(snapshot.Totals, snapshot.Stats, captured);
    }

    private static DiagnosticsReadings Build(Figures f)
    {
        // Without the program's credit and stake words located, the live money figures are not shown.
        if (!f.MoneyWordsKnown)
            f = f with { StakedPence = 0, WinningsPence = 0, Lifetime = null };

        // WageredTenP and WinningsTenP are integer divisions that drop the odd pence: 1234p staked
        // gives 123.
        var r = new DiagnosticsReadings
        {
            StakePence = f.StakedPence,
            PricePence = f.PricePence,
            TargetPercent = f.TargetPercent ?? 0,
            WageredTenP = f.StakedPence / 10,
            WinningsTenP = f.WinningsPence / 10,
            LiveMoneyKnown = f.MoneyWordsKnown,
            CashboxPence = f.CashInPence,
            LongestLosingStreak = f.HighestLosingSpins,
            CurrentLosingStreak = f.CurrentLosingSpins,
            HasCashRouting = false,
            HasAuditMeters = false,
            CanEmptyCashbox = true,
            LifetimeKeeping = LifetimeKeeping.Board,
            BoardMeters =
            [
                RomMeters(f),
                Cabinet(f),
            ],
            Warnings = Warnings(f),
        };

        // LIVE WAGERED counts only what was added on top of the captured lifetime figures.
        if (f.Lifetime is { } lifetime)
        {
            // Each seed is the captured lifetime figure less the session's figure, floored at 0
            // when the session exceeds the lifetime. For winnings, the session figure is rebuilt
            // from WinningsTenP, so a lifetime of 5000p with 1234p won gives 123, then 1230p, then
            // a seed of 3770p. No seed is set when the money words are unknown, because Build has
            // already nulled Lifetime.
            r = r with
            {
                LiveWageredSeedPence = Math.Max(0, lifetime.StakedPence - r.WageredLaunchPence),
                LiveWinningsSeedPence = Math.Max(0, lifetime.WinningsPence - r.WinningsTenP * 10),
            };
        }

        return r;
    }

    /// <summary>
    /// The ROM's own meter cells. The drift term is computed against the target read off the
    /// same figures.
    /// </summary>
    private static DiagnosticsMeterBlock RomMeters(Figures f) => new(
        "ROM METERS",
        new DiagnosticsMeterRow[]
        {
            new(
                Label: "Games",
                Lifetime: f.MeterGamesPlayed,
                Session: f.SessionMeterGamesPlayed,
                Unit: DiagnosticsUnit.Count,
                ToolTip: "The program's own settled-games meter."),
            new(
                Label: "Turnover",
                Lifetime: f.MeterTurnoverPence,
                Session: f.SessionMeterTurnoverPence,
                Unit: DiagnosticsUnit.Money,
                ToolTip: "The program's own turnover meter: the value of the games it has settled."),
            new(
                Label: "Cash in",
                Lifetime: f.MeterCashInPence,
                Session: f.SessionMeterCashInPence,
                Unit: DiagnosticsUnit.Money,
                ToolTip: "The program's own cash-taken meter."),
            new(
                Label: "Won",
                Lifetime: f.MeterWinningsPence,
                Session: f.SessionMeterWinningsPence,
                Unit: DiagnosticsUnit.Money,
                ToolTip: "The program's own money-awarded meter."),
            new(
                Label: "Paid Out %",
                Lifetime: Percent(f.MeterWinningsPence, f.MeterTurnoverPence),
                Session: Percent(f.SessionMeterWinningsPence, f.SessionMeterTurnoverPence),
                Unit: DiagnosticsUnit.Percent,
                ToolTip: "(Won / Turnover) x 100."),
            new(
                Label: "P&L",
                Lifetime: f.MeterWinningsPence - f.MeterTurnoverPence,
                Session: f.SessionMeterWinningsPence - f.SessionMeterTurnoverPence,
                Unit: DiagnosticsUnit.SignedMoney,
                ToolTip: "Won - Turnover, the player's side. Positive = the players are ahead."),
            new(
                Label: "Drift",
                Lifetime: f.TargetPercent is > 0
                    ? CabinetAccountingSnapshot.CalculateDriftPence(
                        f.TargetPercent.Value, f.MeterTurnoverPence, f.MeterWinningsPence)
                    : null,
                Session: f.TargetPercent is > 0
                    ? CabinetAccountingSnapshot.CalculateDriftPence(
                        f.TargetPercent.Value, f.SessionMeterTurnoverPence, f.SessionMeterWinningsPence)
                    : null,
                Unit: DiagnosticsUnit.SignedMoney,
                ToolTip: "(Turnover x Target %) - Won. Positive means the machine has paid less than its target."),
            new(
                Label: "Feature started",
                Lifetime: f.MeterFeatureStarted,
                Session: null,
                Unit: DiagnosticsUnit.Count,
                ToolTip: "The program's own feature-started meter; on a linked cabinet's top box, " +
                     "whether the shared feature has ever run."),
        });

    /// <summary>
    /// The cabinet's own counts from the coin hardware: lifetime figures where they are kept,
    /// and this session's counts.
    /// </summary>
    private static DiagnosticsMeterBlock Cabinet(Figures f) => new(
        "CABINET",
        new DiagnosticsMeterRow[]
        {
            new(
                Label: "Games played",
                Lifetime: f.Lifetime?.GamesPlayed,
                Session: f.GamesPlayed,
                Unit: DiagnosticsUnit.Count,
                ToolTip: "Games the program took the price of play for, counted by the cabinet."),
            new(
                Label: "Cash in",
                Lifetime: f.Lifetime?.CashInPence,
                Session: f.CashInPence,
                Unit: DiagnosticsUnit.Money,
                ToolTip: "Money the validator took, read off the program's own credit rise."),
            new(
                Label: "Coins in",
                Lifetime: null,
                Session: f.CoinsAccepted,
                Unit: DiagnosticsUnit.Count,
                ToolTip: "Coins the validator took."),
            new(
                Label: "Coins refused",
                Lifetime: null,
                Session: f.CoinsRefused,
                Unit: DiagnosticsUnit.Count,
                ToolTip: "Coins the validator refused (the machine was not trading)."),
            new(
                Label: "Coins paid",
                Lifetime: null,
                Session: f.CoinsDispensed,
                Unit: DiagnosticsUnit.Count,
                ToolTip: "Coins the hopper paid out."),
            new(
                Label: "Hopper paid",
                Lifetime: null,
                Session: f.CoinsDispensed * PoundCoinPence,
                Unit: DiagnosticsUnit.Money,
                ToolTip: "Money the hopper paid out, in £1 coins."),
        });

    /// <summary>
    /// The flags are checked in a fixed order, so the unverified-meters warning, when present,
    /// comes first and the device-error warning comes last.
    /// </summary>
    private static IReadOnlyList<string>? Warnings(Figures f)
    {
        // A capacity of 3 matches the most warnings that can be added, one per flag.
        var warnings = new List<string>(3);
        if (!f.MetersLocated) warnings.Add(UnverifiedWarning);
        if (!f.MoneyWordsKnown) warnings.Add(MoneyUnknownWarning);
        if (f.DeviceErrorLatched) warnings.Add(DeviceErrorWarning);
        // When no warning applies, the result is null rather than an empty list.
        return warnings.Count > 0 ? warnings : null;
    }

    /// <summary>
    /// Returns the ratio times 10000, that is, in hundredths of a percent: 875p won on 1000p
    /// turnover gives 8750. Math.Round rounds halves to even. Zero or negative turnover gives null,
    /// so the Paid Out % cell is empty instead of dividing by zero.
    /// </summary>
    private static long? Percent(long paid, long taken) =>
        taken > 0 ? (long)Math.Round(paid * 10000.0 / taken) : null;

    /// <summary>
    /// The flat set of figures that both meter blocks and Warnings read. The two Of factories fill
    /// it either from one accounting snapshot or from the cabinet totals plus a seat snapshot.
    /// Build replaces its money fields and Lifetime through a with-expression when the money words
    /// are unknown.
    /// </summary>
    private sealed record Figures(
        int GamesPlayed,
        long StakedPence,
        long WinningsPence,
        long CashInPence,
        long CoinsAccepted,
        long CoinsRefused,
        long CoinsDispensed,
        long MeterGamesPlayed,
        long MeterTurnoverPence,
        long MeterCashInPence,
        long MeterWinningsPence,
        long MeterFeatureStarted,
        long SessionMeterGamesPlayed,
        long SessionMeterTurnoverPence,
        long SessionMeterCashInPence,
        long SessionMeterWinningsPence,
        int HighestLosingSpins,
        int CurrentLosingSpins,
        int PricePence,
        int? TargetPercent,
        bool MetersLocated,
        bool DeviceErrorLatched,
        bool MoneyWordsKnown,
        CabinetLifetimeStats? Lifetime)
    {
        /// <summary>
        /// Every field comes from the one snapshot, with PricePence filled from its StakePence. The
        /// lifetime is passed through as given and is null for the master's view, which leaves
        /// every lifetime cell in the CABINET block empty.
        /// </summary>
        public static Figures Of(CabinetAccountingSnapshot s, CabinetLifetimeStats? lifetime) => new(
            s.GamesPlayed,
            s.StakedPence,
            s.WinningsPence,
            s.CashInPence,
            s.CoinsAccepted,
            s.CoinsRefused,
            s.CoinsDispensed,
            s.MeterGamesPlayed,
            s.MeterTurnoverPence,
            s.MeterCashInPence,
            s.MeterWinningsPence,
            s.MeterFeatureStarted,
            s.SessionMeterGamesPlayed,
            s.SessionMeterTurnoverPence,
            s.SessionMeterCashInPence,
            s.SessionMeterWinningsPence,
            s.HighestLosingSpins,
            s.CurrentLosingSpins,
            s.StakePence,
            s.TargetPercent,
            s.MetersLocated,
            s.DeviceErrorLatched,
            s.MoneyWordsKnown,
            lifetime);

        /// <summary>
        /// Counts, money and meters, including MetersLocated, come from the totals, and everything
        /// else comes from the seat. The lifetime here is the summed one and is never null, so the
        /// CABINET block has lifetime games and cash in for this view unless Build drops them.
        /// </summary>
        public static Figures Of(CabinetAggregateSnapshot t, CabinetAccountingSnapshot seat, CabinetLifetimeStats lifetime) => new(
            t.GamesPlayed,
            t.StakedPence,
            t.WinningsPence,
            t.CashInPence,
            t.CoinsAccepted,
            t.CoinsRefused,
            t.CoinsDispensed,
            t.MeterGamesPlayed,
            t.MeterTurnoverPence,
            t.MeterCashInPence,
            t.MeterWinningsPence,
            t.MeterFeatureStarted,
            t.SessionMeterGamesPlayed,
            t.SessionMeterTurnoverPence,
            t.SessionMeterCashInPence,
            t.SessionMeterWinningsPence,
            seat.HighestLosingSpins,
            seat.CurrentLosingSpins,
            seat.StakePence,
            seat.TargetPercent,
            t.MetersLocated,
            seat.DeviceErrorLatched,
            seat.MoneyWordsKnown,
            lifetime);
    }
}
