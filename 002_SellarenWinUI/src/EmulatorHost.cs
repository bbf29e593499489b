using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using Sellaren.Cabinet;
using Sellaren.Cabinet.Audio;
using Sellaren.Cabinet.Sound;
using Sellaren.Core.Boards;
using Sellaren.Core.Buttons;
using Sellaren.Core.Money;
using Sellaren.Core.Reels;
using Sellaren.Core.Sound;
using Sellaren.Layout;
using Sellaren.WinUI.PacDrive;
using Sellaren.WinUI.Rendering;

namespace Sellaren.WinUI;

/// <summary>
/// One running machine as the window drives it: the cabinet session on a thread of its own, paced
/// to real time, with everything the window asks of the machine - its controls, coins, autoplay,
/// sound, battery and save states - taken under one lock. The window reads what the machine shows
/// from the last frame the thread published.
/// </summary>
public abstract partial class EmulatorHost : IDisposable
{
    /// <summary>The rate the machine's audio is made at.</summary>
    public const int SampleRate = 48_000;

    /// <summary>How often a frame is published when the board's pacing names no interval.</summary>
    private const int DefaultPublishMs = 16;

    /// <summary>How long a paused machine's thread rests between looks at its queue.</summary>
    private const int PausedSleepMs = 10;

    /// <summary>Board time run in one slice: a hundredth of a second.</summary>
    private const int SlicesPerSecond = 100;

    private static readonly CabinetPacing DefaultPacing = new();

    private readonly object _syncRoot = new();
    private readonly ConcurrentQueue<Action> _queue = new();
    private readonly CabinetSession _session;
    private readonly LayoutManifest? _manifest;
    private readonly AudioRing _audio = new(SampleRate);
    private readonly AudioRingOutput _audioOutput;
    private readonly MachineSoundMixer? _mixer;
    private readonly MachineSoundDirector? _director;
    private readonly List<EmulatorHost> _members = [];
    private EmulatorHost? _driver;
    private Thread? _thread;
    private volatile bool _stopping;
    private volatile bool _paused;
    private volatile CabinetFrame? _latest;
    private volatile string? _runFault;
    private string? _notice;
    private bool _soundEnabled = true;
    private bool _machineSounds = true;
    private bool _disposed;

    private protected EmulatorHost(
        ICabinetPlatform platform, CabinetBoot boot, CabinetWiring wiring, IBoardHostExtension? extension,
        LayoutManifest? manifest, ReadOnlyMemory<byte> romImage, string romSha,
        string batteryPath, bool scratch, bool resume)
    {
        Platform = platform ?? throw new ArgumentNullException(nameof(platform));
        ArgumentNullException.ThrowIfNull(boot);
        ArgumentNullException.ThrowIfNull(wiring);
        BoardExtension = extension;
        _manifest = manifest;
        RomImage = romImage;
        RomSha = romSha;
        BatteryPath = batteryPath;
        IsScratchSession = scratch;
        _resume = resume;
        _notice = boot.BatteryNotice;

        // The host mixes the mechanical noises into the board's own audio, unless the board makes
        // or mixes them itself.
        if (extension is not { OwnsMachineSounds: true } && extension?.MachineSoundMixer is null && wiring.ReadAudio is not null)
        {
            _mixer = new MachineSoundMixer(SampleRate, wiring.AudioChannels, 1f, enabled: true);
            _director = new MachineSoundDirector(_mixer, MachineSoundBank.ForRate(SampleRate));
        }
        _session = new CabinetSession(boot.Board, Heard(wiring), _audio, coldStart: !boot.Restored);
        _session.CoinRefused += () => CoinRefused?.Invoke();
        if (manifest is not null) _session.RestControls(manifest.Elements.OfType<ButtonElement>());
        _audioOutput = new AudioRingOutput(_audio);
    }

    /// <summary>The board's audio as the host hears it: silent while the sound is off, with the
    /// mechanical noises mixed in while it is on.</summary>
    private CabinetWiring Heard(CabinetWiring wiring)
    {
        if (wiring.ReadAudio is not { } read) return wiring;
        return wiring with
        {
            ReadAudio = buffer =>
            {
                var count = read(buffer);
                if (count <= 0) return count;
                if (!_soundEnabled) buffer[..count].Clear();
                _mixer?.MixInto(buffer[..count]);
                return count;
            },
        };
    }

    /// <summary>The board family's extension, when it has one.</summary>
    private protected IBoardHostExtension? BoardExtension { get; }

    /// <summary>The cabinet platform the machine was booted and wired by.</summary>
    public ICabinetPlatform Platform { get; }

    /// <summary>The machine's board.</summary>
    public IBoard Board => _session.Board;

    /// <summary>What the machine is wired to.</summary>
    private CabinetWiring Wiring => _session.Wiring;

    /// <summary>The program the machine runs, by its name in the layout.</summary>
    public string RomName => Wiring.RomName;

    /// <summary>The machine model's name, else the program's.</summary>
    public string ModelName => Wiring.ModelName ?? RomName;

    /// <summary>The program the machine runs.</summary>
    public ReadOnlyMemory<byte> RomImage { get; }

    /// <summary>The program's SHA-256, in lower-case hex.</summary>
    public string RomSha { get; }

    /// <summary>The lock the machine runs under; a machine adopted by another runs under its driver's.</summary>
    public object SyncRoot => _driver?.SyncRoot ?? _syncRoot;

    /// <summary>How the machine keeps up with real time.</summary>
    public PaceMonitor Pace { get; } = new();

    /// <summary>Whether the machine is stopped where it is.</summary>
    public bool Paused
    {
        get => _paused;
        set => _paused = value;
    }

    /// <summary>Whether the machine is asked to run as fast as it can.</summary>
    public bool Turbo { get; set; }

    /// <summary>Whether the machine runs as fast as it can now: asked to, or let off its pace by the board.</summary>
    public bool EffectiveTurbo => Turbo || (Wiring.Pacing?.RunUncapped?.Invoke() ?? false);

    /// <summary>What a refused coin sets off on the host: the refusal noise, where the host plays them.</summary>
    public Action? CoinRefused { get; private set; }

    /// <summary>The status line: the machine's own, else its program's, with any notice from the boot.</summary>
    public string Status
    {
        get
        {
            var line = _session.Task?.Status ?? BoardExtension?.Status ?? Wiring.StatusLine();
            return _notice is null ? line : line + "  -  " + _notice;
        }
    }

    /// <summary>One line on where the machine is, where the board reports it.</summary>
    public string? RunReadout => BoardExtension?.RunReadout;

    /// <summary>The longer account behind <see cref="RunReadout"/>.</summary>
    public string? RunReadoutDetail => BoardExtension?.RunReadoutDetail;

    /// <summary>The machine's fault: the board's own, or what stopped the machine's thread.</summary>
    public string? Fault => BoardExtension?.Fault ?? _runFault;

    /// <summary>A guide through bringing up a machine the program does not know yet.</summary>
    public string? BringupNarration => BoardExtension?.BringupNarration;

    /// <summary>The log channels the Log window offers for this machine.</summary>
    public IReadOnlyList<BoardLogChannel> BoardLogChannels => BoardExtension?.BoardLogChannels ?? [];

    /// <summary>The boards a player sits at, on a machine with several.</summary>
    public IReadOnlyList<int> PlayerStations => BoardExtension?.PlayerStations ?? [];

    /// <summary>The station the keyboard reaches, or null on a machine with one.</summary>
    public int? KeyboardSeat
    {
        get => BoardExtension?.KeyboardSeat;
        set
        {
            if (BoardExtension is { } extension) extension.KeyboardSeat = value;
        }
    }

    /// <summary>The geometry of the machine's reels.</summary>
    public ReelBands ReelBands => Wiring.ReelBands;

    /// <summary>The bands one reel draws under the layout's reel strips, else the machine's own.</summary>
    public ReelBands ReelBandsFor(int reel) =>
        Wiring.StripBands?.Invoke(_manifest?.ReelTheme ?? new Dictionary<int, string>(), ReelBands.ReelCount, reel)
        ?? ReelBands;

    /// <summary>The prize-card rows the machine lights for a frame; null where it names none.</summary>
    public Func<CabinetFrame, IReadOnlyList<PrizeCardRow>>? LivePrizeRows => Wiring.LivePrizeRows;

    /// <summary>The coins the machine takes, where its wiring says.</summary>
    public IReadOnlyList<CoinDenomination>? TakenCoins => Wiring.TakenCoins;

    /// <summary>Whether the machine has a trackball to roll.</summary>
    public bool HasTrackball => Wiring.RollTrackball is not null;

    /// <summary>The visual the board draws for a layout element itself, or null.</summary>
    public IBoardVisual? CreateBoardVisual(LayoutElement element) => BoardExtension?.CreateBoardVisual(element);

    /// <summary>The reel visual the board draws under a layout, or null.</summary>
    public IBoardVisual? CreateBoardVisual(ReelElement reel, LayoutManifest? layout) =>
        BoardExtension?.CreateBoardVisual(reel, layout);

    /// <summary>A lamp source for the PacDrive board, where the machine offers one.</summary>
    public IPacDriveLampSource? CreatePacDriveSource() => BoardExtension?.CreatePacDriveSource();

    /// <summary>Opens one of the board's own windows; false where it has none for the view.</summary>
    public bool TryShowBoardWindow(string viewId, Microsoft.UI.Xaml.Window? owner) =>
        BoardExtension?.TryShowBoardWindow(viewId, owner) ?? false;

    /// <summary>Empties the machine's cash box; false where it keeps none.</summary>
    public bool CollectCashBox() => BoardExtension?.CollectCashBox() ?? false;

    /// <summary>Takes the profile the designer saved in place of the one the machine opened with.</summary>
    public void AdoptEditedProfile(string before, string after) => BoardExtension?.AdoptEditedProfile(before, after);

    /// <summary>Hands the board the editor settings it reads, the autoplay limits among them.</summary>
    public void ApplyBoardSettings(EditorSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);
        lock (SyncRoot)
        {
            _session.AutoplayGameLimit = settings.StopAutoplayAfterGames ? settings.AutoplayGameLimit : null;
            _session.StopAutoplayAtDriftPence = settings.StopGeorgeAtDrift ? settings.GeorgeDriftStopPounds * 100L : null;
        }
        BoardExtension?.ApplyBoardSettings(settings);
    }

    /// <summary>Raised, on the machine's thread, when autoplay stopped itself on its game limit.</summary>
    public event Action? AutoplayStoppedOnGameLimit
    {
        add => _session.AutoplayStoppedOnGameLimit += value;
        remove => _session.AutoplayStoppedOnGameLimit -= value;
    }

    /// <summary>Raised, on the machine's thread, when autoplay stopped itself on the drift limit.</summary>
    public event Action? AutoplayStoppedOnDrift
    {
        add => _session.AutoplayStoppedOnDrift += value;
        remove => _session.AutoplayStoppedOnDrift -= value;
    }

    /// <summary>Raised when the board edited its profile, for the window to put into the layout.</summary>
    public event Action<BoardProfileEdit>? BoardProfileEdited;

    /// <summary>Raised when the board edited its program, for the window to put into the layout.</summary>
    public event Action<BoardProgramEdit>? BoardProgramEdited;

    /// <summary>Raised when the board edited its section of the layout, for the window to put into it.</summary>
    public event Action<BoardSectionEdit>? BoardSectionEdited;

    private protected void RaiseBoardProfileEdited(BoardProfileEdit edit) => BoardProfileEdited?.Invoke(edit);

    private protected void RaiseBoardProgramEdited(BoardProgramEdit edit) => BoardProgramEdited?.Invoke(edit);

    private protected void RaiseBoardSectionEdited(BoardSectionEdit edit) => BoardSectionEdited?.Invoke(edit);

    #region Running

    /// <summary>Starts the machine's thread; a host adopted by another only publishes its frames.</summary>
    public void Start()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_thread is not null) return;
        RestoreResumeState();
        BoardExtension?.Start();
        _audioOutput.Start();
        _thread = new Thread(Run) { IsBackground = true, Name = "Machine: " + RomName };
        _thread.Start();
    }

    /// <summary>Runs a change on the machine's thread, under its lock, before the next slice.</summary>
    public void Enqueue(Action apply)
    {
        ArgumentNullException.ThrowIfNull(apply);
        (_driver ?? this)._queue.Enqueue(apply);
    }

    /// <summary>Makes another host's machine run from this host's stepper.</summary>
    private protected void AdoptMember(EmulatorHost member)
    {
        ArgumentNullException.ThrowIfNull(member);
        lock (SyncRoot)
        {
            _session.Adopt(member._session);
            member._driver = this;
            _members.Add(member);
        }
    }

    /// <summary>The machine's thread: a slice, a frame when one is due, then a rest to keep real time.</summary>
    private void Run()
    {
        var wall = Stopwatch.StartNew();
        var lastPublish = double.NegativeInfinity;
        var syncWallMs = 0d;
        var syncBoardMs = BoardMs();
        while (!_stopping)
        {
            var passStart = wall.Elapsed.TotalMilliseconds;
            var boardBefore = BoardMs();
            var stepping = !_paused && _driver is null && _runFault is null;
            RunPass(stepping);
            var pacing = Wiring.Pacing ?? DefaultPacing;
            if (wall.Elapsed.TotalMilliseconds - lastPublish >= pacing.PublishIntervalFor(DefaultPublishMs))
            {
                PublishFrame();
                lastPublish = wall.Elapsed.TotalMilliseconds;
            }
            BoardExtension?.FlushSignals();

            var now = wall.Elapsed.TotalMilliseconds;
            if (!stepping || EffectiveTurbo)
            {
                // Nothing is owed to real time while the machine waits or races.
                syncWallMs = now;
                syncBoardMs = BoardMs();
                Pace.Restart();
                if (!stepping) Thread.Sleep(PausedSleepMs);
                else Thread.Yield();
                continue;
            }
            Pace.Note(now - passStart, BoardMs() - boardBefore);
            var step = pacing.Decide(BoardMs() - syncBoardMs - (now - syncWallMs));
            if (step.Action == CabinetPaceAction.Sleep) Thread.Sleep(step.SleepMs);
            else if (step.Action == CabinetPaceAction.ForgiveDebt)
            {
                syncWallMs = now;
                syncBoardMs = BoardMs();
            }
            else Thread.Yield();
        }
    }

    /// <summary>One pass under the lock: the queued changes, then a slice of the machine when it is stepping.</summary>
    internal void RunPass(bool step = true)
    {
        lock (SyncRoot)
        {
            while (_queue.TryDequeue(out var apply)) apply();
            if (!step) return;
            try
            {
                if (Wiring.Stepper is null)
                {
                    _session.RunSlice(Math.Max(1L, Board.ClockHz / SlicesPerSecond));
                }
                else
                {
                    _session.PrepareSlice();
                    _session.RunSlice();
                }
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                Stop(ex);
            }
        }
    }

    /// <summary>Stops the machine where it failed; the window shows why as its fault.</summary>
    private void Stop(Exception ex)
    {
        _runFault = "The machine stopped: " + ex.Message;
        OpenLog.Write($"host: {RomName} stopped: {ex}");
    }

    /// <summary>Builds the frame the window reads next, and those of the stations this machine drives.</summary>
    internal void PublishFrame()
    {
        CabinetFrame frame;
        lock (SyncRoot)
        {
            try
            {
                frame = _session.BuildFrame(_paused);
                if (BoardExtension is { DrivesLinkedBoards: true })
                {
                    foreach (var member in _members) member._latest = member._session.BuildFrame(_paused);
                }
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                Stop(ex);
                return;
            }
        }
        if (Pace.IsBehind && Pace.LastWindowRatio is { } ratio)
        {
            frame = frame with { PacePercent = (int)Math.Round(ratio * 100) };
        }
        _latest = frame;
        _director?.Update(frame, _soundEnabled && !_paused, Stopwatch.GetTimestamp());
    }

    /// <summary>The last frame the machine published; false before it has published one.</summary>
    public bool TryCaptureSnapshot([NotNullWhen(true)] out CabinetFrame? frame)
    {
        frame = _latest;
        return frame is not null;
    }

    /// <summary>The board's time since power-on, in milliseconds.</summary>
    private double BoardMs() => Board.ClockHz > 0 ? Board.Cycles * 1000.0 / Board.ClockHz : 0;

    /// <summary>Starts the task the machine's wiring names for a view, unless one is running.</summary>
    public bool StartTask(string viewId)
    {
        lock (SyncRoot) return _session.StartTask(viewId);
    }

    /// <summary>Resets the machine, as its reset line would, keeping its RAM.</summary>
    public void Reset()
    {
        lock (SyncRoot)
        {
            var meters = CaptureMeterState();
            _session.Reset();
            Rebase(meters);
            _runFault = null;
        }
    }

    #endregion

    #region Controls, coins and notes

    public bool PressControl(ButtonElement element)
    {
        lock (SyncRoot) return _session.PressControl(element);
    }

    public bool ReleaseControl(ButtonElement element)
    {
        lock (SyncRoot) return _session.ReleaseControl(element);
    }

    public bool SetControl(ButtonElement element, bool on)
    {
        lock (SyncRoot) return _session.SetControl(element, on);
    }

    public bool? ControlState(ButtonElement element)
    {
        lock (SyncRoot) return _session.ControlState(element);
    }

    public bool PressButton(CabinetButton button)
    {
        lock (SyncRoot) return _session.PressButton(button);
    }

    public bool ReleaseButton(CabinetButton button)
    {
        lock (SyncRoot) return _session.ReleaseButton(button);
    }

    /// <summary>Puts a button down and keeps it there.</summary>
    public bool Hold(CabinetButton button) => PressButton(button);

    /// <summary>Lets a held button go; the machine sees it down for at least the shortest hold.</summary>
    public bool Release(CabinetButton button) => ReleaseButton(button);

    /// <summary>A whole press: down, and up again once the machine has seen it.</summary>
    public bool Press(CabinetButton button)
    {
        lock (SyncRoot) return _session.PressButton(button) && _session.ReleaseButton(button);
    }

    /// <summary>Inserts the coin or note a layout control stands for.</summary>
    public bool InsertMoney(ButtonElement element)
    {
        lock (SyncRoot) return _session.InsertMoney(element);
    }

    /// <summary>Rolls the trackball, where the machine has one.</summary>
    public void RollTrackball(int dx, int dy)
    {
        lock (SyncRoot) Wiring.RollTrackball?.Invoke(dx, dy);
    }

    #endregion

    #region Autoplay

    /// <summary>Whether the machine is playing by itself.</summary>
    public bool AutoplayEngaged
    {
        get
        {
            lock (SyncRoot) return _session.Autoplay?.IsEngaged ?? false;
        }
    }

    /// <summary>Whether the machine's autoplay is one it is certified to run.</summary>
    public bool AutoplayCertified => _session.AutoplayCertified;

    /// <summary>How the machine's autoplay is wired, for the log when it is refused.</summary>
    public string AutoplayDiagnostic =>
        $"autoplay {(Wiring.CreateAutoplay is not null ? "built per engagement" : Wiring.Autoplay is not null ? "wired" : "not wired")}"
        + $", certified {Wiring.AutoplayCertified?.ToString() ?? "unstated"}";

    public void EngageAutoplay()
    {
        lock (SyncRoot) _session.EngageAutoplay((ulong)Random.Shared.NextInt64());
    }

    public void DisengageAutoplay()
    {
        lock (SyncRoot) _session.DisengageAutoplay();
    }

    #endregion

    #region Sound

    /// <summary>Whether the machine is heard at all.</summary>
    public bool SoundEnabled
    {
        get => _soundEnabled;
        set
        {
            _soundEnabled = value;
            if (BoardExtension is { } extension) extension.SoundEnabled = value;
            if (MachineSounds is { } mixer) mixer.Enabled = value && _machineSounds;
        }
    }

    /// <summary>The mixer the machine's mechanical noises play through: the board's own, else the host's.</summary>
    private MachineSoundMixer? MachineSounds => BoardExtension?.MachineSoundMixer ?? _mixer;

    /// <summary>Sets which mechanical noises are heard and how loud.</summary>
    public void ApplyMachineSoundSettings(bool enabled, float volume, MachineSoundKinds kinds)
    {
        _machineSounds = enabled;
        if (MachineSounds is { } mixer)
        {
            mixer.Enabled = enabled && _soundEnabled;
            mixer.Volume = volume;
            mixer.EnabledKinds = kinds;
        }
        if (BoardExtension?.MachineSoundState is { Length: > 0 } state) MachineSoundProbe.Log("host: " + state);
    }

    /// <summary>Stops every mechanical noise at once, as the machine is closed.</summary>
    public void StopMachineSounds()
    {
        _director?.Silence();
        MachineSounds?.StopAll();
    }

    #endregion

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _stopping = true;
        if (_thread is not null && _thread != Thread.CurrentThread) _thread.Join();
        OnClosing();
        BoardExtension?.Dispose();
        _audioOutput.Dispose();
        GC.SuppressFinalize(this);
    }
}
