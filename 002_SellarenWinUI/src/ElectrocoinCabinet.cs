/*
 * Wraps one emulated Electrocoin machine for the desktop host. The constructor builds or adopts
 * the core machine, attaches its sound board or OKI sample device, opens optional trace logs, and
 * returns a wiring record. The host calls that record's BeforeSlice, AfterSlice and BuildFrame
 * callbacks under its lock around each emulation slice. UI threads reach the machine through
 * locked property reads or through actions queued on the host's input queue, and the operator DIP
 * byte is also mirrored in a volatile field for lock-free reads. A cabinet that begins a club
 * group becomes the master: it owns the one scheduler, adopts its stations' hosts and audio, and
 * writes link diagnostics that cover them. Signals raised inside a slice (alarm dump, George
 * stops) are only flagged there, and FlushSignals fires them later outside the lock.
 */
using System.Globalization;
using System.Text;
using Sellaren.Cabinet;
using Sellaren.Cabinet.Boards.Electrocoin;
using Sellaren.Cabinet.Sound;
using Sellaren.Core;
using Sellaren.Core.Boards;
using Sellaren.Core.Boards.Electrocoin;
using Sellaren.Core.Boards.Electrocoin.Autoplay;
using Sellaren.Core.Boards.Electrocoin.Cpu;
using Sellaren.Core.Boards.Electrocoin.Scheduling;
using Sellaren.Core.Boards.Electrocoin.Storage;
using Sellaren.Core.Devices.Reels;
using Sellaren.Core.Devices.SegmentDisplays;
using Sellaren.Core.Money;
using Sellaren.Core.Reels;
using Sellaren.Core.Sound;
using Sellaren.Core.WinPlan;
using Sellaren.Layout.Bundles;
using Sellaren.WinUI.PacDrive;

namespace Sellaren.WinUI;

/// <summary>The Electrocoin cabinet driver.</summary>
/// <remarks>
/// Owns the core <see cref="Machine"/> and adapts it to the UI: it builds the frame snapshot,
/// takes operator input into the host's queue, and exposes the machine state the Electrocoin
/// panels read. A club master also drives its linked stations through one scheduler.</remarks>
public sealed partial class ElectrocoinCabinet : IBoardHostExtension, IDisposable
{
    private const int LinkedAsciPumpInstructions = 32;

    /// <summary>
    /// Set only by IBoardHostExtension.Attach. The constructor never reads it, but every member
    /// that dereferences it with the null-forgiving operator throws NullReferenceException if it is
    /// called before Attach.
    /// </summary>
    private IBoardHostServices? _host;  // A-24: owned by EmulatorHost; null until Attach
    private readonly Machine _machine;
    private readonly MachineScheduler _scheduler;
    private readonly ElectrocoinStepper _stepper;
    private bool _disposed;
    /// <summary>
    /// Adoption order matters here: AppendClubLinkDiagnostics numbers stations by their position in
    /// this list (index + 1), not by the node index passed to AdoptClubStation.
    /// </summary>
    private readonly List<ElectrocoinCabinet> _groupMembers = [];  // master only: registered stations
    private ClubLinkFabric? _clubFabric;  // the link fabric this driver's ring rides (same value as _club.Fabric; kept for diagnostics)
    private ClubGroup? _club;  // the master's peers: group-level station lifecycle + ring wiring
    private ElectrocoinCabinet? _groupDriver;  // station only: the master that owns the scheduler
    private int _clubNodeIndex;  // 0 = master; stations are 1..n (shell/diagnostics only)
    /// <summary>
    /// Passed to the fabric's BytesSent, BytesDelivered and InboxDepth counters. The master uses
    /// slot 0. A station's slot is whatever ClubGroup.AdoptStation returns.
    /// </summary>
    private int _clubFabricSlot;  // this machine's fabric port (set with the ring)
    private string _clubRole;  // diagnostic log role: "master" or "stationN"
    private StreamWriter? _osrLinkLog;
    /// <summary>
    /// Periodic link lines are written at most once per 250 ms of wall-clock time. They stop for
    /// the session after 4000 lines, or once the log file reaches 2 MiB. EVENT lines are not
    /// counted against these limits. The sound observers reuse the 4000 figure as their own line
    /// cap.
    /// </summary>
    private const int OsrLinkDiagnosticIntervalMs = 250;
    private const int OsrLinkDiagnosticMaxPeriodicLines = 4000;
    private const long OsrLinkDiagnosticMaxBytes = 2L * 1024 * 1024;
    /// <summary>
    /// The serial-display log stops after one million lines or 128 MiB, whichever comes first.
    /// Reset events are still written after the cap.
    /// </summary>
    private const int OsrDisplayLogMaxLines = 1_000_000;
    private const long OsrDisplayLogMaxBytes = 128L * 1024 * 1024;
    /// <summary>
    /// Handed to George as StartJitterMaxMs when George is built in the constructor.
    /// </summary>
    private const long CabinetGeorgeStartJitterMs = 350;
    /// <summary>
    /// Restarted when the link log opens and again each time a periodic interval elapses. The
    /// interval is measured in real time, not emulated time, so turbo runs produce fewer periodic
    /// lines per emulated second.
    /// </summary>
    private readonly System.Diagnostics.Stopwatch _osrLinkDiagnosticWall = new();
    private int _osrLinkPeriodicLines;
    private bool _osrLinkPeriodicCapped;
    private bool _osrStationLinkedLogged;  // F-EE13-01: first nonzero EF26 (station acknowledged a link session)
    private bool _osrStationLockoutLogged;  // F-EE13-04: first set of station EF13 bit0
    private bool _osrMasterLinkedLogged;   // F-EE13-03 proxy: first nonzero F8CE on the master
    private StreamWriter? _osrDisplayLog;  // master serial-display stream, separate file (P2-2)
    private int _osrDisplayLogLines;
    private bool _osrDisplayLogCapped;
    /// <summary>
    /// Each -1 start value lies outside the byte range 0-255, so the first read always counts as a
    /// change. For the fault code and the box command, a first value of zero is stored silently,
    /// because only nonzero values are logged. Every EFA0 change is logged, including its first
    /// reading.
    /// </summary>
    private int _osrStationLastFaultCode = -1;  // F-EE13-05: station fault transitions on EF21
    /// <summary>
    /// Starts at 0, so a win event is logged only when the three-byte value rises from zero; later
    /// changes are just stored.
    /// </summary>
    private int _osrStationLastWinLine;  // slot settlement reaches EAEC
    private int _osrStationLastBoxCmd = -1;  // F-EE13-06: staged master->station command byte
    private int _osrStationLastEfa0 = -1;
    /// <summary>
    /// One budget is shared by the station's fault, win, box-forward and EFA0 events. Once it
    /// reaches OsrLinkFaultEventCap (500), those events are still tracked but no longer written.
    /// </summary>
    private int _osrStationFaultEventsLogged;  // lifetime count, capped
    private int _osrMasterLastFaultCode = -1;  // F-EE13-05 proxy on the master (E349)
    private int _osrMasterFaultEventsLogged;
    private bool _osrMasterWatchdogWarnLogged;  // the master's E2A4 watchdog climbing toward the 0xC8 trip
    /// <summary>
    /// These hold the last values logged for the rev_master turntable and feature state. The null
    /// and -1 starting values make the first check differ from any real reading, so the first call
    /// always writes an EVENT revolution line.
    /// </summary>
    private bool? _revMasterLastTurnMoving;
    private int _revMasterLastReelScriptMask = -1;
    private int _revMasterLastTurnSwitches = -1;
    private int _revMasterLastTurnCurrent = -1;
    private int _revMasterLastTurnTarget = -1;
    private int _revMasterLastTurnCallback = -1;
    private int _revMasterLastFeatureOp = -1;
    private int _revMasterLastE345 = -1;
    private const int OsrLinkFaultEventCap = 500;
    private readonly byte[] _romImage;  // the ROM the core was built with
    private readonly string _romSha;  // A-23: identity provenance, not a secret
    private DipPlan _baseDipPlan;  // A-31b: the immutable printed truth; DIP overrides rebuild from this, never chained

    /// <summary>The alarm glyph's segment pattern, as stored by the game.</summary>
    private const byte SegmentP = 0x67;
    private const int AlarmRearmSnapshots = 60;  // ~1.2 s of clear flicker before the scope re-arms
    /// <summary>
    /// This is the latch for the alarm-dump scope. It is set when the alarm glyph first appears in
    /// the strobe digits. It clears only after AlarmRearmSnapshots consecutive frames without the
    /// glyph, and any frame with the glyph resets that count to zero.
    /// </summary>
    private bool _alarmDumpFired;
    private int _noAlarmSnapshots;
    /// <summary>
    /// Built from the machine and the money profile. ServiceBatchLocked ticks it after every slice,
    /// and that tick reports whether a game just ended.
    /// </summary>
    private readonly CabinetMeters _meters;
    /// <summary>The drift baselines seed ONCE, from the lifetime record (when this launch had one),
    /// at the first snapshot with the real readings; a rebase or RAM clear re-arms them.</summary>
    private bool _liveDriftSeedCaptured;
    /// <summary>
    /// Both seeds come from LifetimeRecord.LaunchSeed. LiveDriftLifePence combines them with the
    /// live meters, and the frame publishes them as LiveWageredSeedPence and LiveWinningsSeedPence.
    /// </summary>
    private long _liveWageredSeedPence;
    private long _liveWinningsSeedPence;
    private LifetimeRecord? _savedLifetime;  // boot-only payload; live math never re-reads it
    /// <summary>
    /// Written only by the station branch of the frame builder. They are published as ClubWinPence
    /// and ClubBankPence when the machine reports OxoWin and OxoBank; otherwise the last stored
    /// value is kept.
    /// </summary>
    private int _oxoWinShownPence;
    private int _oxoBankShownPence;
    /// <summary>The OSR station's bank display steps down at most 100p per hopper coin interval
    /// while a collect pays out.</summary>
    private long? _oxoBankCollectShownPence;
    /// <summary>
    /// The emulated millisecond at which the collect ramp may take its next step down. A rising
    /// bank resets it to the current time.
    /// </summary>
    private long _oxoBankRampNextMs;
    private readonly OxoStationWinPresentation _oxoStationWinPresentation = new();
    private const int OxoCollectPresentationStepPence = 100;
    /// <summary>
    /// Emulated-time deadline. Every frame that sees the alarm glyph in either digit set pushes it
    /// to now + 700 ms, so the bank alarm display outlasts a brief flicker.
    /// </summary>
    private long _bankAlarmUntilMs;

    /// <summary>The lifetime activity log (sellaren_activity.db): one row per game.
    /// Null once disposed - the log is evidence, never a gate.</summary>
    private ActivityLog? _activityLog;
    /// <summary>The desktop output device for the board's sound sources.</summary>
    private AudioOutput? _audio;
    /// <summary>
    /// The 22050 Hz rate matches the rate given to AttachOxoSound and the one OkiStateLine uses to
    /// convert queued samples to milliseconds.
    /// </summary>
    private readonly MachineSoundMixer _machineSounds = new(22050, 1, 1f, false);
    private readonly ElectrocoinStates _states;  // running/operating/slide state machines (A-20)
    private StreamWriter? _soundCommandLog;  // null when not tracing
    private int _osrSoundDiagLines;          // throttle for the OSR-only SNDCMD/SOUND lines
    private int _osrSndCmdPending = -1;      // last staged sample byte awaiting its channel mask
    private StreamWriter? _playLog;          // every play's sec/lamp/display events
    private int _pGlyphLogged;
    private int _gameEnableLogged;
    /// <summary>
    /// Only indices 0x10-0x17 are used, because the play-log hook indexes this array directly by
    /// lamp port address. It is filled with -1 before the hook is installed, so the first write to
    /// each port is logged.
    /// </summary>
    private readonly int[] _lastLampValue = new int[24];    // controlled-logger once-per-change state
    private PlayStatsLog? _playStatsLog;  // structured out-of-bank event log
    /// <summary>
    /// The display line in the play log is written only when the decoded text differs from this
    /// value.
    /// </summary>
    private string? _lastDisplayLog;      // last logged display-frame text
    /// <summary>
    /// Empty when the channel has no path; AppendPpAlarmLine then drops every line.
    /// </summary>
    private readonly string _ppAlarmsPath;
    private readonly PpAlarmDumper? _ppAlarmDumper;
    // P-glyph correlation: log each distinct (address, PC) store of the alarm glyph to $8963 or
    // $896C-$8971, with the recent PC trace and the win-meter, $8861 and $8997 state (session-capped).
    private string _pGlyphPath = string.Empty;
    /// <summary>
    /// The key packs the address into the upper 16 bits and the writer PC into the lower 16 bits,
    /// so each (address, PC) pair is logged once. _pGlyphLogged caps the total at 40.
    /// </summary>
    private readonly HashSet<int> _pGlyphSeen = [];

    // Game-enable correlation (A-21): writes to $8A6E are stamped with the writer PC, and a
    // disarm transition also records the recent PC trace.
    private string _gameEnablePath = string.Empty;
    /// <summary>
    /// -1 guarantees that the first write counts as a transition. After that, writes that repeat
    /// the current value are logged at most once per 250 emulated ms.
    /// </summary>
    private int _gameEnableLast = -1;
    private long _gameEnableLastLogMs = long.MinValue;
    /// <summary>
    /// Both options are copied into the machine once in the constructor and again before every
    /// slice by PreBatchLocked. A setter call therefore takes effect at the next slice.
    /// </summary>
    private bool _emulateHopperLevels = true;   // coin-tube synthesis is the default (the hardware's model)
    private bool _simulateLowCash;
    public bool GeorgeKeepsHopperFilled { get; set; } = true;  // while George plays, the empty-hopper alarm is suppressed
    private readonly ElectrocoinFrames _frameWrapper = new();
    private readonly PayoutCoinTally _payoutCoins = new();

    /// <summary>
    /// Decoded from the saved battery image and handed to CabinetBoot by CreateHost. Both stay at
    /// their defaults (false, null) on a cold start.
    /// </summary>
    private readonly bool _warm;
    private readonly string? _bootNotice;
    private readonly CabinetWiring _wiring;
    private readonly MoneyProfile? _money;
    /// <summary>
    /// Recorded every slice by PreBatchLocked and printed in periodic link lines. _dbgLastEffTurbo
    /// holds the value last logged, so a turbo EVENT line appears only when the effective turbo
    /// state changes.
    /// </summary>
    private volatile bool _dbgEffTurbo;
    private volatile bool _dbgFlatOut;
    private bool _dbgLastEffTurbo;
    /// <summary>
    /// An int rather than a bool so Interlocked.Exchange can set and consume it atomically.
    /// BuildFrameLocked stores 1, and FlushBatchSignals swaps it back to 0 and acts on the old
    /// value.
    /// </summary>
    private int _pendingFireAlarm;
    /// <summary>
    /// These are set inside the locked slice (by the drift check or George's events).
    /// FlushBatchSignals clears each one and raises the matching event outside the lock.
    /// </summary>
    private bool _pendingDriftStop;
    private bool _lastEffTurboForAudio;
    private bool _pendingSpinLimitStop;
    private bool _pendingMachineStuck;
    private StreamWriter? _reelTimelineLog;
    /// <summary>
    /// Pre-incremented per frame, so the first wrapped frame carries sequence 1.
    /// </summary>
    private long _frameSequence;
    /// <summary>
    /// Volatile because MaybeFireAlarmDump writes the error from a thread-pool task while the UI
    /// reads both values.
    /// </summary>
    private volatile string? _lastAlarmDumpPath;
    private volatile string? _lastAlarmDumpError;
    private RevMasterDiagnostics? _revMasterDiagnostics;
    private RevStationDiagnostics? _revStationDiagnostics;

    // A-26: the operator DIP byte is mirrored in a volatile int that SnapshotDipSwitches() and the
    // cabinet states read without the emulation lock; _operatorDipGate serializes the
    // read-modify-publish, and the machine's own DipSwitches load the byte through the input queue.
    private readonly object _operatorDipGate = new();
    private int _operatorDipByte;  // volatile: load via Volatile.Read

    /// <summary>
    /// Indexed by a decimal digit 0-9 to get the segment byte for that digit. Used wherever this
    /// class builds digits itself rather than copying the machine's display.
    /// </summary>
    private static readonly byte[] DigitSegments = [0x7E, 0x30, 0x6D, 0x79, 0x33, 0x5B, 0x5F, 0x70, 0x7F, 0x73];

    /// <summary>
    /// Order matters. The machine comes first (no ROM means an exception), then meters, states,
    /// scheduler and stepper, the ROM hash and base DIP plan, sound hardware and observers, logs,
    /// George, and last the wiring record, which needs George and the states. A null savedBattery
    /// means a cold start.
    /// </summary>
    private ElectrocoinCabinet(CabinetHostRequest request, byte[]? savedBattery, string batteryPath)
    {
        byte[]? gameRomOverride = request.GameRom;
        byte[]? soundRom = request.SoundRom;
        byte? dipSwitches = request.DipSwitches;
        int? percentLink = request.PercentLinkIndex;
        bool? reportOperatorPercent = request.ReportSelectedPercentage;
        _clubNodeIndex = 0;
        _clubRole = OsrLinkRole(0);
        string? profileJson = request.ProfileJson ?? request.Bundle?.ProfileJson;
        _money = ReadMoneySection(profileJson);
        if (gameRomOverride is not null)
        {
            _romImage = gameRomOverride;
            _machine = BuildMachine(gameRomOverride, request.Profile, dipSwitches, request.GamePageBRom, request.AdoptMachine);
            // The machine gets the current option values before its first slice; PreBatchLocked
            // reapplies them from then on.
            _machine.EmulateHopperLevels = EmulateHopperLevels;
            _machine.SimulateLowCash = SimulateLowCash;
            // PC diagnostics stay off until the machine joins a club group.
            _machine.Cpu.PcDiagnostics = false;
            if (savedBattery is null && request.AdoptMachine is null)  // a restored store is the payload's memory - it stays put
            {
                ElectrocoinPowerOn.Commission(_machine);
            }
            // Logs the effective clock and interrupt rate, and whether the profile set the clock
            // or the fleet default applied.
            MachineSoundProbe.Log($"clock: {_machine.Profile.Name} running {_machine.CpuClockHz:N0} Hz " +
                $"({(_machine.Profile.CpuClockHz.HasValue ? "from the board profile" : "fleet default")}), " +
                $"IM 2 {_machine.InterruptHz} Hz combined");
            OpenReelTimelineTrace();  // env-gated timing diagnostic
        }
        else
        {
            throw new InvalidOperationException(
                "SELLAREN needs a layout bundle that carries a ROM and its profile.json; no bundle ROM was supplied.");
        }
        // The meters and states are created before the scheduler. The states read the operator DIP
        // byte through a delegate over the volatile mirror, so they see operator changes without
        // taking the emulation lock. They also get the Rebased and reel-baseline callbacks.
        _meters = ElectrocoinMeters.Create(_machine, _money);
        _states = new ElectrocoinStates(_machine, _meters, () => (byte)Volatile.Read(ref _operatorDipByte),
            Rebased, WriteReelTimelineBaseline);
        // At first the scheduler holds only this machine. If this cabinet later becomes a club
        // master, BeginClubGroup hands the same scheduler to ClubGroup so station machines run
        // under it.
        _scheduler = new MachineScheduler();
        _scheduler.AddMachine(_machine);
        _stepper = new ElectrocoinStepper(_scheduler);
        // Lowercase hex SHA-256 of the exact ROM bytes the machine was built from.
        _romSha = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(_romImage)).ToLowerInvariant();
        // Captured before any override is applied. RefreshDipPlan always rebuilds from this
        // snapshot, so successive overrides replace each other instead of stacking.
        _baseDipPlan = _machine.Profile.Dip;  // the immutable printed truth, snapshotted before any override
        // The machine and the volatile mirror get the same byte, with null treated as 0, so
        // SnapshotDipSwitches agrees with the machine from the start.
        _machine.DipSwitches.LoadByte(dipSwitches ?? 0);
        Volatile.Write(ref _operatorDipByte, dipSwitches ?? 0);  // A-26: the volatile mirror
        if (percentLink is int index)
        {
            _machine.SetPercentLinkIndex(index);
        }
        if (reportOperatorPercent is not null)
        {
            _machine.ReportSelectedPercentage = reportOperatorPercent.Value;
        }
        // The request's sound ROM wins. Otherwise the profile's file name is searched for upward
        // from the application directory. A failed read leaves pcb null and the emulator runs
        // without that sound source.
        byte[]? pcb = soundRom;
        if (pcb is null)
        {
            string? soundRomPath = TryFindSoundRom(AppContext.BaseDirectory);
            if (soundRomPath is not null)
            {
                try { pcb = File.ReadAllBytes(soundRomPath); }
                catch (IOException) { /* a missing sound ROM must not stop the emulator starting */ }
                catch (UnauthorizedAccessException) { }
            }
        }

        SoundBoard? soundBoard = null;
        // Only an image of exactly 8192 bytes becomes a SoundBoard. On Z180 boards, any other
        // non-null image is attached as the OKI sample ROM below.
        if (pcb is { Length: 8192 })
        {
            soundBoard = new SoundBoard(pcb);
            CabinetSound.Apply(soundBoard);
            // The latch clears on read-back unless the profile says it holds until overwritten.
            soundBoard.LatchReadClears = !_machine.Profile.SoundLatchHoldsUntilOverwritten;
            _machine.SetSoundBoard(soundBoard);
            var cmdLog = LogManager.OpenWriter(LogChannel.SoundCommands);
            if (cmdLog is not null)
            {
                _soundCommandLog = cmdLog;
                // The CSV header is written only into an empty file, so sessions appending to the
                // same file share one header.
                if (cmdLog.BaseStream.Length == 0)
                {
                    cmdLog.WriteLine("elapsed_ms,port,value");
                }
                // Non-zero writes only; the final Flush in Dispose writes the tail.
                soundBoard.CommandWritten = (port, value) =>
                {
                    if (value == 0)
                    {
                        return;  // clears are pulses, not mix changes
                    }
                    try { cmdLog.WriteLine($"{_machine.ElapsedMs},{port:X2},{value:X2}"); } catch { }
                };
            }
        }

        // Z180 boards take any other-sized sound ROM as the OKI sample ROM.
        if (_machine.IsZ180 && pcb is not null && pcb.Length != 8192)
        {
            // Runs only for Z180 boards whose sound image is present and not 8192 bytes, at 22050
            // Hz with the profile's OKI playback rate. Real-time playback is then switched on only
            // if a device was actually created.
            _machine.AttachOxoSound(pcb, 22050, true, _machine.Profile.OkiPlaybackRate);
            if (_machine.OxoSound is not null)
            {
                _machine.OxoSound.RealTimePlayback = true;
            }
        }
        if (_machine.OxoSound is not null && OsrDiagnosticLogsEnabled)
        {
            // Each started sample writes one SOUND line with the machine state beside it. Once
            // _osrSoundDiagLines reaches the cap, further plays are ignored.
            _machine.OxoSound.PlayObserver = (sample, ch) =>
            {
                if (_osrSoundDiagLines >= OsrLinkDiagnosticMaxPeriodicLines)
                {
                    return;
                }
                _osrSoundDiagLines++;
                TryWriteOsrLinkDiagnosticLine(
                    $"SOUND ts={OsrLinkTimestamp()} emuMs={_machine.ElapsedMs} sample={sample} ch={ch} " +
                    $"plays={_machine.OxoSound.PlaysStarted} active={_machine.OxoSound.AnyChannelActive} " +
                    $"EF13=0x{HexByte(_machine.ReadMemory(0xEF13))} EF26=0x{HexByte(_machine.ReadMemory(0xEF26))} " +
                    $"EFC0=0x{HexByte(_machine.ReadMemory(0xEFC0))} credit={_machine.OxoCredit.GetValueOrDefault()}p");
            };
        }
        if (_machine.IsZ180 && OsrDiagnosticLogsEnabled)
        {
            // A byte with the high bit set stages a sample; the next byte carries its channel mask.
            // Any other byte is a stop.
            _machine.OxoSoundCommandObserver = (value) =>
            {
                if (_osrSndCmdPending >= 0)
                {
                    int sample = _osrSndCmdPending;
                    int chanMask = (value >> 4) & 0x0F;
                    _osrSndCmdPending = -1;
                    if (_osrSoundDiagLines >= OsrLinkDiagnosticMaxPeriodicLines)
                    {
                        return;
                    }
                    _osrSoundDiagLines++;
                    // The twelve bytes at $E3B0.
                    var q3b0 = new System.Text.StringBuilder(24);
                    for (int i = 0; i < 12; i++)
                    {
                        q3b0.Append(HexByte(_machine.ReadMemory((ushort)(0xE3B0 + i))));
                    }
                    TryWriteOsrLinkDiagnosticLine(
                        $"SNDCMD ts={OsrLinkTimestamp()} emuMs={_machine.ElapsedMs} play sample={sample} " +
                        $"chanMask=0x{HexByte(chanMask)} pc=0x{HexWord(_machine.Cpu.PC)} " +
                        $"EFA0=0x{HexByte(_machine.ReadMemory(0xEFA0))} EFC0=0x{HexByte(_machine.ReadMemory(0xEFC0))} " +
                        $"EF13=0x{HexByte(_machine.ReadMemory(0xEF13))} EF26=0x{HexByte(_machine.ReadMemory(0xEF26))} " +
                        $"E248=0x{HexWord(_machine.ReadMemory(0xE248) | (_machine.ReadMemory(0xE249) << 8))} " +
                        $"q3B0={q3b0} E72E=0x{HexByte(_machine.ReadMemory(0xE72E))} " +
                        $"credit={_machine.OxoCredit.GetValueOrDefault()}p");
                    return;
                }
                bool hasPayload = (value & 0x80) != 0;
                if (hasPayload)
                {
                    _osrSndCmdPending = value & 0x7F;
                    return;
                }
                if (_osrSoundDiagLines >= OsrLinkDiagnosticMaxPeriodicLines)
                {
                    return;
                }
                _osrSoundDiagLines++;
                TryWriteOsrLinkDiagnosticLine(
                    $"SNDCMD ts={OsrLinkTimestamp()} emuMs={_machine.ElapsedMs} stop " +
                    $"chanMask=0x{HexByte((value >> 3) & 0x0F)} pc=0x{HexWord(_machine.Cpu.PC)}");
            };
        }

        // Every source is handed over even when null, so a machine with neither sound board nor
        // OKI device still gets an output for the mixer and pre-EMPU sound.
        _audio = new AudioOutput(soundBoard, _machineSounds, _machine.OxoSound, _machine.PreEmpuSound);
        _playLog = LogManager.OpenWriter(LogChannel.PlaySession, _machine.Profile.Name);
        if (_playLog is not null)
        {
            if (_playLog.BaseStream.Length == 0)
            {
                _playLog.WriteLine("elapsed_ms,channel,dir,addr,value,pc");
            }
            Array.Fill(_lastLampValue, -1);
            // Only two kinds of events are logged: sec accesses (any access to 0xA000, writes to
            // 0xA001) and lamp-port writes to 0x10-0x17 that change the stored value. The
            // try/catch keeps a logging failure out of the emulation path.
            _machine.IoTrace = (ev) =>
            {
                try
                {
                    if (ev.Kind == IoKind.Sec)
                    {
                        if (ev.Address == 0xA000 || (ev.Address == 0xA001 && ev.Write))
                        {
                            _playLog?.WriteLine($"{_machine.ElapsedMs},sec,{(ev.Write ? "W" : "R")},{ev.Address:X4},{ev.Value:X2},{ev.Pc:X4}");
                        }
                    }
                    else if (ev.Write && ev.Address >= 0x10 && ev.Address <= 0x17 &&
                        _lastLampValue[ev.Address] != ev.Value)
                    {
                        _lastLampValue[ev.Address] = ev.Value;
                        _playLog?.WriteLine($"{_machine.ElapsedMs},lamp,W,{ev.Address:X2},{ev.Value:X2},{ev.Pc:X4}");
                    }
                }
                catch { }
            };
        }

        if (savedBattery is not null)
        {
            // Decode reports whether the restored image makes this a warm start. The newer-build
            // notice is produced only when a battery image exists.
            _warm = CabinetBattery.Decode(savedBattery, _machine);
            _bootNotice = NewerBatteryNotice(savedBattery, batteryPath);
        }
        // The lifetime record is loaded whether or not a battery image was found. The first frame
        // build uses it once to seed the live drift baselines.
        _savedLifetime = DriftWatermarkStore.Load(batteryPath)?.Lifetime();
        // One row per finished game goes to sellaren_activity.db in the application directory. The
        // row is stamped with the profile name, packed DIP byte, displayed percent and live hopper
        // level at construction.
        _activityLog = new ActivityLog(
            Path.Combine(AppContext.BaseDirectory, "sellaren_activity.db"), _machine.Profile.Name,
            _machine.DipSwitches.PackedValue,
            _machine.ResolveDipSettings(null).DisplayPercent,
            _machine.HopperLevelPenceLive);

        _playStatsLog = PlayStatsLog.TryOpen(_machine, _meters);
        _ppAlarmsPath = LogManager.PathFor(LogChannel.PpAlarms) ?? string.Empty;
        // The alarm dumper needs both its log channel and a profile alarm plan. The P-glyph tracer
        // additionally needs a non-zero bypass PC and its own channel.
        if (LogManager.IsEnabled(LogChannel.PpAlarms) && _machine.Profile.PpAlarm is { } alarmPlan)
        {
            _ppAlarmDumper = new PpAlarmDumper(_machine, AppendPpAlarmLine, alarmPlan.EntryPc, alarmPlan.BypassPc);
            _ppAlarmDumper.Attach();
            if (alarmPlan.BypassPc != 0 && LogManager.IsEnabled(LogChannel.PGlyph))
            {
                _pGlyphPath = LogManager.PathFor(LogChannel.PGlyph) ?? string.Empty;
                AttachPGlyphTracer();
            }
        }

        // The path is resolved in every case, but the tracer is attached only when the profile
        // enables game-enable-on-coin and the channel is on.
        _gameEnablePath = LogManager.PathFor(LogChannel.GameEnable) ?? string.Empty;
        if (_machine.Profile.CasinoGameEnableOnCoin && LogManager.IsEnabled(LogChannel.GameEnable))
        {
            AttachGameEnableTracer();
        }

        // George plays this machine directly. Its log path, start jitter and nudge shuffling are
        // fixed here, and the rest of its settings arrive later through ApplyBoardSettings.
        George = new George(_machine)
        {
            LogPath = LogManager.PathFor(LogChannel.George),
            StartJitterMaxMs = CabinetGeorgeStartJitterMs,
            ShuffleNudgeOrder = true,
        };
        George.SpinLimitReached += () => _pendingSpinLimitStop = true;  // A-02: defer to the batch-end flush
        George.MachineStuckDetected += () => _pendingMachineStuck = true;  // S-03*: deferred the same way

        // Opens only for an Oxo master. The role is still "master" at this point, which is what
        // the file name uses.
        TryOpenOsrDisplayLog();

        // The with-expression copies the platform's wiring and adds this cabinet's stepper, slice
        // callbacks, autoplay, frame builder and reset hooks. The host sees this cabinet only
        // through that record.
        _wiring = ElectrocoinCabinetPlatform.WireMachine(_machine, PlayLogEvent, _states) with
        {
            Stepper = _stepper,
            BeforeSlice = PreBatchLocked,
            AfterSlice = ServiceBatchLocked,
            Autoplay = George,
            AutoplayCertified = _machine.Profile.SoakDrivable,
            BuildFrame = BuildFrameLocked,
            AfterReset = AfterReset,
            AfterRamClear = AfterRamClear,
        };
    }

    /// <summary>
    /// A station whose audio was adopted has a null _audio, so it reads and writes its master's
    /// flag. A cabinet with neither audio nor a group driver reads false and ignores writes.
    /// </summary>
    public bool SoundEnabled
    {
        get
        {
            AudioOutput? audio = _audio;
            return audio is null ? _groupDriver?.SoundEnabled ?? false : audio.Enabled;
        }
        set
        {
            if (_audio is not null)
            {
                _audio.Enabled = value;
                return;
            }
            if (_groupDriver is not null)
            {
                _groupDriver.SoundEnabled = value;
            }
        }
    }

    /// <summary>SELLAREN_CLUB_AUDIO=legacy keeps one audio output per club machine.</summary>
    internal static bool LegacyClubAudio =>
        string.Equals(Environment.GetEnvironmentVariable("SELLAREN_CLUB_AUDIO"), "legacy", StringComparison.OrdinalIgnoreCase);

    /// <summary>Moves a station's sound sources into this master's output and closes the station's own.</summary>
    private void AdoptStationAudio(ElectrocoinCabinet station)
    {
        // If either side has no output, both are left as they are.
        if (_audio is null || station._audio is null)
        {
            return;
        }
        // The station's output is disposed and nulled. That makes the station's SoundEnabled
        // forward to the master, and the station's Dispose skips an output it no longer owns.
        _audio.AddNode(station._machine.SoundBoard, station._machineSounds, station._machine.OxoSound);
        station._audio.Dispose();
        station._audio = null;
    }

    public MachineSoundMixer MachineSounds => _machineSounds;
    MachineSoundMixer IBoardHostExtension.MachineSoundMixer => _machineSounds;
    string IBoardHostExtension.MachineSoundState => $"cabinet={Cabinet} {OkiStateLine}";

    /// <summary>
    /// Throws if read before Attach. Example: 11025 queued samples at 22050 Hz gives
    /// okiQueuedMs=500, and a pace ratio of 0.973 prints pace=97%.
    /// </summary>
    public string OkiStateLine
    {
        get
        {
            double? ratio = _host!.Pace.LastWindowRatio;
            string pace = ratio is double r ? $" pace={(int)Math.Round(r * 100d)}%" : " pace=n/a";
            Msm6295Device? oki = _machine.OxoSound;
            if (oki is null)
            {
                return "oki=none" + pace;
            }
            long queuedMs = oki.QueuedSamples * 1000L / 22050L;
            return $"oki=attached audio={oki.AudioEnabled} plays={oki.PlaysStarted} " +
                $"active={oki.AnyChannelActive} lastSample={oki.LastStartedSample} " +
                $"masterEnable={SoundEnabled}{pace} " +
                $"okiUnderflows={oki.Underflows} okiLatencyDrops={oki.LatencyDrops} " +
                $"okiQueuedMs={queuedMs} okiBand={oki.RealTimePlayback}";
        }
    }

    private string? TryFindSoundRom(string startDirectory)
    {
        string? fileName = _machine.Profile.SoundRom;
        // With no sound ROM name in the profile, no search is made.
        return fileName is null ? null : TryFindFileUpward(startDirectory, "roms", fileName);
    }

    private static string? TryFindFileUpward(string startDirectory, string subdir, string filename)
    {
        // Walks from the start directory up to the root. At each level it checks subdir/filename
        // before filename itself, and returns the first existing path. If nothing matches at any
        // level, the result is null.
        for (var dir = new DirectoryInfo(startDirectory); dir is not null; dir = dir.Parent)
        {
            string inSubdir = Path.Combine(dir.FullName, subdir, filename);
            if (File.Exists(inSubdir))
            {
                return inSubdir;
            }
            string direct = Path.Combine(dir.FullName, filename);
            if (File.Exists(direct))
            {
                return direct;
            }
        }
        return null;
    }

    /// <summary>Makes this Z180 host the driver of a club group (the master, node 0).</summary>
    internal void BeginClubGroup(bool arbitrated)
    {
        // A cabinet can begin a group once, and only if its machine is a Z180.
        if (_clubFabric is not null)
        {
            throw new InvalidOperationException("This host already drives a club group.");
        }
        if (!_machine.IsZ180)
        {
            throw new InvalidOperationException("A club group driver must be a Z180 machine.");
        }
        // The link protocol is chosen only by profile name: rev_master gets Rev, and every other
        // master gets Osr.
        OsrLinkProtocol protocol = RomName == "rev_master" ? OsrLinkProtocol.Rev : OsrLinkProtocol.Osr;
        _club = new ClubGroup(_scheduler, _machine, arbitrated, protocol, false);
        _clubFabric = _club.Fabric;
        // Once the stepper holds the club, the host's slices drive the whole group through this
        // master's scheduler.
        _stepper.Club = _club;
        _clubFabricSlot = 0;
        _clubNodeIndex = 0;
        _clubRole = OsrLinkRole(0);
        // Turned on because the link diagnostics read Cpu.PcCounts for these machines.
        _machine.Cpu.PcDiagnostics = true;
        if (RomName == "rev_master")
        {
            AttachRevMasterDiagnostics();
        }
        // Opened last, after role and node index are set, because the log file name and HEADER use
        // them.
        TryOpenOsrLinkDiagnosticLog();
    }

    /// <summary>Adds a station host to this master's club group at the given node index.</summary>
    internal void AdoptClubStation(ElectrocoinCabinet station, int nodeIndex)
    {
        // Requires BeginClubGroup first and refuses a station that already has a driver. Both
        // hosts must already be attached, since both are dereferenced here.
        ArgumentNullException.ThrowIfNull(station);
        if (_club is null)
        {
            throw new InvalidOperationException("BeginClubGroup must run before stations are adopted.");
        }
        if (station._groupDriver is not null)
        {
            throw new InvalidOperationException("This station host is already part of a club group.");
        }
        // The fabric decides the station's port. Only after that does the master's host adopt the
        // station's EmulatorHost.
        station._clubFabricSlot = _club.AdoptStation(station._machine, nodeIndex);
        _host!.Adopt(station._host!.Host);
        // _groupDriver must be set before TryOpenOsrLinkDiagnosticLog. A station has no fabric of
        // its own and finds it through its driver; without that, the station's log would silently
        // stay closed.
        station._groupDriver = this;
        station._clubNodeIndex = nodeIndex;
        station._clubRole = OsrLinkRole(nodeIndex);
        station._machine.Cpu.PcDiagnostics = true;
        if (station.RomName == "rev_station")
        {
            station.AttachRevStationDiagnostics();
        }
        station.TryOpenOsrLinkDiagnosticLog();
        _groupMembers.Add(station);
        // George on each station asks the master whether any other adopted station is in its
        // feature. The master's own machine is not in the list and is not consulted.
        station.George.PeerFeatureActive = () => AnyOtherStationInFeature(station);
        // Unless SELLAREN_CLUB_AUDIO=legacy, the station's sound sources move into the master's single
        // output.
        if (!LegacyClubAudio)
        {
            AdoptStationAudio(station);
        }
    }

    /// <summary>SELLAREN_CLUB_THREADING=windowed runs the club group on the windowed engine.</summary>
    internal static bool WindowedClubThreading =>
        string.Equals(Environment.GetEnvironmentVariable("SELLAREN_CLUB_THREADING"), "windowed", StringComparison.OrdinalIgnoreCase);

    private void StartClubGroup()
    {
        // A cabinet without a club returns at once. Otherwise the group starts on the engine
        // chosen by the environment. Only a windowed request logs which engine actually ran, with
        // the reason when it fell back to serial.
        if (_club is null)
        {
            return;
        }
        bool windowed = WindowedClubThreading;
        _club.Start(windowed, out string? reason);
        if (!windowed)
        {
            return;
        }
        WindowedClubRunner? runner = _club.Runner;
        TryWriteOsrLinkDiagnosticLine(runner is not null
            ? $"EVENT threading engine=windowed machines={runner.MachineCount} workers={runner.WorkerCount}"
            : "EVENT threading engine=serial reason=" + reason);
    }

    private bool AnyOtherStationInFeature(ElectrocoinCabinet self)
    {
        // Members are compared by reference, so the asking station is skipped and all others are
        // checked.
        foreach (ElectrocoinCabinet member in _groupMembers)
        {
            if (member != self && member._machine.OxoStationFeatureActive)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>The OSR arbiter hook: the master turns on its half of the channel-B protocol by
    /// registering the identity ring.</summary>
    public void EnableOsrMasterRing() => _machine.EnableOsrMasterRing();

    /// <summary>Appends the club link diagnostics (arbiter state and trace, the master's link and
    /// feature counters, and each station's box-link state) to the given file.</summary>
    public void AppendClubLinkDiagnostics(string path)
    {
        ClubLinkFabric? fabric = _clubFabric;
        OsrArbitratedBackplane? arbiter = fabric?.Arbiter;
        // The master section needs a fabric, an osr_master or rev_master profile, and at least one
        // adopted station. With no arbiter and no such master, nothing is written.
        bool linkedMaster = fabric is not null && IsOsrCommunityMaster && _groupMembers.Count >= 1;
        if (arbiter is null && !linkedMaster)
        {
            return;  // standalone cabinets carry no link traffic
        }
        var sb = new StringBuilder();
        // The arbiter figures are read without the host lock. Only the section that reads machine
        // memory and counters, below, takes SyncRoot.
        if (arbiter is not null)
        {
            sb.AppendLine();
            sb.AppendLine("=== OSR Club Link (arbiter) ===");
            sb.AppendLine($"currentGrantStation = {arbiter.CurrentGrantStation}  (which station node holds the master's ear)");
            sb.AppendLine($"grantHeldPolls      = {arbiter.GrantHeldPolls} / cap {arbiter.GrantCap}  (near cap == grant PINNED to one station)");
            sb.AppendLine($"grantAdvances       = {arbiter.GrantAdvances}  (total hand-offs; flat over time == not rotating)");
            sb.AppendLine($"masterTxCount       = {arbiter.MasterTxCount}  (master frames sent through the arbiter)");
            sb.AppendLine($"counters            = {arbiter.Counters}");
            var grantEligibilitySamples = arbiter.RevGrantBarrierEligibilitySamples();
            sb.AppendLine();
            sb.AppendLine($"=== Rev grant-barrier eligibility (last {grantEligibilitySamples.Count} bystander frames) ===");
            if (grantEligibilitySamples.Count == 0)
            {
                sb.AppendLine("(none captured)");
            }
            else
            {
                foreach (string sample in grantEligibilitySamples)
                {
                    sb.AppendLine(sample);
                }
            }
            IReadOnlyList<string> trace = arbiter.RecentTrace(512);
            sb.AppendLine();
            sb.AppendLine($"=== OSR Club Link (recent frames, {trace.Count} events, oldest first) ===");
            foreach (string line in trace)
            {
                sb.AppendLine(line);
            }
        }
        if (linkedMaster)
        {
            lock (SyncRoot)
            {
                Machine wm = _machine;
                sb.AppendLine();
                sb.AppendLine("=== OSR Master (top box) link/feature ===");
                sb.AppendLine($"ringModelEnabled    = {wm.OsrMasterRingEnabled}  (channel-B identity-ring echo modelled for the linked master)");
                sb.AppendLine($"ringReadHighCount   = {wm.OsrMasterRingHighCount}  (0x4A bit6 HIGH observed at ring-read PC 0x{wm.OxoMasterRingReadPc:X4}; 0 == ring not toggling)");
                sb.AppendLine($"dispatch0D62        = {wm.Cpu.PcCounts[0x0D62]}  (master spin/feature dispatch; 0 == never dispatched)");
                sb.AppendLine($"featureCall0x0CD9   = {wm.Cpu.PcCounts[0x0CD9]}  (feature-dispatch call site)");
                sb.AppendLine($"featureHandler0x0F6C= {wm.Cpu.PcCounts[0x0F6C]}  (feature dispatch handler entered)");
                sb.AppendLine($"featurePlayerE248   = {wm.ReadMemory(0xE248)}  (>0 == a forwarded feature was accepted / player latched)");
                int[] wReel = wm.OxoReelStepperPositions;
                int[] wRendered = wm.OxoReelPositions;
                long[] wSteps = wm.OxoReelStepperStepsDriven;
                long[] wJumps = wm.OxoReelStepperNonAdjacentJumps;
                sb.AppendLine($"reelRawPositions    = {(wReel == null ? "?" : string.Join(',', wReel))}  (physical 96-step integration)");
                sb.AppendLine($"reelRenderTargets   = {(wRendered == null ? "?" : string.Join(',', wRendered))}  (band-scaled positions before UI smoothing)");
                sb.AppendLine($"reelHomeMask        = 0x{(wm.OxoReelStepperHomeMask ?? 0):X2}  (active-high bit per physical reel)");
                sb.AppendLine($"reelStepsDriven     = {(wSteps == null ? "?" : string.Join<long>(',', wSteps))}  (total travel this session)");
                sb.AppendLine($"reelPhaseJumps      = {(wJumps == null ? "?" : string.Join<long>(',', wJumps))}  (non-zero suggests motor-position drift)");
                AppendRevMasterDiagnostics(sb);
                // The Rev station section appears only if some member has those counters. Stations
                // are numbered by adoption order.
                if (_groupMembers.Any(static member => member._revStationDiagnostics is not null))
                {
                    sb.AppendLine();
                    sb.AppendLine("=== Rev Stations feature flow (always-on counters) ===");
                    for (int i = 0; i < _groupMembers.Count; i++)
                    {
                        _groupMembers[i].AppendRevStationDiagnostics(sb, i + 1);
                    }
                }
                sb.AppendLine();
                sb.AppendLine("=== OSR Stations (box-link fault) ===");
                for (int i = 0; i < _groupMembers.Count; i++)
                {
                    Machine sm = _groupMembers[i]._machine;
                    byte ef13 = sm.ReadMemory(0xEF13);
                    byte ef21 = sm.ReadMemory(0xEF21);
                    // Flags the station when bit 0 of EF13 is set and EF21 equals 0x48, the
                    // condition the line's own label describes.
                    bool boxLinkFault = ((ef13 & 0x01) != 0) && ef21 == 0x48;
                    sb.AppendLine($"station {i + 1}: PC=0x{sm.Cpu.PC:X4} EF13=0x{ef13:X2}(bit0={ef13 & 1}) EF21=0x{ef21:X2} EF26=0x{sm.ReadMemory(0xEF26):X2}(state) " +
                        $"faultHandler0x1C06={sm.Cpu.PcCounts[0x1C06]} reboot0x0110={sm.Cpu.PcCounts[0x0110]} " +
                        $"-> boxLinkFault={(boxLinkFault ? "YES" : "no")}  (EF21=0x48 & EF13 bit0 set == real box-link fault that rebooted the station)");
                    // Two-byte values in these dumps are read low byte first, for example 0x34
                    // then 0x12 gives 0x1234.
                    int f1b2Watchdog = sm.ReadMemory(0xF1B2) | (sm.ReadMemory(0xF1B3) << 8);
                    sb.AppendLine($"           F1B2watchdog={f1b2Watchdog}(0=fault-eligible) desync0x56D7={sm.Cpu.PcCounts[0x56D7]}" +
                        $"{(sm.Cpu.PC == 0x56D7 ? " [STUCK HERE]" : "")} " +
                        $"boxFaultReboot0x1DB1={sm.Cpu.PcCounts[0x1DB1]} faultLatch0x53A8={sm.Cpu.PcCounts[0x53A8]} faultCheck0x5383={sm.Cpu.PcCounts[0x5383]}");
                    sb.AppendLine($"           reply-path: pollResp0x5540={sm.Cpu.PcCounts[0x5540]} attn0x02@0x5551={sm.Cpu.PcCounts[0x5551]} " +
                        $"goAheadWait0x5605={sm.Cpu.PcCounts[0x5605]} fwdPayload0x5647={sm.Cpu.PcCounts[0x5647]}");
                    if (sm.OxoPort44HopperEnabled)
                    {
                        sb.AppendLine($"           hopper: motor={(sm.OsrHopperMotorOn ? 1 : 0)} opto={(sm.OsrHopperOptoActive ? 1 : 0)} " +
                            $"coinsOut={sm.OsrHopperCoinsOut} level={sm.CashRouter.HopperCoins} live={sm.HopperCoinsLive} " +
                            $"sim={(sm.SimulateLowCash ? 1 : 0)} emu={(sm.EmulateHopperLevels ? 1 : 0)} labourRun={(sm.OsrHopperLabouring ? sm.OsrHopperEmptyRunCount : 0)} " +
                            $"EE0A(owed)={sm.ReadMemory(0xEE0A)} EE0D(coinPence)={sm.ReadMemory(0xEE0D)} ede2=0x{sm.ReadMemory(0xEDE2):X2} " +
                            $"HPraises0x7324={sm.Cpu.PcCounts[0x7324]}");
                    }
                    sb.AppendLine($"           forward-producer: producer0x5076={sm.Cpu.PcCounts[0x5076]} gate0x57E2={sm.Cpu.PcCounts[0x57E2]} call0x57FD={sm.Cpu.PcCounts[0x57FD]} " +
                        $"EF98=0x{sm.ReadMemory(0xEF98):X2}(7=skip) DF0A=0x{sm.ReadMemory(0xDF0A):X2}(0=box-link-inactive) " +
                        $"EF12=0x{sm.ReadMemory(0xEF12):X2}(bit3=payload-ready) F85E=0x{sm.ReadMemory(0xF85E):X2}(staged fwd byte, 0x12 when staged)");
                    int ecdc = sm.ReadMemory(0xECDC) | (sm.ReadMemory(0xECDD) << 8);
                    sb.AppendLine($"           feat-fwd(sub_5801): sub5801={sm.Cpu.PcCounts[0x5801]} caller0x4F69={sm.Cpu.PcCounts[0x4F69]} " +
                        $"ef98skip0x4F96={sm.Cpu.PcCounts[0x4F96]} stager0x52D4={sm.Cpu.PcCounts[0x52D4]} " +
                        $"DF07=0x{sm.ReadMemory(0xDF07):X2}(gate!=0) ECDC=0x{ecdc:X4}(gate!=0)");
                    int[] stReel = sm.OxoReelStepperPositions;
                    int[] stRendered = sm.OxoReelPositions;
                    sb.AppendLine($"           reels: stepper={(stReel == null ? "?" : string.Join(",", stReel))} " +
                        $"rendered={(stRendered == null ? "?" : string.Join(",", stRendered))} " +
                        $"romCentre@0xF0EF={sm.ReadMemory(0xF0EF):X2},{sm.ReadMemory(0xF0F0):X2},{sm.ReadMemory(0xF0F1):X2}");
                    byte ef12 = sm.ReadMemory(0xEF12);
                    int f85b = sm.ReadMemory(0xF85B) | (sm.ReadMemory(0xF85C) << 8);
                    sb.AppendLine($"           walk/link: EF12=0x{ef12:X2}(bit5-busy={(ef12 >> 5) & 1}) F85B=0x{f85b:X4}(link state) " +
                        $"F853=0x{sm.ReadMemory(0xF853):X2}(last rx b0) F85D=0x{sm.ReadMemory(0xF85D):X2}(last sent) " +
                        $"poison0x556E={sm.Cpu.PcCounts[0x556E]} pollClr0x5537={sm.Cpu.PcCounts[0x5537]} " +
                        $"516cBusy0x5192={sm.Cpu.PcCounts[0x5192]} 516cOk0x518E={sm.Cpu.PcCounts[0x518E]}");
                    int cellMax = sm.ReadMemory(0xECD4) | (sm.ReadMemory(0xECD5) << 8);
                    sb.AppendLine($"           walk-cells: ED1C=0x{sm.ReadMemory(0xED1C):X2} ED2C=0x{sm.ReadMemory(0xED2C):X2} " +
                        $"ED3C=0x{sm.ReadMemory(0xED3C):X2} ED44=0x{sm.ReadMemory(0xED44):X2} ED5C=0x{sm.ReadMemory(0xED5C):X2} ED6C=0x{sm.ReadMemory(0xED6C):X2} " +
                        $"EAF4=0x{sm.ReadMemory(0xEAF4):X2} ECD4={cellMax}p | " +
                        $"armED6C0x4825={sm.Cpu.PcCounts[0x4825]} step0x4EBE={sm.Cpu.PcCounts[0x4EBE]} " +
                        $"term0x4EAC={sm.Cpu.PcCounts[0x4EAC]} fin0x531F={sm.Cpu.PcCounts[0x531F]} done0x5622={sm.Cpu.PcCounts[0x5622]}");
                    sb.AppendLine($"           feature-mute: award0x4998={sm.Cpu.PcCounts[0x4998]} " +
                        $"forfeit0x4CFB={sm.Cpu.PcCounts[0x4CFB]} muted={(sm.OxoFeatureSoundMuted ? "yes" : "no")} " +
                        $"featLine0xEFC0=0x{sm.ReadMemory(0xEFC0):X2}");
                }
            }
        }
        // Appends to the file, creating it if it does not exist.
        File.AppendAllText(path, sb.ToString());
    }

    /// <summary>Creates the machine the cabinet runs: the adopted machine when one is supplied,
    /// else a new one built from the profile's own program.</summary>
    private static Machine BuildMachine(byte[] gameRom, RomProfile? profile, byte? dipSwitches, byte[]? gamePageBRom,
        Machine? adoptMachine)
    {
        if (gameRom is null)
        {
            throw new InvalidOperationException(
                "SELLAREN needs a layout bundle that carries a ROM and its profile.json; no bundle ROM was supplied.");
        }
        // An adopted machine is returned as is, and the profile is then not checked. A new machine
        // requires a profile.
        Machine? machine = adoptMachine;
        if (machine is null)
        {
            if (profile is null)
            {
                throw new ArgumentNullException(nameof(profile), "A profile is required with a supplied game ROM.");
            }
            machine = new Machine(gameRom, profile, dipSwitches, gamePageBRom, null);
        }
        return machine;
    }

    /// <summary>
    /// Builds the cabinet and its host as one unit. The cabinet is constructed inside the
    /// host's build delegate, so every closure it binds captures a host that is already
    /// being created.
    /// </summary>
    internal static BoardHost CreateHost(CabinetHostRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // The ROM check runs here before any host is built, so a missing ROM fails early.
        byte[] gameRom = request.GameRom
            ?? throw new InvalidOperationException(
                "SELLAREN needs a layout bundle that carries a ROM and its profile.json; no bundle ROM was supplied.");
        // The build delegate runs inside BoardHost.Create with the saved battery image (or null)
        // and its path. The cabinet it builds supplies the boot state, the wiring and itself as
        // the host extension.
        return BoardHost.Create(request,
            CabinetPlatforms.For("electrocoin"),
            "battery.nvram",
            gameRom,
            (saved, batteryPath, _) =>
            {
                var cabinet = new ElectrocoinCabinet(request, saved, batteryPath);
                return new BoardHost.BoardBuild(new CabinetBoot(cabinet._machine, cabinet._warm, cabinet._bootNotice), cabinet._wiring, cabinet);
            },
            null);
    }

    private static MoneyProfile? ReadMoneySection(string? profileJson)
    {
        // A malformed money section yields null, and ReadMoney then falls back to
        // ElectrocoinMoney.Read.
        try { return MoneyProfile.Read(profileJson); }
        catch (InvalidDataException) { return null; }  // a malformed money section must not stop the cabinet starting
    }

    /// <summary>The layout's own words when <c>money</c> describes the bundle, else the model-tuned base.</summary>
    private (int? CreditPence, int? BankPence) ReadMoney()
    {
        // With a money profile, CabinetMoney.Prefer returns a reader that already has the fallback
        // built in, and it is invoked immediately.
        return _money is null
            ? ElectrocoinMoney.Read(_machine)
            : CabinetMoney.Prefer(
                _money, _machine, _machine.WorkRamBase,
                () => ElectrocoinMoney.Read(_machine)).Invoke();
    }

    /// <summary>A-24: the host's lock, so device interlocks can require it.</summary>
    private object SyncRoot => _host!.SyncRoot;  // A-24: owned by EmulatorHost

    public EmulatorHost Host => _host!.Host;  // A-24: the host is attached before any read
    void IBoardHostExtension.Attach(IBoardHostServices host) => _host = host;
    /// <summary>
    /// True only for a master. Stations keep _clubFabric null and reach the fabric through their
    /// driver.
    /// </summary>
    bool IBoardHostExtension.DrivesLinkedBoards => _clubFabric is not null;

    /// <summary>Stop-at-drift threshold in tenths of a pound; George stops once the live drift
    /// reaches it. Null leaves the threshold inert.</summary>
    private long? _georgeDriftStopTenP;
    /// <summary>
    /// Units are tenths of a pound: ApplyBoardSettings stores pounds * 10, and ServiceBatchLocked
    /// compares against value * 10 pence. Example: £5 gives 50, and George stops once live drift
    /// reaches 500p.
    /// </summary>
    public long? GeorgeDriftStopTenP
    {
        get { lock (SyncRoot) { return _georgeDriftStopTenP; } }
        set { lock (SyncRoot) { _georgeDriftStopTenP = value; } }
    }

    /// <summary>Fires when George stops ITSELF because the session drift reached
    /// <see cref="GeorgeDriftStopTenP"/>. Deferred out of the cabinet batch and invoked
    /// WITHOUT the emulation lock; the engine has already disengaged.</summary>
    public event Action? GeorgeStoppedOnDrift;

    /// <summary>S-01: fires when George's external spin limit stops him (deferred out of the
    /// cabinet batch, invoked without the emulation lock).</summary>
    public event Action? GeorgeStoppedOnSpinLimit;

    /// <summary>S-03*: fires when George's machine-hang watcher tripped (deferred out of the
    /// cabinet batch, invoked without the emulation lock).</summary>
    public event Action? GeorgeStoppedOnMachineStuck;

    /// <summary>Step 2b: whether the hopper tube/counter is synthesised. Default TRUE. Applied to
    /// the machine at the start of every batch.</summary>
    public bool EmulateHopperLevels
    {
        get { return _emulateHopperLevels; }
        // Only the field changes here. PreBatchLocked copies it into the machine at the next
        // slice.
        set
        {
            _emulateHopperLevels = value;
        }
    }

    /// <summary>LOW CASH: when enabled, the machine simulates a hopper short of cash.
    /// Applied to the machine at the start of every batch.</summary>
    public bool SimulateLowCash
    {
        get { return _simulateLowCash; }
        set
        {
            _simulateLowCash = value;
        }
    }

    public Core.Boards.Electrocoin.Cabinet Cabinet => _machine.Profile.Cabinet;

    /// <summary>
    /// True for club cabinets whose profile has no cash-out audit meter index.
    /// </summary>
    public bool SlideFromBankDisplay =>
        _machine.Profile.Cabinet == Core.Boards.Electrocoin.Cabinet.Club && !_machine.Profile.AuditMeters.CashOutIndex.HasValue;

    public bool PayoutFromTubes => _machine.Profile.PayoutTubes is not null;

    public RomProfile Profile => _machine.Profile;

    public DipPlan DipPlan => _machine.Profile.Dip;

    public DipPlan BaseDipPlan => _baseDipPlan;

    public ReadOnlyMemory<byte> RomImage => _romImage;

    public string RomSha => _romSha;

    public void RefreshDipPlan(DipPlanOverride over)
    {
        // The override is applied to the base plan every time, so the previous override is
        // discarded rather than built upon.
        _machine.SetDipPlan(_baseDipPlan.WithOverride(over));
    }

    public void SetJackpotInTokens(IReadOnlyList<bool> flags, DipPlanOverride over)
    {
        // Unlike an override, the jackpot-token flags change the base plan itself, so later
        // RefreshDipPlan calls keep them. The current override is then reapplied on top.
        _baseDipPlan = _baseDipPlan.WithJackpotInTokens(flags);
        _machine.SetDipPlan(_baseDipPlan.WithOverride(over));
    }

    public int RtpDisplayOffsetPercent
    {
        get { lock (SyncRoot) { return _machine.Profile.RtpDisplayOffsetPercent; } }
    }

    public bool ReportSelectedPercentage
    {
        get { lock (SyncRoot) { return _machine.ReportSelectedPercentage; } }
        set { lock (SyncRoot) { _machine.ReportSelectedPercentage = value; } }
    }

    public IReadOnlyList<string> DipLabels => _machine.Profile.DipLabels;

    public bool DipsControlEconomics => _machine.Profile.DipsControlEconomics;

    public IReadOnlyList<DipEconomicGroup> DipEconomicGroups => _machine.Profile.DipEconomicGroups;

    public bool IsOxoPatternGame => _machine.Profile.OxoPatternWinLegend;

    public ReelBands ReelBands => _machine.Profile.ReelBands;

    public bool IsPreEmpu => _machine.IsPreEmpu;

    public bool ReelMultiStepDecode => _machine.Profile.MultiStepCoilDecode || _machine.Profile.OxoReelCount > 0;

    public bool ReelCrispLanding => _machine.Profile.CrispReelLanding;

    public bool ReelRestDetentEnabled => _machine.Profile.ReelRestDetent;

    public SymbolPlan Symbols => _machine.Profile.Symbols;

    /// <summary>
    /// Requires a station that is not also a master, with a profile marked as real hardware.
    /// </summary>
    public bool IsOxoCommunityStation =>
        _machine.IsOxoStation && !_machine.IsOxoMaster && _machine.Profile.OsrRealHardware;

    /// <summary>
    /// The arbiter is looked up through the cabinet's own fabric or its driver's, so this is true
    /// only for stations adopted into an arbitrated group.
    /// </summary>
    public bool IsOxoArbitratedClubStation =>
        _machine.IsOxoStation && !_machine.IsOxoMaster && (_clubFabric ?? _groupDriver?._clubFabric)?.Arbiter is not null;

    public LampMap Lamps => _machine.Profile.Lamps;

    public George George { get; }

    public bool GeorgeEngaged
    {
        get { lock (SyncRoot) { return George.IsEngaged; } }
    }

    public void Start()
    {
        // Every cabinet starts its own output if it still has one. Stations return there, because
        // their master starts the group; masters and standalone cabinets go on to StartClubGroup,
        // which does nothing without a club.
        _audio?.Start();
        if (_groupDriver is not null)
        {
            return;
        }
        StartClubGroup();
    }

    public string RomName => _machine.Profile.Name;

    public bool IsOsrCommunityMaster => RomName is "osr_master" or "rev_master";

    public bool HasOxoTurntable => _machine.Profile.OxoTurntablePositions > 0;

    /// <summary>
    /// Reads the volatile mirror without the lock. A switch change is visible here before the
    /// queued load reaches the machine.
    /// </summary>
    public DipSwitches SnapshotDipSwitches() => DipSwitches.FromByte((byte)Volatile.Read(ref _operatorDipByte));

    public ResolvedDipSettings ResolveDipSettings(DipSwitches switches)
    {
        lock (SyncRoot)
        {
            return _machine.ResolveDipSettings(switches);
        }
    }

    public ResolvedDipSettings SnapshotDipSettings() => ResolveDipSettings(SnapshotDipSwitches());

    public bool OsrPercentSettable
    {
        get { lock (SyncRoot) { return _machine.OsrPercentSettable; } }
    }

    public int OsrPercent
    {
        get { lock (SyncRoot) { return _machine.OsrPercent; } }
    }

    public static IReadOnlyList<int> OsrPercentOptions => Machine.OsrPercentLadder;

    public bool PercentLinksSettable
    {
        get { lock (SyncRoot) { return _machine.PercentLinksSettable; } }
    }

    public int PercentLinkIndex
    {
        get { lock (SyncRoot) { return _machine.PercentLinkIndex; } }
    }

    public void SetPercentLinkIndex(int index)
    {
        lock (SyncRoot)
        {
            _machine.SetPercentLinkIndex(index);
        }
    }

    public OperatorSwitchMap OperatorSwitches => _machine.Profile.OperatorSwitches;

    public bool GetOperatorSwitch(OperatorSwitch which)
    {
        lock (SyncRoot)
        {
            return _machine.GetOperatorSwitch(which);
        }
    }

    public void Dispose()
    {
        // Repeated calls return at once. The reel trace callback is detached before its writer is
        // disposed, so the machine cannot write to a closed stream. The club group is disposed
        // before the link logs close. I/O errors during close are swallowed.
        if (_disposed)
        {
            return;
        }
        _machine.ReelPositionTrace = null;
        try { _reelTimelineLog?.Dispose(); } catch (IOException) { }
        _reelTimelineLog = null;
        _club?.Dispose();
        try { _osrLinkLog?.Dispose(); } catch (IOException) { } catch (ObjectDisposedException) { }
        _osrLinkLog = null;
        try { _osrDisplayLog?.Dispose(); } catch (IOException) { } catch (ObjectDisposedException) { }
        _osrDisplayLog = null;
        _audio?.Dispose();
        _audio = null;
        try { _soundCommandLog?.Dispose(); } catch (IOException) { }
        _soundCommandLog = null;
        try { _playLog?.Dispose(); } catch (IOException) { }
        _playLog = null;
        try { _playStatsLog?.Dispose(); } catch { }
        _playStatsLog = null;
        try { _activityLog?.Dispose(); } catch { }
        _activityLog = null;
        _disposed = true;
    }

    /// <summary>Before each slice: turbo bookkeeping and the operator hopper options.</summary>
    private void PreBatchLocked()
    {
        bool effTurbo = _host!.EffectiveTurbo;
        // When effective turbo has just switched off, the OKI device is asked to resync so
        // real-time playback does not carry over what built up during the fast run.
        if (!effTurbo && _lastEffTurboForAudio)
        {
            _machine.OxoSound?.RequestResync();
        }
        _lastEffTurboForAudio = effTurbo;
        _dbgEffTurbo = effTurbo;
        _dbgFlatOut = effTurbo;
        // Logged only for club members, and only when the effective turbo state changes from what
        // was last logged.
        if (_clubFabric is not null && effTurbo != _dbgLastEffTurbo)
        {
            _dbgLastEffTurbo = effTurbo;
            TryWriteOsrLinkDiagnosticLine(string.Create(CultureInfo.InvariantCulture,
                $"EVENT turbo effTurbo={(effTurbo ? 1 : 0)} own={(_host.Host.Turbo ? 1 : 0)} at emuMs={_machine.ElapsedMs}"));
        }
        // The empty-hopper alarm is suppressed only while George is engaged and the keep-filled
        // option is on.
        _machine.SuppressEmptyHopperAlarm = GeorgeKeepsHopperFilled && George.IsEngaged;
        _machine.EmulateHopperLevels = _emulateHopperLevels;
        _machine.SimulateLowCash = _simulateLowCash;
    }

    /// <summary>After each slice (locked): George, meters, game records, link diagnostics and the
    /// drift stop.</summary>
    private void ServiceBatchLocked()
    {
        // Order: George acts on the slice's result, stats are sampled, and the meter tick reports
        // whether a game ended. Link events are logged every slice. A game row and play stats are
        // written only at game end, the state machines follow, and the drift check runs last.
        George.Tick();
        _playStatsLog?.Sample(_machine, _machine.Profile.GeorgeCells);
        long emuMs = _machine.ElapsedMs;
        bool gameEnded = _meters.Tick(emuMs);
        TryLogOsrLinkDiagnostics();
        if (gameEnded)
        {
            RecordGame(emuMs);
            EmitPlayStats(emuMs);
        }
        _states.AfterBatch(gameEnded);
        // The drift stop never applies in Soak style, and needs both a threshold and captured
        // seeds. The seeds are taken at the first frame build, so no drift stop can happen before
        // that. The event is deferred until FlushBatchSignals.
        if (George.IsEngaged && George.PlayStyle != GeorgePlayStyle.Soak
            && GeorgeDriftStopTenP is long stopTenP
            && _liveDriftSeedCaptured && LiveDriftLifePence() >= stopTenP * 10L)
        {
            George.Disengage();
            _pendingDriftStop = true;
        }
    }

    void IBoardHostExtension.FlushSignals() => FlushBatchSignals();

    private void FlushBatchSignals()
    {
        // Runs outside the emulation lock. The exchange consumes a pending alarm so each one fires
        // once, and each flag below is cleared before its event is raised.
        MaybeFireAlarmDump(Interlocked.Exchange(ref _pendingFireAlarm, 0) == 1);
        if (_pendingDriftStop)
        {
            _pendingDriftStop = false;
            GeorgeStoppedOnDrift?.Invoke();
        }
        if (_pendingSpinLimitStop)
        {
            _pendingSpinLimitStop = false;
            GeorgeStoppedOnSpinLimit?.Invoke();
        }
        if (_pendingMachineStuck)
        {
            _pendingMachineStuck = false;
            GeorgeStoppedOnMachineStuck?.Invoke();
        }
    }

    /// <summary>SELLAREN_REEL_TRACE names a CSV file that receives every reel position change.</summary>
    private void OpenReelTimelineTrace()
    {
        string? path = Environment.GetEnvironmentVariable("SELLAREN_REEL_TRACE");
        if (string.IsNullOrWhiteSpace(path))
        {
            return;
        }
        try
        {
            // AutoFlush is off, so lines build up in the buffer until the writer is disposed. The
            // header and a baseline row come first, then one row per position change from the
            // machine's callback. An open failure is logged and tracing stays off.
            _reelTimelineLog = new StreamWriter(path, false) { AutoFlush = false };
            _reelTimelineLog.WriteLine("emulatedUs,reel0,reel1,reel2");
            WriteReelTimelineBaseline();
            _machine.ReelPositionTrace = (emulatedUs, reel0, reel1, reel2) =>
                _reelTimelineLog?.WriteLine($"{emulatedUs},{reel0},{reel1},{reel2}");
        }
        catch (IOException ex)
        {
            _reelTimelineLog = null;
            MachineSoundProbe.Log("reel trace: FAILED '" + path + "': " + ex.Message);
        }
        catch (UnauthorizedAccessException ex)
        {
            _reelTimelineLog = null;
            MachineSoundProbe.Log("reel trace: FAILED '" + path + "': " + ex.Message);
        }
    }

    private void WriteReelTimelineBaseline()
    {
        // Z180 and pre-EMPU machines take their reel positions from other sources
        // (OxoReelPositions, PreEmpuReels), so no baseline row is written for them.
        if (_reelTimelineLog is null || _machine.IsZ180 || _machine.IsPreEmpu)
        {
            return;
        }
        IReadOnlyList<Reel> reels = _machine.Peripherals.Reels;
        _reelTimelineLog.WriteLine($"{_machine.ElapsedUs},{reels[0].Position},{reels[1].Position},{reels[2].Position}");
    }

    /// <summary>Writes the machine's diagnostic dump (not in public releases).</summary>
    public void DumpDiagnostics(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        if (AppVersionInfo.IsPublicRelease)
        {
            return;
        }
        string text;
        // The text is built under the host lock so the dump is consistent. The file is written
        // after the lock is released, and write failures are rewrapped with the target path.
        lock (SyncRoot)
        {
            var sb = new StringBuilder();
            _machine.WriteDiagnostics(sb, _host!.Host.BatteryPath);
            text = sb.ToString();
        }
        try
        {
            File.WriteAllText(path, text, Encoding.ASCII);
        }
        catch (IOException ex)
        {
            throw new InvalidOperationException("Could not write diagnostic dump to " + path + ".", ex);
        }
        catch (UnauthorizedAccessException ex)
        {
            throw new InvalidOperationException("Could not write diagnostic dump to " + path + ".", ex);
        }
    }

    private void PlayLogEvent(string channel, string dir, string addr)
    {
        // Uses the same six CSV columns as the I/O hook, leaving value and PC empty.
        try { _playLog?.WriteLine($"{_machine.ElapsedMs},{channel},{dir},{addr},,"); } catch { }
    }

    private void RecordGame(long emuMs)
    {
        if (_activityLog is null)
        {
            return;
        }
        int cashIn = ReadCashInMeter().GetValueOrDefault();
        int cashOut = ReadCashOutMeter().GetValueOrDefault();
        int word87E8 = 0;
        int word87EA = 0;
        // These two words are read low byte first, and only when the profile sets the compensator
        // battery-wipe flag; otherwise they are recorded as zero.
        if (_machine.Profile.Issa933CompensatorBatteryWipe)
        {
            word87E8 = _machine.ReadMemory(0x87E8) | (_machine.ReadMemory(0x87E9) << 8);
            word87EA = _machine.ReadMemory(0x87EA) | (_machine.ReadMemory(0x87EB) << 8);
        }
        IReadOnlyList<Reel> reels = _machine.Peripherals.Reels;
        // The centre symbols come from the first three Peripherals reels.
        ReelSymbol[] centre = _machine.Profile.ReelBands.CentreSymbols(new[] { reels[0].Position, reels[1].Position, reels[2].Position });
        var row = new ActivityLog.GameRow(_meters.GamesPlayed, emuMs,
            _machine.ReadMemory(_machine.Profile.GeorgeCells.WinLine),
            $"{centre[0]}-{centre[1]}-{centre[2]}", _meters.ReadBank(), cashIn, cashOut, word87E8, word87EA,
            _machine.Hopper.CoinsPaid, _machine.HopperLevelPenceLive, _machine.CashRouter.CashboxPence);
        _activityLog.LogGame(in row);
    }

    private void EmitPlayStats(long emuMs)
    {
        if (_playStatsLog is null)
        {
            return;
        }
        IReadOnlyList<Reel> reels = _machine.Peripherals.Reels;
        int[] positions = [reels[0].Position, reels[1].Position, reels[2].Position];
        ReelSymbol[] centre = _machine.Profile.ReelBands.CentreSymbols(positions);
        int winLine = _machine.ReadMemory(_machine.Profile.GeorgeCells.WinLine);
        // The bank meter reads in 10p units, so 57 becomes 570p.
        int bankPence = _meters.ReadBank() * 10;
        _playStatsLog.EmitGame(emuMs, _meters.GamesPlayed, George.IsEngaged, winLine, _machine.Profile.Symbols, centre, positions, bankPence);
    }

    private void AttachPGlyphTracer()
    {
        // The previous RamWriteTrace is kept and called first, so tracers attached earlier go on
        // working. Each new tracer wraps the whole chain built before it.
        Action<ushort, byte, ushort>? prev = _machine.RamWriteTrace;
        _machine.RamWriteTrace = (addr, value, pc) =>
        {
            prev?.Invoke(addr, value, pc);
            // Only the low seven bits are compared with SegmentP, so a store of the glyph with the
            // top bit set also matches.
            if ((value & 0x7F) != SegmentP)
            {
                return;
            }
            // Only stores to 0x8963 or to 0x896C-0x8971 are considered.
            if (addr != 0x8963 && (addr < 0x896C || addr > 0x8971))
            {
                return;
            }
            if (!_pGlyphSeen.Add((addr << 16) | pc) || _pGlyphLogged >= 40)
            {
                return;
            }
            _pGlyphLogged++;
            ushort[] recent = _machine.Cpu.CopyRecentPcs();
            var sb = new StringBuilder(640);
            // The JSON is assembled by hand. It holds the store, the recent PC trace, the eight
            // bytes from 0x886A as one hex string, and three single bytes.
            sb.Append("{\"event\":\"pwrite\",\"n\":").Append(_pGlyphLogged);
            sb.Append(",\"elapsed_ms\":").Append(_machine.ElapsedMs);
            sb.Append(",\"addr\":\"0x").Append(addr.ToString("X4")).Append('"');
            sb.Append(",\"value\":\"0x").Append(value.ToString("X2")).Append('"');
            sb.Append(",\"pc\":\"0x").Append(pc.ToString("X4")).Append('"');
            sb.Append(",\"pc_trace\":[");
            for (int i = 0; i < recent.Length; i++)
            {
                if (i > 0)
                {
                    sb.Append(',');
                }
                sb.Append("\"0x").Append(recent[i].ToString("X4")).Append('"');
            }
            sb.Append(']');
            sb.Append(",\"winMeters_886A\":\"");
            for (ushort a = 0x886A; a <= 0x8871; a++)
            {
                sb.Append(_machine.ReadMemory(a).ToString("X2"));
            }
            sb.Append('"');
            sb.Append(",\"compCtr_8861\":").Append(_machine.ReadMemory(0x8861));
            sb.Append(",\"arm8997\":").Append(_machine.ReadMemory(0x8997));
            sb.Append(",\"fault890C\":").Append(_machine.ReadMemory(0x890C));
            sb.Append('}');
            AppendPGlyphLine(sb.ToString());
        };
    }

    private void AppendPGlyphLine(string line)
    {
        if (string.IsNullOrEmpty(_pGlyphPath))
        {
            return;
        }
        // Each line is appended directly to the file. An empty path drops it, and I/O or
        // permission errors are swallowed.
        try { File.AppendAllText(_pGlyphPath, line + Environment.NewLine, Encoding.ASCII); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    private void AttachGameEnableTracer()
    {
        Action<ushort, byte, ushort>? prev = _machine.RamWriteTrace;
        _machine.RamWriteTrace = (addr, value, pc) =>
        {
            prev?.Invoke(addr, value, pc);
            if (addr != 0x8A6E)
            {
                return;
            }
            long now = _machine.ElapsedMs;
            // Example: after 0x01, a write of 0x00 is a transition with a positive previous value,
            // so it is a disarm and also records the recent PC trace. Repeated 0x00 writes then
            // log at most every 250 emulated ms, up to 4000 lines in total.
            bool transition = value != _gameEnableLast;
            if (!transition && now - _gameEnableLastLogMs < 250)
            {
                return;
            }
            if (_gameEnableLogged >= 4000)
            {
                return;
            }
            bool disarm = transition && _gameEnableLast > 0 && value == 0;
            _gameEnableLast = value;
            _gameEnableLastLogMs = now;
            _gameEnableLogged++;
            var sb = new StringBuilder(320);
            sb.Append("{\"ms\":").Append(now);
            sb.Append(",\"v8A6E\":\"0x").Append(value.ToString("X2")).Append('"');
            sb.Append(",\"pc\":\"0x").Append(pc.ToString("X4")).Append('"');
            if (transition)
            {
                sb.Append(",\"transition\":true");
            }
            sb.Append(",\"c83B0\":").Append(_machine.ReadMemory(0x83B0));
            sb.Append(",\"c884b\":").Append(_machine.ReadMemory(0x884B));
            sb.Append(",\"c884d\":").Append(_machine.ReadMemory(0x884D) | (_machine.ReadMemory(0x884E) << 8));
            sb.Append(",\"c8378\":").Append(_machine.ReadMemory(0x8378));
            sb.Append(",\"c8377\":").Append(_machine.ReadMemory(0x8377));
            sb.Append(",\"c836E\":").Append(_machine.ReadMemory(0x836E));
            sb.Append(",\"c8A62\":").Append(_machine.ReadMemory(0x8A62));
            sb.Append(",\"coinOnLine\":").Append(_machine.CoinMech.CoinOnLine ? "true" : "false");
            if (disarm)
            {
                ushort[] recent = _machine.Cpu.CopyRecentPcs();
                sb.Append(",\"disarm_pc_trace\":[");
                for (int i = 0; i < recent.Length; i++)
                {
                    if (i > 0)
                    {
                        sb.Append(',');
                    }
                    sb.Append("\"0x").Append(recent[i].ToString("X4")).Append('"');
                }
                sb.Append(']');
            }
            sb.Append('}');
            AppendGameEnableLine(sb.ToString());
        };
    }

    private void AppendGameEnableLine(string line)
    {
        if (string.IsNullOrEmpty(_gameEnablePath))
        {
            return;
        }
        try { File.AppendAllText(_gameEnablePath, line + Environment.NewLine, Encoding.ASCII); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    private void AppendPpAlarmLine(string line)
    {
        if (string.IsNullOrEmpty(_ppAlarmsPath))
        {
            return;
        }
        try { File.AppendAllText(_ppAlarmsPath, line + Environment.NewLine, Encoding.ASCII); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    private static string OsrLinkRole(int nodeIndex) =>
        nodeIndex == 0 ? "master" : "station" + nodeIndex.ToString(CultureInfo.InvariantCulture);

    private static string OsrLinkTimestamp() =>
        DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:ss.fffzzz", CultureInfo.InvariantCulture);

    private static string SanitiseOsrLinkLogText(string value) =>
        value.Replace('\r', ' ').Replace('\n', ' ').Replace('"', '\'');

    private static string HexByte(int value) => (value & 0xFF).ToString("X2", CultureInfo.InvariantCulture);

    private static string HexWord(int value) => (value & 0xFFFF).ToString("X4", CultureInfo.InvariantCulture);

    /// <summary>
    /// Reads three bytes little-endian, and the ushort casts wrap the address at 0xFFFF. Example:
    /// 0x10, 0x27, 0x00 give 10000.
    /// </summary>
    private int ReadMemory24(ushort address) =>
        _machine.ReadMemory(address)
        | (_machine.ReadMemory((ushort)(address + 1)) << 8)
        | (_machine.ReadMemory((ushort)(address + 2)) << 16);

    /// <summary>This machine's link fabric: its own as master, else its group driver's.</summary>
    private ClubLinkFabric? ClubFabric => _clubFabric ?? _groupDriver?._clubFabric;

    /// <summary>OSR diagnostic logs are on outside public releases, or with SELLAREN_OSR_LOGS=1.</summary>
    private static bool OsrDiagnosticLogsEnabled =>
        !AppVersionInfo.IsPublicRelease || Environment.GetEnvironmentVariable("SELLAREN_OSR_LOGS") == "1";

    private void TryOpenOsrLinkDiagnosticLog()
    {
        // A station has a fabric here only after AdoptClubStation has set its driver.
        if (ClubFabric is null || !OsrDiagnosticLogsEnabled)
        {
            return;
        }
        StreamWriter? writer = null;
        try
        {
            // One file per role and process id, opened for appending with ReadWrite sharing so it
            // can be read while the emulator runs. AutoFlush is on. Any failure disposes the
            // writer and leaves the log null, so later writes do nothing.
            string path = Path.Combine(SellarenStorage.DataDirectory, $"osr-link-{_clubRole}-{Environment.ProcessId}.log");
            writer = new StreamWriter(new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite), Encoding.ASCII)
            {
                AutoFlush = true,
            };
            writer.WriteLine(
                $"HEADER ts={OsrLinkTimestamp()} role={_clubRole} nodeId={_clubNodeIndex} " +
                $"transport=scheduler-fabric profile=\"{SanitiseOsrLinkLogText(_machine.Profile.Name)}\" " +
                $"DF00=0x{HexByte(_machine.ReadMemory(0xDF00))} DF02=0x{HexByte(_machine.ReadMemory(0xDF02))} " +
                $"DF0A=0x{HexByte(_machine.ReadMemory(0xDF0A))} linked=true");
            _osrLinkLog = writer;
            _osrLinkDiagnosticWall.Restart();
        }
        catch
        {
            try { writer?.Dispose(); } catch { }
            _osrLinkLog = null;
        }
    }

    internal void TryWriteOsrLinkDiagnosticLine(string line)
    {
        // Write errors are swallowed, and a closed log makes this a no-op.
        try { _osrLinkLog?.WriteLine(line); } catch { }
    }

    private void TryOpenOsrDisplayLog()
    {
        if (!_machine.IsOxoMaster || !OsrDiagnosticLogsEnabled)
        {
            return;
        }
        StreamWriter? writer = null;
        try
        {
            string path = Path.Combine(SellarenStorage.DataDirectory, $"osr-display-{_clubRole}-{Environment.ProcessId}.log");
            writer = new StreamWriter(new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite), Encoding.ASCII)
            {
                AutoFlush = true,
            };
            writer.WriteLine($"HEADER ts={OsrLinkTimestamp()} role={_clubRole} " +
                $"profile=\"{SanitiseOsrLinkLogText(_machine.Profile.Name)}\" pid={Environment.ProcessId}");
            _osrDisplayLog = writer;
            // The observer is registered only after the file opens, so a failed open leaves
            // display events unlogged.
            _machine.OxoSerialDisplayObserver = TryWriteOsrDisplayLogLine;
        }
        catch
        {
            try { writer?.Dispose(); } catch { }
            _osrDisplayLog = null;
        }
    }

    private void TryWriteOsrDisplayLogLine(OxoSerialDisplayEvent ev)
    {
        if (_osrDisplayLog is null)
        {
            return;
        }
        // Reset events are always written. Other kinds stop once the line or byte cap is reached,
        // or after any write error, and stay stopped for the session.
        bool alwaysLogged = ev.Kind == OxoSerialDisplayEventKind.Reset;
        if (!alwaysLogged && _osrDisplayLogCapped)
        {
            return;
        }
        try
        {
            if (!alwaysLogged && (_osrDisplayLogLines >= OsrDisplayLogMaxLines || _osrDisplayLog.BaseStream.Length >= OsrDisplayLogMaxBytes))
            {
                _osrDisplayLogCapped = true;
                return;
            }
            _osrDisplayLog.WriteLine(string.Create(CultureInfo.InvariantCulture,
                $"t={_machine.ElapsedMs} {ev.Kind} value=0x{HexByte(ev.Value)} digit={ev.Digit}"));
            _osrDisplayLogLines++;
        }
        catch
        {
            _osrDisplayLogCapped = true;
        }
    }

    private void TryLogOsrLinkDiagnostics()
    {
        if (_osrLinkLog is null || ClubFabric is null)
        {
            return;
        }
        long emuMs = _machine.ElapsedMs;
        // Node 0 logs master events and drains the arbiter's split-frame events, and every other
        // node logs station events. This part runs every slice. Only the periodic line below waits
        // for the wall-clock interval.
        if (_clubNodeIndex == 0)
        {
            TryLogOsrMasterLinkEvents(emuMs);
            OsrArbitratedBackplane? arbiter = ClubFabric.Arbiter;
            if (arbiter is not null)
            {
                foreach (string splitEvent in arbiter.DrainSplitFrameEvents())
                {
                    TryWriteOsrLinkDiagnosticLine("EVENT " + splitEvent + " at emuMs=" + emuMs.ToString(CultureInfo.InvariantCulture));
                }
            }
        }
        else
        {
            TryLogOsrStationLinkEvents(emuMs);
        }
        if (_osrLinkDiagnosticWall.ElapsedMilliseconds < OsrLinkDiagnosticIntervalMs)
        {
            return;
        }
        // The stopwatch restarts before the cap check, so the interval keeps running even after
        // periodic lines have stopped.
        _osrLinkDiagnosticWall.Restart();
        if (_osrLinkPeriodicCapped)
        {
            return;
        }
        try
        {
            if (_osrLinkPeriodicLines >= OsrLinkDiagnosticMaxPeriodicLines || _osrLinkLog.BaseStream.Length >= OsrLinkDiagnosticMaxBytes)
            {
                _osrLinkPeriodicCapped = true;
                return;
            }
            _osrLinkLog.WriteLine(BuildOsrLinkPeriodicLine(emuMs));
            _osrLinkPeriodicLines++;
        }
        catch
        {
            _osrLinkPeriodicCapped = true;
        }
    }

    private void TryLogOsrStationLinkEvents(long emuMs)
    {
        int ef26 = _machine.ReadMemory(0xEF26);
        // The "linked" and "lockout" events are each written once per cabinet, the first time the
        // value is seen set.
        if (!_osrStationLinkedLogged && ef26 != 0)
        {
            _osrStationLinkedLogged = true;
            TryWriteOsrLinkDiagnosticLine(string.Create(CultureInfo.InvariantCulture,
                $"EVENT linked EF26=0x{HexByte(ef26)} at emuMs={emuMs}"));
        }
        int ef13 = _machine.ReadMemory(0xEF13);
        if (!_osrStationLockoutLogged && (ef13 & 1) != 0)
        {
            _osrStationLockoutLogged = true;
            TryWriteOsrLinkDiagnosticLine(string.Create(CultureInfo.InvariantCulture,
                $"EVENT lockout EF13.0 set at emuMs={emuMs} EF13=0x{HexByte(ef13)}"));
        }
        int faultCode = _machine.ReadMemory(0xEF21);
        if (faultCode != _osrStationLastFaultCode)
        {
            _osrStationLastFaultCode = faultCode;
            if (faultCode != 0 && _osrStationFaultEventsLogged < OsrLinkFaultEventCap)
            {
                _osrStationFaultEventsLogged++;
                int credit = _machine.ReadMemory(0xEB7C) | (_machine.ReadMemory(0xEB7D) << 8);
                TryWriteOsrLinkDiagnosticLine(string.Create(CultureInfo.InvariantCulture,
                    $"EVENT station fault code=0x{HexByte(faultCode)} at emuMs={emuMs} " +
                    $"EF26=0x{HexByte(ef26)} EF13=0x{HexByte(ef13)} creditEB7C={credit}p"));
            }
        }
        int win = ReadMemory24(0xEAEC);
        if (win != _osrStationLastWinLine)
        {
            if (_osrStationLastWinLine == 0 && win != 0 && _osrStationFaultEventsLogged < OsrLinkFaultEventCap)
            {
                _osrStationFaultEventsLogged++;
                TryWriteOsrLinkDiagnosticLine(string.Create(CultureInfo.InvariantCulture,
                    $"EVENT win winEAEC={win}p at emuMs={emuMs} " +
                    $"EFA0=0x{HexByte(_machine.ReadMemory(0xEFA0))} F8D9=0x{HexByte(_machine.ReadMemory(0xF8D9))}"));
            }
            _osrStationLastWinLine = win;
        }
        int boxCmd = _machine.ReadMemory(0xF8D9);
        if (boxCmd != _osrStationLastBoxCmd)
        {
            _osrStationLastBoxCmd = boxCmd;
            if (boxCmd != 0 && _osrStationFaultEventsLogged < OsrLinkFaultEventCap)
            {
                _osrStationFaultEventsLogged++;
                TryWriteOsrLinkDiagnosticLine(string.Create(CultureInfo.InvariantCulture,
                    $"EVENT box-forward staged cmd=0x{HexByte(boxCmd)} at emuMs={emuMs}"));
            }
        }
        int efa0 = _machine.ReadMemory(0xEFA0);
        if (efa0 != _osrStationLastEfa0)
        {
            _osrStationLastEfa0 = efa0;
            if (_osrStationFaultEventsLogged < OsrLinkFaultEventCap)
            {
                _osrStationFaultEventsLogged++;
                TryWriteOsrLinkDiagnosticLine(string.Create(CultureInfo.InvariantCulture,
                    $"EVENT EFA0=0x{HexByte(efa0)} at emuMs={emuMs}"));
            }
        }
    }

    private void TryLogOsrMasterLinkEvents(long emuMs)
    {
        int f8ce = _machine.ReadMemory(0xF8CE);
        if (!_osrMasterLinkedLogged && f8ce != 0)
        {
            _osrMasterLinkedLogged = true;
            TryWriteOsrLinkDiagnosticLine(string.Create(CultureInfo.InvariantCulture,
                $"EVENT linked F8CE=0x{HexByte(f8ce)} at emuMs={emuMs}"));
        }
        // For rev_master, six turntable values are compared with those last logged, and one EVENT
        // line is written whenever any of them differs. The feature opcode and E345 are tracked
        // the same way on a separate line.
        if (_machine.Profile.Name == "rev_master")
        {
            int reelScript = _machine.ReadMemory(0xE4F9);
            int turnSwitches = _machine.ReadMemory(0xE3F0) & 0x0F;
            int turnCurrent = _machine.ReadMemory(0xE502);
            int turnTarget = _machine.ReadMemory(0xE505);
            int turnCallback = _machine.ReadMemory(0xE752) | (_machine.ReadMemory(0xE753) << 8);
            bool moving = _machine.OxoTurntableMoving;
            bool unchanged = reelScript == _revMasterLastReelScriptMask
                && turnSwitches == _revMasterLastTurnSwitches
                && turnCurrent == _revMasterLastTurnCurrent
                && turnTarget == _revMasterLastTurnTarget
                && turnCallback == _revMasterLastTurnCallback
                && _revMasterLastTurnMoving == moving;
            if (!unchanged)
            {
                TryWriteOsrLinkDiagnosticLine(string.Create(CultureInfo.InvariantCulture,
                    $"EVENT revolution PC=0x{HexWord(_machine.Cpu.PC)} reelScript=0x{HexByte(reelScript)} " +
                    $"turnSwitch=0x{HexByte(turnSwitches)} turnCurrent={turnCurrent} " +
                    $"turnTarget={turnTarget} turnCallback=0x{HexWord(turnCallback)} " +
                    $"deviceMoving={(moving ? 1 : 0)} devicePosition={_machine.OxoTurntablePosition.GetValueOrDefault()} " +
                    $"deviceTarget={_machine.OxoTurntableTarget.GetValueOrDefault()} " +
                    $"moves={_machine.OxoTurntableMovesCompleted} " +
                    $"at emuMs={emuMs}"));
                _revMasterLastReelScriptMask = reelScript;
                _revMasterLastTurnSwitches = turnSwitches;
                _revMasterLastTurnCurrent = turnCurrent;
                _revMasterLastTurnTarget = turnTarget;
                _revMasterLastTurnCallback = turnCallback;
                _revMasterLastTurnMoving = moving;
            }
            int featureOp = _machine.ReadMemory(0xE741);
            int e345 = _machine.ReadMemory(0xE345);
            if (featureOp != _revMasterLastFeatureOp || e345 != _revMasterLastE345)
            {
                TryWriteOsrLinkDiagnosticLine(string.Create(CultureInfo.InvariantCulture,
                    $"EVENT revfeature lastFOp=0x{HexByte(featureOp)} E345=0x{HexByte(e345)} " +
                    $"decode=[{HexByte(_machine.ReadMemory(0xE471))} {HexByte(_machine.ReadMemory(0xE472))} {HexByte(_machine.ReadMemory(0xE473))}] " +
                    $"calib=[{HexByte(_machine.ReadMemory(0xE495))} {HexByte(_machine.ReadMemory(0xE496))} {HexByte(_machine.ReadMemory(0xE497))}] " +
                    $"boxDisp=[{HexByte(_machine.ReadMemory(0xE352))} {HexByte(_machine.ReadMemory(0xE353))} {HexByte(_machine.ReadMemory(0xE354))} {HexByte(_machine.ReadMemory(0xE355))} {HexByte(_machine.ReadMemory(0xE356))}] " +
                    $"reelScript=0x{HexByte(_machine.ReadMemory(0xE4F9))} " +
                    $"at emuMs={emuMs}"));
                _revMasterLastFeatureOp = featureOp;
                _revMasterLastE345 = e345;
            }
        }
        int faultCode = _machine.ReadMemory(0xE349);
        if (faultCode != _osrMasterLastFaultCode)
        {
            _osrMasterLastFaultCode = faultCode;
            if (faultCode != 0 && _osrMasterFaultEventsLogged < OsrLinkFaultEventCap)
            {
                _osrMasterFaultEventsLogged++;
                int e248 = _machine.ReadMemory(0xE248) | (_machine.ReadMemory(0xE249) << 8);
                int e2a4 = _machine.ReadMemory(0xE2A4);
                TryWriteOsrLinkDiagnosticLine(string.Create(CultureInfo.InvariantCulture,
                    $"EVENT master fault code=0x{HexByte(faultCode)} at emuMs={emuMs} " +
                    $"E2A4=0x{HexByte(e2a4)} F8CE=0x{HexByte(f8ce)} E248=0x{HexWord(e248)}"));
            }
        }
        int watchdog = _machine.ReadMemory(0xE2A4);
        // Works with hysteresis: the warning is written once when the value reaches 0x64 or more,
        // and is re-armed only after it falls below 0x10. Example: 0x70 warns, 0x50 stays quiet,
        // then 0x08 re-arms.
        if (!_osrMasterWatchdogWarnLogged && watchdog >= 0x64 && _osrMasterFaultEventsLogged < OsrLinkFaultEventCap)
        {
            _osrMasterWatchdogWarnLogged = true;
            _osrMasterFaultEventsLogged++;
            TryWriteOsrLinkDiagnosticLine(string.Create(CultureInfo.InvariantCulture,
                $"EVENT master watchdog E2A4=0x{HexByte(watchdog)} approaching timeout (trip=0xC8) at emuMs={emuMs}"));
            return;
        }
        if (_osrMasterWatchdogWarnLogged && watchdog < 0x10)
        {
            _osrMasterWatchdogWarnLogged = false;
        }
    }

    private string BuildOsrLinkPeriodicLine(long emuMs)
    {
        // Only called after TryLogOsrLinkDiagnostics has checked the fabric, which is why the
        // null-forgiving operator is used here.
        ClubLinkFabric fabric = ClubFabric!;
        CultureInfo inv = CultureInfo.InvariantCulture;
        var sb = new StringBuilder();
        sb.Append("PERIODIC ts=").Append(OsrLinkTimestamp());
        sb.Append(inv, $" emuMs={emuMs}");
        sb.Append(inv, $" bytesSent={fabric.BytesSent(_clubFabricSlot)}");
        sb.Append(inv, $" bytesDelivered={fabric.BytesDelivered(_clubFabricSlot)}");
        sb.Append(inv, $" inboxDepth={fabric.InboxDepth(_clubFabricSlot)}");
        sb.Append(" turbo=").Append(_host!.Host.Turbo ? 1 : 0);
        sb.Append(" eff=").Append(_dbgEffTurbo ? 1 : 0);
        sb.Append(" flat=").Append(_dbgFlatOut ? 1 : 0);
        // The master line carries link state, PC and reel stepper counters, plus turntable and
        // feature bytes for rev_master. A station line carries its link, credit, win and fault
        // bytes, plus hopper state when port-44 hopper emulation is on and bank bytes for
        // rev_station.
        if (_clubNodeIndex == 0)
        {
            int e248 = _machine.ReadMemory(0xE248) | (_machine.ReadMemory(0xE249) << 8);
            sb.Append(" master F8CE=0x").Append(HexByte(_machine.ReadMemory(0xF8CE)));
            sb.Append(" PC=0x").Append(HexWord(_machine.Cpu.PC));
            sb.Append(" DF02=0x").Append(HexByte(_machine.ReadMemory(0xDF02)));
            sb.Append(" E248=0x").Append(HexWord(e248));
            sb.Append(" E2A4=0x").Append(HexByte(_machine.ReadMemory(0xE2A4)));
            sb.Append(" E349=0x").Append(HexByte(_machine.ReadMemory(0xE349)));
            int[] reelRaw = _machine.OxoReelStepperPositions;
            int[] reelRendered = _machine.OxoReelPositions;
            long[] reelSteps = _machine.OxoReelStepperStepsDriven;
            long[] reelJumps = _machine.OxoReelStepperNonAdjacentJumps;
            sb.Append(" reelRaw=").Append(reelRaw == null ? "?" : string.Join(',', reelRaw));
            sb.Append(" reelRendered=").Append(reelRendered == null ? "?" : string.Join(',', reelRendered));
            sb.Append(" reelHome=0x").Append(_machine.OxoReelStepperHomeMask.GetValueOrDefault().ToString("X2", inv));
            sb.Append(" reelSteps=").Append(reelSteps == null ? "?" : string.Join<long>(',', reelSteps));
            sb.Append(" reelJumps=").Append(reelJumps == null ? "?" : string.Join<long>(',', reelJumps));
            if (_machine.Profile.Name == "rev_master")
            {
                int turnCallback = _machine.ReadMemory(0xE752) | (_machine.ReadMemory(0xE753) << 8);
                sb.Append(" reelScript=0x").Append(HexByte(_machine.ReadMemory(0xE4F9)));
                sb.Append(" reelOptoRaw=0x").Append(HexByte(_machine.ReadMemory(0xE4F5)));
                sb.Append(" reelOptoDebounce=0x").Append(HexByte(_machine.ReadMemory(0xE4F6)));
                sb.Append(" reelOptoStable=0x").Append(HexByte(_machine.ReadMemory(0xE4F7)));
                sb.Append(" reelPhase=").Append(HexByte(_machine.ReadMemory(0xE4A7))).Append(',')
                    .Append(HexByte(_machine.ReadMemory(0xE4A8))).Append(',').Append(HexByte(_machine.ReadMemory(0xE4A9)));
                sb.Append(" turnSwitch=0x").Append(HexByte(_machine.ReadMemory(0xE3F0) & 0x0F));
                sb.Append(inv, $" turnCurrent={_machine.ReadMemory(0xE502)}");
                sb.Append(inv, $" turnTarget={_machine.ReadMemory(0xE505)}");
                sb.Append(" turnCallback=0x").Append(HexWord(turnCallback));
                sb.Append(" turnMoving=").Append(_machine.OxoTurntableMoving ? 1 : 0);
                sb.Append(inv, $" turnDevicePosition={_machine.OxoTurntablePosition.GetValueOrDefault()}");
                sb.Append(inv, $" turnDeviceTarget={_machine.OxoTurntableTarget.GetValueOrDefault()}");
                sb.Append(inv, $" turnMoves={_machine.OxoTurntableMovesCompleted}");
                sb.Append(" lastFOp=0x").Append(HexByte(_machine.ReadMemory(0xE741)));
                sb.Append(" E345=0x").Append(HexByte(_machine.ReadMemory(0xE345)));
                sb.Append(" decode=").Append(HexByte(_machine.ReadMemory(0xE471))).Append(',')
                    .Append(HexByte(_machine.ReadMemory(0xE472))).Append(',').Append(HexByte(_machine.ReadMemory(0xE473)));
                sb.Append(" calib=").Append(HexByte(_machine.ReadMemory(0xE495))).Append(',')
                    .Append(HexByte(_machine.ReadMemory(0xE496))).Append(',').Append(HexByte(_machine.ReadMemory(0xE497)));
                sb.Append(" boxDisp=").Append(HexByte(_machine.ReadMemory(0xE352))).Append(',')
                    .Append(HexByte(_machine.ReadMemory(0xE353))).Append(',').Append(HexByte(_machine.ReadMemory(0xE354))).Append(',')
                    .Append(HexByte(_machine.ReadMemory(0xE355))).Append(',').Append(HexByte(_machine.ReadMemory(0xE356)));
            }
        }
        else
        {
            int credit = _machine.ReadMemory(0xEB7C) | (_machine.ReadMemory(0xEB7D) << 8);
            int win = ReadMemory24(0xEAEC);
            sb.Append(" station EF26=0x").Append(HexByte(_machine.ReadMemory(0xEF26)));
            sb.Append(" EF13=0x").Append(HexByte(_machine.ReadMemory(0xEF13)));
            sb.Append(inv, $" creditEB7C={credit}p");
            sb.Append(" EF21=0x").Append(HexByte(_machine.ReadMemory(0xEF21)));
            sb.Append(inv, $" winEAEC={win}p");
            sb.Append(" EFA0=0x").Append(HexByte(_machine.ReadMemory(0xEFA0)));
            sb.Append(" F8D9=0x").Append(HexByte(_machine.ReadMemory(0xF8D9)));
            if (_machine.OxoPort44HopperEnabled)
            {
                sb.Append(" hopMotor=").Append(_machine.OsrHopperMotorOn ? 1 : 0);
                sb.Append(" hopOpto=").Append(_machine.OsrHopperOptoActive ? 1 : 0);
                sb.Append(inv, $" hopOut={_machine.OsrHopperCoinsOut}");
                sb.Append(inv, $" hopLevel={_machine.CashRouter.HopperCoins}");
                sb.Append(inv, $" hopLive={_machine.HopperCoinsLive}");
                sb.Append(" hopSim=").Append(_machine.SimulateLowCash ? 1 : 0);
                sb.Append(" hopEmu=").Append(_machine.EmulateHopperLevels ? 1 : 0);
                sb.Append(" hopLabour=").Append(_machine.OsrHopperLabouring ? _machine.OsrHopperEmptyRunCount : 0);
                sb.Append(inv, $" EE0A={_machine.ReadMemory(0xEE0A)}");
                sb.Append(" ede2=0x").Append(HexByte(_machine.ReadMemory(0xEDE2)));
            }
            if (_machine.Profile.Name == "rev_station")
            {
                int bank = _machine.ReadMemory(0xEB8C) | (_machine.ReadMemory(0xEB8D) << 8);
                sb.Append(" F0BB=0x").Append(HexByte(_machine.ReadMemory(0xF0BB)));
                sb.Append(" F037=0x").Append(HexByte(_machine.ReadMemory(0xF037)));
                sb.Append(inv, $" bankEB8C={bank}p");
            }
        }
        return sb.ToString();
    }

    private long LiveDriftLifePence() =>
        AuditMeterMath.LiveDriftLifePence(_liveWageredSeedPence, _meters.StakePence, _meters.PricePence,
            _meters.WageredTenP, _liveWinningsSeedPence, _meters.WinningsTenP, _meters.TargetPercent);

    private CabinetFrame BuildFrameLocked(bool paused)
    {
        // The alarm request goes through an interlocked flag, so the dump itself runs from
        // FlushBatchSignals outside the host lock.
        CabinetFrame frame = BuildSnapshotLocked(paused, out bool fireAlarmDump);
        if (fireAlarmDump)
        {
            Interlocked.Exchange(ref _pendingFireAlarm, 1);
        }
        return frame;
    }

    private CabinetFrame BuildSnapshotLocked(bool paused, out bool fireAlarmDump)
    {
        fireAlarmDump = false;
        Peripherals peripherals = _machine.Peripherals;
        ElectrocoinLampWatch lampWatch = _machine.Peripherals.LampWatch;
        IReadOnlyList<Reel> reels = _machine.Peripherals.Reels;
        AuditMeterMap auditMeters = _machine.Profile.AuditMeters;
        int? cashIn = ReadCashInMeter();
        int bank = _meters.ReadDisplayBank();
        int? cashOut = ReadCashOutMeter();

        MechanicalMeterPlan? mechanical = _machine.Profile.MechanicalMeters;
        // When meters come from somewhere other than audit RAM (mechanical meters not read from
        // it, synthesised cash meters, or a Z180 board), a missing token or refill meter becomes 0
        // instead of null.
        bool zeroMissingMeters = (mechanical is not null && !mechanical.ReadingsFromAuditRam)
            || _machine.Profile.SynthesiseCashMeters || _machine.IsZ180;
        int? tokensIn = ReadAuditMeter(auditMeters.TokensInIndex) ?? (zeroMissingMeters ? 0 : null);
        int? tokensOut = ReadAuditMeter(auditMeters.TokensOutIndex) ?? (zeroMissingMeters ? 0 : null);
        int? refills = ReadAuditMeter(auditMeters.RefillsIndex) ?? (zeroMissingMeters ? 0 : null);
        // Meters the machine maintains itself take priority over audit RAM readings.
        tokensIn = _machine.TokenInMeterTenP ?? tokensIn;
        tokensOut = _machine.TokenOutMeterTenP ?? tokensOut;
        refills = _machine.RefillMeterTenP ?? refills;
        ElectrocoinSecMeter? secMeter = _machine.Profile.SecMeter;
        // The sec meter's refill count is used only when the machine has no refill meter of its
        // own, and it is clamped to int.MaxValue.
        if (secMeter is not null && secMeter.CapturesIncrements && !_machine.RefillMeterTenP.HasValue)
        {
            refills = (int)Math.Min(int.MaxValue, _machine.SecMeters.Refill);
        }

        bool[] holdLamps = [lampWatch.HoldLamp(0), lampWatch.HoldLamp(1), lampWatch.HoldLamp(2)];
        // The frame gets two separate arrays with the same hold lamp values.
        bool[] holdLampsCopy = (bool[])holdLamps.Clone();
        byte spinTrigger = _machine.ReadMemory(_machine.Profile.GeorgeCells.SpinTrigger);
        bool nudgeOffered = lampWatch.NudgeOffered;
        // Hold is shown as offered only when the lamps offer it, the start prompt is up, and the
        // spin trigger byte is not 0xFF.
        bool holdOffered = lampWatch.HoldOffered && spinTrigger != 0xFF && lampWatch.StartPrompted;

        if (_playLog is not null)
        {
            // Four column digits, a bar, then four strobe digits. A line is written to the play
            // log only when this text changes.
            var display = new StringBuilder(9);
            for (int i = 0; i < 4; i++)
            {
                display.Append(ElectrocoinSegments.DecodeDigit(peripherals.SegmentsByColumn[i]));
            }
            display.Append('|');
            for (int i = 0; i < 4; i++)
            {
                display.Append(ElectrocoinSegments.DecodeDigit(peripherals.SegmentsByStrobe[i]));
            }
            string displayText = display.ToString();
            if (displayText != _lastDisplayLog)
            {
                _lastDisplayLog = displayText;
                try { _playLog.WriteLine($"{_machine.ElapsedMs},display,,{displayText},,"); } catch { }
            }
        }

        int[] reelPositions = [reels[0].Position, reels[1].Position, reels[2].Position];
        // Reel source priority: a Z180's Oxo positions, then the first three pre-EMPU reels when
        // there are at least three, otherwise the Peripherals reels.
        int[]? oxoPositions = _machine.IsZ180 ? _machine.OxoReelPositions : null;
        if (oxoPositions is not null)
        {
            reelPositions = oxoPositions;
        }
        else if (_machine.IsPreEmpu && _machine.PreEmpuReels.Count >= 3)
        {
            reelPositions = [_machine.PreEmpuReels[0].Position, _machine.PreEmpuReels[1].Position, _machine.PreEmpuReels[2].Position];
        }
        ReelSymbol[] centreSymbols = _machine.Profile.ReelBands.CentreSymbols(reelPositions);
        int winLine = _machine.ReadMemory(_machine.Profile.GeorgeCells.WinLine);
        int winLineNoWin = _machine.Profile.GeorgeCells.WinLineNoWin;
        int targetPercent = _meters.TargetPercent;

        if (ElectrocoinSegments.HasAlarmGlyph(peripherals.SegmentsByColumn) || ElectrocoinSegments.HasAlarmGlyph(peripherals.SegmentsByStrobe))
        {
            _bankAlarmUntilMs = _machine.ElapsedMs + 700;
        }
        // A profile whose bank cell only counts up never shows the bank alarm.
        bool bankAlarm = _machine.ElapsedMs < _bankAlarmUntilMs && !_machine.Profile.BankCellIsCountUpOnly;
        // The non-short-circuit | evaluates both flags. Either one replaces the strobe digits with
        // digits built from the bank meter.
        byte[] strobes = _machine.Profile.SynthesiseWinStrobesFromBank | bankAlarm
            ? SynthesiseBankStrobes(bank)
            : peripherals.SegmentsByStrobe.ToArray();
        byte[] columns = peripherals.SegmentsByColumn.ToArray();
        int? winBankDecimalDigit = null;
        byte[] lamps = _machine.Peripherals.Lamps.ToArray();
        byte[] lampsFull = lamps;
        byte[]? lampsPhase = null;

        // Pre-EMPU boards drain 18 lamp bytes, and both digit sets are built from the same
        // pre-EMPU digits in cabinet order.
        if (_machine.IsPreEmpu && _machine.PreEmpuLamps is { } preEmpuLamps && _machine.PreEmpuDigits is { } preEmpuDigits)
        {
            lamps = new byte[18];
            preEmpuLamps.Drain(lamps);
            lampsFull = lamps;
            columns = SegmentOrder.ToCabinetOrder(preEmpuDigits.ToArray(), 0, preEmpuDigits.Count);
            strobes = SegmentOrder.ToCabinetOrder(preEmpuDigits.ToArray(), 0, preEmpuDigits.Count);
        }

        // Z180 boards take both digit sets from the first eight multiplexed fleet digits; master,
        // station and standalone cases then overwrite parts of them.
        if (_machine.IsZ180 && _machine.OxoMux is { } mux)
        {
            columns = mux.FleetDigits(8);
            strobes = mux.FleetDigits(8);
            if (_machine.IsOxoMaster)
            {
                int[]? winColumns = _machine.Profile.OxoMasterWinDisplayColumns;
                if (winColumns is { Length: > 0 })
                {
                    strobes = mux.FleetDigits(winColumns);
                    // Blank while the master's phase code is active.
                    if (_machine.OxoMasterPhaseCodeActive)
                    {
                        Array.Clear(strobes);
                    }
                }
                else
                {
                    // Without win columns, the player number fills the first two columns. Example:
                    // player 12 shows 2 then 1. Player 7 shows 7 with a blank second column, and
                    // player 0 blanks both.
                    int player = _machine.OxoMasterPlayer.GetValueOrDefault();
                    columns[0] = player > 0 ? DigitSegments[player % 10] : (byte)0;
                    columns[1] = player >= 10 ? DigitSegments[player / 10 % 10] : (byte)0;
                    strobes = [mux.FleetSegment(5), mux.FleetSegment(4), mux.FleetSegment(3), mux.FleetSegment(2)];
                }
            }
            else if (_machine.IsOxoStation)
            {
                // The station's price is pushed into the machine every frame.
                _machine.OxoStakePence = _meters.PricePence;
                if (_machine.OxoCredit is int stationCredit && _meters.PricePence > 0)
                {
                    // Example: 250p credit at 20p gives 12 plays, shown 2 then 1. There is no
                    // clamp here, so 123 plays would show only 3 and 2.
                    int plays = stationCredit / _meters.PricePence;
                    columns[0] = DigitSegments[plays % 10];
                    columns[1] = DigitSegments[plays / 10 % 10];
                    int countUpRemaining = _machine.OxoCountUpRemaining.GetValueOrDefault();
                    int win = _machine.OxoWin.GetValueOrDefault();
                    // The win shown excludes the amount still counting up. Example: a 500p win
                    // with 200p remaining shows 300p, never below zero.
                    _oxoWinShownPence = countUpRemaining > 0 ? Math.Max(0, win - countUpRemaining) : win;
                    // Real-hardware profiles show the raw bank. Other profiles show the paced
                    // collect ramp from PaceOxoBankCollectDisplay.
                    int bankPence = _machine.Profile.OsrRealHardware
                        ? _machine.OxoBank.GetValueOrDefault()
                        : PaceOxoBankCollectDisplay(_machine.OxoBank.GetValueOrDefault());
                    _oxoBankShownPence = _oxoStationWinPresentation.SelectShownBankPence(
                        _machine.ElapsedMs, bankPence, win, countUpRemaining, _machine.Profile.OxoStationWinPresentBeforeBank);
                    strobes = SynthesiseOsrBankStrobes(_oxoBankShownPence, out int decimalDigit);
                    winBankDecimalDigit = decimalDigit;
                }
                // A parked IOU follows the machine's flash phase. Otherwise an active IOU alarm
                // shows during even emulated seconds. In both cases the fixed pattern replaces the
                // bank digits, and the decimal digit is set to -1.
                if (_machine.OxoIouParkActive
                    ? _machine.OxoIouFlashPhase
                    : _machine.OxoIouAlarmActive && _machine.ElapsedMs / 1000 % 2 == 0)
                {
                    strobes = [0x00, 0x3E, 0x7E, 0x30];
                    winBankDecimalDigit = -1;
                }
            }
            else if (_machine.OxoCredit is int standaloneCredit)
            {
                // A price of at least 1 avoids division by zero, and plays are clamped to 0-99 for
                // the two digits. The strobe digits are blanked.
                int price = Math.Max(1, _meters.PricePence);
                int plays = Math.Clamp(standaloneCredit / price, 0, 99);
                columns[0] = DigitSegments[plays % 10];
                columns[1] = DigitSegments[plays / 10 % 10];
                strobes = new byte[4];
            }

            if (_machine.OxoLamps is OxoLampSurface surface)
            {
                byte[] bankA = surface.LampBankColumns;
                byte[] bankB = surface.LampBankColumnsB;
                byte[] bankAFull = surface.LampBankColumnsFull;
                byte[] bankBFull = surface.LampBankColumnsBFull;
                byte[] bankAPhase = surface.LampBankColumnsPhase;
                byte[] bankBPhase = surface.LampBankColumnsBPhase;
                // Phase arrays are compared by reference, so a phase array is built only when the
                // surface returns separate phase arrays.
                bool hasPhase = bankAPhase != bankA || bankBPhase != bankB;
                // Layout: bank A in 0-15, bank B in 16-31 and the annunciator bits in 32, in at
                // least 33 bytes. Later, lampsFull is compared with lamps by reference to decide
                // whether LampsFull is published at all.
                byte[] merged = new byte[Math.Max(lamps.Length, 33)];
                byte[] mergedFull = new byte[merged.Length];
                byte[]? mergedPhase = hasPhase ? new byte[merged.Length] : null;
                for (int i = 0; i < 16 && i < bankA.Length; i++)
                {
                    merged[i] = bankA[i];
                    mergedFull[i] = bankAFull[i];
                    if (mergedPhase is not null)
                    {
                        mergedPhase[i] = bankAPhase[i];
                    }
                }
                for (int i = 0; i < 16 && i < bankB.Length; i++)
                {
                    merged[16 + i] = bankB[i];
                    mergedFull[16 + i] = bankBFull[i];
                    if (mergedPhase is not null)
                    {
                        mergedPhase[16 + i] = bankBPhase[i];
                    }
                }
                merged[32] = surface.AnnunciatorBits;
                mergedFull[32] = surface.AnnunciatorBits;
                if (mergedPhase is not null)
                {
                    mergedPhase[32] = surface.AnnunciatorBits;
                }
                lamps = merged;
                lampsFull = mergedFull;
                lampsPhase = mergedPhase;
            }
        }

        if (!_liveDriftSeedCaptured)
        {
            // Happens once per launch, rebase or RAM clear. Meter totals in 10p units are
            // converted to pence, for example 1234 becomes 12340p. The pence values and any saved
            // lifetime record produce both seeds.
            long takenPence = AuditMeterMath.TotalMoneyTaken(cashIn, tokensIn).GetValueOrDefault() * 10L;
            long paidPence = AuditMeterMath.TotalMoneyPaidOut(cashOut, tokensOut).GetValueOrDefault() * 10L;
            (_liveWageredSeedPence, _liveWinningsSeedPence) = LifetimeRecord.LaunchSeed(_savedLifetime, takenPence, paidPence);
            _liveDriftSeedCaptured = true;
        }

        byte[] alphaDigits = _machine.OxoAlphaDigits(16);
        byte[]? starburstSegments = null;
        string? starburstText = null;
        if (_machine.Profile.DisplayEncoding == DisplayEncoding.Starburst && _machine.OxoMux is { } starburstMux)
        {
            // Sixteen characters, each decoded from a pair of segment bytes, so 32 bytes are
            // drained.
            starburstSegments = new byte[32];
            starburstMux.DrainStarburstPairs(16, starburstSegments);
            char[] chars = new char[16];
            for (int i = 0; i < 16; i++)
            {
                chars[i] = starburstMux.DecodeStarburstPair(starburstSegments[i * 2], starburstSegments[i * 2 + 1]);
            }
            starburstText = new string(chars);
        }

        // Machines that publish Oxo hopper state report its coin count and motor. All others
        // report the standard hopper.
        long hopperCoins = _machine.OxoHopperPublicationEnabled ? _machine.OsrHopperCoinsOut : _machine.Hopper.CoinsPaid;
        AccumulateDispensedCoins(hopperCoins, cashOut, tokensOut);
        (int? creditPence, int? bankPence) money = ReadMoney();

        PaceMonitor? pace = _host!.Pace;
        var frame = new ElectrocoinFrame(columns, strobes, lamps, reelPositions, _machine.ElapsedUs,
            holdLamps, holdLampsCopy, nudgeOffered, holdOffered, spinTrigger,
            cashIn, bank, cashOut, tokensIn, tokensOut, refills, centreSymbols, winLine, winLineNoWin,
            _machine.DipSwitches.PackedValue, _machine.CoinMech.CoinsValidated,
            _machine.CoinsRoutedToHopper, _machine.CoinsRoutedToCashbox, _machine.CoinMech.CoinsReturned,
            hopperCoins,
            _machine.OxoHopperPublicationEnabled ? _machine.OsrHopperMotorOn : _machine.Hopper.MotorRunning,
            _machine.TokenHopper?.CoinsPaid ?? 0L, _machine.TokenHopper?.MotorRunning ?? false,
            lampWatch.Refreshes, lampWatch.IsStable, _meters.GamesPlayed, _meters.StakePence, targetPercent,
            _machine.HopperLevelPenceLive, _machine.CashRouter.CashboxPence, _machine.TokenHopperLevelPenceLive,
            _machine.CoinDivertToCashboxLive, _machine.CoinsAcceptedTenP, _meters.WinningsTenP,
            lampWatch.AnyHoldLampSteady, lampWatch.AnyHoldLampFlashingOn,
            _machine.ReadCompensator(), _meters.PricePence)
        {
            AlphaDigits = alphaDigits,
            CurrentLosingStreak = _meters.CurrentLosingStreak,
            LongestLosingStreak = _meters.LongestLosingStreak,
            CashTubeCoinsPaid = _machine.CashTubeCoinsPaid,
            TokenTubeCoinsPaid = _machine.TokenTubeCoinsPaid,
            ThirdTubeCoinsPaid = _machine.ThirdTubeCoinsPaid,
            MechanicalMeterPulses = _machine.MechanicalMeterPulses,
            PoundCoinsDispensed = _payoutCoins.PoundCoins,
            TokenCoinsDispensed = _payoutCoins.TokenCoins,
            HopperIsTube = _machine.PaysFromTubes,
            LiveWageredSeedPence = _liveWageredSeedPence,
            LiveWinningsSeedPence = _liveWinningsSeedPence,
            FlatTopActiveCostRow = _machine.Profile.FlatTopPriceTable.HasValue
                ? _machine.ReadMemory(0x8423) & 3
                : null,
            ClubCreditPence = _machine.OxoCredit,
            CreditPence = money.creditPence,
            BankPence = money.bankPence,
            PacePercent = pace is not null && pace.IsBehind && pace.LastWindowRatio is double ratio
                ? (int)Math.Round(ratio * 100d)
                : null,
            StarburstDecodedText = starburstText,
            StarburstSegments = starburstSegments,
            ClubWinPence = _machine.OxoWin.HasValue ? _oxoWinShownPence : null,
            ClubBankPence = _machine.OxoBank.HasValue ? _oxoBankShownPence : null,
            WinBankDecimalDigit = winBankDecimalDigit,
            LampsFull = lampsFull == lamps ? null : lampsFull,
            LampsPwmPhase = lampsPhase,
            BoxLinkExpected = _machine.OxoBoxLinkExpected,
            BoxLinkFault = _machine.OxoBoxLinkFault,
            StationFeatureActive = _machine.OxoStationFeatureActive,
            FeatureRoundelGlow = IsOxoArbitratedClubStation && _machine.OxoStationFeatureActive,
            EngineerText = _machine.OxoSerialDisplay?.Text(),
            TurntablePosition = _machine.OxoTurntablePosition.GetValueOrDefault(),
            TurntableTarget = _machine.OxoTurntableTarget.GetValueOrDefault(),
            TurntableMoveProgress = _machine.OxoTurntableMoveProgress,
        };

        // Only the strobe digits are checked here, unlike the bank alarm check above. The dump
        // fires once per appearance, and the latch re-arms after AlarmRearmSnapshots clear frames.
        if (ElectrocoinSegments.HasAlarmGlyph(peripherals.SegmentsByStrobe))
        {
            _noAlarmSnapshots = 0;
            if (!_alarmDumpFired)
            {
                _alarmDumpFired = true;
                fireAlarmDump = true;
            }
        }
        else if (_alarmDumpFired)
        {
            _noAlarmSnapshots++;
            if (_noAlarmSnapshots >= AlarmRearmSnapshots)
            {
                _alarmDumpFired = false;
            }
        }

        // The token coin value comes from the second hopper if there is one, then from the payout
        // tubes, otherwise 20p.
        int tokenCoinPence = _machine.Profile.SecondHopper?.CoinValuePence
            ?? _machine.Profile.PayoutTubes?.TokenCoinPence
            ?? 20;
        PayoutTubePlan? tubes = _machine.Profile.PayoutTubes;
        int thirdTubeCoinPence = tubes is not null && tubes.ThirdTube.HasValue ? tubes.ThirdTubeCoinPence : 0;
        return _frameWrapper.Wrap(frame, ++_frameSequence, _machine.Cpu.Cycles, _machine.CpuClockHz, paused,
            _machine.CoinLockout, _machine.TokenHopper is not null, SlideSource, tokenCoinPence, thirdTubeCoinPence);
    }

    private ElectrocoinSlideSource SlideSource
    {
        get
        {
            // Tube payout takes priority over the club checks.
            if (PayoutFromTubes)
            {
                return ElectrocoinSlideSource.Tubes;
            }
            if (Cabinet == Core.Boards.Electrocoin.Cabinet.Club)
            {
                return SlideFromBankDisplay ? ElectrocoinSlideSource.BankDisplay : ElectrocoinSlideSource.PayoutMeters;
            }
            return ElectrocoinSlideSource.None;
        }
    }

    private int? ReadAuditMeter(int? index)
    {
        long? reading = _machine.Profile.AuditMeters.Read(_machine, _machine.Profile.CashAuditMeterBase, index);
        // The checked cast throws OverflowException if a reading exceeds int.MaxValue.
        return reading is long value ? checked((int)value) : null;
    }

    private int? ReadCashInMeter()
    {
        // An Oxo station reports wagered totals as cash in. Other machines use the source
        // CashMeterSourcing picks, falling back to the audit meter with wins folded in.
        if (_machine.IsOxoStation)
        {
            return (int)Math.Min(int.MaxValue, _meters.WageredTenP);
        }
        ElectrocoinSecMeter? secMeter = _machine.Profile.SecMeter;
        CashMeterSource source = CashMeterSourcing.Resolve(
            _machine.CashInMeterTenP.HasValue,
            secMeter is not null && secMeter.CapturesIncrements,
            _machine.Profile.SynthesiseCashMeters);
        return source switch
        {
            CashMeterSource.Machine => _machine.CashInMeterTenP,
            CashMeterSource.SecMeter => (int)Math.Min(int.MaxValue, _machine.SecMeters.CashIn),
            CashMeterSource.Synthesised => (int)Math.Min(int.MaxValue, _meters.WageredTenP),
            _ => FoldWinsIntoCash(ReadAuditMeter(_machine.Profile.AuditMeters.CashInIndex)),
        };
    }

    private int? FoldWinsIntoCash(int? cash)
    {
        AuditMeterMap auditMeters = _machine.Profile.AuditMeters;
        // Example: when wins count as cash, a cash reading of 1000 and a wins reading of 250
        // return 1250. A null cash reading stays null, and a missing wins meter adds zero.
        if (!auditMeters.WinsCountAsCashInOut || cash is not int value)
        {
            return cash;
        }
        return value + ReadAuditMeter(auditMeters.WinsIndex).GetValueOrDefault();
    }

    private int? ReadCashOutMeter()
    {
        // An Oxo station reports cash dispensed. Otherwise a machine-maintained meter comes first,
        // then synthesised meters, then the audit meter with wins folded in.
        if (_machine.IsOxoStation)
        {
            return (int)Math.Min(int.MaxValue, _meters.CashDispensedTenP);
        }
        if (_machine.CashOutMeterTenP is int machineCashOut)
        {
            return machineCashOut;
        }
        return _machine.Profile.SynthesiseCashMeters
            ? (int)Math.Min(int.MaxValue, _meters.CashDispensedTenP)
            : FoldWinsIntoCash(ReadAuditMeter(_machine.Profile.AuditMeters.CashOutIndex));
    }

    private void AccumulateDispensedCoins(long hopperCoins, int? cashOutTenP, int? tokensOutTenP)
    {
        bool tubes = _machine.PaysFromTubes;
        // Cash coins come from the cash tube when paying from tubes, from the hopper count when
        // the profile has a pound hopper, and are null otherwise.
        long? cashCoins = tubes
            ? _machine.CashTubeCoinsPaid
            : _machine.Profile.HasPoundHopper ? hopperCoins : null;
        long? tokenCoins = tubes ? _machine.TokenTubeCoinsPaid : _machine.TokenHopper?.CoinsPaid;
        _payoutCoins.Observe(cashCoins, cashOutTenP, tokenCoins, tokensOutTenP);
    }

    /// <summary>Writes a diagnostic dump in the background when the alarm glyph first appears
    /// (not in public releases).</summary>
    private void MaybeFireAlarmDump(bool fireAlarmDump)
    {
        if (!fireAlarmDump || AppVersionInfo.IsPublicRelease)
        {
            return;
        }
        // The path is published before the task starts, so the UI can show it at once. The dump
        // itself runs on the thread pool, takes the host lock there, and records any exception
        // message.
        string fileName = $"ram_dump_alarm_{_machine.Profile.Name}_{DateTime.Now:yyyy-MM-ddTHH-mm-ss}.txt";
        string path = Path.Combine(AppContext.BaseDirectory, fileName);
        LastAlarmDumpPath = path;
        Task.Run(() =>
        {
            try
            {
                DumpDiagnostics(path);
            }
            catch (Exception ex)
            {
                LastAlarmDumpError = ex.Message;
            }
        });
    }

    public string? LastAlarmDumpPath
    {
        get => _lastAlarmDumpPath;
        private set => _lastAlarmDumpPath = value;
    }

    public string? LastAlarmDumpError
    {
        get => _lastAlarmDumpError;
        private set => _lastAlarmDumpError = value;
    }

    private int PaceOxoBankCollectDisplay(int realBankPence)
    {
        // Example: suppose opto active plus gap is 600000 cycles at 6000000 Hz, giving a 100 ms
        // interval. A drop from 1000p to 600p then steps 900, 800, 700, 600 at 100 ms spacing. A
        // rise or equal value snaps at once and resets the step time.
        long shown = _oxoBankCollectShownPence ?? realBankPence;
        if (realBankPence >= shown)
        {
            shown = realBankPence;
            _oxoBankRampNextMs = _machine.ElapsedMs;
        }
        else
        {
            long now = _machine.ElapsedMs;
            long coinIntervalMs = Math.Max(1L,
                (_machine.OsrHopperOptoActiveCycles + _machine.OsrHopperOptoGapCycles) * 1000L / _machine.CpuClockHz);
            if (now >= _oxoBankRampNextMs)
            {
                shown -= Math.Min(OxoCollectPresentationStepPence, shown - realBankPence);
                _oxoBankRampNextMs = now + coinIntervalMs;
            }
        }
        _oxoBankCollectShownPence = shown;
        return (int)shown;
    }

    private static byte[] SynthesiseBankStrobes(int bankTenP)
    {
        // Bank is in 10p units, clamped to 0-999 and converted to pence, least significant digit
        // first. Example: 123 gives 1230, shown as 0, 3, 2, 1.
        int pence = Math.Clamp(bankTenP, 0, 999) * 10;
        return [DigitSegments[pence % 10], DigitSegments[pence / 10 % 10], DigitSegments[pence / 100 % 10], DigitSegments[pence / 1000 % 10]];
    }

    private static byte[] SynthesiseOsrBankStrobes(int bankPence, out int decimalDigit)
    {
        // Example: 4567p gives 456 in 10p units, shown as 4560 with decimal digit 1. 12345p gives
        // 1234, shown as is with decimal digit 2. Values clamp at 9999.
        int tenP = Math.Clamp(bankPence / 10, 0, 9999);
        if (tenP <= 999)
        {
            decimalDigit = 1;
            return FourDigitStrobesLsdFirst(tenP * 10);
        }
        decimalDigit = 2;
        return FourDigitStrobesLsdFirst(tenP);
    }

    private static byte[] FourDigitStrobesLsdFirst(int value)
    {
        int v = Math.Clamp(value, 0, 9999);
        return [DigitSegments[v % 10], DigitSegments[v / 10 % 10], DigitSegments[v / 100 % 10], DigitSegments[v / 1000 % 10]];
    }

    /// <summary>
    /// The action runs later on the emulation side, so these setters return before the change is
    /// applied.
    /// </summary>
    private void EnqueueInput(Action apply) => _host!.Enqueue(apply);

    public void EngageGeorge() => EnqueueInput(() => George.Engage());

    public void DisengageGeorge() => EnqueueInput(() => George.Disengage());

    public void SetGeorgeCollectAtZeroCredit(bool value) => EnqueueInput(() => George.CollectAtZeroCredit = value);

    public void SetGeorgeYieldToPeerFeature(bool value) => EnqueueInput(() => George.YieldToPeerFeature = value);

    public void SetGeorgePlayStyle(GeorgePlayStyle style) => EnqueueInput(() => George.PlayStyle = style);

    public void SetGeorgeStopAfterSpins(int? spins) => EnqueueInput(() => George.StopAfterSpins = spins);

    public void SetDipSwitch(int switchNumber, bool on)
    {
        // The gate keeps the read-modify-write of the mirror whole. Because the load is queued
        // inside it, queued loads reach the machine in the same order as mirror writes.
        lock (_operatorDipGate)
        {
            DipSwitches switches = DipSwitches.FromByte((byte)Volatile.Read(ref _operatorDipByte));
            switches.Set(switchNumber, on);
            byte next = switches.PackedValue;
            Volatile.Write(ref _operatorDipByte, next);
            EnqueueInput(() => _machine.DipSwitches.LoadByte(next));
        }
    }

    public void ApplyDipByte(byte value)
    {
        lock (_operatorDipGate)
        {
            Volatile.Write(ref _operatorDipByte, value);
            EnqueueInput(() => _machine.DipSwitches.LoadByte(value));
        }
    }

    public void SetOsrPercent(int percent) => EnqueueInput(() => _machine.SetOsrPercent(percent));

    public void SetOperatorSwitch(OperatorSwitch which, bool on)
    {
        EnqueueInput(() =>
        {
            // Runs on the emulation side. A switch already in the requested state is left alone
            // and not logged.
            if (_machine.GetOperatorSwitch(which) == on)
            {
                return;
            }
            _machine.SetOperatorSwitch(which, on);
            PlayLogEvent("operator", on ? "on" : "off", which.ToString());
        });
    }

    private void AfterReset()
    {
        _meters.ArmBootSettle();
    }

    private void AfterRamClear()
    {
        // A RAM clear resets the meters, drops the saved lifetime record, and re-arms both the
        // drift seeds and the collect ramp.
        _meters.Reset();
        _savedLifetime = null;
        _liveDriftSeedCaptured = false;
        _oxoBankCollectShownPence = null;
    }

    private void Rebased()
    {
        // A rebase re-arms the seeds and the collect ramp but keeps the meters and the lifetime
        // record.
        _liveDriftSeedCaptured = false;
        _oxoBankCollectShownPence = null;
    }

    public void EmptyCashbox() => EnqueueInput(() => _machine.CashRouter.EmptyCashbox());

    public void ResetLosingStreak() => EnqueueInput(() => _meters.ResetLosingStreak());

    public void RefloatHopperModelOnly()
    {
        EnqueueInput(() =>
        {
            // Both the cash router and the cash tube are refloated in one queued step, so no slice
            // runs between them.
            _machine.CashRouter.Refloat();
            _machine.RefloatCashTube();
        });
    }

    public void RestoreLosingStreak(int current, int longest)
    {
        lock (SyncRoot)
        {
            _meters.RestoreLosingStreak(current, longest);
        }
    }

    /// <summary>The boot notice for a battery image written by a newer build, else null.</summary>
    private static string? NewerBatteryNotice(byte[] image, string path)
    {
        // Returns null unless the image header reports a newer format. The written time is
        // included only when the header carries one.
        BatteryImageInfo info = CabinetBattery.Inspect(image);
        if (!info.IsNewerThanBuild)
        {
            return null;
        }
        string written = info.WrittenAtUtc is DateTimeOffset at ? $" on {at:yyyy-MM-dd HH:mm} UTC" : "";
        return $"Battery '{Path.GetFileName(path)}' was saved by a newer SELLAREN build " +
            $"(format v{info.HeaderVersion}{written}; this build knows v{7}). " +
            "Playing without saving - this session will not overwrite it. Rebuild this checkout (rebase the worktree onto main) to save here again.";
    }

    IPacDriveLampSource IBoardHostExtension.CreatePacDriveSource() => new ElectrocoinPacDriveSource(this);

    private void AttachRevMasterDiagnostics()
    {
        var counters = new RevMasterDiagnostics(_machine);
        _revMasterDiagnostics = counters;
        // As the station's: both hooks chain their previous handlers, and only M1 events of kind
        // 'F' are counted.
        Action<ushort, byte, char>? previous = _machine.Cpu.M1Trace;
        // Only M1 events of kind 'F' are counted, after the previous M1 handler has run.
        _machine.Cpu.M1Trace = (pc, rAfter, kind) =>
        {
            previous?.Invoke(pc, rAfter, kind);
            if (kind == 'F')
            {
                counters.Observe(pc);
            }
        };
        Action<ushort, byte, ushort>? previousWrite = _machine.RamWriteTrace;
        _machine.RamWriteTrace = (address, value, pc) =>
        {
            previousWrite?.Invoke(address, value, pc);
            counters.ObserveWrite(address, value, pc);
        };
    }

    private void AttachRevStationDiagnostics()
    {
        var counters = new RevStationDiagnostics(_machine);
        _revStationDiagnostics = counters;
        Action<ushort, byte, char>? previous = _machine.Cpu.M1Trace;
        _machine.Cpu.M1Trace = (pc, rAfter, kind) =>
        {
            previous?.Invoke(pc, rAfter, kind);
            if (kind == 'F')
            {
                counters.Observe(pc);
            }
        };
        Action<ushort, byte, ushort>? previousWrite = _machine.RamWriteTrace;
        _machine.RamWriteTrace = (address, value, pc) =>
        {
            previousWrite?.Invoke(address, value, pc);
            counters.ObserveWrite(address, value, pc);
        };
    }

    private void AppendRevMasterDiagnostics(StringBuilder sb)
    {
        RevMasterDiagnostics? counters = _revMasterDiagnostics;
        if (counters is null)
        {
            return;
        }
        // Index 0 counts non-F-SPIN commands, 1 F-SPIN commands, 2 autonomous starts and 3 other
        // commands, as the labels show.
        ReadOnlySpan<long> started = counters.Started;
        ReadOnlySpan<long> completed = counters.Completed;
        sb.AppendLine();
        sb.AppendLine("=== Rev Master feature scripts (always-on counters) ===");
        sb.AppendLine($"scriptsStarted      = nonF-SPIN(0x0B-0x18)={started[0]} F-SPIN(0x33-0x38)={started[1]} autonomous={started[2]} otherCommand={started[3]}");
        sb.Append("startedByCommand    = ");
        AppendHistogram(sb, counters.StartedByCommand, true);
        sb.AppendLine();
        sb.AppendLine($"scriptsCompleted    = nonF-SPIN(0x0B-0x18)={completed[0]} F-SPIN(0x33-0x38)={completed[1]} autonomous={completed[2]} otherCommand={completed[3]}");
        sb.Append("completedByCommand  = ");
        AppendHistogram(sb, counters.CompletedByCommand, true);
        sb.AppendLine();
        sb.AppendLine($"op39Receipts        = {counters.Op39Receipts}");
        sb.AppendLine($"masterKillPc        = 0x16C7={counters.DeadLoop16C7} 0x0DC6={counters.PollKillJump0DC6} 0x0DFD={counters.ExchangeKillJump0DFD}");
        if (counters.HasFirstKillSnapshot)
        {
            sb.AppendLine($"firstMasterKill     = E737=[{counters.FirstKillE737:X2} {counters.FirstKillE738:X2} {counters.FirstKillE739:X2}] " +
                $"E354=0x{counters.FirstKillE354:X2} E741=0x{counters.FirstKillE741:X2} " +
                $"E72F=[{counters.FirstKillE72F0:X2} {counters.FirstKillE72F1:X2} {counters.FirstKillE72F2:X2} {counters.FirstKillE72F3:X2}]");
        }
        else
        {
            sb.AppendLine("firstMasterKill     = none");
        }
        sb.AppendLine($"current             = E345=0x{_machine.ReadMemory(0xE345):X2} E4F9=0x{_machine.ReadMemory(0xE4F9):X2}");
    }

    private void AppendRevStationDiagnostics(StringBuilder sb, int stationNumber)
    {
        RevStationDiagnostics? counters = _revStationDiagnostics;
        if (counters is null)
        {
            return;
        }
        sb.AppendLine($"station {stationNumber}:");
        sb.AppendLine($"  flow              = divert4B11Taken={counters.Divert4B11Taken} entries4B14={counters.Entries4B14} entries4BD7={counters.Entries4BD7}");
        sb.AppendLine($"  episodes4C2C      = from4BD7/F0E5=4B14={counters.EpisodesFrom4BD7Direct} from4BD7/F0E5=4AAA={counters.EpisodesFrom4BD7Return4AAA} " +
            $"from4BD7/F0E5=other={counters.EpisodesFrom4BD7Other} fromGenuineRaise={counters.EpisodesFromRaiseCascade} " +
            $"fromF036.1={counters.EpisodesFromF036Bit1} from4C20={counters.EpisodesFrom4C20} unknown={counters.EpisodesUnknown}");
        sb.AppendLine($"  raises/returns    = EE54@4B84={counters.Ee54Raises} returns4D18={counters.EpisodeReturns}");
        sb.Append("  loss5778Selectors = ");
        AppendHistogram(sb, counters.LossSelectorCounts, false);
        sb.AppendLine();
        sb.AppendLine($"  sub58BB           = calls={counters.Sub58BbCalls} EE4Csets@58D5={counters.Ee4CSets}");
        sb.Append("  F124At58BB        = ");
        AppendHistogram(sb, counters.F124EntryCounts, true);
        sb.AppendLine();
        string startMs = counters.LastEpisodeStartMs < 0 ? "none" : counters.LastEpisodeStartMs.ToString();
        string endMs = counters.LastEpisodeEndMs < 0 ? "open/none" : counters.LastEpisodeEndMs.ToString();
        sb.AppendLine($"  lastEpisode       = active={counters.EpisodeActive} route={RevStationDiagnostics.RouteName(counters.LastEpisodeRoute)} " +
            $"flowReturn=0x{counters.LastEpisodeFlowReturn:X4} startMs={startMs} endMs={endMs}");
        sb.Append("  currentRecords    = ");
        AppendRecord(sb, "EE24", 0xEE24);
        sb.Append(' ');
        AppendRecord(sb, "EE2C", 0xEE2C);
        sb.Append(' ');
        AppendRecord(sb, "EE34", 0xEE34);
        sb.Append(' ');
        AppendRecord(sb, "EE4C", 0xEE4C);
        sb.Append(' ');
        AppendRecord(sb, "EE54", 0xEE54);
        sb.Append(' ');
        AppendRecord(sb, "EDF4", 0xEDF4);
        sb.AppendLine();
        sb.AppendLine($"  currentBytes      = F036=0x{_machine.ReadMemory(0xF036):X2} F037=0x{_machine.ReadMemory(0xF037):X2} F124=0x{_machine.ReadMemory(0xF124):X2}");

        var policy = ClubFabric?.RevGrantPolicyDiagnostics(_clubFabricSlot);
        if (policy is null)
        {
            return;
        }
        // Only booked grants count. Award indices 1, 2 and 3 are valued at 500p, 1000p and 2000p,
        // and any other index counts zero. Only the last 16 grant records are listed.
        long bookedPlanPence = policy.Grants
            .Where(g => g.AwardBooked)
            .Sum(g => g.AwardIndex switch
            {
                1 => 500L,
                2 => 1000L,
                3 => 2000L,
                _ => 0L,
            });
        sb.AppendLine($"  grantPolicy       = wins={policy.WinsObserved} postFreezeWins={policy.WinsAfterIssuanceSuspended} draws={policy.GrantDraws} grants={policy.GrantsIssued} " +
            $"booked={policy.AwardsBooked} nacks={policy.AwardsNacked} withdrawn={policy.AwardsWithdrawn}");
        sb.AppendLine($"  grantIneligible   = midFeature={policy.IneligibleMidFeature} claim={policy.IneligibleClaimOutstanding} " +
            $"notSessioned={policy.IneligibleNotSessioned} ee34Armed={policy.IneligibleArmedRecord} bankLow={policy.IneligibleBankLow} " +
            $"locked={policy.IneligibleLocked} cooldown={policy.WithdrawalCooldownWins} guardRedraws={policy.LockedAwardRedraws}");
        sb.AppendLine($"  grantMoney        = bookedPlanPence={bookedPlanPence} EB94CommitSnapshotPositiveDeltas={policy.AwardValueAccumulatedPence}");
        foreach (var grant in policy.Grants.TakeLast(16))
        {
            string firstClass = grant.FirstSpinClass?.ToString() ?? "pending";
            string firstMs = grant.FirstSpinEmulatedMs?.ToString() ?? "pending";
            sb.AppendLine($"  grantRecord       = station={grant.Station} index={grant.AwardIndex} ms={grant.EmulatedMs} " +
                $"booked={grant.AwardBooked} withdrawn={grant.AwardWithdrawn} firstClass={firstClass} " +
                $"firstMs={firstMs}");
        }
    }

    private static void AppendHistogram(StringBuilder sb, ReadOnlySpan<long> counts, bool hexKeys)
    {
        // Zero counts are skipped. Example: counts [0, 3, 0, 1] with hex keys give "0x01=3
        // 0x03=1". All zeros give "(none)".
        bool any = false;
        for (int i = 0; i < counts.Length; i++)
        {
            if (counts[i] == 0)
            {
                continue;
            }
            if (any)
            {
                sb.Append(' ');
            }
            if (hexKeys)
            {
                sb.Append("0x").Append(i.ToString("X2"));
            }
            else
            {
                sb.Append(i);
            }
            sb.Append('=').Append(counts[i]);
            any = true;
        }
        if (!any)
        {
            sb.Append("(none)");
        }
    }

    private void AppendRecord(StringBuilder sb, string name, ushort address)
    {
        sb.Append(name).Append('=');
        // Eight bytes from the address, printed as one run of hex with no separators.
        for (int i = 0; i < 8; i++)
        {
            sb.Append(_machine.ReadMemory((ushort)(address + i)).ToString("X2"));
        }
    }

    void IBoardHostExtension.ApplyBoardSettings(EditorSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // Pounds become tenths of a pound, for example 5 gives 50. An unparsable play style falls
        // back to Normal. George settings go through the input queue, while the drift threshold is
        // set under the host lock and the hopper flags are applied at the next slice.
        GeorgeDriftStopTenP = settings.StopGeorgeAtDrift ? settings.GeorgeDriftStopPounds * 10L : null;
        SetGeorgeStopAfterSpins(settings.StopGeorgeAfterSpins ? settings.GeorgeStopSpins : null);
        if (!Enum.TryParse(settings.GeorgePlayStyle, out GeorgePlayStyle style))
        {
            style = GeorgePlayStyle.Normal;
        }
        SetGeorgePlayStyle(style);
        SetGeorgeCollectAtZeroCredit(settings.GeorgeCollectAtZeroCredit);
        SetGeorgeYieldToPeerFeature(settings.GeorgeYieldToPeerFeature);
        GeorgeKeepsHopperFilled = settings.GeorgeKeepsHopperFilled;
        EmulateHopperLevels = settings.EmulateHopperLevels;
    }
}
