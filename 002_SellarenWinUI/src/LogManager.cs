namespace Sellaren.WinUI;

/// <summary>The diagnostic logs the cabinet can write, each one file in the log folder.</summary>
internal enum LogChannel
{
    George,
    PlaySession,
    SoundCommands,
    PpAlarms,
    PGlyph,
    GameEnable,
}

/// <summary>
/// Where the diagnostic logs go and which are on, from the logging settings. The folder is the
/// settings' choice, the data folder's logs folder by default, and <c>SELLAREN_LOG_DIR</c> overrides
/// both. Logs older than the retention window are deleted when the settings are applied; crash.log
/// and the activity database are never touched here.
/// </summary>
internal static class LogManager
{
    private const string OverrideVariable = "SELLAREN_LOG_DIR";

    private static readonly object Gate = new();
    private static readonly HashSet<string> DailyStems = new(StringComparer.OrdinalIgnoreCase);
    private static LoggingSettings _settings = new();

    /// <summary>True when <c>SELLAREN_LOG_DIR</c> names the log folder, whatever the settings say.</summary>
    public static bool HasOverride => !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(OverrideVariable));

    /// <summary>The log folder in use, created on first use.</summary>
    public static string LogDirectory
    {
        get
        {
            string folder = HasOverride
                ? Environment.GetEnvironmentVariable(OverrideVariable)!.Trim()
                : _settings.Directory ?? Path.Combine(SellarenStorage.DataDirectory, "logs");
            Directory.CreateDirectory(folder);
            return folder;
        }
    }

    /// <summary>Takes the settings in force from now on, and prunes the logs past their retention.</summary>
    public static void Initialise(LoggingSettings settings)
    {
        _settings = settings;
        Prune();
    }

    public static bool IsEnabled(LogChannel channel) => channel switch
    {
        LogChannel.George => _settings.George,
        LogChannel.PlaySession => _settings.PlaySession,
        LogChannel.SoundCommands => _settings.SoundCommands,
        LogChannel.PpAlarms => _settings.PpAlarms,
        LogChannel.PGlyph => _settings.PGlyph,
        LogChannel.GameEnable => _settings.GameEnable,
        _ => false,
    };

    /// <summary>Whether a board's own channel ("pluto6:Reels") is switched on.</summary>
    public static bool IsBoardChannelEnabled(string key) => _settings.IsBoardChannelOn(key);

    /// <summary>
    /// The file a channel writes, or null while it is off. The play-session log is one file per
    /// ROM, named by <paramref name="name"/>.
    /// </summary>
    public static string? PathFor(LogChannel channel, string? name = null)
    {
        if (!IsEnabled(channel)) return null;
        string file = channel switch
        {
            LogChannel.George => "george.log",
            LogChannel.PlaySession => $"play_log_{Safe(name ?? "machine")}.csv",
            LogChannel.SoundCommands => "sound_commands.csv",
            LogChannel.PpAlarms => "pp_alarms.jsonl",
            LogChannel.PGlyph => "pp_pwrite.jsonl",
            _ => "game_enable.jsonl",
        };
        return Path.Combine(LogDirectory, file);
    }

    /// <summary>An appending writer on the channel's file, or null while the channel is off or the file is locked.</summary>
    public static StreamWriter? OpenWriter(LogChannel channel, string? name = null)
    {
        if (PathFor(channel, name) is not { } path) return null;
        try
        {
            return new StreamWriter(new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// Puts the daily logs whose names start with <paramref name="stem"/> (a board's
    /// "pluto6_autoplay_20250101.log") under the retention window too.
    /// </summary>
    public static void ClaimDailyLogs(string stem)
    {
        lock (Gate) DailyStems.Add(stem);
        Prune();
    }

    /// <summary>Deletes the channel logs and claimed daily logs last written before the retention window.</summary>
    private static void Prune()
    {
        if (_settings.RetentionDays <= 0) return;
        DateTime cutoff = DateTime.Now.AddDays(-_settings.RetentionDays);
        string[] stems;
        lock (Gate) stems = DailyStems.ToArray();
        try
        {
            foreach (string path in Directory.EnumerateFiles(LogDirectory))
            {
                string file = Path.GetFileName(path);
                bool ours = file is "george.log" or "sound_commands.csv" or "pp_alarms.jsonl" or "pp_pwrite.jsonl" or "game_enable.jsonl"
                    || file.StartsWith("play_log_", StringComparison.OrdinalIgnoreCase)
                    || stems.Any(stem => file.StartsWith(stem, StringComparison.OrdinalIgnoreCase));
                if (ours && File.GetLastWriteTime(path) < cutoff) File.Delete(path);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
        }
    }

    private static string Safe(string name) =>
        string.Concat(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) || c == ' ' ? '_' : c));
}

/// <summary>Which diagnostic logs are written, where, and for how long they are kept.</summary>
public sealed class LoggingSettings
{
    public bool George { get; set; }
    public bool PlaySession { get; set; }
    public bool SoundCommands { get; set; }
    public bool PpAlarms { get; set; }
    public bool PGlyph { get; set; }
    public bool GameEnable { get; set; }

    /// <summary>Play statistics recorded per machine (the activity database).</summary>
    public bool PlayStats { get; set; } = true;

    /// <summary>Channel keys contributed by a board ("pluto6:Reels") that are switched on.</summary>
    public List<string>? BoardChannels { get; set; }

    /// <summary>The log folder; null is the data folder's logs folder.</summary>
    public string? Directory { get; set; }

    /// <summary>Logs older than this many days are deleted at start; 0 keeps them.</summary>
    public int RetentionDays { get; set; } = 14;

    /// <summary>True once the user has saved the logging dialog; the defaults no longer apply.</summary>
    public bool UserConfigured { get; set; }

    public bool IsBoardChannelOn(string key) =>
        BoardChannels?.Contains(key, StringComparer.OrdinalIgnoreCase) == true;

    /// <summary>
    /// Until the user has chosen, a developer build keeps the George trace and the alarm dumps, and
    /// any other build keeps none of the channel logs.
    /// </summary>
    public void ApplyDefaultsUntilConfigured(bool developerProfile)
    {
        if (UserConfigured) return;
        George = developerProfile;
        PpAlarms = developerProfile;
        PlaySession = SoundCommands = PGlyph = GameEnable = false;
    }
}
