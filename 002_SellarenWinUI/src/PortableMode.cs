namespace Sellaren.WinUI;

/// <summary>
/// Decides, from the environment, which data folder this process was handed and whether that folder is a
/// portable copy or the one the account chose.
/// </summary>
/// <remarks>
/// The account value is read once, on first use, and kept for the rest of the process.
/// </remarks>
internal static class PortableMode
{
    /// <summary>
    /// The environment variable naming the data folder.
    /// </summary>
    public const string DataDirEnvVar = "SELLAREN_DATA_DIR";

    /// <summary>
    /// The environment variable that overrides where the compiled stage layouts are loaded from.
    /// </summary>
    public const string LayoutsDirEnvVar = "SELLAREN_LAYOUTS_DIR";

    /// <summary>
    /// The marker file inside a data folder that says the account chose that folder.
    /// </summary>
    public const string AccountChoiceMarkerName = ".data-folder-chosen";

    /// <summary>
    /// The folder this process is told to treat as its <c>Data</c> directory, in <c>SELLAREN_DATA_DIR</c>.
    /// </summary>
    public static string? DataDir => Resolve(DataDirEnvVar);

    /// <summary>
    /// The compiled stage layout folder, in <c>SELLAREN_LAYOUTS_DIR</c>.
    /// </summary>
    public static string? LayoutsDir => Resolve(LayoutsDirEnvVar);

    /// <summary>
    /// Whether the handed-in data folder is a portable copy rather than the account's chosen folder.
    /// </summary>
    public static bool IsPortable => IsPortableFor(DataDir, s_accountDataDirAtStart.Value);

    /// <summary>
    /// Whether a data folder was handed in and it is the account's chosen folder.
    /// </summary>
    public static bool IsAccountChosenFolder => DataDir != null && !IsPortable;

    /// <summary>
    /// The portable decision given what the account said at launch, split out so it can be driven from tests
    /// without an environment variable to write.
    /// </summary>
    internal static bool IsPortableFor(string? dataDir, string? accountDataDir)
    {
        if (dataDir == null)
            return false;

        // The account's own folder is never portable, even without the marker; case and a trailing
        // separator are ignored.
        if (accountDataDir != null && SamePath(dataDir, accountDataDir))
            return false;

        // A folder that cannot be probed for the marker counts as portable.
        try
        {
            // The marker means the account chose this folder, so it is not portable.
            return !File.Exists(Path.Combine(dataDir, AccountChoiceMarkerName));
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return true;
        }
    }

    /// <summary>
    /// Drops <c>SELLAREN_DATA_DIR</c> when the folder in it is no longer there, and clears the layouts override with it,
    /// returning the folder that was dropped (null when nothing was).
    /// </summary>
    /// <remarks>
    /// A missing folder is kept when it is the account's own folder or the <c>Data</c> folder beside the program.
    /// </remarks>
    public static string? DropStaleDataDir()
    {
        string? dataDir = DataDir;
        // Read fresh rather than the launch-time value, so a change to the account's folder since
        // start counts here.
        string? accountDataDirNow = ReadAccountDataDir();
        string? launcherDataDir = null;
        try
        {
            // BaseDirectory ends with a separator, so it is trimmed first; otherwise
            // GetDirectoryName returns the program folder itself. For ...\App\bin\ this gives
            // ...\App\Data.
            string? root = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(AppContext.BaseDirectory));
            if (root != null)
                launcherDataDir = Path.Combine(root, "Data");
        }
        catch (ArgumentException)
        {
        }

        if (!IsStaleFor(dataDir, accountDataDirNow, launcherDataDir, Directory.Exists))
            return null;

        // Both variables are cleared for this process only.
        Environment.SetEnvironmentVariable(DataDirEnvVar, null);
        Environment.SetEnvironmentVariable(LayoutsDirEnvVar, null);
        return dataDir;
    }

    /// <summary>
    /// The stale-folder decision by value, split out so it can be driven against a stub
    /// <paramref name="exists"/> without touching the environment; <see cref="DropStaleDataDir"/> supplies
    /// the real probe.
    /// </summary>
    internal static bool IsStaleFor(
        string? dataDir,
        string? accountDataDirNow,
        string? launcherDataDir,
        Func<string, bool> exists)
    {
        ArgumentNullException.ThrowIfNull(exists);
        // A folder that still exists is never stale.
        if (dataDir == null || exists(dataDir))
            return false;

        if (accountDataDirNow != null && SamePath(dataDir, accountDataDirNow))
            return false;

        // When no launcher folder is known, any missing folder other than the account's is stale.
        return launcherDataDir == null || !SamePath(dataDir, launcherDataDir);
    }

    /// <summary>
    /// Compares text only: ignores case and one trailing separator, but does not resolve links or
    /// relative parts.
    /// </summary>
    internal static bool SamePath(string a, string b) =>
        string.Equals(
            Path.TrimEndingDirectorySeparator(a),
            Path.TrimEndingDirectorySeparator(b),
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The account's own folder, read from the user environment rather than off whatever this process
    /// was handed.
    /// </summary>
    private static string? ReadAccountDataDir()
    {
        try
        {
            // The user-level value, not the one this process inherited.
            return Clean(Environment.GetEnvironmentVariable(DataDirEnvVar, EnvironmentVariableTarget.User));
        }
        catch (Exception exception) when (exception is System.Security.SecurityException or IOException
                                               or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// Fixed on first use of IsPortable; later changes to the user variable are not seen by it.
    /// </summary>
    private static readonly Lazy<string?> s_accountDataDirAtStart = new(ReadAccountDataDir);

    private static string? Resolve(string envVar) => Clean(Environment.GetEnvironmentVariable(envVar));

    /// <summary>
    /// Whitespace-only counts as unset. A relative value resolves against the current directory.
    /// </summary>
    private static string? Clean(string? raw) =>
        string.IsNullOrWhiteSpace(raw) ? null : Path.GetFullPath(raw.Trim());
}
