using Sellaren;

namespace Sellaren.WinUI;

/// <summary>
/// A small persistent log of screen corrections, kept under the data folder's
/// logs directory so a report made after the fact still carries the facts.
/// </summary>
internal static class CorrectionsLog
{
    private const string FileName = "corrections.log";

    public static string Path => System.IO.Path.Combine(SellarenStorage.DataDirectory, "logs", FileName);

    /// <summary>
    /// Appends one line. Writing to the log is best-effort: a full disk or a
    /// locked file must never break the correction it is reporting on.
    /// </summary>
    public static void Write(string message)
    {
        try
        {
            string path = Path;
            // The logs subfolder may not exist yet in a fresh data folder, and AppendAllLines does
            // not create missing directories.
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
            // Local time with milliseconds plus the pid, so lines from two running instances can
            // be told apart.
            System.IO.File.AppendAllLines(
                path, new[] { $"{System.DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} pid={System.Environment.ProcessId} {message}" });
        }
        catch (System.IO.IOException) { }
        catch (System.UnauthorizedAccessException) { }
    }
}
