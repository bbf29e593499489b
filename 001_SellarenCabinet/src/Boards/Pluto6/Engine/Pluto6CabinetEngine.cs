/*
 * Emulates a cabinet made of one master board and, optionally, linked station boards, and is
 * stepped by an attached host rather than by its own thread. The host calls PrepareSlice to build
 * a PowerUp: it loads the program image, constructs the machines and restores saved machine state,
 * battery SRAM and side files. RunSlice then adopts that PowerUp and runs one RunPass per later
 * call. Public setters and request methods go through Enqueue, so their actions run on the
 * stepping thread against the live cabinet. Snapshots are published with Volatile writes for
 * TryGetSnapshot, and a restart request or Dispose ends the PowerUp through EndPowerUp, which
 * persists state according to the RestartKind. AttachHost must come before Start.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace Sellaren.Cabinet.Boards.Pluto6.Engine;

public sealed class Pluto6CabinetEngine : IDisposable
{
    /// <summary>
    /// Quiet period before a moving reel is logged as stopped: 10,000,000 cycles at 40,000 cycles
    /// per millisecond is 250 ms of board time with no step change.
    /// </summary>
    private const long ReelStopQuietCycles = 10_000_000L;
    /// <summary>
    /// Display readouts are logged only during the first 120,000 ms, which is two minutes, of board
    /// time.
    /// </summary>
    private const long StartupReadoutWindowMilliseconds = 120_000L;
    /// <summary>
    /// Board clock of 40 MHz. ClockHz / 1000 gives the 40,000 cycles per millisecond that every
    /// millisecond-to-cycle conversion in this class uses.
    /// </summary>
    private const int ClockHz = 40_000_000;
    /// <summary>
    /// Size of one single-board pass, counted in executed instructions rather than cycles.
    /// </summary>
    private const int BatchInstructions = 25_000;
    /// <summary>
    /// A default pulse holds the input for 120 ms, which is 4,800,000 cycles.
    /// </summary>
    private const int DefaultInputPulseMs = 120;
    /// <summary>
    /// The pace warning starts when the measured speed stays below 0.8 × 40 = 32 MHz for at least
    /// PaceWarningMilliseconds.
    /// </summary>
    private const double PaceWarningFraction = 0.8;
    private const long PaceWarningMilliseconds = 3000L;
    /// <summary>
    /// Lifetime ledgers are written after this many snapshot publications. At the 16 ms running
    /// interval that comes to roughly 29.8 seconds of publishing.
    /// </summary>
    private const int LifetimeSaveSnapshots = 1860;
    private const string PoweringUp = "The machine is powering up; try again in a moment.";
    /// <summary>
    /// Cycles handed to the linked runner per pass: 200,000 cycles is 5 ms of board time for each
    /// board.
    /// </summary>
    private const long RunnerBatchCycles = 200_000L;
    /// <summary>
    /// Feeds PaceRules.ForgiveDebtBeyondMs.
    /// </summary>
    private const double MaxThrottleDebtMs = 100d;

    /// <summary>
    /// Guards _fitments. SetFitmentOverride can be called from any thread, while the build paths
    /// and DescribeBoardFitments read the map through FitmentFor.
    /// </summary>
    private readonly object _fitmentLock = new();
    /// <summary>
    /// Plug fitment overrides keyed by board number. A board with no entry gets a null fitment, and
    /// the resolvers then fall back to recorded plugs.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<int, Sellaren.Layout.Boards.Pluto6.Format.PlugFitmentOverride> _fitments = new System.Collections.Generic.Dictionary<int, Sellaren.Layout.Boards.Pluto6.Format.PlugFitmentOverride>();

    /// <summary>
    /// Swapped whole in AdoptPowerUp, so readers always see a complete list from one power-up.
    /// </summary>
    private volatile IReadOnlyList<CabinetBoardFitment> _boardFitments = Array.Empty<CabinetBoardFitment>();

    public IReadOnlyList<CabinetBoardFitment> BoardFitments => _boardFitments;

    /// <summary>
    /// A null or empty fitment removes the board's override. The map is only read when machines are
    /// built or described, so a change reaches a running board at the next power-up.
    /// </summary>
    public void SetFitmentOverride(int board, Sellaren.Layout.Boards.Pluto6.Format.PlugFitmentOverride fitment)
    {
        lock (_fitmentLock)
        {
            if (fitment is null || fitment.IsEmpty) { _fitments.Remove(board); }
            else { _fitments[board] = fitment; }
        }
    }

    private static Sellaren.Core.Boards.Pluto6.Devices.CabinetStrapOverride StrapFrom(Sellaren.Layout.Boards.Pluto6.Format.PlugFitmentOverride fitment)
        => Sellaren.Layout.Boards.Pluto6.Format.PlugFitmentResolver.Strap(fitment);

    /// <summary>
    /// Returns null when the board has no override.
    /// </summary>
    private Sellaren.Layout.Boards.Pluto6.Format.PlugFitmentOverride FitmentFor(int board)
    {
        lock (_fitmentLock) { return _fitments.TryGetValue(board, out var fitment) ? fitment : null; }
    }

    /// <summary>
    /// Replaces the whole map from the profile. Stations are added after the host, so a station
    /// that uses the host's board number overwrites the host's entry.
    /// </summary>
    private void SeedFitments(CabinetProfile profile)
    {
        lock (_fitmentLock)
        {
            _fitments.Clear();
            var host = profile.HostFitment;
            if (host is not null && !host.IsEmpty) { _fitments[profile.HostBoardNumber] = host; }
            foreach (var station in profile.Stations)
            {
                var fitment = station.Fitment;
                if (fitment is not null && !fitment.IsEmpty) { _fitments[station.Board] = fitment; }
            }
        }
    }

    private readonly CabinetProfile _profile;
    private readonly ICabinetFileStore _files;
    /// <summary>
    /// Latest published snapshot. It is written with Volatile.Write and read with Volatile.Read, so
    /// other threads never see a half-built reference.
    /// </summary>
    private Pluto6CabinetSnapshot _publishedSnapshot;
    private bool _disposed;
    private bool _started;
    private ActivityLog _activityLog;
    private PlayStatsLog _playStatsLog;
    private string _activitySessionKey;
    /// <summary>
    /// These toggles are set from other threads and read on the stepping thread, hence volatile.
    /// </summary>
    private volatile bool _activityLoggingEnabled = true;
    private volatile bool _recordPlayStatsEnabled;
    private volatile string _playStatsFolder;

    /// <summary>
    /// Folder that the current _playStatsLog was opened for. EnsurePlayStatsLog compares it with
    /// _playStatsFolder to tell when to reopen.
    /// </summary>
    private string _playStatsLogFolder;

    public bool ActivityLoggingEnabled
    {
        get => _activityLoggingEnabled;
        set => _activityLoggingEnabled = value;
    }

    public bool RecordPlayStatsEnabled
    {
        get => _recordPlayStatsEnabled;
        set => _recordPlayStatsEnabled = value;
    }

    public string PlayStatsFolder
    {
        get => _playStatsFolder;
        // Blank input is stored as null, which makes EnsurePlayStatsLog close any open log and
        // return null.
        set => _playStatsFolder = string.IsNullOrWhiteSpace(value) ? null : value;
    }

    /// <summary>
    /// Totals as of the last logged game. RecordActivityGame subtracts them from the fresh
    /// accounting snapshot to get per-game figures.
    /// </summary>
    private int _lastLoggedGamesPlayed;
    private long _lastWinningsPence;
    private long _lastCashInPence;
    private long _lastCoinsAccepted;
    private long _lastCoinsRefused;
    private long _lastCoinsDispensed;

    /// <summary>
    /// After this reset, the next game row's deltas are measured from zero, matching accounting
    /// whose session was just cleared.
    /// </summary>
    private void ResetActivityTracking()
    {
        _lastLoggedGamesPlayed = 0;
        _lastWinningsPence = 0;
        _lastCashInPence = 0;
        _lastCoinsAccepted = 0;
        _lastCoinsRefused = 0;
        _lastCoinsDispensed = 0;
    }

    /// <summary>
    /// The session key is the layout id, or the ROM digest when there is none. If the same key is
    /// already open, the log is kept as it is. An empty key leaves no log open. An I/O or access
    /// failure leaves _activityLog null but keeps the key, so RecordActivityGame can still feed the
    /// play-stats log.
    /// </summary>
    private void OpenActivitySession()
    {
        var sessionKey = _profile.LayoutId ?? _profile.RomSha256;
        if (_activityLog is not null && string.Equals(_activitySessionKey, sessionKey, StringComparison.Ordinal))
        { return; }

        CloseActivitySession();
        if (sessionKey.Length == 0) { return; }
        _activitySessionKey = sessionKey;
        try
        {
            _activityLog = new ActivityLog(Path.Combine(PfmeStorage.LogsDirectory, "activity.db"),
                _profile.LayoutId, _profile.Name, _profile.RomSha256, IsScratchSession);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _activityLog = null;
        }
    }

    /// <summary>
    /// Reopens the log only when the folder changes, compared case-insensitively. A null folder
    /// disposes any open log and returns null. Each new log is stamped with the local time at which
    /// it was opened.
    /// </summary>
    private PlayStatsLog EnsurePlayStatsLog()
    {
        var folder = _playStatsFolder;
        if (_playStatsLog is not null && string.Equals(_playStatsLogFolder, folder, StringComparison.OrdinalIgnoreCase))
        { return _playStatsLog; }

        // An IOException while closing the old log is ignored so that the new folder still opens.
        try { _playStatsLog?.Dispose(); } catch (IOException) { }
        _playStatsLog = folder is null ? null : new PlayStatsLog(_profile.Name, folder, DateTime.Now);
        _playStatsLogFolder = folder;
        return _playStatsLog;
    }

    /// <summary>
    /// Disposes both logs and clears their keys, so the next OpenActivitySession or
    /// EnsurePlayStatsLog starts fresh.
    /// </summary>
    private void CloseActivitySession()
    {
        try { _activityLog?.Dispose(); } catch (IOException) { }
        _activityLog = null;
        _activitySessionKey = null;
        try { _playStatsLog?.Dispose(); } catch (IOException) { }
        _playStatsLog = null;
        _playStatsLogFolder = null;
    }

    /// <summary>
    /// Writes one row per completed game. It returns early when there is no accounting, no session,
    /// or no sink that could take the row, and it acts only when GamesPlayed has changed since the
    /// last call.
    /// </summary>
    private void RecordActivityGame(Sellaren.Core.Boards.Pluto6.Pluto6Machine machine)
    {
        if (_accounting is null || _activitySessionKey is null ||
            (_activityLog is null && (!_recordPlayStatsEnabled || _playStatsFolder is null)))
        { return; }
        var games = _accounting.GamesPlayed;
        if (games == _lastLoggedGamesPlayed) { return; }
        _lastLoggedGamesPlayed = games;
        // Win, cash-in and coin figures are deltas since the previous row. Credit, bank and stake
        // are current values. Cycles / 40,000 turns board cycles into milliseconds, so 80,000,000
        // cycles is written as 2000. Reel positions are joined with commas, for example "12,40,7".
        var snap = _accounting.Capture();
        var row = new ActivityLog.GameRow(games, machine.Cpu.Cycles / 40_000,
            snap.StakePence,
            (int)(snap.WinningsPence - _lastWinningsPence),
            (int)(snap.CashInPence - _lastCashInPence),
            snap.CreditPence, snap.BankPence,
            snap.CoinsAccepted - _lastCoinsAccepted,
            snap.CoinsRefused - _lastCoinsRefused,
            snap.CoinsDispensed - _lastCoinsDispensed,
            string.Join(',', machine.Bus.Fpga.Reels.Select(reel => reel.Position)),
            snap.TargetPercent);
        // Baselines move on even when both switches are off, so turning logging on later does not
        // produce one row that carries all the skipped games.
        _lastWinningsPence = snap.WinningsPence;
        _lastCashInPence = snap.CashInPence;
        _lastCoinsAccepted = snap.CoinsAccepted;
        _lastCoinsRefused = snap.CoinsRefused;
        _lastCoinsDispensed = snap.CoinsDispensed;
        if (_activityLoggingEnabled) { _activityLog?.LogGame(in row); }
        if (_recordPlayStatsEnabled) { EnsurePlayStatsLog()?.EmitGame(in row); }
    }

    internal CabinetProfile Profile => _profile;

    /// <summary>
    /// Sorted board numbers with captions. A single board is captioned with the machine name.
    /// Otherwise the host is "Top box" only when it has no declared seat, and every other board,
    /// the host included when seated, is numbered in ascending order. With host 0 unseated and
    /// stations 1 to 3 the result is Top box, Station 1, 2, 3. With a declared seat it is Station 1
    /// to 4.
    /// </summary>
    public IReadOnlyList<(int Board, string Caption)> DescribeBoards()
    {
        var profile = _profile;
        var boards = new List<int> { profile.HostBoardNumber };
        boards.AddRange(profile.Stations.Select(station => station.Board));
        boards.Sort();
        if (boards.Count == 1)
        { return new[] { (boards[0], profile.Name) }; }

        var top = profile.HostBoardSeat is null ? profile.HostBoardNumber : (int?)null;
        var station = 0;
        var captions = new List<(int, string)>(boards.Count);
        foreach (var board in boards)
        {
            captions.Add(board == top
                ? (board, "Top box")
                : (board, $"Station {++station}"));
        }

        return captions;
    }

    public IReadOnlyList<int> PlayerStationBoards
        => _profile.Stations.Select(station => station.Board).Order().ToArray();

    /// <summary>
    /// The host is always listed as board 0 here, followed by the stations in board order.
    /// </summary>
    public IReadOnlyList<(int Board, string CompactFlashRoot)> BoardCards
    {
        get
        {
            var cards = new List<(int, string)> { (0, _profile.CompactFlashRoot) };
            cards.AddRange(_profile.Stations.OrderBy(station => station.Board)
                .Select(station => (station.Board, station.CompactFlashRoot)));
            return cards;
        }
    }
    /// <summary>
    /// Per-board baselines for channel logging. They are rebuilt by ResetChannelLogging at each
    /// power-up and only touched on the stepping thread.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<int, ChannelLoggingBoardState> _channelLogStates = new System.Collections.Generic.Dictionary<int, ChannelLoggingBoardState>();

    private void ResetChannelLogging(RunningCabinet cabinet)
    {
        _channelLogStates.Clear();
        AddChannelLogState(0, cabinet.Master);
        foreach (var (board, machine) in cabinet.Stations)
        { AddChannelLogState(board, machine); }
    }

    /// <summary>
    /// Each reel array is sized to the board's reel count, so RecordReelSignals can index by reel
    /// position in the list.
    /// </summary>
    private void AddChannelLogState(int board, Sellaren.Core.Boards.Pluto6.Pluto6Machine machine)
    {
        var reelCount = machine.Bus.Fpga.Reels.Count;
        _channelLogStates[board] = new ChannelLoggingBoardState
        {
            ReelStepCounts = new long[reelCount],
            ReelLastMoveCycles = new long[reelCount],
            ReelMoving = new bool[reelCount],
            ReelPositions = new int[reelCount],
        };
    }

    private void RecordChannelSignals(RunningCabinet cabinet)
    {
        RecordBoardSignals(0, cabinet.Master);
        foreach (var (board, machine) in cabinet.Stations)
        { RecordBoardSignals(board, machine); }
    }

    /// <summary>
    /// Last captured video frames per board, with the Environment.TickCount64 value at capture.
    /// VideoFramesFor uses this to limit captures to one per VideoFrameIntervalMs.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<int, (long RefreshedTicks, Sellaren.Core.Boards.Pluto6.Devices.CalypsoFrame[] Frames)> _videoFrames = new System.Collections.Generic.Dictionary<int, (long RefreshedTicks, Sellaren.Core.Boards.Pluto6.Devices.CalypsoFrame[] Frames)>();

    /// <summary>
    /// Holds commands that arrive when no cabinet is running, or when there is no host.
    /// DrainCommands empties it at the start of every pass.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentQueue<Action<RunningCabinet>> _commands = new System.Collections.Concurrent.ConcurrentQueue<Action<RunningCabinet>>();
    /// <summary>
    /// Station commissioning drivers are removed once they can retire. Configurators and seat
    /// numbers are filled by BuildRunningCabinet for each power-up.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<int, Sellaren.Core.Boards.Pluto6.CommissioningDriver> _stationCommissioning = new System.Collections.Generic.Dictionary<int, Sellaren.Core.Boards.Pluto6.CommissioningDriver>();
    private readonly System.Collections.Generic.Dictionary<int, Sellaren.Core.Boards.Pluto6.WallConfiguratorSchedule> _stationConfigurators = new System.Collections.Generic.Dictionary<int, Sellaren.Core.Boards.Pluto6.WallConfiguratorSchedule>();
    private readonly System.Collections.Generic.Dictionary<int, int> _stationSeats = new System.Collections.Generic.Dictionary<int, int>();
    private Sellaren.Core.Boards.Pluto6.CommissioningDriver _commissioning;
    private volatile Sellaren.Core.Boards.Pluto6.Devices.StandInMaster _standIn;
    private volatile int _volume = 100;
    private volatile bool _machineSoundsEnabled = true;

    private volatile int _machineSoundsVolume = 50;

    /// <summary>
    /// Guarded by _gameRewindLock, because RewindFrames and RewindTo run on other threads while the
    /// stepping thread captures frames.
    /// </summary>
    private readonly Sellaren.Core.Boards.Pluto6.State.Pluto6RewindBuffer _gameRewind
        = new Sellaren.Core.Boards.Pluto6.State.Pluto6RewindBuffer(20, 32 * 1024 * 1024);

    private readonly object _gameRewindLock = new();

    private string _lastDisplayMessage;
    private volatile bool _muted;
    private volatile bool _autoplay;
    private volatile bool _autoplayActivationPending;
    private readonly object _autoplayOptionsLock = new();
    /// <summary>
    /// The execution engine is stored as an int so that it can be volatile. The Engine property
    /// casts it to and from the enum.
    /// </summary>
    private volatile int _engine;

    /// <summary>
    /// Creates a board's mixer lazily at the codec's sample rate, or at 32,000 Hz if no rate is
    /// known yet, with two channels and the current volume as a 0 to 1 fraction. Once created, the
    /// mixer is reused by later calls, including after a restart.
    /// </summary>
    internal Sellaren.Core.Sound.MachineSoundMixer MachineSounds(int board)
    {
        lock (_machineSoundsGate)
        {
            if (!_machineSounds.TryGetValue(board, out var mixer))
            {
                mixer = new Sellaren.Core.Sound.MachineSoundMixer(
                    _audioSampleRateHz > 0 ? _audioSampleRateHz : 32_000, 2, _machineSoundsVolume / 100f, true);
                _machineSounds[board] = mixer;
            }
            return mixer;
        }
    }

    public int AudioRateHz => _audioSampleRateHz;

    public bool PauseAutoplayDuringTopFeature { get; set; } = true;

    /// <summary>
    /// Board number meaning every board, as understood by Addressed.
    /// </summary>
    public const int AllBoards = -1;
    private readonly Sellaren.Core.Boards.Pluto6.Audio.AudioClockGate _audioClock = new();
    /// <summary>
    /// Only the boards switched off are stored, so any board not in the set, including one never
    /// mentioned, counts as autoplay on.
    /// </summary>
    private readonly System.Collections.Generic.HashSet<int> _autoplayOffBoards = new System.Collections.Generic.HashSet<int>();
    private readonly object _autoplayBoardsLock = new();
    public bool IsAutoplayOn(int board)
    { lock (_autoplayBoardsLock) { return !_autoplayOffBoards.Contains(board); } }

    public void SetAutoplay(int board, bool on)
    {
        lock (_autoplayBoardsLock)
        {
            if (on) { _autoplayOffBoards.Remove(board); }
            else { _autoplayOffBoards.Add(board); }
        }
    }

    public IReadOnlyList<int> AutoplayOffBoards
    {
        get { lock (_autoplayBoardsLock) { return _autoplayOffBoards.ToArray(); } }
    }

    /// <summary>
    /// Replaces the whole set. A null sequence throws before the lock is taken.
    /// </summary>
    public void RestoreAutoplayOffBoards(System.Collections.Generic.IEnumerable<int> boards)
    {
        System.ArgumentNullException.ThrowIfNull(boards);
        lock (_autoplayBoardsLock)
        {
            _autoplayOffBoards.Clear();
            foreach (var b in boards) { _autoplayOffBoards.Add(b); }
        }
    }

    private readonly System.Collections.Generic.List<Sellaren.Core.Boards.Pluto6.Audio.WaveOutAudioSink> _audioSinks = new System.Collections.Generic.List<Sellaren.Core.Boards.Pluto6.Audio.WaveOutAudioSink>();
    private readonly System.Collections.Generic.Dictionary<int, Sellaren.Core.Sound.MachineSoundMixer> _machineSounds = new System.Collections.Generic.Dictionary<int, Sellaren.Core.Sound.MachineSoundMixer>();
    private readonly object _machineSoundsGate = new();
    /// <summary>
    /// Last seen master reel positions. A length that differs from the reel count makes
    /// MasterReelsTurning reseed instead of comparing.
    /// </summary>
    private int[] _masterReelPositions = Array.Empty<int>();
    /// <summary>
    /// long.MinValue / 2 means never. Halving keeps now minus the sentinel from overflowing while
    /// still giving a difference far beyond the 4 second tail, so TopFeatureRunning reads false.
    /// </summary>
    private long _masterReelMovedTicks = long.MinValue / 2;
    private long _slowSinceTicks = long.MinValue / 2;
    /// <summary>
    /// -1 means no pace warning. Otherwise it is the measured speed as a whole percentage of 40
    /// MHz.
    /// </summary>
    private volatile int _pacePercent = -1;
    /// <summary>
    /// One accounting tracker per board, with the master always at board 0, built for each
    /// power-up.
    /// </summary>
    private (int Board, Sellaren.Core.Boards.Pluto6.Soak.CabinetAccounting Accounting)[] _boardAccounting
        = Array.Empty<(int, Sellaren.Core.Boards.Pluto6.Soak.CabinetAccounting)>();
    /// <summary>
    /// Lifetime ledgers with the battery path that names each one's sidecar file.
    /// </summary>
    private (int Board, string BatteryPath, Pluto6LifetimeLedger Ledger)[] _lifetime
        = Array.Empty<(int, string, Pluto6LifetimeLedger)>();
    private IReadOnlyList<Sellaren.Core.Boards.Pluto6.Autoplay.AutoplaySeat> _seats = Array.Empty<Sellaren.Core.Boards.Pluto6.Autoplay.AutoplaySeat>();
    /// <summary>
    /// Autoplay stays paused for 4 seconds after the master last showed a top feature turning.
    /// </summary>
    private static readonly TimeSpan TopFeatureTail = TimeSpan.FromSeconds(4);

    /// <summary>
    /// Accounting for the first autoplay seat. It drives activity rows, rewind boundaries and the
    /// snapshot's session figures.
    /// </summary>
    private Sellaren.Core.Boards.Pluto6.Soak.CabinetAccounting _accounting;
    private int _snapshotsSinceLifetimeSave;
    private Sellaren.Core.Boards.Pluto6.Pluto6Machine _accountedBoard;

    internal static readonly CabinetPacing PaceRules = new()
    {
        ForgiveDebtBeyondMs = MaxThrottleDebtMs,
        UncappedPublishIntervalMs = 100,
    };

    private bool _saveGameStateOnFinish = true;
    private MachineSoundPump _soundPump;

    /// <summary>
    /// Seeds fitments from the profile and publishes a Starting snapshot, so TryGetSnapshot
    /// succeeds even before the first power-up.
    /// </summary>
    internal Pluto6CabinetEngine(CabinetProfile profile, ICabinetFileStore files)
    {
        _profile = profile ?? throw new ArgumentNullException(nameof(profile));
        _files = files ?? throw new ArgumentNullException(nameof(files));
        SeedFitments(profile);
        _publishedSnapshot = EmptySnapshot(CabinetRunState.Starting, "Locating " + profile.Name + "...");
    }

    public bool Muted { get => _muted; set => _muted = value; }
    /// <summary>
    /// These flags come from the attached host and read false when none is attached.
    /// </summary>
    private bool IsPaused => _host?.Paused ?? false;

    private bool IsFast => _host?.Fast ?? false;

    private bool BoardClockTime => _host?.StepsOnBoardClock ?? false;

    public Sellaren.Core.Boards.Pluto6.ExecutionEngine Engine
    {
        get => (Sellaren.Core.Boards.Pluto6.ExecutionEngine)_engine;
        set => _engine = (int)value;
    }

    /// <summary>
    /// A rising edge marks the activation as pending and clears any old stop notice. The next pass
    /// then calls BeginActivation with the current game count, so game limits count from that
    /// moment.
    /// </summary>
    public bool Autoplay
    {
        get => _autoplay;
        set
        {
            if (value && !_autoplay) { _autoplayActivationPending = true; _autoplayStopNotice = null; }
            _autoplay = value;
        }
    }

    private volatile string _autoplayStopNotice;
    public string AutoplayStopNotice => _autoplayStopNotice;

    /// <summary>
    /// A zero or negative limit becomes null, meaning no limit. Values are stored under
    /// _autoplayOptionsLock and pushed to the seat drivers on the stepping thread. AdoptPowerUp
    /// pushes them again to each new set of seats.
    /// </summary>
    public void ConfigureAutoplayOptions(
        int? stopAfterGames,
        long? stopAtDriftPence,
        bool collectBankOnlyAtZeroCredit,
        bool nudgeTrickMethod)
    {
        if (stopAfterGames is <= 0) { stopAfterGames = null; }
        if (stopAtDriftPence is <= 0) { stopAtDriftPence = null; }

        lock (_autoplayOptionsLock)
        {
            _stopAutoplayAfterGames = stopAfterGames;
            _stopAutoplayAtDriftPence = stopAtDriftPence;
            _collectBankOnlyAtZeroCredit = collectBankOnlyAtZeroCredit;
            _nudgeTrickMethod = nudgeTrickMethod;
        }

        Enqueue(_ => ApplyAutoplayOptions());
    }

    /// <summary>
    /// Counts completed games for rewind numbering. CaptureRewindBoundary increments it, and
    /// RewindTo and RestoreMachineState reset it.
    /// </summary>
    private int _rewindBoundaryGameNumber;

    private System.Nullable<int> _stopAutoplayAfterGames;
    private System.Nullable<long> _stopAutoplayAtDriftPence;
    private bool _collectBankOnlyAtZeroCredit;

    private bool _nudgeTrickMethod;

    /// <summary>
    /// When a host is attached, its KeepStateOnClose wins over the local setting.
    /// </summary>
    public bool SaveGameStateOnFinish
    {
        get => _host?.KeepStateOnClose ?? _saveGameStateOnFinish;
        set => _saveGameStateOnFinish = value;
    }

    /// <summary>
    /// Clamped to 0 to 100, so 150 is stored as 100 and -5 as 0.
    /// </summary>
    public int Volume
    {
        get => _volume;
        set => _volume = Math.Clamp(value, 0, 100);
    }

    public bool MachineSoundsEnabled
    {
        get => _machineSoundsEnabled;
        set => _machineSoundsEnabled = value;
    }

    /// <summary>
    /// Also updates every existing mixer, so a setting of 50 gives each mixer a volume of 0.5.
    /// </summary>
    public int MachineSoundsVolume
    {
        get => _machineSoundsVolume;
        set
        {
            var v = Math.Clamp(value, 0, 100);
            _machineSoundsVolume = v;
            lock (_machineSoundsGate)
            { foreach (var mixer in _machineSounds.Values) { mixer.Volume = v / 100f; } }
        }
    }

    internal bool AudioAudible => _audioAudible;

    private volatile bool _audioAudible;

    internal int AudioSampleRateHz => _audioSampleRateHz;

    private volatile int _audioSampleRateHz;

    private Sellaren.Core.Diagnostics.PacingStallLog _pacingLog;

    public string LastRamDumpPath => _lastRamDumpPath;

    private volatile string _lastRamDumpPath;

    public string RomPath => _profile.RomPath;

    public string CompactFlashRoot => _profile.CompactFlashRoot;

    internal string BatterySramPath => _files.Resolve(_profile.BatteryPath);

    internal bool IsScratchSession => _files.IsScratch;
    private string BatteryFile => _profile.BatteryPath;
    private string MachineStateFile => _profile.MachineStatePath;

    /// <summary>
    /// Restart requests only set a flag. RunSlice checks it before the next pass and ends the
    /// power-up through EndPowerUp.
    /// </summary>
    public void RequestReset() => _restartRequest = (int)RestartKind.PowerCycle;

    public void RequestRamClear() => _restartRequest = (int)RestartKind.ClearRam;

    /// <summary>
    /// Runs on the stepping thread, so accounting is not cleared in the middle of a pass.
    /// </summary>
    public void ClearSessionStats()
        => Enqueue(_ => ClearAllSessionAccounting());

    private void ClearAllSessionAccounting()
    {
        foreach (var entry in _boardAccounting) { entry.Accounting.ClearSession(); }
        ResetActivityTracking();
    }

    internal bool IsLinkedCabinet => _profile.Stations.Count > 0;

    /// <summary>
    /// Null when no cabinet is running. Only the master's battery is exported.
    /// </summary>
    public byte[] CaptureBatteryImage()
        => _running?.Cabinet.Master.Bus.ExportBatterySram();

    /// <summary>
    /// False before a cabinet runs, or while the master still needs commissioning, because such a
    /// battery holds only factory defaults.
    /// </summary>
    public bool BatteryWorthSaving
    {
        get
        {
            var powerUp = _running;
            return powerUp is not null && !RequiresCommissioning(powerUp.Cabinet.Master);
        }
    }

    /// <summary>
    /// Serialises the master board only. An empty array means no cabinet is running.
    /// </summary>
    public byte[] CaptureMachineState()
    {
        var powerUp = _running;
        if (powerUp is null) { return Array.Empty<byte>(); }
        using var stream = new MemoryStream();
        Sellaren.Core.Boards.Pluto6.State.Pluto6SaveState.Save(powerUp.Cabinet.Master, stream);
        return stream.ToArray();
    }

    public IReadOnlyList<Sellaren.Core.Boards.Pluto6.State.GameRewindFrame> RewindFrames
    {
        get
        {
            lock (_gameRewindLock)
            { return _gameRewind.FramesNewestFirst; }
        }
    }

    /// <summary>
    /// Returns null on success, otherwise a message. Linked cabinets are refused. After restoring
    /// frame N the counter is set to N + 1, so the next completed game raises it to N + 2 and
    /// captures a frame numbered N + 1, continuing the sequence.
    /// </summary>
    public string RewindTo(long frameId)
    {
        var powerUp = _running;
        if (powerUp is null) { return PoweringUp; }
        var cabinet = powerUp.Cabinet;
        if (cabinet.Stations.Count > 0)
        { return "Rewind is unavailable on linked cabinets because four boards with deferred link delivery cannot be snapshotted at one boundary safely."; }

        try
        {
            lock (_gameRewindLock)
            {
                var frame = _gameRewind.Restore(cabinet.Master, frameId);
                _rewindBoundaryGameNumber = frame.GameNumber + 1;
            }
        }
        catch (Exception ex) when (ex is Sellaren.Core.State.StateFormatException or ArgumentException)
        { return ex.Message; }

        // Buffered audio from the abandoned timeline is dropped, session figures restart, and a
        // running autoplay is re-armed so its limits count from the restored game.
        cabinet.Master.Bus.AudioCodec.DiscardBuffered();
        ClearAllSessionAccounting();
        if (_autoplay) { _autoplayActivationPending = true; }
        return null;
    }

    /// <summary>
    /// Returns null on success, otherwise a message. Only single-board cabinets are accepted. A
    /// successful restore empties the rewind buffer and resets its counter to 0, in addition to the
    /// same audio, accounting and autoplay steps as RewindTo.
    /// </summary>
    public string RestoreMachineState(ReadOnlySpan<byte> state)
    {
        var powerUp = _running;
        if (powerUp is null) { return PoweringUp; }
        var cabinet = powerUp.Cabinet;
        if (cabinet.Stations.Count > 0)
        { return "A linked cabinet cannot restore a single-board save state."; }

        try
        {
            Sellaren.Core.Boards.Pluto6.State.Pluto6SaveState.Restore(cabinet.Master,
                new MemoryStream(state.ToArray(), writable: false));
        }
        catch (Sellaren.Core.State.StateFormatException ex)
        { return ex.Message; }

        cabinet.Master.Bus.AudioCodec.DiscardBuffered();
        ClearAllSessionAccounting();
        lock (_gameRewindLock)
        {
            _gameRewind.Clear();
            _rewindBoundaryGameNumber = 0;
        }
        if (_autoplay) { _autoplayActivationPending = true; }
        return null;
    }

    /// <summary>
    /// The image is kept until EndPowerUp. RestorePendingBattery then writes it to the battery
    /// file, and the next PrepareSlice loads it into the rebuilt board.
    /// </summary>
    public void RestoreBatteryImage(ReadOnlySpan<byte> image)
    {
        _pendingBatteryRestore = image.ToArray();
        _restartRequest = (int)RestartKind.RestoreBattery;
    }

    private volatile byte[] _pendingBatteryRestore;

    public string LastSnapshotResult => _lastSnapshotResult;

    private volatile string _lastSnapshotResult;

    /// <summary>
    /// Runs on the stepping thread. The master's battery goes to ram-&lt;timestamp&gt;.bin and each
    /// station's to ram-&lt;timestamp&gt;-b&lt;board&gt;.bin, with the timestamp taken to the
    /// second. On an I/O or access error, LastRamDumpPath carries the failure text instead of a
    /// path.
    /// </summary>
    public void RequestRamDump()
        => Enqueue(cabinet =>
        {
            try
            {
                var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
                var path = Path.Combine(PfmeStorage.DataDirectory, "ram-" + stamp + ".bin");
                File.WriteAllBytes(path, cabinet.Master.Bus.ExportBatterySram());
                foreach (var (board, machine) in cabinet.Stations)
                { File.WriteAllBytes(Path.Combine(PfmeStorage.DataDirectory,
                    $"ram-{stamp}-b{board}.bin"), machine.Bus.ExportBatterySram()); }
                _lastRamDumpPath = path;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _lastRamDumpPath = "RAM dump failed: " + ex.Message;
            }
        });

    /// <summary>
    /// Throws if disposed, if already started, or if no host is attached. The sound pump is created
    /// only once these checks pass.
    /// </summary>
    public void Start()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_started) { throw new InvalidOperationException("The PFME engine host has already started."); }
        if (_host is null) { throw new InvalidOperationException("The Pluto 6 engine is stepped by a host; attach one before starting it."); }
        _started = true;
        _soundPump = new MachineSoundPump(this);
    }

    public bool TryGetSnapshot(out Pluto6CabinetSnapshot snapshot)
    {
        snapshot = Volatile.Read(ref _publishedSnapshot);
        return snapshot is not null;
    }

    /// <summary>
    /// A delay becomes board cycles: 250 ms is 10,000,000 cycles after the board's current cycle. A
    /// board that has no input of this name is skipped. checked makes an overflowing due time throw
    /// on the stepping thread instead of wrapping.
    /// </summary>
    public void SetInputState(string name, bool down, int delayMs = 0, int board = 0)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(delayMs);
        // The wires run at the board clock, never wall time.
        var delayCycles = (long)delayMs * (ClockHz / 1000);
        Enqueue(cabinet =>
        {
            foreach (var machine in Addressed(cabinet, board))
            {
                var input = machine.Bus.Fpga.TryInput(name);
                if (input is null) { continue; }
                machine.ScheduleInput(new Sellaren.Core.Boards.Pluto6.ScheduledInputEvent(
                    checked(machine.Cpu.Cycles + delayCycles), input.Name, down));
            }
        });
    }

    /// <summary>Drives one named line at the FPGA even though the board catalogue calls it unclaimed,
    /// registering it as claimed for that board first if the catalogue does not.</summary>
    public void SetClaimedLineState(string line, bool down, int board)
    {
        ArgumentNullException.ThrowIfNull(line);
        // A line unknown to the cabinet input catalogue is ignored without queuing anything.
        if (Sellaren.Core.Boards.Pluto6.Devices.CabinetInputCatalog.TryGet(line) is null) { return; }
        Enqueue(cabinet =>
        {
            foreach (var machine in Addressed(cabinet, board))
            {
                var fpga = machine.Bus.Fpga;
                // The line is added to the board's catalogue before fpga.Input resolves it, and
                // the change is scheduled at the current cycle, so it takes effect on the next
                // step.
                fpga.InputCatalog = Sellaren.Core.Boards.Pluto6.Devices.CabinetInputCatalog.WithLines(
                    fpga.InputCatalog, new[] { line });
                machine.ScheduleInput(new Sellaren.Core.Boards.Pluto6.ScheduledInputEvent(
                    machine.Cpu.Cycles, fpga.Input(line).Name, down));
            }
        });
    }

    /// <summary>
    /// For a specific board, yields that board or nothing, since TryForBoard returns false for an
    /// unknown number. For AllBoards, yields the master first and then each station in list order.
    /// </summary>
    private static IEnumerable<Sellaren.Core.Boards.Pluto6.Pluto6Machine> Addressed(RunningCabinet cabinet, int board)
    {
        if (board != AllBoards)
        {
            if (cabinet.TryForBoard(board, out var machine)) { yield return machine; }
            yield break;
        }
        yield return cabinet.Master;
        foreach (var (_, station) in cabinet.Stations) { yield return station; }
    }

    /// <summary>
    /// The name is resolved on the caller's thread. On each addressed board the press is due at the
    /// current cycle and the release 4,800,000 cycles later with the default 120 ms.
    /// </summary>
    public void PulseInput(string name, int durationMs = DefaultInputPulseMs, int board = 0)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(durationMs);
        var definition = Sellaren.Core.Boards.Pluto6.Devices.CabinetInputCatalog.Get(name);
        Enqueue(cabinet =>
        {
            foreach (var machine in Addressed(cabinet, board))
            {
                // Cycle-anchored on the board clock, like SetInputState: a wall-clock release
                // outruns the loop and leaves the input held.
                var now = machine.Cpu.Cycles;
                machine.ScheduleInput(new Sellaren.Core.Boards.Pluto6.ScheduledInputEvent(now, definition.Name, true));
                machine.ScheduleInput(new Sellaren.Core.Boards.Pluto6.ScheduledInputEvent(
                    checked(now + (long)durationMs * (ClockHz / 1000)), definition.Name, false));
            }
        });
    }

    /// <summary>
    /// Coin and note injections for a board number that is not running are dropped.
    /// </summary>
    public void InjectCoin(byte creditCode, int board = 0)
        => Enqueue(cabinet =>
        {
            if (cabinet.TryForBoard(board, out var machine))
            { machine.Bus.Mbar.CoinAcceptor.InjectCoin(creditCode, 1); }
        });

    public void InjectCoinWorth(int pence, int board = 0)
        => Enqueue(cabinet =>
        {
            if (cabinet.TryForBoard(board, out var machine))
            { machine.Bus.Mbar.CoinAcceptor.InjectCoinWorth(pence, 1); }
        });

    public void InjectNoteWorth(int pence, int board = 0)
        => Enqueue(cabinet =>
        {
            if (cabinet.TryForBoard(board, out var machine))
            { machine.Bus.Mbar.NoteAcceptor.InjectNoteWorth(pence); }
        });

    /// <summary>
    /// Sets _closing first, so a PrepareSlice already in progress discards its build. Stops the
    /// sound pump, then ends the running cabinet while holding the host's SyncRoot, and only then
    /// closes audio and logs.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) { return; }
        _closing = true;
        _soundPump?.Dispose();
        _soundPump = null;
        var host = _host;
        if (host is not null)
        { lock (host.SyncRoot) { StopRunning(); } }
        CloseAudio();
        CloseActivitySession();
        _disposed = true;
    }

    private Sellaren.Core.Boards.Pluto6.Memory.S19Image _image;
    /// <summary>
    /// _running is the cabinet being stepped. _prepared is a built cabinet waiting for RunSlice to
    /// adopt it. At most one of each exists.
    /// </summary>
    private PowerUp _running;
    private PowerUp _prepared;
    /// <summary>
    /// Once set, PrepareSlice only sleeps and RunSlice finds nothing to run.
    /// </summary>
    private volatile bool _failed;
    private volatile bool _closing;

    /// <summary>
    /// Builds the master from the host fitment, with the plugs recorded for this program as the
    /// fallback. A single-board cabinet first tries to resume a saved machine state. Otherwise it
    /// restores peripheral memory, EEPROM and battery, and starts commissioning when the battery
    /// cannot be used. Stations and link wiring are added by BuildRunningCabinet and BuildLink.
    /// </summary>
    private PowerUp BuildPowerUp(Sellaren.Core.Boards.Pluto6.Memory.S19Image image, string compactFlashRoot)
    {
        var profile = _profile;
        var linked = profile.Stations.Count > 0;
        var engineName = Engine.ToString().ToLowerInvariant();
        Pluto6EngineLogs.Current.Write(Pluto6LogChannel.Errors, "engine: " + engineName);
        Pluto6EngineLogs.Current.SetEngine(engineName);
        var community = Sellaren.Core.Boards.Pluto6.Devices.CommunityFitment.For(image, linked);
        var wiring = community.Wiring;
        Sellaren.Core.Boards.Pluto6.Pluto6Machine Build()
        {
            var fitment = FitmentFor(profile.HostBoardNumber);
            var built = new Sellaren.Core.Boards.Pluto6.Pluto6Machine(image, compactFlashRoot,
                Sellaren.Core.Boards.Pluto6.Storage.FatFileSystemType.Fat12,
                true, false, null,
                Sellaren.Layout.Boards.Pluto6.Format.PlugFitmentResolver.Plugs(fitment,
                    Sellaren.Core.Boards.Pluto6.CabinetPlugs.RecordedForProgram(image.Sha256, null)),
                wiring.Uart1,
                Sellaren.Layout.Boards.Pluto6.Format.PlugFitmentResolver.Dils(fitment),
                wiring.Uart2, null,
                StrapFrom(fitment),
                profile.HostBoardSeat ?? fitment?.Terminal,
                Sellaren.Core.Boards.Pluto6.Devices.CabinetCoinAcceptorCatalog.ById(fitment?.CoinAcceptor),
                Sellaren.Core.Boards.Pluto6.Devices.CabinetNoteAcceptorCatalog.ById(fitment?.NoteAcceptor),
                Sellaren.Core.Boards.Pluto6.Devices.CabinetNoteAcceptorCatalog.FittedFromStored(fitment?.NoteAcceptor),
                fitment?.HeldLines, fitment?.ReleasedLines);
            // The terminal id plug nibble takes the fitment's terminal first and the declared host
            // seat second.
            if ((fitment?.Terminal ?? profile.HostBoardSeat) is { } terminal)
            { built.Bus.Fpga.TerminalIdPlugNibble = Sellaren.Core.Boards.Pluto6.Devices.PlutoFpga.PlugNibbleForTerminal(terminal); }
            built.Engine = Engine;
            return built;
        }

        var machine = Build();
        Sellaren.Core.Boards.Pluto6.CommissioningDriver commissioning = null;
        // Resume is attempted only for a single board. When the saved state cannot be used,
        // TryResumeMachine returns a freshly built machine, so the cold start below begins from a
        // machine the failed restore never touched.
        var resumed = !linked && TryResumeMachine(machine, Build, out machine);
        if (!resumed)
        {
            var peripheral = _files.Read(Sellaren.Core.Boards.Pluto6.State.PeripheralMemoryStore.PathBeside(BatteryFile));
            if (peripheral is not null) { Sellaren.Core.Boards.Pluto6.State.PeripheralMemoryStore.TryRestore(machine, new MemoryStream(peripheral, writable: false)); }
            var eeprom = _files.Read(Sellaren.Core.Boards.Pluto6.State.BoardEepromStore.PathBeside(BatteryFile));
            if (eeprom is not null) { Sellaren.Core.Boards.Pluto6.State.BoardEepromStore.TryRestore(machine, new MemoryStream(eeprom, writable: false)); }
        }
        // No usable battery means commissioning is needed. The exception is a linked master with
        // no declared seat that LinkedMasterPreparation readies for a power cycle.
        if (!resumed && !TryRestoreBatterySram(machine))
        {
            if (!(linked && profile.HostBoardSeat is null
                  && Sellaren.Core.Boards.Pluto6.LinkedMasterPreparation.PrepareForPowerCycle(machine, profile.DoorRestsClosedCircuit)))
            { commissioning = new Sellaren.Core.Boards.Pluto6.CommissioningDriver(); }
        }

        // With a door that rests on a closed circuit, the service door is scheduled as locked at
        // the current cycle, so the board starts with it shut.
        if (profile.DoorRestsClosedCircuit)
        { machine.ScheduleDoorState(machine.Cpu.Cycles, "serv-door", Sellaren.Core.Boards.Pluto6.DoorState.Locked); }
        // Only a single-board cabinet attaches the community bank. RunPass then advances it by the
        // cycles of each batch.
        var communityBank = linked ? null : community.Attach(machine);
        var cabinet = BuildRunningCabinet(machine, communityBank);
        return BuildLink(cabinet, commissioning);
    }

    /// <summary>
    /// Installs a built power-up for stepping. The order matters: seats are built before options
    /// are applied, accounting before AccountingForBoard, and channel logging state before anything
    /// records into it. OpenAudio also sets the sample rate that later mixers use. The accounted
    /// board is the first seat: the master alone, or the first station in the cabinet's list. Ends
    /// by publishing a snapshot.
    /// </summary>
    private void AdoptPowerUp(PowerUp powerUp)
    {
        var cabinet = powerUp.Cabinet;
        var loop = powerUp.Loop = new LoopState(cabinet.Master.Cpu.Cycles);
        _commissioning = powerUp.Commissioning;
        _slowSinceTicks = long.MinValue / 2;
        _standIn = powerUp.StandIn;
        _boardFitments = DescribeBoardFitments(cabinet);
        _seats = BuildAutoplaySeats(cabinet);
        ApplyAutoplayOptions();
        lock (_gameRewindLock)
        {
            _gameRewind.Clear();
            _rewindBoundaryGameNumber = 0;
        }
        _autoplayActivationPending = _autoplay;
        _accountedBoard = _seats[0].Machine;
        _boardAccounting = BuildBoardAccounting(cabinet);
        _accounting = AccountingForBoard(_seats[0].Board);
        _lifetime = BuildLifetimeLedgers(cabinet);
        _snapshotsSinceLifetimeSave = 0;
        ResetActivityTracking();
        ResetChannelLogging(cabinet);
        OpenActivitySession();
        OpenAudio(cabinet);
        _pacingLog = new Sellaren.Core.Diagnostics.PacingStallLog(
            Path.Combine(PfmeStorage.LogsDirectory, "audio-host.log"),
            $"machine loop, engine: {Engine.ToString().ToLowerInvariant()}, " +
            $"boards={1 + cabinet.Stations.Count}", ClockHz);
        PublishSnapshot(cabinet, loop.BootComplete, loop.MeasuredMhz, loop.ReelFailureLoopBaseline);
    }

    /// <summary>
    /// Prefers the card program's digest when the record store knows it, and otherwise uses the
    /// digest of the image that actually booted.
    /// </summary>
    internal static string RecordDigest(string bootedSha256, string cardProgramSha256, Sellaren.Core.Boards.Pluto6.Programs.ProgramRecordStore store)
    {
        ArgumentNullException.ThrowIfNull(store);
        if (cardProgramSha256 is not null && cardProgramSha256.Length > 0
            && store.TryGet(cardProgramSha256, out _))
        { return cardProgramSha256; }
        return bootedSha256;
    }

    private IReadOnlyList<CabinetBoardFitment> DescribeBoardFitments(RunningCabinet cabinet)
    {
        var boards = new List<CabinetBoardFitment>
        {
            new(_profile.HostBoardNumber,
                RecordDigest(cabinet.Master.ImageSha256, _profile.CardProgramSha256, Sellaren.Core.Boards.Pluto6.Programs.ProgramRecordStore.Default),
                cabinet.Master.Plugs, cabinet.Master.Dils,
                FitmentFor(_profile.HostBoardNumber)),
        };
        foreach (var (board, machine) in cabinet.Stations)
        {
            boards.Add(new(board, machine.ImageSha256, machine.Plugs, machine.Dils, FitmentFor(board)));
        }
        return boards;
    }

    /// <summary>
    /// A single board gets one seat at board 0 for the master. A linked cabinet gets one seat per
    /// station, and the master is never driven by autoplay.
    /// </summary>
    private static IReadOnlyList<Sellaren.Core.Boards.Pluto6.Autoplay.AutoplaySeat> BuildAutoplaySeats(RunningCabinet cabinet)
        => cabinet.Stations.Count == 0
            ? new[] { new Sellaren.Core.Boards.Pluto6.Autoplay.AutoplaySeat(0, cabinet.Master) }
            : cabinet.Stations
                .Select(station => new Sellaren.Core.Boards.Pluto6.Autoplay.AutoplaySeat(station.Board, station.Machine))
                .ToArray();

    /// <summary>
    /// Options are copied under the lock and applied outside it, so drivers are never touched while
    /// the lock is held.
    /// </summary>
    private void ApplyAutoplayOptions()
    {
        int? after;
        long? atDrift;
        bool collectBankOnly;
        bool nudge;
        lock (_autoplayOptionsLock)
        {
            after = _stopAutoplayAfterGames;
            atDrift = _stopAutoplayAtDriftPence;
            collectBankOnly = _collectBankOnlyAtZeroCredit;
            nudge = _nudgeTrickMethod;
        }
        foreach (var seat in _seats)
        {
            seat.Driver.StopAfterGames = after;
            seat.Driver.StopWhenDriftExceedsPence = atDrift;
            seat.Driver.CollectBankOnlyAtZeroCredit = collectBankOnly;
            seat.Driver.NudgeTrickMethod = nudge;
        }
    }

    /// <summary>
    /// The first completed game only starts the count. From then on each completed game captures a
    /// frame numbered one less than the counter: game 2 captures frame 1, game 3 captures frame 2.
    /// </summary>
    private void CaptureRewindBoundary(
        Sellaren.Core.Boards.Pluto6.Pluto6Machine machine,
        Sellaren.Core.Boards.Pluto6.Soak.CabinetAccountingSnapshot accounting)
    {
        _rewindBoundaryGameNumber++;
        if (_rewindBoundaryGameNumber == 1) { return; }

        lock (_gameRewindLock)
        {
            _gameRewind.Capture(machine, _rewindBoundaryGameNumber - 1, DateTimeOffset.Now,
                accounting.CreditPence, accounting.BankPence);
        }
    }

    /// <summary>
    /// A linked cabinet sums its stations and a single board uses the master. Games are always
    /// summed. If any board has no positive target percentage, the drift is returned as null and
    /// stop-at-drift cannot be judged.
    /// </summary>
    private (int Games, long? DriftPence) CaptureAutoplayProgress(RunningCabinet cabinet)
    {
        var boards = cabinet.Stations.Count != 0
            ? _boardAccounting.Where(entry => entry.Board != 0)
            : _boardAccounting.Where(entry => entry.Board == 0);
        var games = 0;
        long drift = 0;
        var driftKnown = true;
        foreach (var entry in boards)
        {
            var snapshot = entry.Accounting.Capture();
            games += snapshot.GamesPlayed;
            if (snapshot.TargetPercent is not { } target || target <= 0)
            {
                driftKnown = false;
                continue;
            }
            drift += Sellaren.Core.Boards.Pluto6.Soak.CabinetAccountingSnapshot.CalculateDriftPence(
                target, snapshot.StakedPence, snapshot.WinningsPence);
        }
        return (games, driftKnown ? drift : null);
    }

    /// <summary>
    /// Drift is shown in pounds, never below zero: 1234 becomes 12.34 and -250 becomes 0.00. The
    /// tick count after the bar makes each notice distinct even when the same text repeats.
    /// </summary>
    private void StopAutoplay(Sellaren.Core.Boards.Pluto6.Autoplay.AutoplayStopReason reason, int cabinetGames, long? driftPence)
    {
        _autoplay = false;
        _autoplayActivationPending = false;
        var message = reason switch
        {
            Sellaren.Core.Boards.Pluto6.Autoplay.AutoplayStopReason.GameLimit =>
                $"Autoplay stopped after {cabinetGames} cabinet games this activation.",
            Sellaren.Core.Boards.Pluto6.Autoplay.AutoplayStopReason.DriftLimit =>
                $"Autoplay stopped because LIVE drift reached " +
                $"£{Math.Max(0L, driftPence.GetValueOrDefault()) / 100d:F2} behind target.",
            Sellaren.Core.Boards.Pluto6.Autoplay.AutoplayStopReason.Stuck =>
                "Autoplay stopped because the machine looks stuck: no game completed for 60 seconds while it was pressing buttons.",
            _ => throw new ArgumentOutOfRangeException(nameof(reason)),
        };
        _autoplayStopNotice = $"{message}|{Environment.TickCount64}";
    }

    /// <summary>
    /// Each channel's enabled flag is read on every call, so switching a channel on or off takes
    /// effect at the next pass.
    /// </summary>
    private void RecordBoardSignals(int board, Sellaren.Core.Boards.Pluto6.Pluto6Machine machine)
    {
        if (!_channelLogStates.TryGetValue(board, out var state)) { return; }

        RecordGameSignals(board, state, enabled: Pluto6EngineLogs.Current.IsEnabled(Pluto6LogChannel.Game));
        RecordCcTalkSignals(board, machine, state, enabled: Pluto6EngineLogs.Current.IsEnabled(Pluto6LogChannel.CcTalk));
        RecordReelSignals(board, machine, state, enabled: Pluto6EngineLogs.Current.IsEnabled(Pluto6LogChannel.Reels));
        RecordErrorSignals(board, machine, state, enabled: Pluto6EngineLogs.Current.IsEnabled(Pluto6LogChannel.Errors));
    }

    /// <summary>
    /// Until the board is playable, each call only reseeds the baselines, so figures from boot do
    /// not show up as wins or credit changes. Once seeded, each change is logged against the
    /// previous pass, for example credit=100p-&gt;80p.
    /// </summary>
    private void RecordGameSignals(int board, ChannelLoggingBoardState state, bool enabled)
    {
        var accounting = AccountingForBoard(board);
        if (accounting is null) { return; }

        var snapshot = accounting.Capture();
        if (!state.GameSeeded || !snapshot.Playable)
        {
            state.GameSeeded = snapshot.Playable;
            state.GamesPlayed = snapshot.GamesPlayed;
            state.CreditPence = snapshot.CreditPence;
            state.BankPence = snapshot.BankPence;
            state.WinningsPence = snapshot.WinningsPence;
            return;
        }

        if (enabled && snapshot.GamesPlayed > state.GamesPlayed)
        { Pluto6EngineLogs.Current.Write(Pluto6LogChannel.Game, $"board={board} game={snapshot.GamesPlayed} start stake_taken={snapshot.StakePence}p"); }
        if (enabled && snapshot.WinningsPence > state.WinningsPence)
        { Pluto6EngineLogs.Current.Write(Pluto6LogChannel.Game, $"board={board} win={snapshot.WinningsPence - state.WinningsPence}p " +
            $"session_winnings={snapshot.WinningsPence}p"); }
        if (enabled && snapshot.CreditPence != state.CreditPence)
        { Pluto6EngineLogs.Current.Write(Pluto6LogChannel.Game, $"board={board} credit={state.CreditPence}p->{snapshot.CreditPence}p"); }
        if (enabled && snapshot.BankPence != state.BankPence)
        { Pluto6EngineLogs.Current.Write(Pluto6LogChannel.Game, $"board={board} bank={state.BankPence}p->{snapshot.BankPence}p"); }

        state.GamesPlayed = snapshot.GamesPlayed;
        state.CreditPence = snapshot.CreditPence;
        state.BankPence = snapshot.BankPence;
        state.WinningsPence = snapshot.WinningsPence;
    }

    /// <summary>
    /// While the channel is off, the baselines follow the live totals, so switching it on does not
    /// replay earlier traffic.
    /// </summary>
    private static void RecordCcTalkSignals(int board, Sellaren.Core.Boards.Pluto6.Pluto6Machine machine, ChannelLoggingBoardState state, bool enabled)
    {
        var acceptor = machine.Bus.Mbar.CoinAcceptor;
        var hopper = machine.Bus.Mbar.HopperA;
        if (!enabled)
        {
            state.ValidatorExchangeCount = acceptor.TotalExchangeCount;
            state.HopperExchangeCount = hopper.TotalExchangeCount;
            return;
        }

        RecordExchanges(board, "validator", acceptor.TotalExchangeCount, acceptor.Exchanges,
            ref state.ValidatorExchangeCount);
        RecordExchanges(board, "hopper", hopper.TotalExchangeCount, hopper.Exchanges,
            ref state.HopperExchangeCount);
    }

    /// <summary>
    /// The exchange list keeps only the most recent exchanges. With a previous total of 10, a new
    /// total of 25 and 8 entries kept, 7 are reported as skipped and the last 8 are logged. A total
    /// at or below the baseline just resets the baseline.
    /// </summary>
    private static void RecordExchanges(int board, string device, long total,
        IReadOnlyList<Sellaren.Core.Boards.Pluto6.Devices.CcTalkExchange> exchanges, ref long previousTotal)
    {
        if (total <= previousTotal)
        {
            previousTotal = total;
            return;
        }

        var newExchanges = total - previousTotal;
        var kept = (int)Math.Min(newExchanges, exchanges.Count);
        if (newExchanges > kept)
        { Pluto6EngineLogs.Current.Write(Pluto6LogChannel.CcTalk, $"board={board} device={device} exchanges_skipped={newExchanges - kept}"); }
        for (var i = exchanges.Count - kept; i < exchanges.Count; i++)
        {
            var exchange = exchanges[i];
            // Requests of four bytes or fewer are logged with header "?".
            var header = exchange.Request.Length > 3 ? exchange.Request[3].ToString() : "?";
            Pluto6EngineLogs.Current.Write(Pluto6LogChannel.CcTalk,
                $"board={board} device={device} cycle={exchange.Cycle} header={header} " +
                $"request={Convert.ToHexString(exchange.Request)} " +
                $"response={Convert.ToHexString(exchange.Response)}");
        }
        previousTotal = total;
    }

    /// <summary>
    /// A change in step count marks the reel as moving and logs a start with the position last
    /// recorded. A moving reel with no change for ReelStopQuietCycles is logged as stopped. While
    /// logging is off, the position is refreshed on every call, so the next logged start has a
    /// current value.
    /// </summary>
    private static void RecordReelSignals(int board, Sellaren.Core.Boards.Pluto6.Pluto6Machine machine, ChannelLoggingBoardState state, bool enabled)
    {
        var cycles = machine.Cpu.Cycles;
        var reels = machine.Bus.Fpga.Reels;
        for (var i = 0; i < reels.Count; i++)
        {
            var reel = reels[i];
            if (reel.TotalStepCount != state.ReelStepCounts[i])
            {
                if (enabled && !state.ReelMoving[i])
                { Pluto6EngineLogs.Current.Write(Pluto6LogChannel.Reels, $"board={board} reel={reel.Index} start position={state.ReelPositions[i]}"); }
                state.ReelMoving[i] = true;
                state.ReelLastMoveCycles[i] = cycles;
                state.ReelStepCounts[i] = reel.TotalStepCount;
                state.ReelPositions[i] = reel.Position;
            }
            else if (state.ReelMoving[i] && cycles - state.ReelLastMoveCycles[i] >= Pluto6CabinetEngine.ReelStopQuietCycles)
            {
                if (enabled)
                { Pluto6EngineLogs.Current.Write(Pluto6LogChannel.Reels, $"board={board} reel={reel.Index} stop position={reel.Position} " +
                    $"steps={reel.TotalStepCount}"); }
                state.ReelMoving[i] = false;
            }
            if (!enabled) { state.ReelPositions[i] = reel.Position; }
        }
    }

    /// <summary>
    /// Logs only device error captures added since the last count. The startup readout is sampled
    /// only while this channel is on.
    /// </summary>
    private static void RecordErrorSignals(int board, Sellaren.Core.Boards.Pluto6.Pluto6Machine machine, ChannelLoggingBoardState state, bool enabled)
    {
        var captures = machine.DeviceErrorCaptures;
        if (!enabled)
        {
            state.DeviceErrorCount = captures.Count;
            return;
        }

        for (var i = state.DeviceErrorCount; i < captures.Count; i++)
        {
            var capture = captures[i];
            Pluto6EngineLogs.Current.Write(Pluto6LogChannel.Errors,
                $"board={board} device_error={capture.DeviceId} cycle={capture.Cycle} " +
                $"pc=0x{capture.Pc:X8} fault_bitmap=0x{capture.FaultBitmap:X8}");
        }
        state.DeviceErrorCount = captures.Count;
        RecordStartupReadout(board, machine, state);
    }

    /// <summary>
    /// Board time in milliseconds: 200,000,000 cycles is 5000 ms. After 120,000 ms nothing is
    /// logged, and an unchanged trimmed readout is skipped.
    /// </summary>
    private static void RecordStartupReadout(int board, Sellaren.Core.Boards.Pluto6.Pluto6Machine machine, ChannelLoggingBoardState state)
    {
        var millis = machine.Cpu.Cycles / (ClockHz / 1000);
        if (millis > Pluto6CabinetEngine.StartupReadoutWindowMilliseconds) { return; }
        var readout = (machine.Bus.Fpga.Display.Text ?? string.Empty).Trim();
        if (string.Equals(readout, state.LastReadout, StringComparison.Ordinal)) { return; }
        state.LastReadout = readout;
        Pluto6EngineLogs.Current.Write(Pluto6LogChannel.Errors,
            $"board={board} ms={millis} readout=\"{readout}\"");
    }

    /// <summary>
    /// Logs only actions added since the last pass, or just moves the baseline when the error
    /// channel is off.
    /// </summary>
    private void RecordCommissioningActions(int board, Sellaren.Core.Boards.Pluto6.CommissioningDriver driver)
    {
        if (!_channelLogStates.TryGetValue(board, out var state)) { return; }

        var actions = driver.Actions;
        if (!Pluto6EngineLogs.Current.IsEnabled(Pluto6LogChannel.Errors))
        {
            state.CommissioningActionCount = actions.Count;
            return;
        }

        for (var i = state.CommissioningActionCount; i < actions.Count; i++)
        { Pluto6EngineLogs.Current.Write(Pluto6LogChannel.Errors, $"board={board} commissioning {actions[i]}"); }
        state.CommissioningActionCount = actions.Count;
    }

    /// <summary>
    /// Each counter is logged as the increase since the previous pass, for example "press START
    /// x2". Baselines always move on, so switching the channel on does not replay counts.
    /// </summary>
    private void RecordAutoplaySignals(Sellaren.Core.Boards.Pluto6.Autoplay.AutoplaySeat seat)
    {
        if (!_channelLogStates.TryGetValue(seat.Board, out var state)) { return; }

        var enabled = Pluto6EngineLogs.Current.IsEnabled(Pluto6LogChannel.Autoplay);
        var driver = seat.Driver;
        RecordAutoplayCounter(seat.Board, enabled, "press START", driver.StartPresses, ref state.StartPresses);
        RecordAutoplayCounter(seat.Board, enabled, "press NUDGE", driver.NudgePresses, ref state.NudgePresses);
        RecordAutoplayCounter(seat.Board, enabled, "decision nudge to a win", driver.NudgeWinPresses, ref state.NudgeWinPresses);
        RecordAutoplayCounter(seat.Board, enabled, "decision nudge towards a win", driver.NudgePartialPresses, ref state.NudgePartialPresses);
        RecordAutoplayCounter(seat.Board, enabled, "decision nudge without a known reel band", driver.NudgeUnaimedPresses, ref state.NudgeUnaimedPresses);
        RecordAutoplayCounter(seat.Board, enabled, "decision take hold offer", driver.HoldOffersTaken, ref state.HoldOffersTaken);
        RecordAutoplayCounter(seat.Board, enabled, "decision decline hold offer", driver.HoldOffersDeclined, ref state.HoldOffersDeclined);
        RecordAutoplayCounter(seat.Board, enabled, "press HOLD", driver.HoldPresses, ref state.HoldPresses);
        RecordAutoplayCounter(seat.Board, enabled, "hold confirmed", driver.HoldsConfirmed, ref state.HoldsConfirmed);
        RecordAutoplayCounter(seat.Board, enabled, "retry HOLD", driver.HoldRetries, ref state.HoldRetries);
        RecordAutoplayCounter(seat.Board, enabled, "abandon HOLD", driver.HoldsAbandoned, ref state.HoldsAbandoned);
        RecordAutoplayCounter(seat.Board, enabled, "abandon hold offer after reel movement", driver.HoldOffersAbandonedOnMovement, ref state.HoldOffersAbandonedOnMovement);
        RecordAutoplayCounter(seat.Board, enabled, "press CANCEL to collect", driver.CollectPresses, ref state.CollectPresses);
        RecordAutoplayCounter(seat.Board, enabled, "feed validator channel 1", seat.CoinsFed, ref state.CoinsFed);
    }

    private static void RecordAutoplayCounter(int board, bool enabled, string action, int current, ref int previous)
    {
        if (enabled && current > previous) { Pluto6EngineLogs.Current.Write(Pluto6LogChannel.Autoplay, $"board={board} {action} x{current - previous}"); }
        previous = current;
    }

    private static void RecordAutoplayCounter(int board, bool enabled, string action, long current, ref long previous)
    {
        if (enabled && current > previous) { Pluto6EngineLogs.Current.Write(Pluto6LogChannel.Autoplay, $"board={board} {action} x{current - previous}"); }
        previous = current;
    }

    /// <summary>
    /// The master always has an entry at board 0, even in a linked cabinet where it is not an
    /// autoplay seat.
    /// </summary>
    private static (int Board, Sellaren.Core.Boards.Pluto6.Soak.CabinetAccounting Accounting)[] BuildBoardAccounting(RunningCabinet cabinet)
    {
        var seats = new List<(int, Sellaren.Core.Boards.Pluto6.Soak.CabinetAccounting)>(cabinet.Stations.Count + 1)
        {
            (0, new Sellaren.Core.Boards.Pluto6.Soak.CabinetAccounting(cabinet.Master)),
        };
        foreach (var (board, machine) in cabinet.Stations)
        { seats.Add((board, new Sellaren.Core.Boards.Pluto6.Soak.CabinetAccounting(machine))); }
        return seats.ToArray();
    }

    /// <summary>
    /// Each ledger starts from its sidecar file beside the board's battery path. A station from the
    /// profile gets a ledger only if it is part of the running cabinet.
    /// </summary>
    private (int Board, string BatteryPath, Pluto6LifetimeLedger Ledger)[] BuildLifetimeLedgers(RunningCabinet cabinet)
    {
        Pluto6LifetimeLedger OpenLedger(string batteryPath) =>
            new(Sellaren.Core.Boards.Pluto6.Soak.CabinetLifetimeStatsStore.Parse(
                _files.Read(Sellaren.Core.Boards.Pluto6.Soak.CabinetLifetimeStatsStore.SidecarPath(batteryPath))));

        var seats = new List<(int, string, Pluto6LifetimeLedger)>(cabinet.Stations.Count + 1)
        {
            (0, BatteryFile, OpenLedger(BatteryFile)),
        };
        foreach (var station in _profile.Stations)
        {
            var running = cabinet.Stations.Any(running => running.Board == station.Board);
            if (running) { seats.Add((station.Board, station.BatteryPath, OpenLedger(station.BatteryPath))); }
        }
        return seats.ToArray();
    }

    /// <summary>
    /// A board with no ledger gets empty lifetime stats rather than an error.
    /// </summary>
    private Sellaren.Core.Boards.Pluto6.Soak.CabinetLifetimeStats FoldLifetime(int board,
        Sellaren.Core.Boards.Pluto6.Soak.CabinetAccountingSnapshot session)
    {
        foreach (var (entryBoard, _, ledger) in _lifetime)
        { if (entryBoard == board) { return ledger.Fold(session); } }
        return new Sellaren.Core.Boards.Pluto6.Soak.CabinetLifetimeStats();
    }

    /// <summary>
    /// Writes every ledger to its sidecar and resets the publish count that triggers the next save.
    /// </summary>
    private void PersistLifetime()
    {
        foreach (var (_, path, ledger) in _lifetime)
        { _files.Write(Sellaren.Core.Boards.Pluto6.Soak.CabinetLifetimeStatsStore.SidecarPath(path),
            Sellaren.Core.Boards.Pluto6.Soak.CabinetLifetimeStatsStore.Serialize(ledger.Life)); }
        _snapshotsSinceLifetimeSave = 0;
    }

    private Sellaren.Core.Boards.Pluto6.Soak.CabinetAccounting AccountingForBoard(int board)
    {
        foreach (var entry in _boardAccounting)
        { if (entry.Board == board) { return entry.Accounting; } }
        return null;
    }

    /// <summary>
    /// Applies only to linked cabinets with the option on. When the program has a known feature
    /// pointer, a nonzero long at that address means a feature is running. Otherwise movement of
    /// the master reels stands in for it. The result stays true for 4 seconds after the last sign
    /// of turning.
    /// </summary>
    private bool TopFeatureRunning(RunningCabinet cabinet)
    {
        if (!PauseAutoplayDuringTopFeature || cabinet.Stations.Count == 0) { return false; }

        bool turning;
        if (Sellaren.Core.Boards.Pluto6.Devices.CabinetFeatureCatalog.MasterFeaturePointer(cabinet.Master.ImageSha256) is { } pointer)
        { turning = cabinet.Master.Bus.ReadLong(pointer) != 0; }
        else
        { turning = MasterReelsTurning(cabinet); }
        var now = HoldClockMilliseconds(cabinet);
        if (turning) { _masterReelMovedTicks = now; }
        return now - _masterReelMovedTicks < TopFeatureTail.TotalMilliseconds;
    }

    /// <summary>
    /// Board-clock time when the host steps on the board clock, so 400,000,000 cycles is 10,000 ms.
    /// Otherwise wall-clock milliseconds.
    /// </summary>
    private long HoldClockMilliseconds(RunningCabinet cabinet)
        => BoardClockTime ? cabinet.Master.Cpu.Cycles / (ClockHz / 1000) : Environment.TickCount64;

    /// <summary>
    /// The first call, or a change in reel count, only records positions and reports no movement.
    /// While any reel is still homing, the last-moved time is reset to the sentinel and the reels
    /// are reported as not turning.
    /// </summary>
    private bool MasterReelsTurning(RunningCabinet cabinet)
    {
        var reels = cabinet.Master.Bus.Fpga.Reels;
        if (_masterReelPositions.Length != reels.Count)
        {
            _masterReelPositions = new int[reels.Count];
            for (var i = 0; i < reels.Count; i++) { _masterReelPositions[i] = reels[i].Position; }
            return false;
        }
        var moved = false;
        var homed = true;
        for (var i = 0; i < reels.Count; i++)
        {
            homed &= reels[i].HomingComplete;
            if (reels[i].Position == _masterReelPositions[i]) { continue; }
            _masterReelPositions[i] = reels[i].Position;
            moved = true;
        }
        if (!homed) { _masterReelMovedTicks = long.MinValue / 2; return false; }
        return moved;
    }

    /// <summary>
    /// Builds one machine per profile station. Images are cached per path, compared
    /// case-insensitively, so stations sharing a ROM load it once. Each station's plug nibble comes
    /// from its fitment's terminal, or else from the station record. A seat is computed only when
    /// the program carries community code. A station whose battery cannot be restored gets a
    /// commissioning driver.
    /// </summary>
    private RunningCabinet BuildRunningCabinet(Sellaren.Core.Boards.Pluto6.Pluto6Machine master,
        Sellaren.Core.Boards.Pluto6.Devices.CommunityBank bank)
    {
        if (_profile.Stations.Count == 0) { return new RunningCabinet(master, Array.Empty<(int, Sellaren.Core.Boards.Pluto6.Pluto6Machine)>(), bank); }

        var roms = new System.Collections.Generic.Dictionary<string, Sellaren.Core.Boards.Pluto6.Memory.S19Image>(StringComparer.OrdinalIgnoreCase);
        var stations = new List<(int, Sellaren.Core.Boards.Pluto6.Pluto6Machine)>();
        _stationCommissioning.Clear();
        _stationConfigurators.Clear();
        _stationSeats.Clear();
        foreach (var station in _profile.Stations)
        {
            if (!roms.TryGetValue(station.RomPath, out var image))
            {
                image = Sellaren.Core.Boards.Pluto6.Memory.S19Image.Load(station.RomPath);
                roms[station.RomPath] = image;
            }
            var community = Sellaren.Core.Boards.Pluto6.Devices.CommunityFitment.For(image, Sellaren.Core.Boards.Pluto6.Programs.ProgramRole.Station);
            var wiring = community.Wiring;
            var fitment = FitmentFor(station.Board);
            var plugNibble = fitment?.Terminal is { } recorded
                ? Sellaren.Core.Boards.Pluto6.Devices.PlutoFpga.PlugNibbleForTerminal(recorded)
                : station.TerminalIdPlugNibble;
            var board = new Sellaren.Core.Boards.Pluto6.Pluto6Machine(image, station.CompactFlashRoot,
                Sellaren.Core.Boards.Pluto6.Storage.FatFileSystemType.Fat12,
                true, false, null,
                Sellaren.Layout.Boards.Pluto6.Format.PlugFitmentResolver.Plugs(fitment, station.Plugs),
                wiring.Uart1,
                Sellaren.Layout.Boards.Pluto6.Format.PlugFitmentResolver.Dils(fitment),
                wiring.Uart2, null,
                StrapFrom(fitment),
                Sellaren.Core.Boards.Pluto6.Devices.PlutoFpga.TerminalForPlugNibble(plugNibble),
                Sellaren.Core.Boards.Pluto6.Devices.CabinetCoinAcceptorCatalog.ById(fitment?.CoinAcceptor),
                Sellaren.Core.Boards.Pluto6.Devices.CabinetNoteAcceptorCatalog.ById(fitment?.NoteAcceptor),
                Sellaren.Core.Boards.Pluto6.Devices.CabinetNoteAcceptorCatalog.FittedFromStored(fitment?.NoteAcceptor),
                fitment?.HeldLines, fitment?.ReleasedLines);
            board.Engine = Engine;
            board.Bus.Fpga.TerminalIdPlugNibble = plugNibble;
            if (community.CarriesCommunityCode)
            { _stationSeats[station.Board] = Sellaren.Core.Boards.Pluto6.Devices.CommunityFitment.SeatOnALink(
                community.Mined, board.Dils.ToBits(), Sellaren.Core.Boards.Pluto6.Devices.PlutoFpga.TerminalForPlugNibble(plugNibble)); }
            if (!TryRestoreStationBattery(board, station.BatteryPath))
            { _stationCommissioning[station.Board] = new Sellaren.Core.Boards.Pluto6.CommissioningDriver(); }
            _stationConfigurators[station.Board] = new Sellaren.Core.Boards.Pluto6.WallConfiguratorSchedule();
            stations.Add((station.Board, board));
        }
        return new RunningCabinet(master, stations, null);
    }

    /// <summary>
    /// A missing file, or an image that LoadBatterySram rejects with ArgumentException, returns
    /// false, and the caller then commissions the station.
    /// </summary>
    private bool TryRestoreStationBattery(Sellaren.Core.Boards.Pluto6.Pluto6Machine board, string batteryPath)
    {
        try
        {
            var image = _files.Read(batteryPath);
            if (image is not null)
            {
                board.Bus.LoadBatterySram(image);
                return true;
            }
        }
        catch (ArgumentException)
        { }
        return false;
    }

    /// <summary>
    /// A plain stop on a host that suppresses saving writes nothing. Otherwise peripheral memory is
    /// written first, and the restart kind decides the rest. Runs after the cabinet has stopped
    /// stepping.
    /// </summary>
    private void PersistOnExit(RunningCabinet cabinet)
    {
        var master = cabinet.Master;
        if (_restartRequest == (int)RestartKind.None && _host is { SaveSuppressed: true })
        { return; }
        PersistPeripheralMemory(master);
        switch ((RestartKind)_restartRequest)
        {
            // A plain stop saves everything, including the resumable machine state.
            case RestartKind.None:
                PersistMachineState(cabinet);
                PersistBatterySram(master);
                PersistBoardEeprom(master);
                PersistStationBatteries(cabinet);
                PersistLifetime();
                break;
            case RestartKind.PowerCycle:
                _files.Delete(MachineStateFile); // a reset or power cycle is a fresh start, not a resume
                PersistBatterySram(master);
                PersistBoardEeprom(master);
                PersistStationBatteries(cabinet);
                PersistLifetime();
                break;
            // Deletes the machine state, the master's battery, EEPROM, peripheral memory, every
            // station battery and every lifetime sidecar. Dropping the ledgers keeps a later
            // PersistLifetime from writing them back before AdoptPowerUp rebuilds them.
            case RestartKind.ClearRam:
                _files.Delete(MachineStateFile);
                _files.Delete(BatteryFile);
                _files.Delete(Sellaren.Core.Boards.Pluto6.State.BoardEepromStore.PathBeside(BatteryFile));
                _files.Delete(Sellaren.Core.Boards.Pluto6.State.PeripheralMemoryStore.PathBeside(BatteryFile));
                foreach (var station in _profile.Stations)
                { _files.Delete(station.BatteryPath); }
                _files.Delete(Sellaren.Core.Boards.Pluto6.Soak.CabinetLifetimeStatsStore.SidecarPath(BatteryFile));
                foreach (var station in _profile.Stations)
                { _files.Delete(Sellaren.Core.Boards.Pluto6.Soak.CabinetLifetimeStatsStore.SidecarPath(station.BatteryPath)); }
                _lifetime = Array.Empty<(int, string, Pluto6LifetimeLedger)>();
                break;
            // The pending image replaces the master's battery file instead of an export of the
            // current SRAM. The master's EEPROM is not written in this case.
            case RestartKind.RestoreBattery:
                _files.Delete(MachineStateFile);
                RestorePendingBattery();
                PersistStationBatteries(cabinet);
                PersistLifetime();
                break;
        }
    }

    /// <summary>
    /// Writes only stations that are both in the profile and running, each to its own battery path.
    /// </summary>
    private void PersistStationBatteries(RunningCabinet cabinet)
    {
        foreach (var station in _profile.Stations)
        {
            foreach (var (board, machine) in cabinet.Stations)
            { if (board == station.Board) { _files.Write(station.BatteryPath, machine.Bus.ExportBatterySram()); } }
        }
    }

    /// <summary>
    /// Takes and clears the pending image. The result text carries a tick count after the bar, so
    /// repeated results differ.
    /// </summary>
    private void RestorePendingBattery()
    {
        var image = _pendingBatteryRestore;
        _pendingBatteryRestore = null;
        if (image is null) { return; }
        _lastSnapshotResult = _files.Write(BatteryFile, image)
            ? $"Board power-cycled onto the restored battery|{Environment.TickCount64}"
            : $"Battery restore failed: the battery could not be written|{Environment.TickCount64}";
    }

    /// <summary>
    /// Serialises into memory first, so the file store receives the whole image in one Write call.
    /// </summary>
    private bool WriteFile(string ownerPath, Action<Stream> save)
    {
        using var stream = new MemoryStream();
        save(stream);
        return _files.Write(ownerPath, stream.ToArray());
    }

    /// <summary>
    /// Every attached board gets a sink.
    /// </summary>
    private void OpenAudio(RunningCabinet cabinet)
    {
        // The rate is set before any mixer is requested, so newly created mixers use the codec's
        // rate instead of the 32,000 Hz fallback.
        _audioSampleRateHz = cabinet.Master.Bus.AudioCodec.SampleRateHz;
        OpenSink(cabinet.Master.Bus.AudioCodec, MachineSounds(0), "audio.log");
        foreach (var (board, machine) in cabinet.Stations)
        { OpenSink(machine.Bus.AudioCodec, MachineSounds(board), $"audio-b{board}.log"); }
    }

    /// <summary>
    /// Sinks start disabled at the current volume, and RunPass enables them once the gate allows.
    /// If creation fails with one of the listed errors, the board just has no sink.
    /// </summary>
    private void OpenSink(Sellaren.Core.Boards.Pluto6.Audio.PlutoAudioCodec codec, Sellaren.Core.Sound.MachineSoundMixer mechanical, string logName)
    {
        try
        {
            _audioSinks.Add(new Sellaren.Core.Boards.Pluto6.Audio.WaveOutAudioSink(codec, mechanical,
                Path.Combine(PfmeStorage.LogsDirectory, logName),
                "engine: " + (Engine == Sellaren.Core.Boards.Pluto6.ExecutionEngine.Recompiler ? "recompiler" : "interpreter"))
            { Enabled = false, Volume = _volume });
        }
        catch (Exception ex) when (ex is InvalidOperationException or DllNotFoundException
            or IOException or UnauthorizedAccessException)
        { }
    }

    /// <summary>
    /// Stops every mixer and disposes every sink. Clearing the list lets OpenAudio add fresh sinks
    /// on the next power-up.
    /// </summary>
    private void CloseAudio()
    {
        _audioAudible = false;
        lock (_machineSoundsGate) { foreach (var mixer in _machineSounds.Values) { mixer.StopAll(); } }
        foreach (var sink in _audioSinks) { sink.Dispose(); }
        _audioSinks.Clear();
    }

    /// <summary>
    /// On success the restored machine keeps its state, and only audio buffered before the restore
    /// is dropped. On failure the caller gets a new machine from rebuild.
    /// </summary>
    private bool TryResumeMachine(Sellaren.Core.Boards.Pluto6.Pluto6Machine machine, Func<Sellaren.Core.Boards.Pluto6.Pluto6Machine> rebuild,
        out Sellaren.Core.Boards.Pluto6.Pluto6Machine result)
    {
        if (TryRestoreMachineState(machine))
        {
            machine.Bus.AudioCodec.DiscardBuffered();
            result = machine;
            return true;
        }

        result = rebuild();
        return false;
    }

    /// <summary>
    /// Restoring a snapshot with no battery file present is accepted. A format, I/O or
    /// unsupported-stream error rejects it.
    /// </summary>
    private bool TryRestoreMachineState(Sellaren.Core.Boards.Pluto6.Pluto6Machine machine)
    {
        var image = _files.Read(MachineStateFile);
        if (image is null) { return false; }

        try
        {
            Sellaren.Core.Boards.Pluto6.State.Pluto6SaveState.Restore(machine, new MemoryStream(image, writable: false));
            // The save file only helps if it is the same machine that wrote it. A battery of one power
            // cycle later means the snapshot describes a state the machine is no longer in.
            var battery = _files.Read(BatteryFile);
            if (battery is not null && !battery.AsSpan().SequenceEqual(machine.Bus.ExportBatterySram()))
            { return false; }
            return true;
        }
        catch (Exception ex) when (ex is Sellaren.Core.State.StateFormatException or IOException or NotSupportedException)
        { return false; }
    }

    /// <summary>
    /// With saving turned off, any earlier machine state file is deleted, so the next start is
    /// cold.
    /// </summary>
    private void PersistMachineState(RunningCabinet cabinet)
    {
        try
        {
            if (!SaveGameStateOnFinish)
            {
                _files.Delete(MachineStateFile);
                return;
            }

            // Linked cabinets are not resumable yet; the battery SRAM still carries the credits.
            if (cabinet.Stations.Count > 0 || RequiresCommissioning(cabinet.Master))
            { return; }

            // An I/O or access error while writing leaves the previous file to the file store and
            // does not stop the other persistence steps.
            WriteFile(MachineStateFile, stream => Sellaren.Core.Boards.Pluto6.State.Pluto6SaveState.Save(cabinet.Master, stream));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { }
    }

    /// <summary>A battery with no record of commissioning holds nothing but factory-default counters: restoring one just replays the ROM's "Commissioning enabled?" prompt, because the RAM it reloads still says the prompt was never answered. A battery that HAS been commissioned is restored whole, counters included, so the board keeps its place.</summary>
    private bool TryRestoreBatterySram(Sellaren.Core.Boards.Pluto6.Pluto6Machine machine)
    {
        try
        {
            var image = _files.Read(BatteryFile);
            if (image is null) { return false; }

            if (TracksCommissioning(machine) && !IsCommissioned(image.AsSpan(), machine)) { return false; }

            machine.Bus.LoadBatterySram(image);
            return true;
        }
        catch (ArgumentException)
        {
            return false; // an image of the wrong size cannot represent this machine's SRAM
        }
    }

    /// <summary>
    /// An uncommissioned SRAM is not written, so a previously commissioned battery file stays as it
    /// was.
    /// </summary>
    private void PersistBatterySram(Sellaren.Core.Boards.Pluto6.Pluto6Machine machine)
    {
        try
        {
            var sram = machine.Bus.ExportBatterySram();
            if (TracksCommissioning(machine) && !IsCommissioned(sram.AsSpan(), machine)) { return; }
            _files.Write(BatteryFile, sram);
        }
        catch (ArgumentException)
        {
        }
    }

    private void PersistBoardEeprom(Sellaren.Core.Boards.Pluto6.Pluto6Machine machine)
    {
        try
        { WriteFile(Sellaren.Core.Boards.Pluto6.State.BoardEepromStore.PathBeside(BatteryFile),
            stream => Sellaren.Core.Boards.Pluto6.State.BoardEepromStore.Save(machine, stream)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { }
    }

    private void PersistPeripheralMemory(Sellaren.Core.Boards.Pluto6.Pluto6Machine machine)
    {
        try
        { WriteFile(Sellaren.Core.Boards.Pluto6.State.PeripheralMemoryStore.PathBeside(BatteryFile),
            stream => Sellaren.Core.Boards.Pluto6.State.PeripheralMemoryStore.Save(machine, stream)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { }
    }

    /// <summary>
    /// The marker is a bus address. The RAM base is subtracted to index the image, so a marker of
    /// 0x10000400 reads byte 0x400. A marker outside the image counts as not commissioned, and a
    /// nonzero byte counts as commissioned.
    /// </summary>
    private static bool IsCommissioned(ReadOnlySpan<byte> image, Sellaren.Core.Boards.Pluto6.Pluto6Machine machine)
    {
        var marker = Sellaren.Core.Boards.Pluto6.CommissioningSequence.ClockSetMarkerFor(machine.ImageSha256);
        const uint ramBase = 0x10000000;
        if (marker < ramBase || marker - ramBase >= (uint)image.Length) { return false; }
        return image[(int)(marker - ramBase)] != 0;
    }

    /// <summary>
    /// Commissioning is tracked when the profile auto-commissions, or when the program has its own
    /// clock-set marker.
    /// </summary>
    private bool TracksCommissioning(Sellaren.Core.Boards.Pluto6.Pluto6Machine machine) =>
        _profile.AutoCommission || Sellaren.Core.Boards.Pluto6.CommissioningSequence.HasOwnClockSetMarker(machine.ImageSha256);

    /// <summary>
    /// Reads the marker byte from the live bus rather than from an exported image.
    /// </summary>
    private bool RequiresCommissioning(Sellaren.Core.Boards.Pluto6.Pluto6Machine machine) =>
        TracksCommissioning(machine)
        && machine.Bus.ReadByte(Sellaren.Core.Boards.Pluto6.CommissioningSequence.ClockSetMarkerFor(machine.ImageSha256)) == 0;

    /// <summary>
    /// Booted means all reels homed, some lamp feedback or video drawing, and no pending
    /// commissioning.
    /// </summary>
    private bool HasBooted(Sellaren.Core.Boards.Pluto6.Pluto6Machine board)
    {
        var hasValidFeedback = board.Bus.Fpga.SnapshotLampBlock().Any(value => value != 0);
        return Sellaren.Core.Boards.Pluto6.CabinetBootGate.ReelsHomed(board)
            && (hasValidFeedback || Sellaren.Core.Boards.Pluto6.CabinetBootGate.VideoDrawing(board))
            && !RequiresCommissioning(board);
    }

    /// <summary>
    /// Applies the same audibility rule as RunPass, for callers outside a pass. The clock gate's
    /// Outrunning keeps sound off while the board runs ahead of the audio clock.
    /// </summary>
    public void RefreshAudioGate()
    {
        _audioAudible = _running?.Loop.BootComplete == true && !IsPaused && !_muted && !_audioClock.Outrunning;
        foreach (var sink in _audioSinks)
        {
            sink.Enabled = _audioAudible;
            sink.Volume = _volume;
        }
    }

    private PowerUp BuildLink(RunningCabinet cabinet, Sellaren.Core.Boards.Pluto6.CommissioningDriver commissioning)
    {
        var master = cabinet.Master;
        Sellaren.Core.Boards.Pluto6.LinkedCabinet link = null;
        Sellaren.Core.Boards.Pluto6.LinkedCabinetRunner runner = null;
        Sellaren.Core.Boards.Pluto6.Devices.StandInMaster standIn = null;

        if (cabinet.Stations.Count > 0)
        {
            link = new Sellaren.Core.Boards.Pluto6.LinkedCabinet();
            link.Add(master);
            foreach (var station in cabinet.Stations) { link.Add(station.Machine); }
            var seats = new List<int>(cabinet.Stations
                .Where(station => _stationSeats.ContainsKey(station.Board))
                .Select(station => _stationSeats[station.Board]));
            // A declared top seat goes first, and the master is seated as itself. Otherwise the
            // link watches the master as a mute one.
            if (_profile.HostBoardSeat is { } declaredTop)
            {
                seats.Insert(0, declaredTop);
                standIn = link.SeatOurOwnMaster(seats);
            }
            else
            {
                standIn = link.WatchForAMuteMaster(master, seats);
            }
            // Setting PFME_SYNC_TIMINGS to "1" turns on slice timings, noted to the pacing log
            // every 30 seconds.
            var sliceTimings = System.Environment.GetEnvironmentVariable("PFME_SYNC_TIMINGS") == "1"
                ? new Sellaren.Core.Boards.LinkedSliceTimings(line => _pacingLog?.Note(line), TimeSpan.FromSeconds(30))
                : null;
            // Board-clock stepping forces one runner thread. Otherwise a positive
            // PFME_BOARD_THREADS value is used, and null leaves the choice to the runner.
            var runnerThreads = BoardClockTime ? (int?)1
                : int.TryParse(System.Environment.GetEnvironmentVariable("PFME_BOARD_THREADS"), out var requestedThreads) && requestedThreads > 0
                    ? requestedThreads : null;
            runner = new Sellaren.Core.Boards.Pluto6.LinkedCabinetRunner(link, sliceTimings, runnerThreads);
        }
        return new PowerUp(cabinet, commissioning, runner, standIn);
    }

    /// <summary>
    /// Clears _running first, so commands arriving from now on are queued for the next cabinet. A
    /// pending restart publishes Booting, and a plain stop publishes Stopped. The finally block
    /// closes audio, persists and clears the restart request even if disposing the runner or
    /// building the snapshot throws.
    /// </summary>
    private void EndPowerUp(PowerUp powerUp)
    {
        _running = null;
        try
        {
            powerUp.Runner?.Dispose();
            var loop = powerUp.Loop;
            var restarting = _restartRequest != (int)RestartKind.None;
            Volatile.Write(ref _publishedSnapshot, BuildSnapshot(powerUp.Cabinet, !restarting && loop.BootComplete, 0,
                restarting ? CabinetRunState.Booting : CabinetRunState.Stopped,
                restarting ? "Powering the board back up" : "Stopped", loop.ReelFailureLoopBaseline));
        }
        finally
        {
            CloseAudio();
            PersistOnExit(powerUp.Cabinet);
            _restartRequest = (int)RestartKind.None;
        }
    }

    /// <summary>
    /// One pass, in this order: drain commands, set the audio gate, tick commissioning and
    /// configurators, step the boards, check for halts, tick accounting and record logs, run
    /// autoplay, evaluate the boot gate, measure speed and publish. Returns false only while
    /// paused.
    /// </summary>
    private bool RunPass(RunningCabinet cabinet, Sellaren.Core.Boards.Pluto6.LinkedCabinetRunner runner, LoopState loop)
    {
        var master = cabinet.Master;
        DrainCommands(cabinet);
        _audioAudible = loop.BootComplete && !IsPaused && !_muted && !_audioClock.Outrunning;
        foreach (var sink in _audioSinks)
        {
            sink.Enabled = _audioAudible;
            sink.Volume = _volume;
        }

        var commissioning = _commissioning;
        if (commissioning is not null)
        {
            // Each commissioning driver is given board time in milliseconds and whether the board
            // has re-entered reset. A driver that can retire is dropped, so later passes skip it.
            commissioning.Tick(master, master.Cpu.Cycles / (ClockHz / 1000), master.TotalResetReentryCount > 0);
            RecordCommissioningActions(0, commissioning);
            if (commissioning.CanRetire(master.Bus.Fpga.Display.Text, master.Cpu.Cycles / (ClockHz / 1000)))
            { _commissioning = null; }
        }
        if (_stationCommissioning.Count != 0)
        {
            foreach (var (board, machine) in cabinet.Stations)
            {
                if (!_stationCommissioning.TryGetValue(board, out var driver)) { continue; }
                driver.Tick(machine, machine.Cpu.Cycles / (ClockHz / 1000), machine.TotalResetReentryCount > 0);
                RecordCommissioningActions(board, driver);
                if (driver.CanRetire(machine.Bus.Fpga.Display.Text, machine.Cpu.Cycles / (ClockHz / 1000)))
                { _stationCommissioning.Remove(board); }
            }
        }
        foreach (var (board, machine) in cabinet.Stations)
        {
            if (_stationConfigurators.TryGetValue(board, out var configurator))
            {
                configurator.Attach(machine);
                configurator.Tick();
            }
        }

        // While paused, snapshots keep flowing at the running interval, and the rate base is
        // reset, so paused time does not count against the next speed measurement.
        if (IsPaused)
        {
            if (loop.PublishWall.ElapsedMilliseconds >= RunSnapshotIntervalMs)
            {
                PublishSnapshot(cabinet, loop.BootComplete, 0, loop.ReelFailureLoopBaseline);
                loop.PublishWall.Restart();
            }
            loop.RateBaseCycles = master.Cpu.Cycles;
            loop.RateWall.Restart();
            return false;
        }

        if (runner is null)
        {
            // A single board runs 25,000 instructions unless it halts. The community bank is
            // advanced by the cycles those instructions took.
            var target = checked(master.Cpu.InstructionsExecuted + BatchInstructions);
            var startCycles = master.Cpu.Cycles;
            while (master.Cpu.InstructionsExecuted < target && !master.Cpu.HaltDiagnostic) { master.Step(); }
            cabinet.Bank?.Advance(master.Cpu.Cycles - startCycles);
        }
        else
        {
            runner.Run(RunnerBatchCycles);
        }

        // A halt on any board throws, and RunSlice's catch passes the exception to Fail.
        if (master.Cpu.HaltDiagnostic)
        { throw new InvalidOperationException($"ColdFire halted on a diagnostic at PC 0x{master.Cpu.PC:X8}."); }
        foreach (var (board, machine) in cabinet.Stations)
        {
            if (machine.Cpu.HaltDiagnostic)
            { throw new InvalidOperationException($"ColdFire on board {board} halted on a diagnostic at " + $"PC 0x{machine.Cpu.PC:X8}."); }
        }

        // Games are compared before and after the tick only on a single board, where a rise marks
        // the boundary for a rewind frame.
        var gamesBefore = cabinet.Stations.Count != 0 ? 0 : _accounting?.GamesPlayed ?? 0;
        foreach (var entry in _boardAccounting) { entry.Accounting.Tick(); }
        if (cabinet.Stations.Count == 0 && _accounting is not null && _accounting.GamesPlayed > gamesBefore)
        { CaptureRewindBoundary(master, _accounting.Capture()); }
        RecordActivityGame(_accountedBoard ?? master);
        RecordChannelSignals(cabinet);

        if (_autoplay && loop.BootComplete)
        {
            // Buttons are pressed only when no top feature is running and at least one seat is on.
            // Stop limits are judged for the whole cabinet through the first seat's driver, using
            // summed games and drift.
            var pressing = !TopFeatureRunning(cabinet) && _seats.Any(seat => IsAutoplayOn(seat.Board));
            var (games, drift) = CaptureAutoplayProgress(cabinet);
            var nowMs = master.Cpu.Cycles / (ClockHz / 1000);
            var driver = _seats[0].Driver;
            if (_autoplayActivationPending)
            {
                driver.BeginActivation(games, nowMs);
                _autoplayActivationPending = false;
            }
            var stop = driver.EvaluateCabinetStop(games, drift, nowMs, pressing);
            if (stop != Sellaren.Core.Boards.Pluto6.Autoplay.AutoplayStopReason.None)
            { StopAutoplay(stop, games, drift); }
            // A stop decided in this pass turns _autoplay off before any seat is ticked.
            if (_autoplay && pressing)
            {
                foreach (var seat in _seats)
                {
                    if (!IsAutoplayOn(seat.Board)) { continue; }
                    seat.Tick();
                    RecordAutoplaySignals(seat);
                }
            }
        }

        // Boot completes when the master passes HasBooted, or, in a linked cabinet, when every
        // station does. The reel failure count at that moment becomes the baseline that snapshots
        // subtract.
        if (!loop.BootComplete)
        {
            loop.BootComplete = HasBooted(master);
            if (!loop.BootComplete && cabinet.Stations.Count > 0
                && cabinet.Stations.All(station => HasBooted(station.Machine)))
            {
                loop.BootComplete = true;
                _pacingLog?.Note("boot gate closed by the stations: the master drives no lamp or screen of its own");
            }
            if (loop.BootComplete) { loop.ReelFailureLoopBaseline = master.ReelFailureLoopCount; }
        }

        // About every 250 ms: 10,000,000 cycles in 0.25 s gives 40 MHz, an audio clock ratio of
        // 1.0. The pace warning is only judged once booted and when neither fast nor paused.
        if (loop.RateWall.ElapsedMilliseconds >= 250)
        {
            loop.MeasuredMhz = (master.Cpu.Cycles - loop.RateBaseCycles) / loop.RateWall.Elapsed.TotalSeconds / 1e6;
            loop.RateBaseCycles = master.Cpu.Cycles;
            loop.RateWall.Restart();
            _audioClock.Update(loop.MeasuredMhz / (ClockHz / 1_000_000d));
            UpdatePace(loop.MeasuredMhz, loop.BootComplete && !IsFast && !IsPaused);
        }

        // On the board clock, the 16 ms running interval is 640,000 cycles and the 100 ms boot
        // interval is 4,000,000 cycles. Otherwise wall time is used.
        var interval = loop.BootComplete ? RunSnapshotIntervalMs : BootSnapshotIntervalMs;
        if (BoardClockTime)
        {
            if (master.Cpu.Cycles - loop.PublishCycles >= interval * (ClockHz / 1000))
            {
                PublishSnapshot(cabinet, loop.BootComplete, loop.MeasuredMhz, loop.ReelFailureLoopBaseline);
                loop.PublishCycles = master.Cpu.Cycles;
            }
        }
        else if (loop.PublishWall.ElapsedMilliseconds >= interval)
        {
            PublishSnapshot(cabinet, loop.BootComplete, loop.MeasuredMhz, loop.ReelFailureLoopBaseline);
            loop.PublishWall.Restart();
        }
        return true;
    }

    /// <summary>
    /// The first slow sample only starts the timer. After 3000 ms still slow, the percentage is
    /// published: 30 MHz shows as 75. Any fast or uncapped sample clears both.
    /// </summary>
    private void UpdatePace(double measuredMhz, bool capped)
    {
        if (!capped || measuredMhz >= ClockHz / 1_000_000d * PaceWarningFraction)
        {
            _slowSinceTicks = long.MinValue / 2;
            _pacePercent = -1;
            return;
        }
        if (_slowSinceTicks == long.MinValue / 2)
        {
            _slowSinceTicks = Environment.TickCount64;
            return;
        }
        if (Environment.TickCount64 - _slowSinceTicks >= PaceWarningMilliseconds)
        { _pacePercent = (int)Math.Round(measuredMhz / (ClockHz / 1_000_000d) * 100d); }
    }

    /// <summary>
    /// Builds the next power-up when nothing is running or waiting. After a failure it only sleeps
    /// 10 ms. The image is loaded once and reused across restarts. A build that finishes while
    /// closing is discarded with its runner.
    /// </summary>
    public void PrepareSlice()
    {
        if (_failed) { Thread.Sleep(10); return; }
        if (_running is not null || _prepared is not null) { return; }
        try
        {
            _image ??= Sellaren.Core.Boards.Pluto6.Memory.S19Image.Load(_profile.RomPath);
            var powerUp = BuildPowerUp(_image, _profile.CompactFlashRoot);
            if (_closing)
            {
                powerUp.Runner?.Dispose();
                return;
            }
            _prepared = powerUp;
        }
        catch (Exception ex) { Fail(ex); }
    }

    /// <summary>
    /// Returns true only when a pass ran and was not paused. A pending restart ends the cabinet.
    /// Adopting a prepared power-up uses up a slice, and its first pass runs on the next call. Any
    /// exception goes to Fail.
    /// </summary>
    public bool RunSlice()
    {
        try
        {
            if (_running is { } powerUp)
            {
                if (_restartRequest != (int)RestartKind.None)
                { EndPowerUp(powerUp); return false; }
                var started = System.Diagnostics.Stopwatch.GetTimestamp();
                var running = RunPass(powerUp.Cabinet, powerUp.Runner, powerUp.Loop);
                _pacingLog?.NotePass(System.Diagnostics.Stopwatch.GetElapsedTime(started).TotalMilliseconds,
                    0, 0, 0, powerUp.Cabinet.Master.Cpu.Cycles);
                return running;
            }

            if (_prepared is { } next)
            {
                _prepared = null;
                AdoptPowerUp(next);
                _running = next;
            }
        }
        catch (Exception ex) { Fail(ex); }
        return false;
    }

    public bool BootComplete => _running?.Loop.BootComplete ?? false;
    internal IReadOnlyList<Sellaren.Core.Boards.Pluto6.Pluto6Machine> RunningBoards
    {
        get
        {
            var powerUp = _running;
            if (powerUp is null) { return Array.Empty<Sellaren.Core.Boards.Pluto6.Pluto6Machine>(); }
            var machines = new List<Sellaren.Core.Boards.Pluto6.Pluto6Machine> { powerUp.Cabinet.Master };
            machines.AddRange(powerUp.Cabinet.Stations.Select(station => station.Machine));
            return machines;
        }
    }

    /// <summary>
    /// True while any station still has a commissioning driver.
    /// </summary>
    public bool StationsCommissioning => _stationCommissioning.Count > 0;
    internal int RunnerThreads => _running?.Runner?.ThreadCount ?? 0;
    public long LiveCycles => _running?.Cabinet.Master.Cpu.Cycles ?? 0;

    /// <summary>
    /// Ends the running cabinet and discards a prepared one, disposing its runner. Errors go to
    /// Fail.
    /// </summary>
    private void StopRunning()
    {
        try
        {
            if (_running is { } powerUp) { EndPowerUp(powerUp); }
            _prepared?.Runner?.Dispose();
            _prepared = null;
        }
        catch (Exception ex) { Fail(ex); }
    }

    /// <summary>
    /// Marks the engine failed, logs and reports the exception, then persists a running cabinet as
    /// on exit and publishes an Error snapshot carrying the message.
    /// </summary>
    private void Fail(Exception ex)
    {
        _failed = true;
        Pluto6EngineLogs.Current.Write(Pluto6LogChannel.Errors, $"engine exception: {ex}");
        Pluto6EngineLogs.Current.ReportFailure("Pluto6CabinetEngine", ex, null, false);
        if (_running is { } powerUp)
        {
            _running = null;
            try { powerUp.Runner?.Dispose(); }
            finally { CloseAudio(); PersistOnExit(powerUp.Cabinet); }
        }
        CloseAudio();
        Volatile.Write(ref _publishedSnapshot, EmptySnapshot(CabinetRunState.Error, "Engine stopped", ex.Message));
    }

    IPluto6EngineHost _host;
    /// <summary>
    /// Only one host, and only before Start. Every later Enqueue is routed through it.
    /// </summary>
    public void AttachHost(IPluto6EngineHost host)
    {
        ArgumentNullException.ThrowIfNull(host);
        if (_started || _host is not null) { throw new InvalidOperationException("A host is attached once, before the engine starts."); }
        _host = host;
    }

    /// <summary>
    /// With a host, the command runs through the host's queue via RunCommand. Without one, it waits
    /// in the local queue for DrainCommands.
    /// </summary>
    private void Enqueue(Action<RunningCabinet> command)
    {
        var host = _host;
        if (host is not null)
        { host.Enqueue(() => RunCommand(command)); }
        else { _commands.Enqueue(command); }
    }

    /// <summary>
    /// With no running cabinet, the command is parked in the local queue and runs at the start of
    /// the next cabinet's first pass.
    /// </summary>
    private void RunCommand(Action<RunningCabinet> command)
    {
        var powerUp = _running;
        if (powerUp is not null) { command(powerUp.Cabinet); return; }
        _commands.Enqueue(command);
    }

    private void DrainCommands(RunningCabinet cabinet)
    {
        while (_commands.TryDequeue(out var command)) { command(cabinet); }
    }

    /// <summary>
    /// Records the time and the allocated bytes spent building each snapshot in the pacing log.
    /// </summary>
    private void PublishSnapshot(RunningCabinet cabinet, bool bootComplete, double measuredMhz,
        long reelFailureLoopBaseline)
    {
        var started = System.Diagnostics.Stopwatch.GetTimestamp();
        var bytes = System.GC.GetAllocatedBytesForCurrentThread();
        PublishSnapshotCore(cabinet, bootComplete, measuredMhz, reelFailureLoopBaseline);
        _pacingLog?.NotePublish(
            System.Diagnostics.Stopwatch.GetElapsedTime(started).TotalMilliseconds,
            System.GC.GetAllocatedBytesForCurrentThread() - bytes);
    }

    /// <summary>
    /// Paused wins over Running, and Running needs boot to be complete. Every 1860th publication
    /// also writes the lifetime ledgers.
    /// </summary>
    private void PublishSnapshotCore(RunningCabinet cabinet, bool bootComplete, double measuredMhz,
        long reelFailureLoopBaseline)
    {
        var runState = IsPaused ? CabinetRunState.Paused
            : bootComplete ? CabinetRunState.Running
            : CabinetRunState.Booting;
        Volatile.Write(ref _publishedSnapshot,
            BuildSnapshot(cabinet, bootComplete, measuredMhz, runState,
                DescribeBootGate(cabinet.Master, bootComplete), reelFailureLoopBaseline));
        if (++_snapshotsSinceLifetimeSave >= LifetimeSaveSnapshots)
        { PersistLifetime(); }
    }

    /// <summary>
    /// Describes the master board. Reel failures are counted from the boot baseline and read 0
    /// before boot. The coin acceptor and hopper are marked healthy once they have had valid
    /// requests and no invalid ones. Session figures come from the first autoplay seat, MasterStats
    /// from board 0, and Totals sum the stations.
    /// </summary>
    private Pluto6CabinetSnapshot BuildSnapshot(RunningCabinet cabinet, bool bootComplete, double measuredMhz, CabinetRunState state,
        string bootGate, long reelFailureLoopBaseline)
    {
        var machine = cabinet.Master;
        var reels = machine.Bus.Fpga.Reels.Select(reel => new ReelSnapshot(
            reel.Index, reel.Position, reel.SymbolCount, reel.StepsPerSymbol, reel.HomingComplete,
            Sellaren.Core.Boards.Pluto6.CabinetBootGate.IsMechanism(reel)
        )).ToArray();
        var acceptor = machine.Bus.Mbar.CoinAcceptor;
        var hopper = machine.Bus.Mbar.HopperA;
        var lampRows = machine.Bus.Fpga.SnapshotLampMatrix();
        var session = _accounting?.Capture() ?? Sellaren.Core.Boards.Pluto6.Soak.CabinetAccountingSnapshot.Empty;
        return new Pluto6CabinetSnapshot(
            state, bootComplete, bootGate,
            machine.Cpu.InstructionsExecuted, machine.Cpu.Cycles, measuredMhz, machine.Cpu.PC,
            bootComplete ? machine.ReelFailureLoopCount - reelFailureLoopBaseline : 0, Sellaren.Core.Boards.Pluto6.CabinetBootGate.HomedReelCount(machine),
            Sellaren.Core.Boards.Pluto6.CabinetBootGate.DrivenReelCount(machine),
            reels, lampRows, machine.Bus.Fpga.SnapshotNamedLampLevels(),
            machine.Bus.Fpga.InputCatalog.ToDictionary(item => item.Key, item => machine.Bus.Fpga.IsInputDown(item.Value.Name), StringComparer.OrdinalIgnoreCase),
            machine.Bus.Fpga.Display.Text, FormatDisplay(machine.Bus.Fpga),
            acceptor.ValidRequestCount > 0 && acceptor.InvalidRequestCount == 0,
            hopper.ValidRequestCount > 0 && hopper.InvalidRequestCount == 0,
            acceptor.CreditEventCounter,
            acceptor.AcceptedInjectionCount, acceptor.RejectedInjectionCount,
            hopper.CoinsDispensed,
            IsFast, IsPaused, session,
            _pacePercent >= 0 ? _pacePercent : null,
            null)
        {
            Boards = cabinet.Stations.Count == 0
                ? Array.Empty<BoardSnapshot>()
                : cabinet.Stations.Select(SnapshotStation).ToArray(),
            InputCatalog = machine.Bus.Fpga.InputCatalog,
            LampAliases = machine.Bus.Fpga.LampAliases,
            LedDigits = machine.Bus.Fpga.SnapshotLedDigits(),
            LedSegments =
                machine.Bus.Fpga.LedDigits is { Count: > 0 } digits
                    ? digits.Select(digit => (byte)(lampRows[digit.MatrixRow] >> digit.ColumnShift)).ToArray()
                    : null,
            LinkNotice = _standIn is { Seated: true } standIn ? standIn.Describe() : null,
            Video = VideoFramesFor(0, machine),
            MasterStats = AccountingForBoard(0)?.Capture() ?? Sellaren.Core.Boards.Pluto6.Soak.CabinetAccountingSnapshot.Empty,
            Lifetime = FoldLifetime(_seats.Count > 0 ? _seats[0].Board : 0, session),
            Totals = cabinet.Stations.Count == 0
                ? Sellaren.Core.Boards.Pluto6.Soak.CabinetAggregateSnapshot.Empty
                : Sellaren.Core.Boards.Pluto6.Soak.CabinetAggregateSnapshot.Sum(
                    cabinet.Stations.Select(station => AccountingForBoard(station.Board)?.Capture() ?? Sellaren.Core.Boards.Pluto6.Soak.CabinetAccountingSnapshot.Empty)),
        };
    }

    /// <summary>
    /// Builds the same per-board view for a station, with its own accounting and lifetime figures.
    /// The homed count is taken from the reel snapshots.
    /// </summary>
    private BoardSnapshot SnapshotStation((int Board, Sellaren.Core.Boards.Pluto6.Pluto6Machine Machine) station)
    {
        var fpga = station.Machine.Bus.Fpga;
        var acceptor = station.Machine.Bus.Mbar.CoinAcceptor;
        var session = AccountingForBoard(station.Board)?.Capture() ?? Sellaren.Core.Boards.Pluto6.Soak.CabinetAccountingSnapshot.Empty;
        var reels = fpga.Reels.Select(reel => new ReelSnapshot(
            reel.Index, reel.Position, reel.SymbolCount, reel.StepsPerSymbol,
            reel.HomingComplete, Sellaren.Core.Boards.Pluto6.CabinetBootGate.IsMechanism(reel))).ToArray();
        return new BoardSnapshot(
            station.Board, reels, reels.Count(reel => reel.Homed),
            fpga.SnapshotLampMatrix(), fpga.SnapshotNamedLampLevels(),
            fpga.InputCatalog.ToDictionary(item => item.Key, item => fpga.IsInputDown(item.Value.Name), StringComparer.OrdinalIgnoreCase),
            fpga.Display.Text, acceptor.AcceptedInjectionCount, acceptor.RejectedInjectionCount,
            station.Machine.Bus.Mbar.HopperA.CoinsDispensed)
        {
            InputCatalog = fpga.InputCatalog, LampAliases = fpga.LampAliases, LedDigits = fpga.SnapshotLedDigits(),
            Video = VideoFramesFor(station.Board, station.Machine),
            Stats = session,
            Lifetime = FoldLifetime(station.Board, session),
        };
    }

    private const int BootSnapshotIntervalMs = 100;
    private const int RunSnapshotIntervalMs = 16;
    private const int VideoFrameIntervalMs = 50;

    /// <summary>
    /// Returns no frames until some video card has been touched. Within 50 ms of the last capture
    /// the cached frames are returned. A card that yields no new frame keeps its earlier frame at
    /// the same index.
    /// </summary>
    private IReadOnlyList<Sellaren.Core.Boards.Pluto6.Devices.CalypsoFrame> VideoFramesFor(int board, Sellaren.Core.Boards.Pluto6.Pluto6Machine machine)
    {
        var cards = machine.Bus.VideoCards;
        var touched = false;
        foreach (var card in cards) { touched |= card.Touched; }
        if (!touched) { return Array.Empty<Sellaren.Core.Boards.Pluto6.Devices.CalypsoFrame>(); }

        var now = Environment.TickCount64;
        if (_videoFrames.TryGetValue(board, out var cached) && now - cached.RefreshedTicks < VideoFrameIntervalMs)
        { return cached.Frames; }

        var frames = new Sellaren.Core.Boards.Pluto6.Devices.CalypsoFrame[cards.Count];
        for (var i = 0; i < cards.Count; i++)
        {
            frames[i] = cards[i].CaptureFrame()
                        ?? (cached.Frames is { } prior && i < prior.Length ? prior[i] : null);
        }
        _videoFrames[board] = (now, frames);
        return frames;
    }

    /// <summary>
    /// FormatDisplay shows at most the last 320 bytes from the display wire.
    /// </summary>
    private const int DisplayByteLimit = 320;
    /// <summary>
    /// Names the first boot stage not yet passed, in order: the latest display text containing a
    /// letter, RAM clear, security meter, coin acceptor, hopper, reel homing, commissioning, then
    /// lamps. The remembered display text is never reset, so once seen it keeps answering until
    /// boot completes.
    /// </summary>
    private string DescribeBootGate(Sellaren.Core.Boards.Pluto6.Pluto6Machine machine, bool bootComplete)
    {
        if (bootComplete) { return "Healthy main loop"; }

        var display = machine.Bus.Fpga.Display.Text?.Trim();
        if (!string.IsNullOrEmpty(display) && display.Any(char.IsLetter))
        { _lastDisplayMessage = display; }

        if (!string.IsNullOrEmpty(_lastDisplayMessage))
        { return _lastDisplayMessage; }

        if (machine.RamClearedLogCount == 0)
        {
            return machine.TotalResetReentryCount == 0
                ? "C runtime, CompactFlash and battery checks"
                : "Applying operator RAM clear";
        }

        if (machine.Bus.Fpga.SecurityMeter.Exchanges.Count == 0)
        { return "Security meter handshake"; }

        if (machine.Bus.Mbar.CoinAcceptor.ValidRequestCount == 0)
        { return "ccTalk coin acceptor"; }

        if (machine.Bus.Mbar.HopperA.ValidRequestCount == 0)
        { return "ccTalk hopper"; }

        var drivenReels = Sellaren.Core.Boards.Pluto6.CabinetBootGate.DrivenReelCount(machine);
        var homedReels = Sellaren.Core.Boards.Pluto6.CabinetBootGate.HomedReelCount(machine);
        if (homedReels < drivenReels)
        { return $"Reel homing ({homedReels}/{drivenReels})"; }

        if (RequiresCommissioning(machine))
        { return "Operator commissioning: setting the cabinet clock"; }

        return "Waiting for first lamp animation";
    }

    /// <summary>
    /// Printable ASCII from 32 to 126 is shown as is, and any other byte as &lt;XX&gt;, so 0x0D
    /// becomes &lt;0D&gt;.
    /// </summary>
    private static string FormatDisplay(Sellaren.Core.Boards.Pluto6.Devices.PlutoFpga fpga)
    {
        var bytes = fpga.Display.SnapshotRecentDisplayBytes();
        if (bytes.Count == 0) { return "(display wire has not transmitted yet)"; }

        var text = new System.Text.StringBuilder(bytes.Count * 2);
        foreach (var value in bytes.TakeLast(DisplayByteLimit))
        {
            if (value is >= 32 and <= 126) { text.Append((char)value); }
            else { text.Append('<').Append(value.ToString("X2")).Append('>'); }
        }
        return text.ToString();
    }

    /// <summary>
    /// Every catalogue lamp reads 0 and every input reads up. The display is 16 spaces and the lamp
    /// matrix has 32 empty rows.
    /// </summary>
    private static Pluto6CabinetSnapshot EmptySnapshot(CabinetRunState state, string bootGate, string error = null)
        => new(
            state, false, bootGate, 0, 0, 0, 0, 0, 0, 0,
            Array.Empty<ReelSnapshot>(), new uint[32],
            Sellaren.Core.Boards.Pluto6.Devices.CabinetLampCatalog.Definitions.Keys.ToDictionary(name => name, _ => 0d, StringComparer.OrdinalIgnoreCase),
            Sellaren.Core.Boards.Pluto6.Devices.CabinetInputCatalog.Definitions.Keys.ToDictionary(name => name, _ => false, StringComparer.OrdinalIgnoreCase),
            new string(' ', 16), "(waiting for the machine thread)",
            false, false, 0, 0, 0, 0, false, false,
            Sellaren.Core.Boards.Pluto6.Soak.CabinetAccountingSnapshot.Empty,
            null, error);

    /// <summary>
    /// Builds the cabinet profile from a layout manifest. A null manifest throws.
    /// </summary>
    public static Pluto6CabinetLayout ReadLayout(Sellaren.Layout.Boards.Pluto6.Format.LayoutManifest manifest, string bundlePath,
        string contentRoot = null)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        return new Pluto6CabinetLayout(CabinetProfileFactory.FromLayout(manifest, bundlePath, contentRoot));
    }

    public static Pluto6CabinetEngine Create(Pluto6CabinetLayout layout, ICabinetFileStore files)
    {
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentNullException.ThrowIfNull(files);
        return new Pluto6CabinetEngine(layout.Profile, files);
    }

    public string MachineName => _profile.Name;
    public string RomSha256 => _profile.RomSha256;
    /// <summary>
    /// Null until PrepareSlice has loaded the image.
    /// </summary>
    public string ImageSha256 => Volatile.Read(ref _image)?.Sha256;
    /// <summary>
    /// The master, its stations as (board, machine) pairs, and a community bank that only
    /// single-board cabinets have. TryForBoard always resolves 0 to the master. An unknown number
    /// returns false, with machine set to the master.
    /// </summary>
    private sealed class RunningCabinet {
        public RunningCabinet(Sellaren.Core.Boards.Pluto6.Pluto6Machine master, IReadOnlyList<(int Board, Sellaren.Core.Boards.Pluto6.Pluto6Machine Machine)> stations, Sellaren.Core.Boards.Pluto6.Devices.CommunityBank bank) { Master = master; Stations = stations; Bank = bank; }
        public Sellaren.Core.Boards.Pluto6.Pluto6Machine Master { get; }
        public IReadOnlyList<(int Board, Sellaren.Core.Boards.Pluto6.Pluto6Machine Machine)> Stations { get; }
        public Sellaren.Core.Boards.Pluto6.Devices.CommunityBank Bank { get; }
        public bool TryForBoard(int board, out Sellaren.Core.Boards.Pluto6.Pluto6Machine machine) {
            if (board == 0) { machine = Master; return true; }
            foreach (var (number, station) in Stations) { if (number == board) { machine = station; return true; } }
            machine = Master; return false; } }

    internal const int MasterBoard = 0;

    /// <summary>
    /// Per power-up pacing and boot state. Both stopwatches start when it is created in
    /// AdoptPowerUp, and the rate base starts at the master's cycle count.
    /// </summary>
    private sealed class LoopState {
        public LoopState(long cycles) { RateBaseCycles = cycles; }
        public bool BootComplete { get; set; }
        public long RateBaseCycles { get; set; }
        public double MeasuredMhz { get; set; }
        public System.Diagnostics.Stopwatch RateWall { get; } = System.Diagnostics.Stopwatch.StartNew();
        public System.Diagnostics.Stopwatch PublishWall { get; } = System.Diagnostics.Stopwatch.StartNew();
        public long PublishCycles { get; set; }
        public long ReelFailureLoopBaseline { get; set; }
    }

    private sealed class PowerUp {
        public PowerUp(RunningCabinet cabinet, Sellaren.Core.Boards.Pluto6.CommissioningDriver commissioning,
            Sellaren.Core.Boards.Pluto6.LinkedCabinetRunner runner, Sellaren.Core.Boards.Pluto6.Devices.StandInMaster standIn) { Cabinet = cabinet; Commissioning = commissioning; Runner = runner; StandIn = standIn; }
        public RunningCabinet Cabinet { get; }
        public Sellaren.Core.Boards.Pluto6.CommissioningDriver Commissioning { get; }
        public Sellaren.Core.Boards.Pluto6.LinkedCabinetRunner Runner { get; }
        public Sellaren.Core.Boards.Pluto6.Devices.StandInMaster StandIn { get; }
        public LoopState Loop { get; set; }
    }

    /// <summary>
    /// Holds a RestartKind as an int, so that it can be volatile. Requests are written from any
    /// thread, and RunSlice and EndPowerUp act on them.
    /// </summary>
    private volatile int _restartRequest;
    enum RestartKind { None, PowerCycle, ClearRam, RestoreBattery }
}
