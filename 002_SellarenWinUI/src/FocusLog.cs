using System;
using System.Diagnostics;
using System.IO;

namespace Sellaren.WinUI;

/// <summary>
/// Focus diagnostics, written only for the first two minutes of a process and
/// never after. The log answers the question of what took focus away when
/// focus vanishes with no visible window.
/// </summary>
/// <remarks>
/// Kept deliberately small: <see cref="Write"/> does nothing once the two-minute
/// window has elapsed, and every write is wrapped so logging can never become
/// the thing that kills the window it is describing.
/// </remarks>
internal static class FocusLog
{
    private const string FileName = "focus.log";
    private static readonly TimeSpan Window = TimeSpan.FromMinutes(2);
    /// <summary>
    /// The clock starts when this type is first used, not when the process starts. The two minutes
    /// are counted from that point.
    /// </summary>
    private static readonly Stopwatch SinceStart = Stopwatch.StartNew();

    public static string Path => System.IO.Path.Combine(SellarenStorage.DataDirectory, "logs", FileName);

    /// <summary>False once the two-minute window has elapsed, so call sites can skip building an expensive snapshot.</summary>
    public static bool Recording => SinceStart.Elapsed < Window;

    /// <summary>
    /// Appends a timestamped, pid-stamped line while recording.
    /// </summary>
    public static void Write(string message)
    {
        if (!Recording)
        {
            return;
        }

        try
        {
            var path = Path;
            // The folder is created on every write, so a logs folder deleted mid-run is recreated.
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
            // Besides local time, each line carries milliseconds since the clock started, so lines
            // can be ordered even if the wall clock moves. Exceptions other than the two caught
            // here still reach the caller.
            File.AppendAllLines(path, [
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} pid={Environment.ProcessId} +{SinceStart.ElapsedMilliseconds}ms {message}"]);
        }
        catch (IOException)
        {
            // A lost line is acceptable; logging must not fail the caller.
        }
        catch (UnauthorizedAccessException)
        {
            // Same call for a log directory that cannot be written.
        }
    }
}
