namespace Sellaren.Layout.Library;

/// <summary>Which ROM is being played, so the hours it is played for can be counted without polling.</summary>
public sealed class LibraryPlaySession
{
    /// <summary>A run shorter than this is not counted: a page restart or an editor save is seconds, not a game.</summary>
    public static readonly TimeSpan Shortest = TimeSpan.FromSeconds(10);

    /// <summary>A run longer than this is counted as this much.</summary>
    /// <remarks>
    /// A page that was left open rather than closed would otherwise mark every game of the day as the day long.
    /// Twelve hours is not a second session — it is the same one, left running.
    /// </remarks>
    public static readonly TimeSpan Longest = TimeSpan.FromHours(12);

    /// <summary>
    /// Only meaningful while Path is non-null. End reads it only after checking Path.
    /// </summary>
    private DateTime _startedUtc;

    /// <summary>The ROM that was showing when the page was last heard from.</summary>
    public string? Path { get; private set; }

    /// <summary>
    /// Starts a run of <paramref name="path"/>, and returns the run that has just ended, if it has.
    /// </summary>
    /// <remarks>
    /// <para><paramref name="utc"/> is the moment the click arrived, not a timestamp made up afterwards: a tally
    /// recorded a few minutes late would sit inside the wrong day.</para>
    /// </remarks>
    public (string Path, TimeSpan Playtime)? Begin(string path, DateTime utc)
    {
        ArgumentNullException.ThrowIfNull(path);

        // A repeat report of the ROM already showing (any casing) continues the same run. The
        // clock is not restarted and nothing is counted.
        if (Path is not null && string.Equals(Path, path, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // The old run ends at the moment the new one starts, so no time is lost or counted twice
        // between them.
        var ended = End(utc);

        Path = path;
        _startedUtc = utc;
        return ended;
    }

    /// <summary>The page is gone. Counts the run that was last found on it.</summary>
    public (string Path, TimeSpan Playtime)? End(DateTime utc)
    {
        if (Path is not { } path)
        {
            return null;
        }

        var played = utc - _startedUtc;
        // Cleared before the length checks, so a run too short to count is still closed, not left
        // open.
        Path = null;

        // A utc earlier than the start gives a negative span, which also lands here and is
        // dropped.
        if (played < Shortest)
        {
            return null;
        }

        // A run of 13 h is counted as 12 h. A run of exactly 12 h is kept as it is.
        return (path, played > Longest ? Longest : played);
    }
}
