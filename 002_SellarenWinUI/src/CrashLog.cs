/*
 * Appends human-readable crash entries to crash.log beside the executable. AppendUnhandled stamps
 * each entry with the local time and version text and hands them to FormatEntry, which returns a
 * string and touches no file, so it can be called on its own. AppendUnhandled then appends that
 * string under a process-wide lock.
 */
using System.Text;

namespace Sellaren.WinUI;

/// <summary>
/// Last-resort WinUI diagnostics: one readable crash record next to the executable,
/// even when the UI shell itself dies.
/// </summary>
internal static class CrashLog
{
    private static readonly object SyncRoot = new();
    private static readonly string Path = System.IO.Path.Combine(AppContext.BaseDirectory, "crash.log");

    public static void AppendUnhandled(string source, Exception? exception, string? message = null, bool? terminating = null, object? exceptionObject = null)
    {
        try
        {
            string text = FormatEntry(source, exception, message, terminating, exceptionObject, DateTimeOffset.Now, VersionText());
            // The lock keeps entries from two threads of this process from interleaving in the
            // file. It does not guard against other processes writing the same file.
            lock (SyncRoot)
            {
                File.AppendAllText(Path, text, Encoding.UTF8);
            }
        }
        catch
        {
            // Crash logging must never turn a survivable failure into a second crash.
        }
    }

    internal static string FormatEntry(string source, Exception? exception, string? message,
        bool? terminating, object? exceptionObject, DateTimeOffset timestamp, string version)
    {
        var builder = new StringBuilder();
        builder.Append('=', 72).AppendLine();
        builder.Append('[').Append(timestamp.ToString("yyyy-MM-dd HH:mm:ss.fff zzz", System.Globalization.CultureInfo.InvariantCulture)).Append("] ");
        builder.Append(source).Append(" unhandled exception");
        // A null terminating omits the parenthesised flag entirely, so "terminating=False" appears
        // only when a caller passed false explicitly.
        if (terminating is bool isTerminating)
        {
            builder.Append(" (terminating=").Append(isTerminating).Append(')');
        }
        builder.AppendLine();
        builder.Append("SELLAREN version: ").AppendLine(version);
        if (!string.IsNullOrWhiteSpace(message))
        {
            builder.AppendLine("Message: " + message);
        }
        if (exception is not null)
        {
            int depth = 0;
            // Walks the InnerException chain outward-in, numbering from zero: a wrapper holding
            // one inner exception yields Exception[0] and Exception[1], each with its own stack
            // when one exists.
            for (Exception? current = exception; current is not null; current = current.InnerException)
            {
                builder.Append("Exception[").Append(depth).Append("]: ")
                       .Append(current.GetType().FullName).Append(": ")
                       .AppendLine(current.Message);
                if (!string.IsNullOrWhiteSpace(current.StackTrace))
                {
                    builder.AppendLine(current.StackTrace);
                }
                depth++;
            }
        }
        else if (exceptionObject is not null)
        {
            // Reached only when no Exception was given. This covers a thrown object that is not an
            // Exception, which is described by its type and ToString.
            builder.Append("Exception object: ")
                   .Append(exceptionObject.GetType().FullName).Append(": ")
                   .AppendLine(exceptionObject.ToString());
        }
        else
        {
            builder.AppendLine("<no exception object>");
        }
        return builder.ToString();
    }

    private static string VersionText()
    {
        string line = AppVersionInfo.DisplayLine;
        // Strips the eight-character "Version " prefix so the header does not read "SELLAREN
        // version: Version ...". Any other line passes through unchanged.
        return line.StartsWith("Version ", StringComparison.Ordinal) ? line[8..] : line;
    }
}
