using Sellaren.Layout.Library.Catalogue;

namespace Sellaren.Layout.Library;

/// <summary>
/// The verdict behind each entry's well artwork, for counts that have to agree with the grid.
///
/// <para><see cref="LibraryService"/> already reads the matches to stage the downloads its routing can use, but it discards the
/// verdict once that route is known, so a count built there could only invent a source for every hash hit. These are the same
/// answer asked a second time.</para>
/// </summary>
public static class LibraryMatchFigures
{
    /// <summary>The dictionary the loader produces: keyed by <see cref="LibrarySubject.For(LibraryEntry)"/>, with the operator's pins already applied.</summary>
    public static DatVerdict? Verdict(
        LibraryEntry entry,
        IReadOnlyDictionary<string, DatMatch> matches)
    {
        ArgumentNullException.ThrowIfNull(entry);
        ArgumentNullException.ThrowIfNull(matches);

        // An entry with no hashed match yields null, which IsHit counts as no hit.
        return matches.TryGetValue(LibrarySubject.For(entry), out var match) ? match.Verdict : null;
    }

    /// <summary>A hit is any verdict except <see cref="DatVerdict.Unverified"/>, whose well reads "Unverified" and triggers no download.</summary>
    public static bool IsHit(DatVerdict? verdict)
        => verdict is DatVerdict.Whole or DatVerdict.Single or DatVerdict.Multi or DatVerdict.Coverage;

    /// <summary>
    /// Games per game folder, as the overview totals them. Only folders that hold a game are counted, which is why this reports
    /// "folders" rather than "folders in the library".
    ///
    /// <para>Missing games and archive copies keep their place in the grid — a library manager would rather show a gap than hide
    /// one — so they are left out here rather than removed from <paramref name="entries"/>, or the two would disagree about
    /// what the library contains.</para>
    /// </summary>
    public static (int With, int Total) GamFolders(
        IEnumerable<LibraryEntry> entries,
        IReadOnlyDictionary<string, DatMatch> matches)
    {
        ArgumentNullException.ThrowIfNull(entries);
        ArgumentNullException.ThrowIfNull(matches);

        // Value per folder: whether any game in it is a hit. Case-insensitive keys merge folders
        // that differ only in case.
        var folders = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        foreach (var entry in entries.Where(e => e.Kind == LibraryEntryKind.Gam && !e.IsArchive && e.MissingSinceUtc is null))
        {
            // GetDirectoryName gives null for a root path. Those entries share the empty-string
            // key.
            string folder = Path.GetDirectoryName(entry.Path) ?? string.Empty;

            // OR keeps a folder counted once any game hits. Example: three games and one Whole hit
            // give a folder that counts towards With.
            folders[folder] = folders.GetValueOrDefault(folder) || IsHit(Verdict(entry, matches));
        }

        // With never exceeds Total. Both are 0 when no live, non-archive .gam exists.
        return (folders.Count(f => f.Value), folders.Count);
    }
}
