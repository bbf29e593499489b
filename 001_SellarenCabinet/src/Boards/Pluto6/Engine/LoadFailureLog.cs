using Sellaren.Layout.Boards.Pluto6.Format;

namespace Sellaren.Cabinet.Boards.Pluto6.Engine;

// Every failed save-file read and every failed state-file read lands here, so a later save cannot
// silently replace bytes that slipped past the user unread.
internal static class LoadFailureLog
{
    // Why a read failed: the file came from a newer build, the file is bad, or the file could not
    // be read at all.
    public enum FailureKind
    {
        NewerBuild,
        Malformed,
        AccessDenied,
    }

    private const string FileName = "load-failures.log";

    public static FailureKind Classify(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);

        // Anything not named here counts as Malformed, including unrelated exceptions.
        // FileNotFoundException and DirectoryNotFoundException derive from IOException, so a
        // missing file is reported as AccessDenied.
        return exception switch
        {
            UnsupportedSchemaVersionException or UnsupportedFeatureException
                => FailureKind.NewerBuild,
            IOException or UnauthorizedAccessException => FailureKind.AccessDenied,
            _ => FailureKind.Malformed,
        };
    }

    // Kept apart from Record so the line's shape can be checked without the real file.
    public static string FormatLine(
        DateTime timestampUtc,
        string context,
        string path,
        FailureKind kind,
        string message)
    {
        // Fields are tab-separated, with the timestamp in round-trip "O" form and the kind written
        // by its enum name. Context, path and message are written exactly as given.
        return string.Join('\t', timestampUtc.ToString("O"), context, path, kind, message);
    }

    public static void Record(string context, string path, Exception exception)
    {
        // The try also covers resolving LogsDirectory, which creates the folder, so failing to
        // create the logs folder is swallowed along with a failed append.
        try
        {
            var line = FormatLine(
                DateTime.UtcNow,
                context,
                path,
                Classify(exception),
                exception.Message);

            File.AppendAllLines(Path.Combine(PfmeStorage.LogsDirectory, FileName), [line]);
        }
        catch (IOException)
        {
            // A full disk or a locked directory is the realistic cause. The read it would have
            // audited already raised, and the caller already decided what the user sees; an audit
            // failure must not replace that with a second error.
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
