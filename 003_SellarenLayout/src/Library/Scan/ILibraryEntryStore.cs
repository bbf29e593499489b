namespace Sellaren.Layout.Library.Scan;

/// <summary>Where a scan keeps the library's entries.</summary>
public interface ILibraryEntryStore
{
    /// <summary>Whether every write is refused, as for a library written by a newer build.</summary>
    bool IsReadOnly { get; }

    /// <summary>Every entry held, missing ones included.</summary>
    IReadOnlyList<LibraryEntry> LoadEntries();

    /// <summary>Adds the entries, replacing any held at the same paths.</summary>
    void Upsert(IReadOnlyCollection<LibraryEntry> entries);

    /// <summary>Marks the entries at these paths missing since <paramref name="utc"/>.</summary>
    void MarkMissing(IReadOnlyCollection<string> paths, DateTime utc);

    /// <summary>Removes the entries missing since before <paramref name="cutoffUtc"/>; the count removed.</summary>
    int PurgeMissingBefore(DateTime cutoffUtc);

    /// <summary>Keeps the report of a finished scan.</summary>
    void RecordScan(LibraryScanReport report);
}
