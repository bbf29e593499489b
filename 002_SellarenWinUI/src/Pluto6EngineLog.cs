namespace Sellaren.WinUI;

using Sellaren.Cabinet.Boards.Pluto6.Engine;

/// <summary>Pluto 6 engine event logging for the app. The engine stays UI-free:
/// it reports here, and this class decides what is written and where.
///
/// Enabled channels come from the SELLAREN_PLUTO6_LOG environment variable, set
/// before launch (PowerShell: $env:SELLAREN_PLUTO6_LOG = "all"; comma-separated
/// channel names also accepted), and from the log settings. With neither, nothing
/// is written: the engine still runs, only its logging goes quiet. A disabled
/// channel costs one set lookup, and writes are small appends to the daily
/// log files.</summary>
internal sealed class Pluto6EngineLog : IPluto6EngineLog
{
    private const string ChannelsVariable = "SELLAREN_PLUTO6_LOG";
    private const string FileStem = "pluto6_";

    private readonly HashSet<Pluto6LogChannel> _enabled;
    private readonly object _gate = new();
    /// <summary>
    /// Volatile so that a thread reading EngineName sees the name most recently set.
    /// </summary>
    private volatile string _engineName = "unknown";

    /// <summary>
    /// Chains to the parsing constructor first, so _enabled exists before the settings loop adds to
    /// it. The enabled set is the union of the environment variable and the log settings.
    /// </summary>
    public Pluto6EngineLog() : this(Environment.GetEnvironmentVariable(ChannelsVariable))
    {
        LogManager.ClaimDailyLogs(FileStem);
        // The environment variable stays honoured; the dialog setting enables a channel as well.
        foreach (var channel in Enum.GetValues<Pluto6LogChannel>())
        {
            if (LogManager.IsBoardChannelEnabled(ChannelKey(channel))) _enabled.Add(channel);
        }
    }

    /// <summary>Log-settings key for a channel ("pluto6:&lt;name&gt;").</summary>
    public static string ChannelKey(Pluto6LogChannel channel) => "pluto6:" + channel;

    /// <summary>The board log channels offered by the log settings.</summary>
    public static IReadOnlyList<BoardLogChannel> DialogChannels { get; } =
    [
        new BoardLogChannel(ChannelKey(Pluto6LogChannel.Autoplay),
            $"Pluto 6 autoplay decisions and presses ({FileStem}autoplay_<date>.log)"),
        new BoardLogChannel(ChannelKey(Pluto6LogChannel.Game),
            $"Pluto 6 game and money movements ({FileStem}game_<date>.log)"),
        new BoardLogChannel(ChannelKey(Pluto6LogChannel.Sound),
            $"Pluto 6 mechanical-sound events ({FileStem}sound_<date>.log)"),
        new BoardLogChannel(ChannelKey(Pluto6LogChannel.CcTalk),
            $"Pluto 6 validator and hopper ccTalk exchanges ({FileStem}cctalk_<date>.log)"),
        new BoardLogChannel(ChannelKey(Pluto6LogChannel.Reels),
            $"Pluto 6 reel starts and stops ({FileStem}reels_<date>.log)"),
        new BoardLogChannel(ChannelKey(Pluto6LogChannel.Errors),
            $"Pluto 6 ROM device-error captures ({FileStem}errors_<date>.log)"),
    ];

    /// <summary>Parses a SELLAREN_PLUTO6_LOG value: comma-separated channel names
    /// (case-insensitive) or "all"; anything unrecognised is ignored.</summary>
    public Pluto6EngineLog(string? channels)
    {
        _enabled = [];
        // A null, empty or blank value leaves the set empty. Only the log settings can then enable
        // channels.
        if (string.IsNullOrWhiteSpace(channels)) return;
        var names = channels.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        foreach (var name in names)
        {
            // "all" may sit beside other names, as in "all,sound"; the result is still every
            // channel.
            if (name.Equals("all", StringComparison.OrdinalIgnoreCase))
            {
                foreach (var channel in Enum.GetValues<Pluto6LogChannel>()) _enabled.Add(channel);
            }
            else if (Enum.TryParse<Pluto6LogChannel>(name, ignoreCase: true, out var channel))
            {
                _enabled.Add(channel);
            }
        }
    }

    public string EngineName => _engineName;

    /// <summary>
    /// _enabled is only added to during construction, so reading it later needs no lock.
    /// </summary>
    public bool IsEnabled(Pluto6LogChannel channel) => _enabled.Contains(channel);

    public void Write(Pluto6LogChannel channel, string text)
    {
        if (!_enabled.Contains(channel)) return;
        try
        {
            // The path is built on every write, so logging rolls into a new day's file without a
            // restart. For example, the Reels channel writes to pluto6_reels_<yyyyMMdd>.log.
            var path = Path.Combine(LogManager.LogDirectory,
                $"{FileStem}{channel.ToString().ToLowerInvariant()}_{DateTime.Now:yyyyMMdd}.log");
            var line = $"{DateTime.Now:HH:mm:ss.fff} {text}{Environment.NewLine}";
            // Each append opens and closes the file. The lock keeps lines from concurrent writers
            // in this process from interleaving.
            lock (_gate) File.AppendAllText(path, line, System.Text.Encoding.UTF8);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Logging never throws into the engine; a failure here loses debug lines only.
        }
    }

    /// <summary>
    /// Failures reach the crash log whatever channels are enabled.
    /// </summary>
    public void ReportFailure(string source, Exception exception, string? message = null, bool? terminating = null)
        => CrashLog.AppendUnhandled($"Pluto6 {source}", exception, message, terminating);

    // The breadcrumb records which engine a later native crash belonged to.
    public void SetEngine(string engineName)
    {
        _engineName = engineName;
        CrashBreadcrumb.SetEngine(engineName);
    }
}
