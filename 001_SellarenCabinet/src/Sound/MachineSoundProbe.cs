using System;
using System.IO;

namespace Sellaren.Cabinet.Sound;

/// <summary>
/// Optional diagnostic channel for the cabinet's sound path. When <see cref="PathVariable"/>
/// (or <see cref="LegacyPathVariable"/>) names a log file, the sound call sites write small,
/// bounded, timestamped lines there — trigger edges, director state and mixer state. With the
/// variable unset every entry point does nothing beyond the one-time environment read.
/// All access is serialized, since the director and the mixer may log from different threads.
/// </summary>
public static class MachineSoundProbe
{
    /// <summary>The environment variable that enables logging and names the log file.</summary>
    public const string PathVariable = "SELLAREN_SOUND_LOG";

    /// <summary>The legacy name of <see cref="PathVariable"/>, used when that one is unset.</summary>
    public const string LegacyPathVariable = "PFME_SOUND_LOG";

    /// <summary>Cap on the lines one process writes; further lines are dropped with a single notice.</summary>
    public const int MaxLines = 40000;

    private static readonly object Gate = new();
    private static StreamWriter? _writer;
    private static bool _opened;
    private static int _lines;

    /// <summary>
    /// Gets whether probe logging is on for this process: a log file is open, either named by
    /// the environment or opened by <see cref="UseFileBesideApp"/>.
    /// </summary>
    public static bool Enabled
    {
        get
        {
            // Reading Enabled also triggers the one-time environment lookup.
            lock (Gate)
            {
                OpenFromEnvironment();
                return _writer is not null;
            }
        }
    }

    /// <summary>
    /// Opens <c>machine-sounds.log</c> beside the app assembly when the environment did not name
    /// a file. A no-op once the log is open.
    /// </summary>
    public static void UseFileBesideApp()
    {
        lock (Gate)
        {
            OpenFromEnvironment();
            if (_writer is not null)
            {
                return;
            }

            try
            {
                // This file is overwritten on each run, while a path named by the environment is
                // appended to.
                _writer = new StreamWriter(Path.Combine(AppContext.BaseDirectory, "machine-sounds.log"), append: false)
                {
                    AutoFlush = true,
                };
            }
            catch (Exception error) when (error is IOException or System.UnauthorizedAccessException or NotSupportedException)
            {
                _writer = null;
            }
        }
    }

    /// <summary>Writes one timestamped line when the probe is on and under the line cap, otherwise free.</summary>
    /// <param name="message">The line's machine-parseable body, without trailing newline.</param>
    public static void Log(string message)
    {
        lock (Gate)
        {
            OpenFromEnvironment();
            if (_writer is null || _lines >= MaxLines)
            {
                return;
            }

            try
            {
                _writer.WriteLine($"{System.DateTime.Now:HH:mm:ss.fff} {message}");
                _lines++;
                // The notice is written exactly once. After this, _lines equals MaxLines and every
                // later call returns early.
                if (_lines == MaxLines)
                {
                    _writer.WriteLine("(probe line cap reached; further events not logged)");
                }
            }
            catch (Exception error) when (error is IOException or ObjectDisposedException or NotSupportedException)
            {
                // A probe must never take a run down: a lost disk or closed writer disables it.
                _writer = null;
            }
        }
    }

    /// <summary>Opens the log named by the environment, once, the first time anything asks.</summary>
    private static void OpenFromEnvironment()
    {
        if (_opened)
        {
            return;
        }

        // This is set before the lookup so a failed open is never retried.
        _opened = true;
        // An empty value counts as unset. The legacy name is consulted only when the primary one
        // is unset or empty.
        string? path = System.Environment.GetEnvironmentVariable(PathVariable)
            is { Length: > 0 } set
                ? set
                : System.Environment.GetEnvironmentVariable(LegacyPathVariable) is { Length: > 0 } legacy
                    ? legacy
                    : null;

        if (path is null)
        {
            return;
        }

        try
        {
            _writer = new StreamWriter(path, append: true) { AutoFlush = true };
        }
        catch (Exception error) when (error is IOException or System.UnauthorizedAccessException or NotSupportedException or System.ArgumentException)
        {
            _writer = null;
        }
    }
}
