using System.Text.Json;
using System.Text.Json.Serialization;
using Sellaren.Core.Storage;

namespace Sellaren.WinUI;

/// <summary>
/// Autoplay stops, read from the editor settings where the player configured them:
/// a game count and a drift figure in pounds.
/// </summary>
internal readonly record struct SessionAutoplayStops(int? GamesPerEngagement, long? DriftPence)
{
    /// <summary>
    /// Reads the stops from the settings: <c>null</c> where the player has the corresponding
    /// "stop at" toggle off, or where the figure is non-positive.
    /// </summary>
    /// <exception cref="ArgumentNullException"/>
    public static SessionAutoplayStops From(EditorSettings settings)
    {
        ArgumentNullException.ThrowIfNull(settings);

        return new SessionAutoplayStops(
            settings.StopAutoplayAfterGames && settings.AutoplayGameLimit > 0 ? settings.AutoplayGameLimit : null,
            settings.StopGeorgeAtDrift && settings.GeorgeDriftStopPounds > 0
                ? (long)settings.GeorgeDriftStopPounds * 100 : null);
    }
}

/// <summary>
/// The crash-recovery breadcrumb's <b>per-instance file naming</b>:
/// <c>session-state-&lt;pid&gt;.json</c>, so two concurrent copies of the application
/// cannot overwrite each other's breadcrumb file.
/// </summary>
/// <remarks>
/// A breadcrumb's owner counts as live when its pid is live, the process image name matches
/// this application's executable, and the process started no later than the breadcrumb's
/// <c>StartedUtc</c> (within a small tolerance).
/// </remarks>
internal static class SessionBreadcrumbFiles
{
    /// <summary>Shared file-name prefix for every breadcrumb this application writes
    /// (per-instance names carry a <c>-&lt;pid&gt;</c> suffix on top of it).</summary>
    internal const string Prefix = "session-state";

    /// <summary>Tolerance on a live process's start time versus a breadcrumb's
    /// <c>StartedUtc</c>.</summary>
    private static readonly TimeSpan ProcessStartSlack = TimeSpan.FromMinutes(1);

    /// <summary>
    /// <c>session-state-&lt;pid&gt;.json</c> - the per-instance breadcrumb file name.
    /// </summary>
    public static string FileName(int pid) =>
        $"{Prefix}-{pid.ToString(System.Globalization.CultureInfo.InvariantCulture)}.json";

    /// <summary>
    /// Every breadcrumb-family file in <paramref name="folder"/> other than the
    /// caller's own, from a single directory enumeration. Empty when the folder cannot
    /// be enumerated - a folder that does not exist yet is the common first-run case,
    /// not an error.
    /// </summary>
    public static IReadOnlyList<string> Others(string folder, string ownPath)
    {
        try
        {
            // Both sides are made full paths and compared case-insensitively, so differently
            // written paths to the caller's own file still drop out.
            string own = Path.GetFullPath(ownPath);
            // The pattern also matches the single-instance session-state.json and any other name
            // starting with the prefix. ToArray runs the lazy enumeration inside the try, so
            // errors raised mid-enumeration are caught too.
            return Directory.EnumerateFiles(folder, $"{Prefix}*.json", SearchOption.TopDirectoryOnly)
                .Where(path => !string.Equals(Path.GetFullPath(path), own, StringComparison.OrdinalIgnoreCase))
                .ToArray();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A folder that does not exist raises DirectoryNotFoundException, an IOException, and
            // so lands here.
            return Array.Empty<string>();
        }
    }

    /// <summary>Parses the <c>-&lt;pid&gt;</c> suffix out of a per-instance breadcrumb
    /// file name; <c>null</c> for any name that does not carry one (notably the
    /// single-instance <c>session-state.json</c>, which is never a pid file).</summary>
    public static int? PidFromName(string path)
    {
        string name = Path.GetFileNameWithoutExtension(path);
        // The dash is required, so plain session-state.json yields null.
        if (!name.StartsWith(Prefix + "-", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // NumberStyles.None rejects signs, spaces and separators. session-state-1234 gives 1234,
        // while session-state-12a, session-state--5 or a value beyond int range give null.
        return int.TryParse(name.AsSpan(Prefix.Length + 1), System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture, out int pid) ? pid : null;
    }

    /// <summary>
    /// Whether a breadcrumb's owner is still running: live(pid), executable name matches,
    /// and start time &lt;= the breadcrumb's <c>StartedUtc</c> plus a small tolerance.
    /// </summary>
    /// <param name="pid">The breadcrumb's owning process id; pid 0 is "never written".</param>
    /// <param name="probe">The live process's executable image name and start time
    /// (UTC), or <c>null</c> when the pid is not live.</param>
    /// <param name="startedUtc">The breadcrumb's <c>StartedUtc</c>, ISO-8601
    /// (<c>"o"</c>) as the recorder wrote it.</param>
    /// <param name="executableName">The instance's executable file name without
    /// extension (<see cref="CurrentExecutableName"/> at runtime).</param>
    public static bool IsLive(
        int pid,
        string? startedUtc,
        string executableName,
        Func<int, (string ProcessName, DateTime StartTimeUtc)?> probe)
    {
        ArgumentNullException.ThrowIfNull(probe);

        // Pids of zero or below are never probed. A name mismatch means the pid now belongs to a
        // different program.
        if (pid <= 0 || probe(pid) is not { } process
            || !string.Equals(process.ProcessName, executableName, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (!DateTime.TryParse(startedUtc, System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.RoundtripKind, out DateTime started))
        {
            // A missing or unparseable StartedUtc cannot rule the owner out, so a matching live
            // process counts as live.
            return true;
        }

        // A process that started more than the slack after the breadcrumb has reused the pid. With
        // StartedUtc at 10:00:00, a start at 10:00:50 is live and one at 10:02:00 is not.
        return process.StartTimeUtc.ToUniversalTime() <= started.ToUniversalTime() + ProcessStartSlack;
    }


    /// <summary>Live-probe for <see cref="IsLive"/>: the process's executable name and
    /// start time when the pid is live.</summary>
    public static (string ProcessName, DateTime StartTimeUtc)? Probe(int pid)
    {
        try
        {
            // Any failure, including a pid with no process or a start time that cannot be read,
            // yields null, which IsLive treats as not live.
            using var process = System.Diagnostics.Process.GetProcessById(pid);
            string name = process.ProcessName;

            // <c>StartTime</c> is in local time.
            return (name, process.StartTime.ToUniversalTime());
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// The running instance's executable file name without extension, read from the
    /// current process rather than a string literal so a rename carries the check along.
    /// Environment.ProcessPath is only the fallback if the OS read fails.
    /// </summary>
    public static string CurrentExecutableName()
    {
        try
        {
            using var process = System.Diagnostics.Process.GetCurrentProcess();
            return process.ProcessName;
        }
        catch
        {
            // Environment.ProcessPath can be null, hence the final literal.
            return Path.GetFileNameWithoutExtension(Environment.ProcessPath) ?? "Sellaren.WinUI";
        }
    }
}
