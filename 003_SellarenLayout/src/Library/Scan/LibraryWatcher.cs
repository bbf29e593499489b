namespace Sellaren.Layout.Library.Scan;

/// <summary>Watches the wired folders and delivers settled paths to the caller's
/// callback. A timer polls the change queue; <see cref="_tickGate"/> covers the tick,
/// so a slow batch cannot overlap the next one.</summary>
public sealed class LibraryWatcher : IDisposable
{
    /// <remarks>How often the queue is asked for settled batches.</remarks>
    public static readonly TimeSpan Tick = TimeSpan.FromMilliseconds(250);

    private readonly LibraryChangeQueue _queue;
    private readonly Action<IReadOnlyList<LibraryRescanTarget>> _due;
    private readonly TimeProvider _clock;
    private readonly Timer _timer;
    private readonly List<FileSystemWatcher> _watchers = [];
    private readonly object _tickGate = new();
    private bool _disposed;

    /// <param name="roots">The wired folders. A root whose directory is gone is not
    /// watched; <see cref="Watching"/> is what the host prints.</param>
    /// <param name="due">Called on the timer thread once a batch settles
    /// (<see cref="LibraryChangeQueue.TakeDue"/>); exceptions are owed to nobody —
    /// the timer thread has no caller to tell.</param>
    /// <param name="clock">Tests drive the settle loop on a fake clock wired to
    /// <paramref name="queue"/>'s own.</param>
    /// <param name="queue">Shared with whoever else reads the queue — a second queue
    /// behind one folder would scan it twice.</param>
    public LibraryWatcher(IReadOnlyList<LibraryRoot> roots,
        Action<IReadOnlyList<LibraryRescanTarget>> due, TimeProvider? clock = null,
        LibraryChangeQueue? queue = null)
    {
        ArgumentNullException.ThrowIfNull(roots);
        _due = due ?? throw new ArgumentNullException(nameof(due));
        _clock = clock ?? TimeProvider.System;
        _queue = queue ?? new LibraryChangeQueue();
        // Every root is handed to the queue, including those skipped below because their directory
        // is gone.
        _queue.SetRoots(roots);
        foreach (var root in roots)
        {
            if (!Directory.Exists(root.Path)) continue;
            try
            {
                _watchers.Add(Watch(root));
            }
            // Watched folder removed between the Exists and the construction, or the
            // platform refuses a root (permissions): not watched, not fatal.
            catch (Exception ex) when (ex is IOException or ArgumentException
                or UnauthorizedAccessException or PlatformNotSupportedException) { }
        }
        // Only roots whose watcher actually started are listed here, so a missing or refused
        // folder never shows as watched.
        Watching = _watchers.Select(w => w.Path).ToList();
        // Created last, so the first tick comes 250 ms after every watcher is running. Events from
        // before then wait in the queue.
        _timer = new Timer(_ => OnTick(), null, Tick, Tick);
    }

    /// <summary>The folders being watched.</summary>
    public IReadOnlyList<string> Watching { get; }

    /// <summary>Stops the timer and every watcher. Idempotent, and waits for a tick already
    /// running to leave the gate.</summary>
    public void Dispose()
    {
        // The flag is set under the tick gate, so Dispose blocks until a running tick leaves. Only
        // the first call goes on to release anything.
        lock (_tickGate)
        {
            if (_disposed) return;
            _disposed = true;
        }
        // A tick that fires after this point takes the gate, sees `_disposed` and returns.
        _timer.Dispose();
        foreach (var watcher in _watchers)
        {
            watcher.EnableRaisingEvents = false;
            watcher.Dispose();
        }
    }

    private FileSystemWatcher Watch(LibraryRoot root)
    {
        var watcher = new FileSystemWatcher(root.Path)
        {
            IncludeSubdirectories = root.Recursive,
            InternalBufferSize = 64 * 1024,
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.DirectoryName
                | NotifyFilters.Size | NotifyFilters.LastWrite,
        };
        watcher.Created += (_, e) => Add(e.FullPath);
        watcher.Changed += (_, e) => Add(e.FullPath);
        watcher.Deleted += (_, e) => Add(e.FullPath);
        // Both ends of a rename are queued. Queuing only the new path would leave the old one
        // never rechecked.
        watcher.Renamed += (_, e) => { Add(e.OldFullPath); Add(e.FullPath); };
        watcher.Error += (_, _) => _queue.Overflow(root.Path, Now);
        watcher.EnableRaisingEvents = true;
        return watcher;
    }

    /// <summary>
    /// Stamps come from the same clock the tests fake, so settle times line up with the queue's.
    /// </summary>
    private DateTime Now => _clock.GetUtcNow().UtcDateTime;
    private void Add(string path) => _queue.Add(path, Now);

    private void OnTick()
    {
        // Skip rather than queue: a second tick behind a slow scan would only pile up
        // behind the first. And `_disposed` is read under this same gate: a callback
        // already started is what Dispose waits for; one that fires just after must not
        // scan a store the host is done with.
        if (!Monitor.TryEnter(_tickGate)) return;
        try
        {
            if (_disposed) return;
            var due = _queue.TakeDue(Now);
            // Runs inside the gate, so ticks during a slow batch are skipped rather than stacked.
            if (due.Count > 0) _due(due);
        }
        // The timer thread has no caller to tell.
        catch (Exception) { }
        finally { Monitor.Exit(_tickGate); }
    }
}
