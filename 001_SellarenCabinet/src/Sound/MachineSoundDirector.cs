using System.Diagnostics;
using Sellaren.Core.Sound;

namespace Sellaren.Cabinet.Sound;

/// <summary>
/// Turns the emulator's own state into machine audio (§30.3): coin stairs from counter deltas,
/// paced hopper clinks and a motor that is on while they possibly are, reel spin while a reel
/// is, meter ticks, and a slower money slide that has to outlast the counter.
/// </summary>
/// <remarks>
/// When a frame will not be delivered (turbo or a jump), the director silences every loop and
/// queue and re-baselines, so resuming does not replay a backlog. It is a plain type, not a
/// scene node; the clock is driven by the caller's frame loop.
/// </remarks>
public sealed class MachineSoundDirector
{
    /// <summary>Milliseconds between paced hopper clinks — 140 ms.</summary>
    public const int HopperCoinIntervalMs = 140;

    /// <summary>How long the hopper motor runs on after the last clink — 300 ms.</summary>
    public const int HopperMotorTailMs = 300;

    /// <summary>How long a reel is held "still moving" after its last observed step — 300 ms.</summary>
    public const int ReelHoldMs = 300;

    /// <summary>Milliseconds between the cash/token slide noises — 180 ms.</summary>
    public const int SlideIntervalMs = 180;

    /// <summary>Milliseconds between meter tick clicks — 110 ms.</summary>
    public const int MeterTickIntervalMs = 110;

    /// <summary>Cap on the paced hopper backlog. Larger deltas drop the excess — §30.11: audible steps, not a 30-second bell.</summary>
    public const int MaxPendingHopperCoins = 6;

    /// <summary>Cap on the paced meter backlog, with the same rule as the coin queue.</summary>
    public const int MaxPendingMeterTicks = 30;

    /// <summary>Cap on accepted/cashbox coin one-shots triggered by a single counter jump.</summary>
    private const int CoinInCap = 3;

    /// <summary>Cap on reject one-shots triggered by a single counter jump.</summary>
    private const int CoinRejectCap = 8;

    /// <summary>
    /// Ticks are Stopwatch ticks, not milliseconds. With a frequency of 10,000,000 per second, 140
    /// ms becomes 1,400,000 ticks.
    /// </summary>
    private static readonly long HopperCoinIntervalTicks = MillisecondsToTicks(HopperCoinIntervalMs);
    private static readonly long HopperMotorTailTicks = MillisecondsToTicks(HopperMotorTailMs);
    private static readonly long ReelHoldTicks = MillisecondsToTicks(ReelHoldMs);
    private static readonly long SlideIntervalTicks = MillisecondsToTicks(SlideIntervalMs);
    private static readonly long MeterTickIntervalTicks = MillisecondsToTicks(MeterTickIntervalMs);

    /// <summary>Interval between <c>state</c> lines — 5 seconds.</summary>
    private static readonly long HeartbeatTicks = MillisecondsToTicks(5000);

    /// <summary>The key the hopper-motor loop always uses.</summary>
    private readonly object _hopperLoopKey = new();

    /// <summary>The one key that reel spinning always uses.</summary>
    private readonly object _reelLoopKey = new();

    private readonly MachineSoundMixer _mixer;
    private readonly MachineSoundBank _bank;

    /// <summary>False until the first snapshot is taken as the baseline.</summary>
    private bool _baselined;

    /// <summary>Last snapshot's cabinet-wide accepted-coin counter.</summary>
    private long _coinsAccepted;

    /// <summary>Last snapshot's keypad-to-cashbox counter.</summary>
    private long _coinsToCashbox;

    /// <summary>Last snapshot's rejected-coin counter.</summary>
    private long _coinsRefused;

    /// <summary>Last snapshot's meter pulse counter.</summary>
    private long _meterPulses;

    /// <summary>Last snapshot's payout slide readings, or null when the cabinet reports none.</summary>
    private PayoutSlideReading? _slides;

    /// <summary>Coins still owed a paced clink.</summary>
    private int _pendingHopperCoins;

    /// <summary>Meter ticks still owed a paced click.</summary>
    private int _pendingMeterTicks;

    /// <summary>Cash-out slide noises still owed.</summary>
    private int _pendingCashSlides;

    /// <summary>Token-out slide noises still owed.</summary>
    private int _pendingTokenSlides;

    /// <summary>True while the hopper motor loop is registered with the mixer.</summary>
    private bool _hopperLoopOn;

    /// <summary>True while the reel-spin loop is registered with the mixer.</summary>
    private bool _reelLoopOn;

    /// <summary>Last snapshot's per-hopper coins-paid, kept for the backwards test.</summary>
    private long[] _hopperCoins = System.Array.Empty<long>();

    /// <summary>Last snapshot's driven-reel positions, compared to tell spinning from stopped.</summary>
    private int[] _reelPositions = System.Array.Empty<int>();

    /// <summary>The earliest moment the next paced coin clink may fire.</summary>
    private long _nextHopperCoinTick = long.MinValue;

    /// <summary>The moment the hopper motor keeps running until, unless more clinks claim it first.</summary>
    private long _hopperMotorUntilTick = long.MinValue;

    /// <summary>The earliest moment the next paced meter click may fire.</summary>
    private long _nextMeterTick = long.MinValue;

    /// <summary>The earliest moment the next slide noise may fire.</summary>
    private long _nextSlideTick = long.MinValue;

    /// <summary>The moment the reel-spin loop keeps running until, unless more steps claim it first.</summary>
    private long _reelLoopUntilTick = long.MinValue;

    /// <summary>The next moment a <see cref="Heartbeat"/> line is due; the first Update always logs one.</summary>
    private long _nextHeartbeatTick = long.MinValue;

    /// <summary>
    /// Whether the frame being processed will actually be delivered. Written at the top of each
    /// <see cref="Update(in MachineSoundReading, long)"/> and read by <see cref="NotifyCoinRefused"/>
    /// so the coin-reject one-shot is suppressed during turbo/jump.
    /// </summary>
    private volatile bool _audible = true;

    /// <summary>Initializes a new instance of the <see cref="MachineSoundDirector"/> class.</summary>
    /// <param name="mixer">The mixer machine audio is ordered through.</param>
    /// <param name="bank">The loaded sample bank; one-shots whose sample is absent are skipped.</param>
    /// <exception cref="System.ArgumentNullException">Thrown when a parameter is null.</exception>
    public MachineSoundDirector(MachineSoundMixer mixer, MachineSoundBank bank)
    {
        _mixer = mixer ?? throw new System.ArgumentNullException(nameof(mixer));
        _bank = bank ?? throw new System.ArgumentNullException(nameof(bank));
    }

    /// <summary>
    /// Gets or sets an optional caller-supplied extra fragment appended to every
    /// <see cref="MachineSoundProbe"/> <c>state</c> line.
    /// </summary>
    public System.Func<string>? ExtraStateProvider { get; set; }

    /// <summary>Gets the number of accepted-coin one-shots played so far.</summary>
    public long CoinInCount { get; private set; }

    /// <summary>Gets the number of reject one-shots played by a counter delta.</summary>
    public long CoinRejectedCount { get; private set; }

    /// <summary>Gets the number of paced hopper clinks played.</summary>
    public long HopperCoinCount { get; private set; }

    /// <summary>Gets the number of times the hopper-motor loop switched from off to on.</summary>
    public long HopperMotorStartCount { get; private set; }

    /// <summary>Gets the number of times the reel-spin loop switched from off to on.</summary>
    public long ReelSpinStartCount { get; private set; }

    /// <summary>
    /// Gets the number of paced hopper clinks discarded because more than
    /// <see cref="MaxPendingHopperCoins"/> were owed.
    /// </summary>
    public long HopperCoinsDropped { get; private set; }

    /// <summary>Gets whether the hopper-motor loop is currently on, as last decided by the director.</summary>
    public bool HopperMotorRunning => _hopperLoopOn;

    /// <summary>Gets whether the reel-spin loop is currently on, as last decided by the director.</summary>
    public bool ReelSpinRunning => _reelLoopOn;

    /// <summary>
    /// Plays the coin-reject one-shot for a refused coin, unless the last processed frame was
    /// not delivered (turbo or a jump).
    /// </summary>
    public void NotifyCoinRefused()
    {
        // Read the volatile flag once so the log line and the play decision agree even if Update
        // rewrites it meanwhile.
        bool audible = _audible;
        MachineSoundProbe.Log("trigger: coin-refused (slot)" + (audible ? "" : " suppressed by turbo"));
        if (audible)
        {
            Play(MachineSoundKinds.CoinRejected, _bank.CoinRejected);
        }
    }

    /// <summary>
    /// One-frame producer convenience: turns a live <paramref name="frame"/> and the audibility
    /// decision into a single <see cref="Update(in MachineSoundReading, long)"/> call.
    /// </summary>
    /// <param name="frame">The latest published machine frame.</param>
    /// <param name="audible">Whether that frame will actually be delivered.</param>
    /// <param name="nowTicks">The current <see cref="Stopwatch.GetTimestamp"/> value.</param>
    /// <exception cref="System.ArgumentNullException">Thrown when <paramref name="frame"/> is null.</exception>
    public void Update(CabinetFrame frame, bool audible, long nowTicks) =>
        Update(MachineSoundReading.From(frame, audible), nowTicks);

    /// <summary>
    /// One-frame producer call: plays the coin edges since the last snapshot, then advances the
    /// paced queues and loop decisions for the current moment.
    /// </summary>
    /// <param name="reading">The sound-relevant readings of the latest published machine frame,
    /// and whether that frame will actually be delivered.</param>
    /// <param name="nowTicks">The current <see cref="Stopwatch.GetTimestamp"/> value.</param>
    public void Update(in MachineSoundReading reading, long nowTicks)
    {
        // This is written before any early return, so NotifyCoinRefused also sees the decision for
        // frames that are silenced or re-baselined.
        _audible = reading.Audible;

        // The heartbeat runs ahead of the audibility check so state lines keep coming during
        // turbo.
        Heartbeat(reading.Audible, nowTicks);

        if (!reading.Audible)
        {
            // Dropping queues and loops and then adopting the current counters means growth during
            // turbo is never replayed once frames are delivered again.
            Silence();
            Rebaseline(reading);
            return;
        }

        // This check must come before any delta is taken. The hopper sum alone could hide one
        // hopper falling while another rises, and a changed hopper count would misalign the
        // per-index baseline.
        if (!_baselined || HasFallen(reading))
        {
            // The first snapshot and every backwards reading establish a fresh baseline, so
            // nothing plays for them (§30.11).
            MachineSoundProbe.Log(_baselined ? "director: counter fell, re-baselined" : "director: first snapshot, baseline set");
            Silence();
            Rebaseline(reading);
            return;
        }

        // CoinsAccepted includes cashbox moves, so cashbox growth is taken out first. Example:
        // accepted 10→14 and cashbox 2→3 give one coin-drop and three coin-ins.
        long cashboxed = reading.CoinsToCashbox - _coinsToCashbox;
        // This can come out zero or negative when the cashbox grew as much as the accepted count;
        // PlayIncrement then plays nothing.
        long accepted = (reading.CoinsAccepted - _coinsAccepted) - cashboxed;
        CoinInCount += PlayIncrement("coin-in", MachineSoundKinds.CoinIn, _bank.CoinIn, accepted, CoinInCap);
        // Coin-drop shares the CoinIn kind, so one enable switch gates both, but it is not added
        // to CoinInCount.
        PlayIncrement("coin-drop", MachineSoundKinds.CoinIn, _bank.CoinDropping, cashboxed, CoinInCap);
        CoinRejectedCount += PlayIncrement(
            "coin-reject",
            MachineSoundKinds.CoinRejected,
            _bank.CoinRejected,
            reading.CoinsRefused - _coinsRefused,
            CoinRejectCap);

        // HasFallen has already ruled out a hopper going backwards or the hopper count changing,
        // so this summed delta is never negative here.
        QueueHopperCoins(Sum(reading.HopperCoins) - Sum(_hopperCoins));
        // At most one clink plays per Update, so the pacing is also bounded by how often the
        // caller updates.
        DrainHopperQueue(nowTicks);
        QueueMeterTicks(reading.MeterPulses - _meterPulses);
        DrainMeterQueue(nowTicks);
        // The motor is decided after the drain so a clink played this frame has already pushed the
        // tail forward.
        UpdateHopperMotorLoop(reading.HopperMotor, nowTicks);
        UpdateSlides(reading.Slides, nowTicks);
        // UpdateReelLoop copies the reel positions itself, which is why the baseline block below
        // leaves them out.
        UpdateReelLoop(reading.ReelPositions, nowTicks);

        // The baseline is only replaced after every delta is used. UpdateSlides in particular
        // still reads the previous _slides.
        _coinsAccepted = reading.CoinsAccepted;
        _coinsToCashbox = reading.CoinsToCashbox;
        _coinsRefused = reading.CoinsRefused;
        CopyHopperCoins(reading.HopperCoins);
        _meterPulses = reading.MeterPulses;
        _slides = reading.Slides;
    }

    /// <summary>
    /// Stops every loop and abandons every pending sound — used when a frame is not delivered,
    /// when the counters are re-baselined, or when the runner resets (§30.14).
    /// </summary>
    public void Silence()
    {
        // Loops are stopped with the mixer before the flags are cleared, so a later SetLoop(true)
        // is counted as a fresh start.
        _mixer.StopLoop(_hopperLoopKey);
        _mixer.StopLoop(_reelLoopKey);
        _hopperLoopOn = false;
        _reelLoopOn = false;
        _pendingHopperCoins = 0;
        _pendingMeterTicks = 0;
        _pendingCashSlides = 0;
        _pendingTokenSlides = 0;
        // long.MinValue means "no deadline": a reset tail reads as expired and a reset next-slot
        // fires at once.
        _hopperMotorUntilTick = long.MinValue;
        _reelLoopUntilTick = long.MinValue;
        _nextHopperCoinTick = long.MinValue;
        _nextMeterTick = long.MinValue;
        _nextSlideTick = long.MinValue;
    }

    /// <summary>Logs one <c>state</c> line no more often than every <see cref="HeartbeatTicks"/>.</summary>
    private void Heartbeat(bool audible, long nowTicks)
    {
        // The MinValue sentinel makes the very first call log immediately.
        if (_nextHeartbeatTick != long.MinValue && nowTicks < _nextHeartbeatTick)
        {
            return;
        }

        // The next line is scheduled from now rather than from the previous due time, so a long
        // gap does not cause a burst of lines.
        _nextHeartbeatTick = nowTicks + HeartbeatTicks;

        string extra = "";
        try
        {
            string? extraState = ExtraStateProvider?.Invoke();
            if (extraState is { Length: > 0 })
            {
                extra = " " + extraState;
            }
        }
        catch (System.Exception error) when (error is System.InvalidOperationException or System.NullReferenceException or System.ArgumentException)
        {
            // A diagnostics provider falling over must never stop sound or cost the heartbeat.
        }

        MachineSoundProbe.Log(
            $"state: enabled={_mixer.Enabled} kinds={_mixer.EnabledKinds} " +
            $"voicesStarted={_mixer.VoicesStarted} " +
            $"buffersMixed={_mixer.BuffersMixed} buffersSuppressed={_mixer.BuffersSuppressed} " +
            $"turbo={!audible}{extra}");
    }

    /// <summary>
    /// Whether any counter went backwards, the hopper count changed, or the slide readings
    /// appeared or vanished since the last snapshot.
    /// </summary>
    private bool HasFallen(in MachineSoundReading reading)
    {
        // The absence or presence of slides is compared on both sides, which means UpdateSlides
        // only ever sees both readings present or both absent.
        if (reading.CoinsAccepted < _coinsAccepted
            || reading.CoinsToCashbox < _coinsToCashbox
            || reading.CoinsRefused < _coinsRefused
            || reading.HopperCoins.Count != _hopperCoins.Length
            || reading.MeterPulses < _meterPulses
            || (reading.Slides is null) != (_slides is null))
        {
            return true;
        }

        for (int index = 0; index < _hopperCoins.Length; index++)
        {
            if (reading.HopperCoins[index] < _hopperCoins[index])
            {
                return true;
            }
        }

        if (reading.Slides is { } slidesNow && _slides is { } slidesBefore)
        {
            return slidesNow.CashCoins < slidesBefore.CashCoins || slidesNow.TokenCoins < slidesBefore.TokenCoins;
        }

        return false;
    }

    /// <summary>Adopts the reading's counters and reel positions as the new baseline.</summary>
    private void Rebaseline(in MachineSoundReading reading)
    {
        _coinsAccepted = reading.CoinsAccepted;
        _coinsToCashbox = reading.CoinsToCashbox;
        _coinsRefused = reading.CoinsRefused;
        CopyHopperCoins(reading.HopperCoins);
        _meterPulses = reading.MeterPulses;
        _slides = reading.Slides;
        CopyReelPositions(reading.ReelPositions);
        _baselined = true;
    }

    /// <summary>Logs one coin edge and plays up to <paramref name="cap"/> of its samples, returning how many were ordered.</summary>
    private int PlayIncrement(string name, MachineSoundKinds kind, short[]? sample, long increment, int cap)
    {
        if (increment <= 0)
        {
            return 0;
        }

        MachineSoundProbe.Log($"trigger: {name} x{increment}{(sample is null ? " (sample MISSING)" : "")}");
        // The cast is in range because the value is capped by an int. Example: an increment of 5
        // with cap 3 plays three, returns 3, and the log still says x5.
        int played = (int)System.Math.Min(increment, cap);
        for (int count = 0; count < played; count++)
        {
            Play(kind, sample);
        }

        return played;
    }

    /// <summary>Adds this snapshot's summed coins-paid growth to the pending clink backlog, capped.</summary>
    private void QueueHopperCoins(long increment)
    {
        if (increment <= 0)
        {
            return;
        }

        MachineSoundProbe.Log($"trigger: hopper-coin x{increment}{(_bank.HopperCoin is null ? " (sample MISSING)" : "")}");
        // Example: 4 pending plus an increment of 5 keeps 6 and adds 3 to HopperCoinsDropped.
        long kept = System.Math.Min(_pendingHopperCoins + increment, MaxPendingHopperCoins);
        HopperCoinsDropped += (_pendingHopperCoins + increment) - kept;
        _pendingHopperCoins = (int)kept;
    }

    /// <summary>Plays one pending hopper clink when the paced slot has arrived, extending the motor tail.</summary>
    private void DrainHopperQueue(long nowTicks)
    {
        // The first clink after Silence fires at once because _nextHopperCoinTick is MinValue.
        if (_pendingHopperCoins <= 0 || nowTicks < _nextHopperCoinTick)
        {
            return;
        }

        Play(MachineSoundKinds.HopperCoin, _bank.HopperCoin);
        HopperCoinCount++;
        _pendingHopperCoins--;
        _nextHopperCoinTick = nowTicks + HopperCoinIntervalTicks;
        // The 300 ms tail is longer than the 140 ms pacing, so the derived motor stays on between
        // consecutive clinks.
        _hopperMotorUntilTick = nowTicks + HopperMotorTailTicks;
    }

    /// <summary>Adds this snapshot's meter pulse growth to the pending click backlog, capped.</summary>
    private void QueueMeterTicks(long increment)
    {
        if (increment <= 0)
        {
            return;
        }

        MachineSoundProbe.Log($"trigger: meter x{increment}");
        // The excess over the cap is discarded without being counted anywhere.
        _pendingMeterTicks = (int)System.Math.Min(_pendingMeterTicks + increment, MaxPendingMeterTicks);
    }

    /// <summary>Plays one pending meter click when the paced slot has arrived.</summary>
    private void DrainMeterQueue(long nowTicks)
    {
        if (_pendingMeterTicks <= 0 || nowTicks < _nextMeterTick)
        {
            return;
        }

        Play(MachineSoundKinds.Meter, _bank.Meter);
        _pendingMeterTicks--;
        _nextMeterTick = nowTicks + MeterTickIntervalTicks;
    }

    /// <summary>
    /// Keeps the hopper-motor loop on while coins may still be paying — the queue is non-empty,
    /// or the last clink was inside the tail — and off otherwise (§30.15.3). Where the cabinet
    /// reports the motor line directly, that line is what the loop tracks.
    /// </summary>
    private void UpdateHopperMotorLoop(bool? motorLine, long nowTicks)
    {
        // A reported motor line overrides the derived rule entirely, including the pending queue
        // and the tail.
        bool on = motorLine
            ?? (_pendingHopperCoins > 0 || nowTicks <= _hopperMotorUntilTick);
        SetLoop(_hopperLoopKey, MachineSoundKinds.HopperMotor, _bank.HopperMotor, on, ref _hopperLoopOn, "hopper-motor");
    }

    /// <summary>Queues and releases the payout noises from one slide-reading comparison (§30.13).</summary>
    private void UpdateSlides(PayoutSlideReading? slides, long nowTicks)
    {
        // After HasFallen, a null here means both readings are null, so there is nothing to
        // compare.
        if (slides is null || _slides is null)
        {
            return;
        }

        long cashMoved = slides.CashCoins - _slides.CashCoins;
        long tokenMoved = slides.TokenCoins - _slides.TokenCoins;

        // Unpaced steps all play within this call with no pacing or cap, and they leave the
        // pending slide counts untouched.
        if (!slides.Paced)
        {
            // Unpaced readings: each increase is one ejected coin, so the sound plays once per step.
            for (long step = 0; step < cashMoved; step++)
            {
                MachineSoundProbe.Log("trigger: pound-slide (" + slides.CashSource + ")");
                Play(MachineSoundKinds.PayoutHopper, _bank.PoundSlide);
            }
            for (long step = 0; step < tokenMoved; step++)
            {
                MachineSoundProbe.Log("trigger: token-slide (" + slides.TokenSource + ")");
                Play(MachineSoundKinds.PayoutHopper, _bank.TokenSlide);
            }
            return;
        }

        if (cashMoved > 0)
        {
            MachineSoundProbe.Log($"trigger: pound-slide x{cashMoved} ({slides.CashSource})");
            _pendingCashSlides += (int)cashMoved;
        }

        if (tokenMoved > 0)
        {
            MachineSoundProbe.Log($"trigger: token-slide x{tokenMoved} ({slides.TokenSource})");
            _pendingTokenSlides += (int)tokenMoved;
        }

        // At most one slide noise plays per Update, cash ahead of tokens, so tokens wait until the
        // cash backlog is empty.
        if (nowTicks < _nextSlideTick)
        {
            return;
        }

        // Cash first, then tokens, `SlideIntervalTicks` apart, so a kind mixing both slides
        // one-then-the-other (§30.13).
        if (_pendingCashSlides > 0)
        {
            MachineSoundProbe.Log($"trigger: pound-slide ({_pendingCashSlides} pending)");
            Play(MachineSoundKinds.PayoutHopper, _bank.PoundSlide);
            _pendingCashSlides--;
            _nextSlideTick = nowTicks + SlideIntervalTicks;
        }
        else if (_pendingTokenSlides > 0)
        {
            MachineSoundProbe.Log($"trigger: token-slide ({_pendingTokenSlides} pending)");
            Play(MachineSoundKinds.PayoutHopper, _bank.TokenSlide);
            _pendingTokenSlides--;
            _nextSlideTick = nowTicks + SlideIntervalTicks;
        }
    }

    /// <summary>
    /// Keeps the reel-spin loop on while a driven reel changed recently — and off otherwise.
    /// <see cref="_reelLoopUntilTick"/> holds the loop from the moment one moves until
    /// <see cref="ReelHoldTicks"/> later, so a continuous spin is one unbroken loop rather than a
    /// chop on every step boundary.
    /// </summary>
    private void UpdateReelLoop(System.Collections.Generic.IReadOnlyList<int> reelPositions, long nowTicks)
    {
        if (HaveReelsMoved(reelPositions))
        {
            // Every observed step pushes the deadline out. Example: steps 100 ms apart keep the
            // loop on, and it turns off 300 ms after the last one.
            _reelLoopUntilTick = nowTicks + ReelHoldTicks;
        }

        // The copy comes after the comparison, and it also adopts a new reel count so the next
        // frame compares like with like.
        CopyReelPositions(reelPositions);
        // The explicit MinValue check keeps "no deadline" from ever reading as running.
        bool running = _reelLoopUntilTick != long.MinValue && nowTicks <= _reelLoopUntilTick;
        SetLoop(_reelLoopKey, MachineSoundKinds.ReelSpin, _bank.ReelSpin, running, ref _reelLoopOn, "reel-spin");
    }

    /// <summary>Whether any driven reel's position differs from the last snapshot's. A count change is not "moved" — that is a reel appearing/vanishing, not a step.</summary>
    private bool HaveReelsMoved(System.Collections.Generic.IReadOnlyList<int> reelPositions)
    {
        // A count change reports no movement; the copy that follows sets the new layout as the
        // reference.
        if (reelPositions.Count != _reelPositions.Length)
        {
            return false;
        }

        for (int index = 0; index < _reelPositions.Length; index++)
        {
            if (reelPositions[index] != _reelPositions[index])
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Copies the reading's driven-reel positions into the director's own buffer.</summary>
    private void CopyReelPositions(System.Collections.Generic.IReadOnlyList<int> reelPositions)
    {
        if (_reelPositions.Length != reelPositions.Count)
        {
            _reelPositions = new int[reelPositions.Count];
        }

        for (int index = 0; index < _reelPositions.Length; index++)
        {
            _reelPositions[index] = reelPositions[index];
        }
    }

    /// <summary>Copies the reading's per-hopper coins-paid into the director's own buffer.</summary>
    private void CopyHopperCoins(System.Collections.Generic.IReadOnlyList<long> hopperCoins)
    {
        if (_hopperCoins.Length != hopperCoins.Count)
        {
            _hopperCoins = new long[hopperCoins.Count];
        }

        for (int index = 0; index < _hopperCoins.Length; index++)
        {
            _hopperCoins[index] = hopperCoins[index];
        }
    }

    /// <summary>
    /// Starts or stops a looped sound to match <paramref name="running"/>: a transition logs the
    /// state edge and counts starts, and a loop whose kind is disabled is stopped outright.
    /// </summary>
    private void SetLoop(object key, MachineSoundKinds kind, short[]? sample, bool running, ref bool state, string name)
    {
        if (running != state)
        {
            state = running;
            MachineSoundProbe.Log($"trigger: {name} loop {(running ? "ON" : "OFF")}{(sample is null ? " (sample MISSING)" : "")}");
            if (running)
            {
                // Start counts are told apart by key identity: any key other than the hopper key
                // counts as a reel start.
                if (key == _hopperLoopKey)
                {
                    HopperMotorStartCount++;
                }
                else
                {
                    ReelSpinStartCount++;
                }
            }
        }

        // This is issued every call, not only on edges, so enabling or disabling a kind mid-run
        // takes effect on the next Update.
        if (running && _mixer.IsKindEnabled(kind))
        {
            _mixer.StartLoop(key, sample);
        }
        else
        {
            _mixer.StopLoop(key);
        }
    }

    /// <summary>Orders one one-shot, unless its kind is turned off or its sample never loaded.</summary>
    private void Play(MachineSoundKinds kind, short[]? sample)
    {
        if (sample is not null && _mixer.IsKindEnabled(kind))
        {
            _mixer.PlayOneShot(sample);
        }
    }

    /// <summary>Returns the sum of every value in the snapshot's per-hopper coins-paid.</summary>
    private static long Sum(System.Collections.Generic.IReadOnlyList<long> values)
    {
        long total = 0;
        for (int index = 0; index < values.Count; index++)
        {
            total += values[index];
        }

        return total;
    }

    /// <summary>Returns the sum of every value in the per-hopper coins-paid buffer.</summary>
    private static long Sum(long[] values)
    {
        long total = 0;
        foreach (long value in values)
        {
            total += value;
        }

        return total;
    }

    /// <summary>Converts a millisecond interval to <see cref="Stopwatch.GetTimestamp"/> ticks.</summary>
    private static long MillisecondsToTicks(int milliseconds) =>
        (Stopwatch.Frequency * milliseconds) / 1000L;
}
