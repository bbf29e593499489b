using Sellaren.Layout.Bundles;

namespace Sellaren.Layout.Library;

/// <summary>
/// What each well's play light should read.
///
/// <para>A recorded play-test verdict always wins; with none recorded, a game SELLAREN can open reads as not tested and one it cannot
/// open reads as not working.</para>
/// </summary>
public static class LibraryPlayability
{
    /// <summary>
    /// Whether a game opens at all: a .gam needs a board that builds starters for its system, anything else a known board.
    /// </summary>
    public static bool Opens(LibraryEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);

        // A .gam needs a board for its system that builds starters, and no board means false.
        // Other kinds with no BoardKey never open.
        return entry.Kind switch
        {
            LibraryEntryKind.Gam => ProgramLayouts.BoardForGamSystem(entry.System) is { BuildsStarters: true },
            _ => entry.BoardKey is { } boardKey && BoardSets.IsKnown(boardKey)
        };
    }

    /// <summary>
    /// One game's solid dot, from the test on disk when there is one and from <see cref="Opens"/> when there is not.
    /// </summary>
    public static LibraryPlayStatus Status(LibraryEntry entry, LibraryPlayCheck check)
    {
        ArgumentNullException.ThrowIfNull(entry);

        bool opens = Opens(entry);

        // A missing check, one that describes another entry, or stage None falls back to Opens.
        if (check is null || !check.Describes(entry) || check.Stage is PlayCheckStage.None)
        {
            return opens ? LibraryPlayStatus.NotTested : LibraryPlayStatus.NotWorking;
        }

        // Any stage other than these three reads as not working, even when Opens is true.
        return check.Stage switch
        {
            PlayCheckStage.Booted or PlayCheckStage.Started => LibraryPlayStatus.BootsOnly,
            PlayCheckStage.ReelsMoved => LibraryPlayStatus.Plays,
            _ => LibraryPlayStatus.NotWorking
        };
    }

    /// <summary>
    /// NotTested and any unlisted status read "Not tested".
    /// </summary>
    public static string Label(LibraryPlayStatus status) => status switch
    {
        LibraryPlayStatus.Plays => "Plays",
        LibraryPlayStatus.BootsOnly => "Boots only",
        LibraryPlayStatus.NotWorking => "Not working",
        _ => "Not tested"
    };

    /// <summary>The board a game opens on, upper-cased: a .gam's system or the default board, otherwise the entry's own board.</summary>
    public static string TechLabel(LibraryEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);

        // A .gam with no System uses the default board, or null when there is none. Other kinds
        // without a BoardKey give null.
        return entry.Kind switch
        {
            LibraryEntryKind.Gam => entry.System?.ToUpperInvariant() ?? ProgramLayouts.BoardForGamSystem(null)?.BoardKey.ToUpperInvariant(),
            _ => entry.BoardKey?.ToUpperInvariant()
        };
    }
}
