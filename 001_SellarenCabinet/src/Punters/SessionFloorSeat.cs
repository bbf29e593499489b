using System.Diagnostics;
using Sellaren.Core.Boards;
using Sellaren.Core.Punters;
using Sellaren.Core.Storage;
using Sellaren.Layout;

namespace Sellaren.Cabinet.Punters;

/// <summary>A seat the cabinet itself has built.</summary>
public sealed class SessionFloorSeat : FloorSeat
{
    /// <summary>Kept equal to the cabinet host's slice rate.</summary>
    private const int SlicesPerSecond = 100;
    /// <summary>Passes with no machine cycles before the game loop is called dead.</summary>
    private const int StalledPasses = 500;
    /// <summary>Progress allowed once its own start-up says it is not up yet.</summary>
    private const long StartingAllowanceMs = 120_000;
    /// <summary>Kept equal to the cabinet host's sample rate; sound is never drained.</summary>
    private const int SampleRate = 48_000;
    /// <summary>Nothing happening for this long means the play has settled.</summary>
    private const long SettledQuietMs = 2_000;
    /// <summary>How far the board may fall behind its pace before the pace is taken up afresh.</summary>
    private const long MaxLagMs = 100;

    private readonly FloorSeatRequest _request;
    private readonly ICabinetPlatform _platform;
    private CabinetSession? _session;
    private volatile string? _refusal;
    private volatile bool _booted;

    private SessionFloorSeat(FloorSeatRequest request, ICabinetPlatform platform) : base(request.Name)
    {
        _request = request;
        _platform = platform;
    }

    /// <summary>Builds and validates the seat's cabinet.</summary>
    public static SessionFloorSeat Create(FloorSeatRequest request, ICabinetPlatform platform)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(platform);
        var seat = new SessionFloorSeat(request, platform);
        try
        {
            var session = seat.BuildSession();
            seat._refusal = FloorAccounting.Refusal(session);
            // A session that fails the floor's accounting check is dropped, so a refused seat
            // never keeps a board.
            seat._session = seat._refusal == null ? session : null;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // Any build failure except running out of memory becomes the seat's refusal, so Create
            // only throws for null arguments.
            seat._refusal = BuildRefusal(ex);
        }
        return seat;
    }

    /// <inheritdoc />
    public override bool Drivable => _refusal == null;

    /// <inheritdoc />
    public override string? NotSeatedReason => _refusal;

    /// <summary>This seat's cabinet.</summary>
    public CabinetSession? Session => _session;

    /// <summary>Sessions this seat has played through and reconciled.</summary>
    public int SessionsReconciled { get; private set; }

    /// <inheritdoc />
    public override void Boot(PuntersConfig cfg, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(cfg);
        // Boot runs once per built session; RebuildBoard clears _booted so a rebuilt board warms
        // up again.
        if (_booted || _session is not { } session) return;
        try
        {
            // Warm-up is measured in board time, not wall time.
            var deadline = BoardMs(session) + cfg.WarmupMs;
            while (BoardMs(session) < deadline && !ct.IsCancellationRequested) RunSlice(session);

            // Extra time only while the game's own signal still says it is starting.
            if (session.Wiring.StillStarting is { } starting)
            {
                // This allowance lasts only while the game's own start-up signal says it is
                // starting, and is capped at 120 s of board time.
                var stop = BoardMs(session) + StartingAllowanceMs;
                while (starting() && BoardMs(session) < stop && !ct.IsCancellationRequested)
                    RunSlice(session);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException and not OutOfMemoryException)
        {
            Fail("it stopped during warm-up: " + Flat(ex));
        }

        // Checked only while still drivable, so a warm-up failure keeps its own reason.
        if (Drivable && session.Wiring.Autoplay is IAutoplayAccount { BooksKnown: false })
            Fail("money words not known for this program");
        // Set even after Fail, so a failed boot is not retried on the same board.
        _booted = true;
        RefreshOwnership();
    }

    /// <inheritdoc />
    public override void PlaySession(PuntersConfig cfg, Func<double> speed, Random rng, CancellationToken ct)
    {
        ArgumentNullException.ThrowIfNull(cfg);
        ArgumentNullException.ThrowIfNull(speed);
        ArgumentNullException.ThrowIfNull(rng);
        if (_session is not { } session || !Drivable) return;

        // Stopping needs a reason in advance: it needs to know when it has lost.
        var coins = rng.Next(cfg.MinBankrollCoins, Math.Max(cfg.MinBankrollCoins, cfg.MaxBankrollCoins) + 1);
        // Next's upper bound is exclusive, so +1 makes the maximum reachable; Math.Max turns a
        // maximum below the minimum into exactly the minimum (min 20, max 10 gives Next(20, 21),
        // always 20).
        var spins = rng.Next(cfg.MinPatienceSpins, Math.Max(cfg.MinPatienceSpins, cfg.MaxPatienceSpins) + 1);
        RefreshOwnership();

        // Coins and money are counted as differences from this session's starting values.
        var coinsBefore = session.CoinsAccepted;
        var games = 0;
        long taken = 0;

        try
        {
            session.EngageAutoplay((ulong)rng.NextInt64());
            var auto = session.Autoplay;
            if (auto == null)
            {
                Fail("its autoplay could not be started");
                return;
            }

            // "Games played" comes from the machine; coins and money come from its books - a
            // console that keeps none says so rather than not reconciling.
            var account = AutoplayAccounts.Of(auto);
            if (account?.Ledger is not { } ledger0)
            {
                // A second lookup separates a program whose money words are unknown from an
                // autoplay with no account at all.
                var unbooked = AutoplayAccounts.Of(auto) is { BooksKnown: false };
                Fail(unbooked
                    ? "money words not known for this program"
                    : "its autoplay keeps no money account, so its play cannot be reconciled");
                return;
            }

            var gamesBefore = auto.GamesPlayed;
            auto.StopAfterGames = spins;

            var stopRequested = false;
            var settled = false;
            var stoppedAt = 0L;
            var engagedGames = 0;
            AutoplayLedger? seen = null;
            AutoplayLedger? settledOn = null;
            var cleanedAt = 0L;
            // The last balance taken while autoplay was still engaged.
            var last = ledger0;
            var stopwatch = Stopwatch.StartNew();
            var time = BoardMs(session);
            var catchUp = 0L;

            while (!ct.IsCancellationRequested)
            {
                RunSlice(session);

                // Time comes off the machine itself.
                var nowMs = BoardMs(session);
                games = auto.GamesPlayed - gamesBefore;
                taken = CoinsTaken(session.CoinsAccepted - coinsBefore,
                    account.Ledger.CoinsAcceptedPence - ledger0.CoinsAcceptedPence);
                PublishPlaying(games, taken);

                // Stop once on the first of: budget spent, patience spent, an interrupt, or
                // autoplay letting go by itself.
                if (!stopRequested && (taken >= coins || games >= spins || InterruptRequested || !auto.IsEngaged))
                {
                    // Only games still to be played get stopped - games already paid are the reconciliation's.
                    auto.StopAfterGames = games;
                    // Any game that starts after this count is past the stop and causes a forced
                    // disengage below.
                    engagedGames = games;
                    stopRequested = true;
                    stoppedAt = nowMs;
                }
                else if (stopRequested)
                {
                    // Autoplay ran past the stop point, so it is let go here and its balance at
                    // that moment is kept.
                    if (auto.IsEngaged && games > engagedGames)
                    {
                        session.DisengageAutoplay();
                        last = account.Ledger;
                    }
                    // An account that stops counting once let go settles at once on the last
                    // engaged balance.
                    if (!auto.IsEngaged && !account.CountsWhenLetGo)
                    {
                        settled = true;
                        settledOn = last;
                        break;
                    }

                    // Let go, the game carries on playing out - waiting for the balance to stop
                    // moving is what counts for that.
                    if (!auto.IsEngaged)
                    {
                        var now = account.Ledger;
                        // Each change restarts the quiet timer; the play settles only after 2,000
                        // ms of board time with no change.
                        if (now != seen)
                        {
                            seen = now;
                            cleanedAt = nowMs;
                        }
                        else if (nowMs - cleanedAt >= SettledQuietMs)
                        {
                            settled = true;
                            settledOn = now;
                            break;
                        }
                    }
                    // A timeout leaves settled false, so the session is neither counted nor
                    // failed.
                    if (nowMs - stoppedAt > cfg.CleanOutTimeoutMs) break;
                }

                if (auto.IsEngaged) last = account.Ledger;
                var work = InterruptRequested ? 0 : speed();
                Throttle(work, nowMs, ref time, ref catchUp, stopwatch);
            }

            // Counted only once the money says it settled.
            if (settled && games > 0 && settledOn != null)
            {
                // Money that was neither a stake nor a payout is reported ahead of an unaccounted
                // balance.
                var (unheld, skipped) = FloorAccounting.SessionBalance(ledger0, settledOn);
                if (unheld == 0 && skipped == 0) SessionsReconciled++;
                else Fail(skipped != 0
                    ? $"its money did not reconcile: {skipped}p moved that was neither a stake nor a payout in {games} games"
                    : $"its money did not reconcile: {unheld}p unaccounted for in {games} games");
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException and not OutOfMemoryException)
        {
            Fail("it stopped in play: " + Flat(ex));
        }
        finally
        {
            // Runs even on cancellation or failure, so autoplay is always let go and the partial
            // games and coins are still recorded.
            session.DisengageAutoplay();
            AddSession(games, taken);
            PublishIdle();
        }

        RefreshOwnership();
        // Skipped on cancellation, which leaves through the finally above, and whenever the
        // cabinet holds the battery file.
        if (!InUseByCabinet) SaveBattery(session);
    }

    /// <inheritdoc />
    public override void CleanOutForHandover(PuntersConfig cfg, CancellationToken ct)
    {
        _session?.DisengageAutoplay();
        PublishIdle();
    }

    /// <inheritdoc />
    public override void SaveForHandover()
    {
        if (_session is { } session) SaveBattery(session);
    }

    /// <inheritdoc />
    protected override void RebuildBoard()
    {
        _booted = false;
        // A refused seat is never rebuilt.
        if (_refusal != null) return;  // A refused seat stays refused.
        try
        {
            _session = BuildSession();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _session = null;
            Fail(BuildRefusal(ex));
        }
    }

    /// <inheritdoc />
    protected override bool OwnedByCabinet()
        => _request.BatteryPath is { } path && BatteryLock.IsOwned(path);

    private CabinetSession BuildSession()
    {
        var image = ReadBattery();
        IBoard board;
        bool warm;
        var restored = false;
        try
        {
            var booted = _platform.Boot(_request.Set, image, SampleRate);
            board = booted.Board;
            warm = booted.Restored;
        }
        catch (NotSupportedException)
        {
            board = _request.Set.CreateBoard();
            warm = false;
            restored = image != null;
        }

        var wiring = _platform.Wire(_request.Set, board);
        // A null result from Restore counts as restored, so the session starts warm.
        if (restored && wiring.Battery.Restore(image!) == null) warm = true;
        if (_request.BatteryPath is { } path) wiring.Battery.LoadCompanions(path);

        var session = new CabinetSession(board, wiring, audio: null, coldStart: !warm);
        session.RestControls(_request.Bundle.Manifest.Elements.OfType<ButtonElement>());
        return session;
    }

    /// <summary>Reads the saved memories, or <c>null</c> where none was saved or it cannot be read.</summary>
    private byte[]? ReadBattery()
    {
        // No path, no file, or an unreadable file means a cold start.
        if (_request.BatteryPath is not { } path || !File.Exists(path)) return null;
        try
        {
            return File.ReadAllBytes(path);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>Saves the seat's memories and their companions, unless the cabinet holds the file.</summary>
    /// <remarks>
    /// Saving must never cost a live seat over a disk that was full at the time; a failed write is
    /// skipped.
    /// </remarks>
    private void SaveBattery(CabinetSession session)
    {
        if (_request.BatteryPath is not { } path || BatteryLock.IsOwned(path)) return;
        try
        {
            var battery = session.Wiring.Battery;
            // A battery that says it may not write is skipped without a save.
            if (!battery.MayWrite(path, out _)) return;

            AtomicFile.WriteAllBytes(path, battery.Capture());
            // Companions are written after the main image.
            battery.WriteCompanions(path, battery.CaptureCompanions());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    /// <summary>Ends the seat on a reason the player can be given.</summary>
    private void Fail(string reason)
    {
        _refusal = reason;
        _session?.DisengageAutoplay();
    }

    /// <summary>
    /// Coins taken in a session - the cabinet's own count, or failing that the books' pence rounded
    /// up to whole coins of 100p.<br/>
    /// <b>Remarks:</b> <paramref name="cabinetCoins"/> is 0 off a cabinet with no coin input.
    /// </summary>
    private static long CoinsTaken(long cabinetCoins, long ledgerPence)
    {
        // The cabinet's own count wins when positive; otherwise the books are used, e.g. 250p
        // gives (250 + 99) / 100 = 3 coins, and negative pence counts as 0.
        if (cabinetCoins > 0) return cabinetCoins;
        var pence = Math.Max(0L, ledgerPence);
        return (pence + 99) / 100;
    }

    /// <summary>Time off the machine's own clock; the host's clock for a board that keeps none.</summary>
    private static long BoardMs(CabinetSession session)
        => session.Board.ClockHz > 0
            ? session.Board.Cycles * 1_000 / session.Board.ClockHz
            : Environment.TickCount64;

    /// <summary>
    /// Holds the board to <paramref name="speed"/> times real time: <paramref name="time"/> is the
    /// board time and <paramref name="catchUp"/> the wall time the pace is measured from. A speed of
    /// 0 or less runs flat out; a board fallen more than <see cref="MaxLagMs"/> behind is not raced
    /// back, the pace is taken up again from where it stands.
    /// </summary>
    private static void Throttle(double speed, long nowMs, ref long time, ref long catchUp, Stopwatch stopwatch)
    {
        var wall = stopwatch.ElapsedMilliseconds;
        // Board time played at this speed says where the wall clock should be by now.
        var due = speed > 0 ? catchUp + (long)((nowMs - time) / speed) : wall;
        if (due > wall)
        {
            Thread.Sleep((int)Math.Min(due - wall, MaxLagMs));
            return;
        }
        if (wall - due > MaxLagMs || speed <= 0)
        {
            time = nowMs;
            catchUp = wall;
        }
    }

    /// <summary>Advances the board one slice of its own clock, stepping it in lockstep when it has to be.</summary>
    private static void RunSlice(CabinetSession session)
    {
        // One hundredth of a second of board clock, at least 1 cycle; a 4,000,000 Hz board runs
        // 40,000 cycles a slice.
        var cycles = Math.Max(1L, session.Board.ClockHz / SlicesPerSecond);
        if (session.Wiring.Stepper == null)
        {
            session.RunSlice(cycles);
            return;
        }

        // A board that has stopped keeping its clock can't be allowed to spin here forever.
        var target = session.Board.Cycles + cycles;
        var stalled = 0;
        // The loop also ends if the cycle count drops below where the slice began.
        while (session.Board.Cycles < target && session.Board.Cycles >= target - cycles)
        {
            var before = session.Board.Cycles;
            session.PrepareSlice();
            session.RunSlice();
            stalled = session.Board.Cycles == before ? stalled + 1 : 0;
            // 500 passes with no cycles throw, and the throw is reported as the seat stopping in
            // warm-up or in play.
            if (stalled >= StalledPasses) throw new InvalidOperationException("the board stopped advancing its clock");
        }
    }

    private static string BuildRefusal(Exception ex) => ex is NotSupportedException
        ? "its cabinet builds its own machines, which the floor cannot run yet"
        : "it could not be started: " + Flat(ex);

    private static string Flat(Exception ex) => ex.Message.ReplaceLineEndings(" ").Trim();
}
