using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Text.Json;
using Sellaren.Layout;

namespace Sellaren.WinUI;

/// <summary>
/// Best-effort trail left by a process that may die without warning or without
/// running its shutdown code.
///
/// Every process writes under its own name - <c>session-state-NNN.json</c> - so two
/// instances neither clobber each other's evidence nor flap a single file between two
/// writers. Each carries a heartbeat and a ring of the last exceptions seen; once
/// signed off as <c>clean-exit</c> it is the file that proves a shutdown finished.
/// A prior session that did not end cleanly is reported at the next start, and one
/// whose pid has since been reused is recognised by the start-time check rather than
/// mistaken for a live one.
/// </summary>
internal static class CrashBreadcrumb
{
    private const int HeartbeatMs = 1000;
    private const int UiHangThresholdMs = 4000;

    // Until the first frame has been drawn, start-up gets a longer budget before it
    // is reported as a hang; after that the 4 s rule applies.
    private const int StartupHangThresholdMs = 60000;

    /// <summary>
    /// The exception ring keeps the last 16 one-line entries. Only the last 4 throws through our
    /// own code keep their stacks, each cut to 24 frames, which bounds the file's size.
    /// </summary>
    private const int RingCapacity = 16;
    private const int StackRingCapacity = 4;
    private const int StackFrames = 24;
    /// <summary>
    /// The first-chance handler writes at most once per 250 ms. For example, stack-carrying throws
    /// at 0, 100 and 300 ms flush only at 0 and 300.
    /// </summary>
    private const int FlushIntervalMs = 250;

    private static int _pid;
    private static readonly object RingLock = new();
    private static readonly object WriteLock = new();
    private static readonly Queue<string> Recent = new();
    // Parallel ring of trimmed call stacks for exceptions thrown through our own code.
    private static readonly Queue<string> RecentStacks = new();
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
    private static string _path = "";
    private static string _rom = "";
    private static string _engine = "";
    private static string _startedUtc = "";
    private static System.Threading.Timer? _timer;
    private static long _lastUiBeatTicks;
    private static long _lastFlushTicks;
    private static bool _uiHangLogged;

    public static void Start()
    {
        try
        {
            _pid = Environment.ProcessId;
            _path = System.IO.Path.Combine(SellarenStorage.DataDirectory, SessionBreadcrumbFiles.FileName(_pid));
            _startedUtc = DateTime.UtcNow.ToString("o");
            // Seeded with the current tick. Left at zero, the first tick would measure the whole
            // machine uptime as time since the last UI beat and report a hang.
            _lastUiBeatTicks = Environment.TickCount64;

            // Subscribed before the first write, so exceptions from here on, including ones inside
            // WriteState, reach the ring.
            AppDomain.CurrentDomain.FirstChanceException += OnFirstChance;
            // Written before prior sessions are swept, so this pid's own file already exists while
            // the others are read.
            WriteState("running");

            // Prior sessions are examined once, at start-up.
            PreservePriorSessions();

            // The first beat comes after one second, then every second. Callbacks run on
            // thread-pool threads and may overlap each other and the first-chance handler, so
            // WriteState serialises file access under WriteLock.
            _timer = new System.Threading.Timer(_ => Tick(), null, HeartbeatMs, HeartbeatMs);
        }
        catch
        {
            // Instrumentation must never be able to stop the launcher starting.
        }
    }

    public static void SetRom(string romName) => _rom = romName ?? "";

    /// <summary>
    /// Records the mapping engine selected for the current screen so the breadcrumb
    /// makes the decision visible.
    /// </summary>
    public static void SetEngine(string engine) => _engine = engine ?? "";

    /// <summary>Called by the main thread on every queue tick.</summary>
    public static void UiBeat() => Volatile.Write(ref _lastUiBeatTicks, Environment.TickCount64);

    /// <summary>
    /// Marks this session's file as shut down cleanly, before any intentional process kill, so a later start never replays it as an
    /// unclean exit.
    /// </summary>
    public static void MarkCleanExit()
    {
        // Set first, so any tick that starts from now on returns at once. Ticks already running
        // are waited for below.
        _cleanExit = true;
        try
        {
            // Stop the heartbeat before the final write so nothing can overwrite
            // clean-exit with "running" afterwards.
            if (_timer != null)
            {
                using (var waitHandle = new ManualResetEvent(false))
                {
                    // Dispose(WaitHandle) signals once running callbacks have finished. The wait
                    // is capped at 2 s so a stuck callback cannot hold up shutdown.
                    if (_timer.Dispose(waitHandle))
                    {
                        waitHandle.WaitOne(TimeSpan.FromSeconds(2));
                    }
                    _timer = null;
                }
            }
            WriteState("clean-exit");
        }
        catch
        {
            // Best-effort.
        }
    }

    /// <summary>
    /// Volatile because it is read on timer and throwing threads and written on the thread that
    /// shuts down.
    /// </summary>
    private static volatile bool _cleanExit;

    private static void Tick()
    {
        // After a clean shutdown the heartbeat exits so a process that lingers can never demote the file to "running" and make it look like a crash.
        if (_cleanExit) { return; }
        try
        {
            // TickCount64 is monotonic milliseconds. For example, a beat at 10 000 and a tick at
            // 15 500 give 5500, which is over 4000 once the first frame is drawn.
            long sinceUiBeat = Environment.TickCount64 - Volatile.Read(ref _lastUiBeatTicks);
            WriteState("running", sinceUiBeat);

            // The longer start-up budget applies until the main window's first frame
            // has been drawn; after that the 4 s rule resumes.
            bool inWindowInit = !StartupTimeline.Process.FirstFrameDrawn;
            if (sinceUiBeat > (inWindowInit ? StartupHangThresholdMs : UiHangThresholdMs))
            {
                // A hang is reported once. The flag is reset below when beats resume, so a later,
                // separate hang is reported again.
                if (!_uiHangLogged)
                {
                    _uiHangLogged = true;
                    CrashLog.AppendUnhandled(
                        "Watchdog",
                        null,
                        message: inWindowInit
                            ? $"Start-up has not drawn its first frame after {sinceUiBeat} ms, still in " +
                              $"'{StartupTimeline.Process.CurrentStep}' - possible start-up hang. " +
                              StartupTimeline.Process.Summary()
                            : $"UI thread has not beaten for {sinceUiBeat} ms - possible UI-thread hang.",
                        terminating: false,
                        exceptionObject: null);
                }
            }
            else
            {
                _uiHangLogged = false;
            }
        }
        catch
        {
            // A failed heartbeat is simply tried again on the next tick.
        }
    }

    private static void OnFirstChance(object? sender, FirstChanceExceptionEventArgs e)
    {
        try
        {
            var site = e.Exception.TargetSite;
            var where = site is null ? string.Empty : $" at {site.DeclaringType?.FullName}.{site.Name}";
            // Time-of-day (HH:mm:ss.fff) so the entries can be interleaved with other
            // time-stamped logs.
            string entry = $"{DateTime.UtcNow:HH:mm:ss.fff} {e.Exception.GetType().FullName}: {Truncate(e.Exception.Message, 200)}{where}";

            // Inline stack only when our code is somewhere in the throw site - this keeps
            // the per-line cost bounded while still naming the faulting method.
            string? stackText = null;
            // The handler runs on the throwing thread, so this stack holds the throwing frames
            // under the handler's own frames, which the filter drops.
            string capturedStack = Environment.StackTrace;
            if (capturedStack.Contains(" Sellaren.", StringComparison.Ordinal))
            {
                var keep = capturedStack
                    .Split('\n')
                    .Select(static frame => frame.Trim())
                    .Where(static frame => frame.Length > 0
                                          && !frame.Contains("CrashBreadcrumb", StringComparison.Ordinal)
                                          && !frame.Contains("System.Environment.get_StackTrace", StringComparison.Ordinal)
                                          && !frame.Contains("FirstChanceException", StringComparison.Ordinal))
                    .Take(StackFrames);
                stackText = entry + "\n" + string.Join('\n', keep);
            }

            // Throws can arrive on several threads at once, and both queues are trimmed together
            // under one lock.
            lock (RingLock)
            {
                Recent.Enqueue(entry);
                while (Recent.Count > RingCapacity)
                {
                    Recent.Dequeue();
                }
                if (stackText is not null)
                {
                    RecentStacks.Enqueue(stackText);
                    while (RecentStacks.Count > StackRingCapacity)
                    {
                        RecentStacks.Dequeue();
                    }
                }

            }

            // Persist the exception ring promptly after a stack-carrying throw so a
            // crash that follows leaves the fault's frames on disk.
            if (stackText is not null)
            {
                long now = Environment.TickCount64;
                if (now - Volatile.Read(ref _lastFlushTicks) >= FlushIntervalMs)
                {
                    Volatile.Write(ref _lastFlushTicks, now);
                    // Keeps clean-exit if shutdown has already signed off, so a late throw does
                    // not demote the file to running.
                    WriteState(_cleanExit ? "clean-exit" : "running");
                }
            }
        }
        catch
        {
            // Logging must never interfere with the exception being thrown.
        }
    }
    private static void WriteState(string status, long sinceUiBeatMs = 0)
    {
        string[] exceptions;
        string[] stacks;
        lock (RingLock)
        {
            // Copied under the lock so serialising and writing happen outside it and never block a
            // throwing thread.
            exceptions = Recent.ToArray();
            stacks = RecentStacks.ToArray();
        }

        var session = new BreadcrumbSession(
            Status: status,
            Pid: _pid,
            Rom: _rom,
            StartedUtc: _startedUtc,
            LastAliveUtc: DateTime.UtcNow.ToString("o"),
            MsSinceUiBeat: sinceUiBeatMs,
            RecentExceptions: exceptions,
            StartupStep: StartupTimeline.Process.FirstFrameDrawn ? null : StartupTimeline.Process.CurrentStep,
            RecentExceptionStacks: stacks.Length == 0 ? null : stacks,
            Engine: _engine.Length == 0 ? null : _engine);

        var json = JsonSerializer.Serialize(session, JsonOptions);
        lock (WriteLock)
        {
            // Replaced whole each beat: a reader taking the file mid-write would
            // otherwise see a torn object.
            var tmp = _path + ".tmp";
            File.WriteAllText(tmp, json);
            File.Move(tmp, _path, overwrite: true);
        }
    }

    /// <summary>
    /// Reports any other session file whose process has since exited uncleanly, and
    /// sweeps debris left by a process that died mid-write: a reported or clean one is
    /// deleted, and so is a torn write-temp.
    /// </summary>
    private static void PreservePriorSessions()
    {
        try
        {
            string dir = System.IO.Path.GetDirectoryName(_path) ?? SellarenStorage.DataDirectory;
            string executableName = SessionBreadcrumbFiles.CurrentExecutableName();

            foreach (string other in SessionBreadcrumbFiles.Others(dir, _path))
            {
                PreservePriorSession(other, executableName);
            }

            // Torn writes from a process killed between File.WriteAllText and Move. Only
            // for another pid that is no longer alive - never a temp file still in
            // flight next to a live session.
            foreach (string temp in Directory.EnumerateFiles(dir, "session-state-*.json.tmp"))
            {
                // Dropping ".tmp" leaves the session file name the pid is read from.
                // session-state-NNN.json.tmp becomes session-state-NNN.json.
                int? otherPid = SessionBreadcrumbFiles.PidFromName(Path.ChangeExtension(temp, null));
                // This process's own temp may be mid-write from the first-chance handler.
                if (otherPid == _pid)
                {
                    continue;
                }

                // A name with no readable pid falls through and is deleted.
                if (otherPid is int tempPid && SessionBreadcrumbFiles.Probe(tempPid) != null)
                {
                    continue;
                }

                TryDelete(temp);
            }
        }
        catch
        {
            // Examining prior sessions is never a reason to fail start-up.
        }
    }

    private static void PreservePriorSession(string path, string executableName)
    {
        try
        {
            BreadcrumbSession? session;
            try
            {
                session = JsonSerializer.Deserialize<BreadcrumbSession>(File.ReadAllText(path));
            }
            catch
            {
                // A torn or garbage breadcrumb from a process that is still alive is a
                // transient, not a finding: its writer rewrites the whole object on every
                // heartbeat.
                int? writerPid = SessionBreadcrumbFiles.PidFromName(path);
                // A torn file gives no start time, so liveness here rests on the pid and
                // executable name alone.
                if (writerPid is int deadOrAlive && SessionBreadcrumbFiles.IsLive(
                    deadOrAlive, startedUtc: null, executableName,
                    pid => SessionBreadcrumbFiles.Probe(pid)))
                {
                    return;
                }

                CrashLog.AppendUnhandled("PreviousSession", null,
                    "Prior breadcrumb " + Path.GetFileName(path) + " was unreadable - the previous process may have died mid-write (a hard crash).",
                    terminating: true, exceptionObject: null);
                TryDelete(path);
                return;
            }
            // A file holding JSON null deserialises to null. It has nothing to report and is
            // removed.
            if (session is null)
            {
                TryDelete(path);
                return;
            }

            // Null means the session ended in a state that needs no report. Its file is removed.
            string? finding = BreadcrumbSession.DescribeUnclean(session);
            if (finding is null)
            {
                TryDelete(path);
                return;
            }

            // The pid may have been reused by an unrelated process since then, so the
            // check is keyed on the session's own start time.
            if (SessionBreadcrumbFiles.IsLive(
                    session.Pid, session.StartedUtc, executableName,
                    pid => SessionBreadcrumbFiles.Probe(pid)))
            {
                // A live session's file is left for its owner to keep writing and sign off.
                return;
            }

            // The finding is reported once, then the file is retired.
            CrashLog.AppendUnhandled("PreviousSession", null, finding,
                terminating: true, exceptionObject: null);

            TryDelete(path);
        }
        catch
        {
            // A breadcrumb that cannot be read is not a breadcrumb worth raising a report for.
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            // File.Delete does not throw when the file is already gone.
            File.Delete(path);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Left in place.
        }
    }

    private static string Truncate(string value, int max)
    {
        if (string.IsNullOrEmpty(value)) { return ""; }
        // For example, a 250-character message with max 200 becomes the first 200 characters plus
        // "...".
        return value.Length <= max ? value : value[..max] + "...";
    }
}
