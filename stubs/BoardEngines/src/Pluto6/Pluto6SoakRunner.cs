// Stand-in: a soak plays a machine's program through many games and judges its books; the program
// is part of the emulation this project does not rebuild. The runner drives the stand-in machine
// as a soak would - feeds it a coin, lets the seat's autoplay press, runs it on its own clock -
// and reports honestly that a machine that does not boot plays no games.
using Sellaren.Core.Boards.Pluto6.Autoplay;
using Sellaren.Core.Boards.Pluto6.Reels;

namespace Sellaren.Core.Boards.Pluto6.Soak;

/// <summary>Plays a fresh machine through a number of games and judges the play.</summary>
public sealed class SoakRunner
{
    /// <summary>Board time a machine has to come up in.</summary>
    private const long BootLimitMs = 30_000;

    /// <summary>Board time a pass runs: 5 ms.</summary>
    private const long SliceCycles = 200_000;

    private readonly Pluto6Machine _machine;
    private readonly byte _coin;

    /// <param name="coin">The credit code fed to start play; null feeds the first channel.</param>
    /// <param name="strips">The reel strips autoplay aims nudges with; null where none are known.</param>
    public SoakRunner(Pluto6Machine machine, byte? coin, ReelStripCatalog? strips)
    {
        _machine = machine ?? throw new ArgumentNullException(nameof(machine));
        _coin = coin ?? 1;
        Strips = strips;
    }

    public ReelStripCatalog? Strips { get; }

    /// <summary>Told the games played and asked for as they go.</summary>
    public Action<int, int>? Progress { get; init; }

    /// <summary>Asked between passes whether to stop.</summary>
    public Func<bool>? CancellationRequested { get; init; }

    /// <summary>Runs until <paramref name="games"/> are played, the machine fails to come up, sticks, or the run is stopped.</summary>
    public Pluto6SoakRun Run(int games)
    {
        var seat = new AutoplaySeat(0, _machine);
        var books = new CabinetAccounting(_machine);
        var findings = new List<string>();
        var perMs = _machine.ClockHz / 1000;
        _machine.Bus.Mbar.CoinAcceptor.InjectCoin(_coin, 1);
        seat.Driver.BeginActivation(0, _machine.Cycles / perMs);
        var booted = false;
        var cancelled = false;
        while (books.GamesPlayed < games)
        {
            if (CancellationRequested?.Invoke() == true)
            {
                cancelled = true;
                break;
            }

            _machine.Run(SliceCycles);
            books.Tick();
            var nowMs = _machine.Cycles / perMs;
            booted |= CabinetBootGate.DrivenReelCount(_machine) > 0 && CabinetBootGate.ReelsHomed(_machine)
                && _machine.Bus.Fpga.SnapshotLampBlock().Any(value => value != 0);
            if (!booted)
            {
                if (nowMs >= BootLimitMs)
                {
                    findings.Add($"The machine did not come up within {BootLimitMs / 1000} s of board time.");
                    break;
                }

                continue;
            }

            seat.Tick();
            if (seat.Driver.EvaluateCabinetStop(books.GamesPlayed, null, nowMs, pressing: true) == AutoplayStopReason.Stuck)
            {
                findings.Add($"No game completed for a minute of board time after game {books.GamesPlayed}.");
                break;
            }

            Progress?.Invoke(books.GamesPlayed, games);
        }

        var final = books.Capture();
        if (final.CoinsAccepted + final.CoinsRefused == 0)
        {
            findings.Add("The coin fed to start play never reached the acceptor.");
        }

        return new Pluto6SoakRun(games, final.GamesPlayed, booted, cancelled,
            _machine.Cycles / (double)_machine.ClockHz, final, findings);
    }
}
