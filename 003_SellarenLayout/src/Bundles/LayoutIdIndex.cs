using System.Collections.Concurrent;
using System.Text.Json;
using System.IO.Compression;

namespace Sellaren.Layout.Bundles;

/// <summary>
/// Which of a folder's catalogued layout files belong to one board, and which
/// sit beside it. Settings are intended to be shareable between co-runners, so
/// "share with other vehicles" should find them without the user keying in a
/// path per target - and the payload's <c>id</c> is a better key than a
/// filename, which producers and co-runners rename freely.
///
/// <para>An index for one catalogue pass: ids are read once, and only for files
/// that are new or have changed since they were last read.</para>
/// </summary>
public sealed class LayoutIdIndex
{
    /// <summary>
    /// Keyed by full path, holding the length and UTC write time the id was read at. A null id is
    /// cached too, so an unreadable or id-less file is not reopened until it changes.
    /// </summary>
    private readonly Dictionary<string, (long Length, DateTime Modified, string? Id)> _Seen
        = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A cached answer also records the id it was asked for, so querying the same file under
    /// another id calls the callback again.
    /// </summary>
    private readonly Dictionary<string, (long Length, DateTime Modified, string Id, string? Fingerprint)> _Batteries
        = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Guards both caches. It is never held while a file is read or batteryOf runs, so two threads
    /// may read one file and the later write wins.
    /// </summary>
    private readonly object _Gate = new();

    /// <summary>
    /// Every *.sellaren under <paramref name="folder"/>, recursively, newest last
    /// is not promised - callers that want an order should sort. Folders
    /// marked archive, old or backup, and the reference folder, are skipped:
    /// a backup must not stand in for the layout a user is actually looking at.
    /// </summary>
    public static IEnumerable<string> LayoutsIn(string folder)
    {
        // As an iterator, this check runs on first enumeration. A blank or missing folder yields
        // nothing instead of throwing.
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
        {
            yield break;
        }

        var Pending = new Stack<string>();
        Pending.Push(folder);

        while (Pending.Count > 0)
        {
            var Current = Pending.Pop();
            string[] Files;
            string[] Folders;
            try
            {
                Files = Directory.GetFiles(Current, "*.sellaren");
                Folders = Directory.GetDirectories(Current);
            }
            catch (Exception Ex) when (Ex is IOException or UnauthorizedAccessException)
            {
                continue;
            }

            foreach (var File in Files)
            {
                yield return File;
            }

            foreach (var Directory in Folders)
            {
                // Only subfolder names are tested, so the starting folder is walked even if its
                // name matches.
                if (!Skipped(System.IO.Path.GetFileName(Directory)))
                {
                    Pending.Push(Directory);
                }
            }
        }
    }

    /// <summary>
    /// Files that <i>may</i> share <paramref name="id"/>, found by id rather
    /// than by path: the same <c>id</c> under a renamed file or another folder
    /// shares just the same. <paramref name="ownPath"/> is the file whose
    /// settings are being changed - it is excluded from its own answer.
    ///
    /// <paramref name="batteryOf"/> adds the narrowing settings and battery are
    /// designed for: files whose payload <i>battery</i> differs from ownPath's
    /// are not returned, even when the
    /// id matches. The composite <c>id</c> cannot tell variants apart - two
    /// co-runners calibrated differently almost always carry <i>some</i>
    /// difference, so matching on id alone answers with every sibling
    /// calibration and turns "share with the layouts that will work with these"
    /// into one that accepts everything, which is no narrower than the choice
    /// it replaced. Old co-runner exports (v1) carry no <c>payload</c>; their
    /// battery is unknown and they are <i>kept</i> - the id is genuine, and
    /// nothing fingerprints a layout without the bytes.
    /// </summary>
    public IReadOnlyList<string> Sharing(
        string id,
        string? ownPath,
        IEnumerable<string> candidates)
    {
        return Sharing(id, ownPath, candidates, batteryOf: null);
    }

    /// <inheritdoc cref="Sharing(string, string?, IEnumerable{string})"/>
    public IReadOnlyList<string> Sharing(
        string id,
        string? ownPath,
        IEnumerable<string> candidates,
        Func<string, string?>? batteryOf)
    {
        ArgumentNullException.ThrowIfNull(candidates);
        // With a blank id, files whose id could not be read never match each other.
        if (string.IsNullOrWhiteSpace(id))
        {
            return Array.Empty<string>();
        }

        // The full path makes relative and absolute spellings exclude the same file. A null or
        // empty ownPath excludes nothing.
        var Own = ownPath is { Length: > 0 } ? Full(ownPath) : null;
        // While this is null (no callback, no own path, or own battery unknown), no candidate is
        // filtered by battery.
        var OwnBattery = batteryOf is not null && Own is not null
            ? BatteryOf(Own, id, batteryOf)
            : null;

        var Found = new List<string>();
        var Seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var Path in candidates)
        {
            var Resolved = Full(Path);
            // Duplicates are caught on the resolved path, ignoring case. Paths that GetFullPath
            // rejects are dropped.
            if (Resolved is null || !Seen.Add(Resolved))
            {
                continue;
            }

            if (string.Equals(Resolved, Own, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (!string.Equals(IdOf(Resolved), id, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            if (OwnBattery is not null)
            {
                var TheirBattery = BatteryOf(Resolved, id, batteryOf!);
                // A candidate whose battery is unknown is kept. Batteries compare as full paths,
                // so two spellings of one path agree.
                if (TheirBattery is not null
                    && !string.Equals(Full(TheirBattery), Full(OwnBattery), StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
            }

            Found.Add(Resolved);
        }

        return Found;
    }

    /// <summary>
    /// A missing or inaccessible file answers null without calling batteryOf.
    /// </summary>
    private string? BatteryOf(string path, string id, Func<string, string?> batteryOf)
    {
        FileInfo Info;
        try
        {
            Info = new FileInfo(path);
            if (!Info.Exists)
            {
                return null;
            }
        }
        catch (Exception Ex) when (Ex is IOException or UnauthorizedAccessException
                                  or ArgumentException or NotSupportedException)
        {
            return null;
        }

        lock (_Gate)
        {
            if (_Batteries.TryGetValue(path, out var Cached)
                && Cached.Length == Info.Length
                && Cached.Modified == Info.LastWriteTimeUtc
                && string.Equals(Cached.Id, id, StringComparison.Ordinal))
            {
                return Cached.Fingerprint;
            }
        }

        var Battery = batteryOf(path);

        lock (_Gate)
        {
            _Batteries[path] = (Info.Length, Info.LastWriteTimeUtc, id, Battery);
        }

        return Battery;
    }

    /// <summary>
    /// The <c>id</c> of one layout file without materialising the whole
    /// payload: the top-level members are scanned for the key and nested
    /// values are skipped. Returns null for anything unreadable or id-less
    /// rather than throwing - this runs over every file a catalogue pass
    /// enumerates, and one bad file must not abort the rest.
    /// </summary>
    public static string? ReadId(string path)
    {
        try
        {
            using var Archive = ZipFile.OpenRead(path);
            var Entry = Archive.GetEntry("layout.json");
            if (Entry is null)
            {
                return null;
            }

            using var Stream = Entry.Open();
            using var Buffer = new MemoryStream();
            Stream.CopyTo(Buffer);
            // Utf8JsonReader reads a span, so the entry is buffered whole. GetBuffer can be longer
            // than the data, hence the slice to Length.
            var Reader = new Utf8JsonReader(Buffer.GetBuffer().AsSpan(0, (int)Buffer.Length));
            while (Reader.Read())
            {
                // Depth 1 is a member of the root object, so only a top-level "id" counts, and the
                // first one wins.
                if (Reader.TokenType == JsonTokenType.PropertyName
                    && Reader.CurrentDepth == 1
                    && Reader.ValueTextEquals("id"u8))
                {
                    // An id that is not a JSON string, such as a number or null, reads as null.
                    return Reader.Read() && Reader.TokenType == JsonTokenType.String ? Reader.GetString() : null;
                }

                // Skipping nested containers keeps an inner "id" from matching. A root array
                // therefore never yields an id.
                if (Reader.TokenType is JsonTokenType.StartObject or JsonTokenType.StartArray
                    && Reader.CurrentDepth >= 1)
                {
                    Reader.Skip();
                }
            }

            return null;
        }
        catch (Exception Ex) when (Ex is IOException or UnauthorizedAccessException
                                  or InvalidDataException or JsonException or NotSupportedException)
        {
            return null;
        }
    }

    private string? IdOf(string path)
    {
        FileInfo Info;
        try
        {
            Info = new FileInfo(path);
            if (!Info.Exists)
            {
                return null;
            }
        }
        catch (Exception Ex) when (Ex is IOException or UnauthorizedAccessException
                                  or ArgumentException or NotSupportedException)
        {
            return null;
        }

        lock (_Gate)
        {
            // A file is reread only when its length or UTC write time changes. A rewrite that
            // keeps both returns the old id.
            if (_Seen.TryGetValue(path, out var Cached)
                && Cached.Length == Info.Length
                && Cached.Modified == Info.LastWriteTimeUtc)
            {
                return Cached.Id;
            }
        }

        var Id = ReadId(path);

        lock (_Gate)
        {
            _Seen[path] = (Info.Length, Info.LastWriteTimeUtc, Id);
        }

        return Id;
    }

    private static string? Full(string path)
    {
        try
        {
            return System.IO.Path.GetFullPath(path);
        }
        catch (Exception Ex) when (Ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return null;
        }
    }

    /// <summary>
    /// These are substring tests: "Archived" and "x_old" are skipped but "old" alone is not.
    /// "Layout-backups" is a prefix and "SELLAREN Reference" an exact name, all ignoring case.
    /// </summary>
    private static bool Skipped(string name)
    {
        return name.Contains("archive", StringComparison.OrdinalIgnoreCase)
            || name.Contains("_old", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("Layout-backups", StringComparison.OrdinalIgnoreCase)
            || string.Equals(name, "SELLAREN Reference", StringComparison.OrdinalIgnoreCase);
    }
}
