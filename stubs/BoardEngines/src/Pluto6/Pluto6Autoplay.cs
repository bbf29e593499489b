// Stand-in: a Pluto 6 seat's autoplay reads the program's game state (credit, hold offers, reel
// bands) to decide what to press; that reading is part of the emulation this project does not
// rebuild. The seat here presses START on the board clock and counts what it did. The cabinet's
// stop rules - a game limit, a drift limit and a stuck machine - are real.
using Sellaren.Core.Boards.Pluto6.Devices;

namespace Sellaren.Core.Boards.Pluto6.Autoplay;

/// <summary>One seat's autoplay: the board it plays and the driver that decides.</summary>
public sealed class AutoplaySeat
{
    /// <summary>Board time between presses of START.</summary>
    private const long StartEveryMs = 2_000;

    private long _lastStartMs = long.MinValue / 2;

    public AutoplaySeat(int board, Pluto6Machine machine)
    {
        Board = board;
        Machine = machine ?? throw new ArgumentNullException(nameof(machine));
    }

    public int Board { get; }
    public Pluto6Machine Machine { get; }
    public AutoplayDriver Driver { get; } = new();

    /// <summary>Coins fed to the validator's first channel.</summary>
    public long CoinsFed { get; private set; }

    /// <summary>Presses START once every two seconds of board time, held for a tenth of a second.</summary>
    public void Tick()
    {
        var now = Machine.Cpu.Cycles;
        var nowMs = now / (Machine.ClockHz / 1000);
        if (nowMs - _lastStartMs < StartEveryMs || Machine.Bus.Fpga.TryInput("start") is not { } start)
        {
            return;
        }

        _lastStartMs = nowMs;
        Machine.ScheduleInput(new ScheduledInputEvent(now, start.Name, true));
        Machine.ScheduleInput(new ScheduledInputEvent(now + Machine.ClockHz / 10, start.Name, false));
        Driver.StartPresses++;
    }
}

/// <summary>What a seat's autoplay pressed, and when the cabinet's autoplay must stop.</summary>
public sealed class AutoplayDriver
{
    /// <summary>How long a pressing autoplay may go without a game before the machine is called stuck.</summary>
    private const long StuckAfterMs = 60_000;

    private int _activationGames;
    private int _lastGames;
    private long _lastGameMs;

    public int? StopAfterGames { get; set; }
    public long? StopWhenDriftExceedsPence { get; set; }
    public bool CollectBankOnlyAtZeroCredit { get; set; }
    public bool NudgeTrickMethod { get; set; }

    public int StartPresses { get; internal set; }
    public int NudgePresses { get; internal set; }
    public int NudgeWinPresses { get; internal set; }
    public int NudgePartialPresses { get; internal set; }
    public int NudgeUnaimedPresses { get; internal set; }
    public int HoldOffersTaken { get; internal set; }
    public int HoldOffersDeclined { get; internal set; }
    public int HoldPresses { get; internal set; }
    public int HoldsConfirmed { get; internal set; }
    public int HoldRetries { get; internal set; }
    public int HoldsAbandoned { get; internal set; }
    public int HoldOffersAbandonedOnMovement { get; internal set; }
    public int CollectPresses { get; internal set; }

    /// <summary>Starts an activation: its limits count from <paramref name="games"/> at <paramref name="nowMs"/>.</summary>
    public void BeginActivation(int games, long nowMs)
    {
        _activationGames = games;
        _lastGames = games;
        _lastGameMs = nowMs;
    }

    /// <summary>
    /// Whether the cabinet's autoplay must stop: it has played its game limit this activation, its
    /// drift (where known) has reached the drift limit, or it has pressed for a minute of board
    /// time with no game completing.
    /// </summary>
    public AutoplayStopReason EvaluateCabinetStop(int games, long? driftPence, long nowMs, bool pressing)
    {
        if (games != _lastGames || !pressing)
        {
            _lastGames = games;
            _lastGameMs = nowMs;
        }

        if (StopAfterGames is { } limit && games - _activationGames >= limit)
        {
            return AutoplayStopReason.GameLimit;
        }

        if (StopWhenDriftExceedsPence is { } drift && driftPence >= drift)
        {
            return AutoplayStopReason.DriftLimit;
        }

        return pressing && nowMs - _lastGameMs >= StuckAfterMs ? AutoplayStopReason.Stuck : AutoplayStopReason.None;
    }
}
