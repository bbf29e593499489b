using System.Diagnostics;

namespace Sellaren.WinUI;

/// <summary>
/// A small diagnostic log on disk, so a key that does nothing can be traced to the layer
/// that swallowed it, whether or not a debugger is attached.
/// </summary>
internal static class KeyLog
{
    private const string FileName = "keys.log";

    /// <summary>The file must not grow without bound. Past the cap the writes stop until
    /// the host restarts.</summary>
    private const int MaxLines = 500;

    private static readonly Stopwatch SinceStart = Stopwatch.StartNew();
    private static int _lines;

    public static string Path => System.IO.Path.Combine(SellarenStorage.DataDirectory, "logs", FileName);

    public static void Write(string message)
    {
        // Interlocked, so concurrent writers cannot both take the last slot. The count is per
        // process and counts calls, failed writes included.
        if (Interlocked.Increment(ref _lines) > MaxLines)
            return;

        try
        {
            var path = Path;
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
            File.AppendAllLines(path,
            [
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} pid={Environment.ProcessId} +{SinceStart.ElapsedMilliseconds}ms {message}",
            ]);
        }
        catch (IOException)
        {
            // A locked file or a full disk is not a reason to drop a keypress.
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
