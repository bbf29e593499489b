using System.Diagnostics.CodeAnalysis;
using Sellaren.Cabinet.Audio;
using Sellaren.Core.Boards;
using Sellaren.Core.Buttons;
using Sellaren.Core.Devices.CoinMechs;
using Sellaren.Core.Devices.Meters;
using Sellaren.Core.Money;
using Sellaren.Layout;

namespace Sellaren.Cabinet;

/// <summary>A machine held together: its board, what it is wired to, and whether it is playing by itself.</summary>
public sealed class CabinetSession
{
	/// <summary>The shortest a button is believed to be held, in milliseconds: a release that comes sooner
	/// is held back until this much board time has passed since the press.</summary>
	public const int MinimumHoldMs = 50;

	/// <summary>The book this session's stakes are summed in, kept only where the wiring reports stakes.</summary>
	private readonly ExpectedReturnBook? _stakes;

	/// <summary>The sequence number of the last frame handed out, so each frame is told apart from the last.</summary>
	private long _sequence;

	/// <summary>What <see cref="AutoplayGameLimit"/> last asked of this machine. Held before there is an
	/// autoplay to give it to, so the figure is remembered until the autoplay exists.</summary>
	private int? _autoplayGameLimit;

	/// <summary>Whether the autoplay was engaged at the end of the last slice, so a slice that ends it
	/// is recognised here.</summary>
	private bool _autoplayWasEngaged;

	/// <summary>
	/// One buffer is reused for every read, at most 4096 samples at a time.
	/// </summary>
	private readonly short[] _audioScratch = new short[4096];

	/// <summary>Presses waiting on their start and end cycles, which are longer than a single slice.</summary>
	private readonly List<PendingPress> _pending = [];

	/// <summary>When each held button or input came down, in board cycles.</summary>
	private readonly Dictionary<object, long> _downAt = new();

	/// <summary>Releases held back until their press has lasted <see cref="MinimumHoldMs"/>.</summary>
	private readonly List<HeldRelease> _heldReleases = [];

	/// <summary>Whether this session is counting plays, when at least one is.</summary>
	public PlayTally Tally { get; } = new();

	/// <summary>
	/// Sessions adopted by this one, run from its stepper.
	/// </summary>
	private readonly List<CabinetSession> _members = [];

	public CabinetSession(Sellaren.Core.Boards.IBoard board, CabinetWiring wiring, AudioRing? audio = null, bool coldStart = true)
	{
		Board = board ?? throw new ArgumentNullException(nameof(board));
		Wiring = wiring ?? throw new ArgumentNullException(nameof(wiring));
		Audio = audio;
		Autoplay = wiring.Autoplay;
		_stakes = wiring.Stakes is null ? null : new ExpectedReturnBook();

		// Every acceptance the model reports, counted once however many ways it is wired.
		if (wiring.CoinMech is { } coinMech)
			coinMech.CoinReturned += _ => Refuse();
		// Compared by reference, so a coin mech also listed among the acceptors is subscribed once
		// and each coin is counted once.
		var acceptors = new HashSet<ICoinAcceptor>(ReferenceEqualityComparer.Instance);
		if (wiring.CoinMech is not null) acceptors.Add(wiring.CoinMech);
		acceptors.UnionWith(wiring.CoinAcceptors);
		foreach (var acceptor in acceptors)
			acceptor.CoinAccepted += pence => { CoinsInPence += pence; CoinsAccepted++; };

		foreach (var press in wiring.PowerOnPresses)
		{
			// A warm start skips the presses meant only for a cold start.
			if (press.ColdStartOnly && !coldStart) continue;
			// Start and end cycles are measured from the board's cycle count at construction.
			var start = board.Cycles + press.StartCycles;
			_pending.Add(new(press.Input, start, start + press.HoldCycles));
		}
		// Presses with no start delay close here, before the first slice runs.
		ApplyPendingPresses();
	}

	/// <summary>The machine this session exists to run.</summary>
	public IBoard Board { get; }

	/// <summary>What this model is connected to, and the instructions to present it.</summary>
	public CabinetWiring Wiring { get; }

	/// <summary>Where this machine's audio goes, if anywhere.</summary>
	public AudioRing? Audio { get; }

	/// <summary>The machine's autoplay, when it has one.</summary>
	public IAutoplay? Autoplay { get; private set; }

	/// <summary>Whether the autoplay is certified: as the wiring says, or else whenever the wiring can make one.</summary>
	public bool AutoplayCertified => Wiring.AutoplayCertified ?? Wiring.CreateAutoplay is not null;

	public long CoinsRefused { get; private set; }

	public long CoinsInPence { get; private set; }

	public long CoinsAccepted { get; private set; }

	/// <summary>A sequence of board states run alongside the board until its tick reports it done.</summary>
	public ICabinetTask? Task { get; private set; }

	#region The money

	/// <summary>Whether the model's power-on presses have yet to finish.</summary>
	public bool PowerOnPressesPending => _pending.Count > 0;

	/// <summary>The percentage this machine is asked to return: the book's target or game percentage when
	/// stakes are watched, otherwise what the wiring reports.</summary>
	public int? TargetPercent
		=> _stakes switch
		{
			{ } stakes when stakes.Total.TargetPercent is { } percent
				=> (int)Math.Round(percent),
			{ GamePercent: { } game } => game,
			_ => Wiring.TargetPercent?.Invoke(),
		};

	/// <summary>The return between what this machine has taken and what it has handed out, or <c>null</c>
	/// when no stakes are watched.</summary>
	public ExpectedReturn? ExpectedReturn => _stakes?.Total;

	/// <summary>How far the measured return has come from the percentage asked for, in pence, or <c>null</c>
	/// when it is unknown.</summary>
	public long? DriftPence => _stakes?.DriftPence;

	/// <summary>Stop the autoplay the moment the drift reaches this many pence. <c>null</c> turns it off.</summary>
	public long? StopAutoplayAtDriftPence { get; set; }

	/// <summary>Raised when <see cref="StopAutoplayAtDriftPence"/> has disengaged the autoplay.</summary>
	public event Action? AutoplayStoppedOnDrift;

	/// <summary>Stop the autoplay by itself once it has played this many games.</summary>
	/// <remarks>The limit is remembered here until an autoplay is engaged and can be told too.</remarks>
	public int? AutoplayGameLimit
	{
		get => _autoplayGameLimit;
		set
		{
			// Zero or a negative limit clears it.
			_autoplayGameLimit = value is > 0 ? value : null;
			// A limit set while not engaged is handed over by EngageAutoplay instead.
			if (Autoplay is { IsEngaged: true } && Wiring.CreateAutoplay is not null)
				Autoplay.StopAfterGames = _autoplayGameLimit;
		}
	}

	/// <summary>Raised when the autoplay has stopped on its game limit.</summary>
	public event Action? AutoplayStoppedOnGameLimit;

	/// <summary>Raised when the model has refused a coin or a note.</summary>
	public event Action? CoinRefused;

	/// <summary>The static and shutdown meters together, where the model reports either.</summary>
	public (int? StaticPence, int? ShutdownPence) ReadMoney()
		=> Wiring.Money?.Invoke() ?? (null, null);

	public long NotesRefused { get; private set; }

	#endregion

	#region Controls

	/// <summary>Presses a layout control: through the wiring's own handler, its switch input, or its button.</summary>
	public bool PressControl(ButtonElement element)
	{
		ArgumentNullException.ThrowIfNull(element);
		if (Wiring.PressControlInput is { } press) return press(element);
		if (Wiring.ControlInput(element) is { } input)
			return !element.Inverted || element.Toggle ? Press(input) : Release(input);
		return Wiring.PressButtonInput is not null && PressButton(element.Button);
	}

	/// <summary>Releases a layout control: through the wiring's own handler, its switch input, or its button.</summary>
	public bool ReleaseControl(ButtonElement element)
	{
		ArgumentNullException.ThrowIfNull(element);
		if (Wiring.ReleaseControlInput is { } release) return release(element);
		if (Wiring.ControlInput(element) is { } input)
			return !element.Inverted || element.Toggle ? Release(input) : Press(input);
		return Wiring.ReleaseButtonInput is not null && ReleaseButton(element.Button);
	}

	/// <summary>Sets a control's switch straight to on or off, dropping any press or release still waiting on it.</summary>
	public bool SetControl(ButtonElement element, bool on)
	{
		ArgumentNullException.ThrowIfNull(element);
		if (Wiring.PressControlInput is null && Wiring.ControlInput(element) is { } input && Exists(input))
		{
			// Scheduled presses, deferred releases and the press record are dropped, so none of
			// them can later undo the state set here.
			_pending.RemoveAll(p => p.Input == input);
			_heldReleases.RemoveAll(r => Equals(r.Key, input));
			_downAt.Remove(input);
			// An inverted control is on when its switch is open.
			SetInput(input, on != element.Inverted);
			return true;
		}
		return on ? PressControl(element) : ReleaseControl(element);
	}

	/// <summary>Whether a control's switch is on, or <c>null</c> when it has no switch input to read.</summary>
	public bool? ControlState(ButtonElement element)
	{
		ArgumentNullException.ThrowIfNull(element);
		if (Wiring.PressControlInput is null && Wiring.ControlInput(element) is { } input && Exists(input))
			return IsClosed(input) != element.Inverted;
		return null;
	}

	/// <summary>Closes the switches of controls whose resting state is closed.</summary>
	public void RestControls(IEnumerable<ButtonElement> controls)
	{
		ArgumentNullException.ThrowIfNull(controls);
		if (Wiring.PressControlInput is not null) return;
		foreach (var control in controls)
		{
			// A control rests closed when exactly one of these holds: it is a toggle closed at
			// power on, or it is inverted.
			if ((control.Toggle && control.ClosedAtPowerOn) == control.Inverted) continue;
			// Coin and note controls are never closed at rest.
			if (control.Coin is not null || control.Note is not null) continue;
			if (Wiring.ControlInput(control) is { } input && Exists(input))
				SetInput(input, true);
		}
	}

	public bool PressButton(CabinetButton button)
	{
		if (Wiring.PressButtonInput is { } press)
		{
			if (!press(button)) return false;
			// Down also drops any release still deferred for this button, so an earlier release
			// cannot cut the new press short.
			Down(button);
			return true;
		}
		return Wiring.ButtonInput(button) is { } input && Press(input);
	}

	public bool ReleaseButton(CabinetButton button)
	{
		if (Wiring.ReleaseButtonInput is { } release)
			return HoldBack(button, () => release(button)) || release(button);
		return Wiring.ButtonInput(button) is { } input && Release(input);
	}

	#endregion

	#region Presses

	/// <summary>Closes an input in the board, which is what pressing a switch does on the real machine.</summary>
	/// <returns><c>true</c> when the input exists.</returns>
	public bool Press(int input)
	{
		if (!Exists(input)) return false;
		// A direct press cancels any power-on press still scheduled for the same input.
		_pending.RemoveAll(p => p.Input == input);
		var latched = Wiring.LatchedInputs.Contains(input);
		// A latched input toggles: pressing it again opens it.
		SetInput(input, !latched || !IsClosed(input));
		// A latched input is not timed, because its release leaves it as it is.
		if (!latched) Down(input);
		return true;
	}

	/// <summary>Opens an input again.</summary>
	public bool Release(int input)
	{
		if (!Exists(input)) return false;
		// A latched input stays as its press left it.
		if (!Wiring.LatchedInputs.Contains(input)
			&& !HoldBack(input, () => SetInput(input, false))) SetInput(input, false);
		return true;
	}

	/// <summary>
	/// Eight inputs share a switch column: input 13 is column 1, bit 5 (mask 0x20).
	/// </summary>
	public bool IsClosed(int input) => Exists(input) && (Board.Switches(input / 8) & 1 << input % 8) != 0;

	/// <summary>
	/// Valid inputs run from 0 to SwitchColumns × 8 − 1, so four columns give 0 to 31.
	/// </summary>
	private bool Exists(int input) => input >= 0 && input < Board.SwitchColumns * 8;

	#endregion

	#region Coins and notes

	public bool InsertCoin(int pence)
	{
		var refused = CoinsRefused;
		if (Wiring.InsertCoin(pence)) return true;
		// A coin mech that returned the coin has counted it already.
		if (CoinsRefused == refused) Refuse();
		return false;
	}

	public bool InsertCoin(CoinDenomination coin)
	{
		if (Wiring.InsertCoinInput is { } insert)
		{
			var refused = CoinsRefused;
			if (insert(coin)) return true;
			if (CoinsRefused == refused) Refuse();
			return false;
		}
		if (Wiring.CoinPence(coin) is { } pence) return InsertCoin(pence);
		Refuse();
		return false;
	}

	/// <summary>Inserts the coin or note a layout control stands for.</summary>
	public bool InsertMoney(ButtonElement element)
	{
		ArgumentNullException.ThrowIfNull(element);
		if (Wiring.InsertMoneyInput is { } insert) return insert(element);
		if (element.Coin is { } coin) return InsertCoin(coin);
		if (element.CoinPence is { } pence) return InsertCoin(pence);
		if (element.Note is { } note) return InsertNote(note);
		// A coin slot with no value, such as a panel's COIN 1 to 3, is a switch: it closes its input as a press does.
		if (element.NotePence is null && Wiring.ControlInput(element) is not null) return PressControl(element) && ReleaseControl(element);
		// A note control with a value but no denomination counts as a refused note.
		if (element.NotePence is not null) RefuseNote();
		return false;
	}

	public bool InsertNote(NoteDenomination note)
	{
		var insert = Wiring.InsertNoteInput;
		if (insert is null)
		{
			RefuseNote();
			return false;
		}
		if (insert(note)) return true;
		// A note the wiring turns down counts only as a refused note; it does not add to
		// CoinsRefused or raise CoinRefused.
		NotesRefused++;
		return false;
	}

	public void RefuseNote()
	{
		NotesRefused++;
		Refuse();
	}

	private void Refuse()
	{
		CoinsRefused++;
		CoinRefused?.Invoke();
	}

	#endregion

	/// <summary>Starts the task the wiring names for a view, unless one is already running.</summary>
	public bool StartTask(string viewId)
	{
		// Only one task runs at a time; an unknown view starts nothing.
		if (Task is not null || !Wiring.Tasks.TryGetValue(viewId, out var create)) return false;
		Task = create();
		return true;
	}

	#region Time

	public void RunSlice(long cycles)
	{
		var runTo = Board.Cycles + cycles;
		var ticked = false;
		while (Board.Cycles < runTo)
		{
			var frameEnd = runTo;
			// Each run step stops at the next power-on press edge or deferred release, so those
			// land on their own cycle rather than at the end of the slice.
			foreach (var press in _pending) frameEnd = Math.Min(frameEnd, press.Down ? press.EndCycle : press.StartCycle);
			foreach (var release in _heldReleases) frameEnd = Math.Min(frameEnd, release.DueCycle);
			if (Autoplay is { IsEngaged: true } && Wiring.AutoplayTickCycles > 0)
				frameEnd = Math.Min(frameEnd, Board.Cycles + Wiring.AutoplayTickCycles);
			// A task reads its watches every hundredth of a second.
			if (Task is not null)
				frameEnd = Math.Min(frameEnd, Board.Cycles + Board.ClockHz / 100);
			// At least one cycle is always run, so the loop still advances when an event is
			// already due at the current cycle.
			Board.Run(Math.Max(1, frameEnd - Board.Cycles));
			ApplyPendingPresses();
			ApplyHeldReleases();
			// The task ends on the first tick that reports it done.
			if (Task?.Tick(this) ?? false) Task = null;
			if (Wiring.AutoplayTickCycles > 0)
			{
				Autoplay?.Tick();
				ticked = true;
			}
		}
		// When autoplay is not ticked per step, or the loop never ran because the slice was zero
		// cycles, it still gets one tick per slice.
		if (!ticked) Autoplay?.Tick();
		ObserveTally();
		// Stakes are observed before the game limit, so a drift stop clears the engaged flag first
		// and is not also reported as a game-limit stop.
		ObserveStakes();
		ObserveGameLimit();
		DrainAudio();
	}

	#endregion

	/// <summary>The session whose stepper runs this one, when it has been adopted.</summary>
	public CabinetSession? Driver { get; private set; }
	public IReadOnlyList<CabinetSession> Members => _members;

	/// <summary>Adopts this session: it runs from this one's stepper and no other.</summary>
	public void Adopt(CabinetSession member)
	{
		if (member is null) throw new ArgumentNullException(nameof(member));
		if (ReferenceEquals(member, this)) throw new ArgumentException("A session cannot adopt itself.", nameof(member));
		// A group is one level deep: a driver cannot be a member, and a member cannot already have
		// a driver or members of its own.
		if (Driver is not null || member.Driver is not null || member._members.Count > 0)
			throw new InvalidOperationException("A session group is one driver and its members, adopted once.");
		member.Driver = this;
		_members.Add(member);
	}

	public void PrepareSlice()
	{
		// A member's slice is prepared through its driver.
		if (Driver is not null) return;
		Wiring.Stepper?.PrepareSlice();
	}

	public void RunSlice()
	{
		var stepper = Wiring.Stepper ?? throw new InvalidOperationException("This board runs in slices of board cycles; it has no stepper.");
		if (Driver is not null)
			throw new InvalidOperationException("A member session is stepped by its driver.");
		// Every session's before-slice hook runs before the shared stepper, and every after-slice
		// step runs after it, driver first.
		Wiring.BeforeSlice?.Invoke();
		foreach (var member in _members) member.Wiring.BeforeSlice?.Invoke();
		stepper.RunSlice();
		AfterSteppedSlice();
		foreach (var member in _members) member.AfterSteppedSlice();
	}

	private void AfterSteppedSlice()
	{
		ApplyPendingPresses();
		ApplyHeldReleases();
		Wiring.AfterSlice?.Invoke();
		ObserveTally();
		ObserveStakes();
		ObserveGameLimit();
		DrainAudio();
	}

	public CabinetFrame BuildFrame(bool paused = false)
	{
		// A wiring that owns its screen builds the frame itself.
		if (Wiring.BuildFrame is { } build)
		{
			var direct = build(paused);
			// The frame always carries the wiring's currency.
			if (direct.Currency != Wiring.Currency)
				direct = direct with { Currency = Wiring.Currency };
			return _stakes is null ? direct : direct with { ExpectedReturn = _stakes.Total, TargetPercent = TargetPercent };
		}
		var snapshot = Board.Snapshot();
		// The wiring's reel positions replace those in the board snapshot.
		if (Wiring.ReelTravel?.Invoke() is { } rates) snapshot = snapshot with { ReelPositions = rates };
		var (startPence, tubePence) = ReadMoney();
		return new CabinetFrame(
			++_sequence, snapshot, Board.ClockHz, Wiring.Meters?.Steps.ToArray() ?? [],
			CoinsInPence, CoinsRefused, startPence, tubePence, null, TargetPercent,
			null, paused, Board.CoinLockout)
		{
			Hoppers = Wiring.Hoppers(),
			ChangePaidPence = Wiring.ChangePaidPence(),
			CoinsAccepted = CoinsAccepted,
			GamesPlayed = GamesPlayed,
			Currency = Wiring.Currency,
			StakedPence = Tally.Counting ? Tally.StakedPence : null,
			LaunchMoneyPence = Tally.BaselineMoneyPence,
			LastStakePence = Tally.LastStakePence,
			MeterPence = Wiring.MeterPence,
			Displays = Wiring.Displays(snapshot),
			BoardState = Wiring.BoardState?.Invoke(),
			ExpectedReturn = _stakes?.Total,
		};
	}

	/// <summary>Engages this machine's autoplay against <paramref name="seed"/>, building it first if the
	/// wiring can make one and there is none yet, or when the wiring asks for a fresh one each time.</summary>
	public void EngageAutoplay(ulong seed)
	{
		// An engaged autoplay is left alone and is not reseeded.
		if (Autoplay is { IsEngaged: true }) return;
		if (Wiring.CreateAutoplay is { } create && (Autoplay is null || Wiring.FreshAutoplayEachEngagement))
			Autoplay = create(seed);
		Autoplay?.Engage();
		if (Autoplay is not null && Wiring.CreateAutoplay is not null) Autoplay.StopAfterGames = _autoplayGameLimit;
		// This is recorded so the next slice can tell when the autoplay has stopped by itself.
		_autoplayWasEngaged = Autoplay?.IsEngaged ?? false;
	}

	public void DisengageAutoplay()
	{
		// The flag is cleared first, so a stop asked for here is not reported as a game-limit
		// stop.
		_autoplayWasEngaged = false;
		Autoplay?.Disengage();
	}
	public void Reset()
	{
		Board.Reset();
		Wiring.AfterReset?.Invoke();
		Tally.Restart();
	}

	/// <summary>Hands the machine its battery RAM and restarts it, as a startup would from a file.</summary>
	/// <returns>A problem to show, or <c>null</c> when the image was taken.</returns>
	public string? RestoreBattery(ReadOnlySpan<byte> image)
	{
		var problem = Wiring.Battery.Restore(image);
		// The tally restarts even when the image is refused.
		Tally.Restart();
		return problem;
	}

	/// <summary>Whether this machine's set has a RAM image of its own.</summary>
	public bool HasSetRam => Wiring.Battery.SetImage is not null;

	/// <summary>Resets the machine with its battery's RAM blanked, and reloads the set's own RAM afterwards
	/// when asked to.</summary>
	public string? ClearRamAndReset(bool reloadSetRam = false)
	{
		Wiring.Battery.ClearAndReset();
		// The wiring's RAM-clear hook runs after the battery has been cleared and reset.
		Wiring.AfterRamClear?.Invoke();
		// What a run of plays had banked is gone with the RAM it was banked in.
		Tally.Restart();
		return reloadSetRam && Wiring.Battery.SetImage is { } image
			? Wiring.Battery.Restore(image) : null;
	}

	/// <summary>Clears the RAM and puts back what the set shipped with, or a problem to say when this
	/// machine has nothing of its own to put back.</summary>
	public string? RestoreSetRam()
		=> !HasSetRam ? "This machine's set has no RAM of its own."
			: ClearRamAndReset(reloadSetRam: true);

	#region The counters the figure of merit reads from

	/// <summary>
	/// The larger of the two counts is used, so games counted only by the tally still show.
	/// </summary>
	public int GamesPlayed => Math.Max(Autoplay?.GamesPlayed ?? 0, Tally.Games);

	/// <summary>Raises <see cref="AutoplayStoppedOnGameLimit"/> when the autoplay has stopped itself on its limit.</summary>
	private void ObserveGameLimit()
	{
		var engaged = Autoplay?.IsEngaged ?? false;
		// A stop is seen as engaged at the last check and not engaged now.
		var stopped = _autoplayWasEngaged && !engaged;
		_autoplayWasEngaged = engaged;
		// With a limit set, any stop the autoplay makes by itself is reported as the limit.
		if (stopped && _autoplayGameLimit is not null && Wiring.CreateAutoplay is not null)
			AutoplayStoppedOnGameLimit?.Invoke();
	}

	/// <summary>Keeps <see cref="Tally"/> up to date from what the board has just done.</summary>
	private void ObserveTally()
	{
		// No tally is kept when the wiring reports no money or builds its own frames.
		if (Wiring.Money is not { } money || Wiring.BuildFrame is not null) return;
		long paidOut = 0;
		// Twelve 20p coins paid make 240 pence.
		foreach (var hopper in Wiring.Hoppers()) paidOut += hopper.CoinsPaid * hopper.PencePerCoin;
		var (startPence, tubePence) = money();
		Tally.Observe(startPence, CoinsAccepted, paidOut, Board.Cycles, Board.ClockHz, tubePence);
	}

	/// <summary>Keeps <see cref="ExpectedReturn"/> up to date from what the board reports, and stops the
	/// autoplay once the drift reaches <see cref="StopAutoplayAtDriftPence"/>.</summary>
	private void ObserveStakes()
	{
		if (_stakes is null || Wiring.Stakes is not { } stakes) return;
		_stakes.Observe(stakes(), Wiring.TargetPercent?.Invoke());
		// The limit must be positive; the drift is checked only while the autoplay is engaged.
		if (StopAutoplayAtDriftPence is { } limit && limit > 0 && Autoplay is { IsEngaged: true }
			&& _stakes.DriftPence >= limit)
		{
			DisengageAutoplay();
			AutoplayStoppedOnDrift?.Invoke();
		}
	}

	#endregion

	#region Audio

	private void DrainAudio()
	{
		if (Wiring.ReadAudio is not { } read) return;
		int count;
		// Reads repeat until the wiring returns nothing; with no audio ring the samples are read
		// and dropped.
		while ((count = read(_audioScratch)) > 0)
			Audio?.Write(_audioScratch.AsSpan(0, count));
	}

	#endregion

	#region Held buttons

	private void ApplyPendingPresses()
	{
		var now = Board.Cycles;
		// The list is walked backwards so RemoveAt does not skip the next entry.
		for (var i = _pending.Count - 1; i >= 0; i--)
		{
			var press = _pending[i];
			if (!press.Down && now >= press.StartCycle) { SetInput(press.Input, true); press.Down = true; }
			// This is checked in the same pass as the start, so a press whose start and end have
			// both passed is closed and opened again in one call.
			if (press.Down && now >= press.EndCycle) { SetInput(press.Input, false); _pending.RemoveAt(i); }
		}
	}

	private sealed class PendingPress(int input, long startCycle, long endCycle)
	{
		public int Input { get; } = input;
		public long StartCycle { get; } = startCycle;
		public long EndCycle { get; } = endCycle;
		public bool Down { get; set; }
	}

	/// <summary>Records when a button came down, in board cycles, so its release can be held open against
	/// <see cref="MinimumHoldMs"/>.</summary>
	private void Down(object key) { _heldReleases.RemoveAll(r => Equals(r.Key, key)); _downAt[key] = Board.Cycles; }

	/// <summary>Holds a release back until its press has been noticed for at least <see cref="MinimumHoldMs"/>.</summary>
	/// <returns><c>true</c> if the release was deferred; <c>false</c> if it is due now (no press was recorded).</returns>
	private bool HoldBack(object key, Action release)
	{
		// The press record is taken out whether or not the release is deferred, so a second
		// release of the same key finds nothing and goes through at once.
		if (!_downAt.Remove(key, out var pressed)) return false;
		// The hold is converted to board cycles, multiplying before dividing so slow clocks keep
		// their precision: at 4,000,000 Hz, 4,000,000 × 50 / 1000 = 200,000 cycles after the
		// press.
		var due = pressed + Board.ClockHz * MinimumHoldMs / 1000;
		// A press already held for the minimum is released now by the caller.
		if (Board.Cycles >= due) return false;
		_heldReleases.Add(new(key, due, release));
		return true;
	}

	private void ApplyHeldReleases()
	{
		if (_heldReleases.Count == 0) return;
		var now = Board.Cycles;
		// The due releases are copied first because the list is changed while they run.
		foreach (var release in _heldReleases.Where(r => now >= r.DueCycle).ToArray())
		{
			_heldReleases.Remove(release);
			release.Release();
		}
	}

	private void SetInput(int input, bool closed)
	{
		var column = input / 8;
		var bit = (byte)(1 << input % 8);
		var current = Board.Switches(column);
		// Only this input's bit is changed; the other seven switches in the column keep what the
		// board had.
		Board.SetSwitches(column, closed ? (byte)(current | bit) : (byte)(current & ~bit));
	}

	private sealed record HeldRelease(object Key, long DueCycle, Action Release);

	#endregion
}
