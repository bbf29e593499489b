/*
 * Writes a diagnostic log to pacdrive.log in the app's base directory. The file is overwritten
 * each run and opens with a header that the static constructor writes. Log appends timestamped
 * lines under a lock until MaxLines is reached, then adds one cap notice. Any I/O failure nulls
 * the writer, which turns every later Log call into a no-op.
 */
using System;
using System.IO;

namespace Sellaren.WinUI.PacDrive;

/// <summary>
/// A capped log of PacDrive-control events, written beside the executable. Diagnostic only.
/// </summary>
internal static class PacDriveProbe
{
    private static readonly object SyncRoot = new();
    private static StreamWriter? _writer;
    private const int MaxLines = 2000;
    private static int _lines;

    static PacDriveProbe()
    {
        try
        {
            // AutoFlush pushes each line out as soon as it is written, so an abrupt exit loses
            // little.
            _writer = new StreamWriter(
                Path.Combine(AppContext.BaseDirectory, "pacdrive.log"), append: false)
            {
                AutoFlush = true,
            };

            string version;
            try
            {
                // The version lookup is guarded on its own, so a failure here costs only the
                // version text and not the whole log.
                version = AppVersionInfo.DisplayLine;
            }
            catch
            {
                version = "(version unknown)";
            }

            _writer.WriteLine("SELLAREN PacDrive log - " + version);
            _writer.WriteLine($"started {DateTime.Now:yyyy-MM-dd HH:mm:ss}, exe dir {AppContext.BaseDirectory}");
            _writer.WriteLine("----");
        }
        catch
        {
            // Diagnostics must never take the app down.
            _writer = null;
        }
    }

    public static void Log(string message)
    {
        lock (SyncRoot)
        {
            if (_writer is null || _lines >= MaxLines)
            {
                return;
            }

            try
            {
                _writer.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {message}");
                _lines++;
                // The notice is written exactly once, because the check above stops _lines from
                // growing past MaxLines.
                if (_lines == MaxLines)
                {
                    _writer.WriteLine("(probe line cap reached; further events not logged)");
                }
            }
            catch
            {
                // Logging must never cause a failure path of its own.
                _writer = null;
            }
        }
    }
}
