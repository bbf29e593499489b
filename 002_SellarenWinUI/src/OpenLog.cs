namespace Sellaren.WinUI;

/// <summary>
/// A small persistent log of what start-up and File ▸ Open decided for each file (which route,
/// which board, why a file was refused), kept under the data folder's logs directory.
/// </summary>
internal static class OpenLog
{
    private const string FileName = "open.log";

    public static string Path => System.IO.Path.Combine(SellarenStorage.DataDirectory, "logs", FileName);

    /// <summary>
    /// Appends one line. Writing is best-effort: a full disk or a locked file never stops the open
    /// it reports on.
    /// </summary>
    public static void Write(string message)
    {
        try
        {
            string path = Path;
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
            File.AppendAllLines(path, [$"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} pid={Environment.ProcessId} {message}"]);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
