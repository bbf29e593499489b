/*
 * Runs a background thread that every 10 ms reads the host engine's snapshot, turns the top-level
 * figures and each board in it into a sound reading, and passes each reading to that board's sound
 * director. Each director is created on first use from the host's mixer for that board. Counters
 * and running flags are read before and after each update, so every new coin, hopper or reel event
 * and every motor or reel-loop stop goes to the sound log channel. Dispose cancels the loop, waits
 * up to a second for the thread, then silences every director.
 */
using System.Diagnostics;
using Sellaren.Cabinet.Sound;
using Sellaren.Core.Boards.Pluto6;
using Sellaren.Core.Sound;

namespace Sellaren.Cabinet.Boards.Pluto6.Engine;

/// <summary>
/// The thread that owns a cabinet's machine sounds — one director per slot, so two stations mix
/// independently and neither chatters through the other's reels (§3.5).
///
/// Someone has to be awake between presses, so a coin inserted while its window is closed does
/// not sit unplayed until the next keypress.
///
/// Concurrency: polls every 10 ms and is stopped and joined on <see cref="Dispose"/>.
/// </summary>
internal sealed class MachineSoundPump : IDisposable
{
    /// <summary>
    /// The thread sleeps this long after every tick, failed or not, so a changed count reaches its
    /// director within roughly one interval plus the tick's own work.
    /// </summary>
    private const int PollIntervalMs = 10;
    private static readonly TimeSpan JoinTimeout = TimeSpan.FromSeconds(1);

    private readonly Pluto6CabinetEngine _host;
    private readonly Thread _thread;
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Keyed by board number: key 0 holds the snapshot's top-level figures, and the other keys are
    /// the Board values of the entries in snapshot.Boards.
    /// </summary>
    private readonly Dictionary<int, MachineSoundDirector> _directors = [];
    private bool _disposed;

    internal MachineSoundPump(Pluto6CabinetEngine host)
    {
        _host = host ?? throw new ArgumentNullException(nameof(host));
        _thread = new Thread(Run)
        {
            IsBackground = true,
            Name = "PFME machine sounds",
        };
        _thread.Start();
    }

    /// <summary>Board 1's director, for the probe tool that reaches for the single-cabinet case.</summary>
    internal MachineSoundDirector? Director => _directors.GetValueOrDefault(0);

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _stop.Cancel();
        // A thread cannot finish while it is waiting on itself, so a Dispose called from the pump
        // thread skips the join.
        if (_thread.IsAlive && !ReferenceEquals(Thread.CurrentThread, _thread))
        {
            _thread.Join(JoinTimeout);
        }

        foreach (var director in _directors.Values)
        {
            director.Silence();
        }

        _stop.Dispose();
    }

    /// <summary>
    /// One slot's instruments.
    /// </summary>
    internal static MachineSoundReading Reading(
        bool audible,
        long coinsAccepted,
        long coinsRejected,
        long coinsDispensed,
        IReadOnlyList<ReelSnapshot> reels)
    {
        // Only driven reels add a position, so the list can be shorter than the reel count; for
        // example, four reels with three driven give three positions in snapshot order.
        var reelPositions = new List<int>(reels.Count);
        foreach (var reel in reels)
        {
            if (reel.Driven)
            {
                reelPositions.Add(reel.Position);
            }
        }

        // Cashbox coins and meter pulses are fixed at zero, and the motor and slides are null; the
        // one hopper entry is the dispensed total.
        return new MachineSoundReading(
            Audible: audible,
            CoinsAccepted: coinsAccepted,
            CoinsToCashbox: 0,
            CoinsRefused: coinsRejected,
            HopperCoins: [coinsDispensed],
            HopperMotor: null,
            MeterPulses: 0,
            ReelPositions: reelPositions,
            Slides: null);
    }

    private void Run()
    {
        var token = _stop.Token;
        while (!token.IsCancellationRequested)
        {
            try
            {
                Tick();
            }
            catch (Exception exception) when (exception is IOException or InvalidOperationException or ArgumentException)
            {
                // One bad tick must not end the cabinet's audio for the rest of its life.
                MachineSoundProbe.Log($"pump: tick failed: {exception.Message}");
            }

            Thread.Sleep(PollIntervalMs);
        }
    }

    private void Tick()
    {
        // With no snapshot yet there is nothing to play, so the tick returns and the next poll
        // tries again.
        if (!_host.TryGetSnapshot(out var snapshot) || snapshot is null)
        {
            return;
        }

        // A rate of zero or less means there is no audio output to build a sound bank for.
        if (_host.AudioSampleRateHz <= 0)
        {
            return;
        }

        // Both flags fold into one Audible value that every board's reading shares.
        var audibleAndEnabled = _host.AudioAudible && _host.MachineSoundsEnabled;
        // One timestamp serves the whole tick, so every director sees the same time.
        var nowTicks = Stopwatch.GetTimestamp();

        var boardReading = Reading(
            audibleAndEnabled,
            snapshot.CoinsAccepted,
            snapshot.CoinsRejected,
            snapshot.CoinsDispensed,
            snapshot.Reels);
        Update(0, boardReading, nowTicks);

        foreach (BoardSnapshot board in snapshot.Boards)
        {
            var reading = Reading(
                audibleAndEnabled,
                board.CoinsAccepted,
                board.CoinsRejected,
                board.CoinsDispensed,
                board.Reels);
            Update(board.Board, reading, nowTicks);
        }
    }

    private void Update(int board, in MachineSoundReading reading, long nowTicks)
    {
        // The first reading for a board creates its director and a bank matched to that mixer's
        // sample rate, and logs what the bank loaded.
        if (!_directors.TryGetValue(board, out var director))
        {
            var mixer = _host.MachineSounds(board);
            var bank = MachineSoundBank.ForRate(mixer.SampleRate);
            MachineSoundProbe.Log(
                $"pump: bank ready at {mixer.SampleRate} Hz, {bank.LoadedCount} loaded, "
                + $"{bank.MissingCount} missing, from {bank.Root}");
            director = new MachineSoundDirector(mixer, bank);
            _directors[board] = director;
        }

        // These counts are taken before the update, and the differences after it are this tick's
        // events; for example, CoinInCount going from 5 to 7 logs count=2.
        var coinIn = director.CoinInCount;
        var rejected = director.CoinRejectedCount;
        var coin = director.HopperCoinCount;
        var motorStart = director.HopperMotorStartCount;
        var spinStart = director.ReelSpinStartCount;
        var motorRunning = director.HopperMotorRunning;
        var spinning = director.ReelSpinRunning;

        director.Update(in reading, nowTicks);

        LogIncrement(board, "coin-in", director.CoinInCount - coinIn);
        LogIncrement(board, "coin-rejected", director.CoinRejectedCount - rejected);
        LogIncrement(board, "hopper-coin", director.HopperCoinCount - coin);
        LogIncrement(board, "hopper-motor-start", director.HopperMotorStartCount - motorStart);
        LogIncrement(board, "reel-loop-start", director.ReelSpinStartCount - spinStart);

        // A stop is logged only on the change from running to not running, so a motor that stays
        // stopped logs nothing further.
        if (motorRunning && !director.HopperMotorRunning)
        {
            Pluto6EngineLogs.Current.Write(Pluto6LogChannel.Sound, $"board={board} event=hopper-motor-stop");
        }

        if (spinning && !director.ReelSpinRunning)
        {
            Pluto6EngineLogs.Current.Write(Pluto6LogChannel.Sound, $"board={board} event=reel-loop-stop");
        }
    }

    private static void LogIncrement(int board, string name, long increment)
    {
        if (increment > 0)
        {
            Pluto6EngineLogs.Current.Write(
                Pluto6LogChannel.Sound,
                $"board={board} event={name} count={increment}");
        }
    }
}
