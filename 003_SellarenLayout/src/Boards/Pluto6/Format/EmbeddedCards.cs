using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace Sellaren.Layout.Boards.Pluto6.Format;

/// <summary>
/// Embedded cards: the card files a layout package carries under <c>ROMs/</c>. A cabinet layout that
/// references card files inside a package cannot answer those references as bare package entry
/// names, so the referenced card files are extracted, once per package content, into a stable cache
/// folder named by a hash of the card-file set - so the same cards always resolve to the same
/// extracted path.
/// </summary>
public static class EmbeddedCards
{
    /// <summary>
    /// Matched case-insensitively, so "roms/" entries count too.
    /// </summary>
    public const string CardsFolder = "ROMs/";

    /// <summary>
    /// Written only after every file is in place, so a folder left by an interrupted run has no
    /// marker and is rewritten.
    /// </summary>
    private const string CompleteMarker = ".complete";

    /// <summary>
    /// Keyed by full path and write time, so a rewritten package gets a new entry; null answers are
    /// remembered as well.
    /// </summary>
    private static readonly ConcurrentDictionary<(string, long), string?> Memo = new();

    /// <summary>True when a normalized forward-slash package entry path names a ROMs/ file.</summary>
    public static bool IsCardName(string entryPath) =>
        entryPath.StartsWith(CardsFolder, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Extract every ROMs/ entry of <paramref name="bundlePath"/> into a stable folder under
    /// <paramref name="cacheRoot"/>, returning that folder - or null when the package is missing or
    /// carries no card files. The folder name is the SHA-256 set hash of the ROMs/ entries
    /// (normalized path '|' length '|' CRC-32 per line), so a card package hashes over its card
    /// files only, not the files beside them. Existing contents are reused when the marker says the
    /// folder is whole, and the answer is remembered per package path and write time.
    /// </summary>
    public static string? EnsureExtracted(string bundlePath, string cacheRoot)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(bundlePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(cacheRoot);

        var full = Path.GetFullPath(bundlePath);
        if (!File.Exists(full)) return null;

        var key = (full, File.GetLastWriteTimeUtc(full).Ticks);
        // GetOrAdd may run the factory more than once under contention; the marker check keeps a
        // repeat run harmless.
        return Memo.GetOrAdd(key, _ => Extract(full, cacheRoot));
    }

    /// <summary>
    /// Extract the ROMs/ entries of an in-memory folder tree into the same kind of stable,
    /// set-hash-keyed cache the package path uses - so a folder tree opened as a layout resolves its
    /// own <c>ROMs/</c> references the way a package does. The folder name hashes each entry's
    /// normalized path, length and bytes; null when there are no card files.
    /// </summary>
    public static string? EnsureExtracted(IReadOnlyDictionary<string, byte[]> entries, string cacheRoot)
    {
        ArgumentNullException.ThrowIfNull(entries);
        ArgumentException.ThrowIfNullOrWhiteSpace(cacheRoot);

        // Entries are sorted by normalised path so the hash does not depend on dictionary order;
        // folder entries are dropped.
        var ordered = entries
            .Where(entry => IsCardName(entry.Key.Replace('\\', '/')) && !entry.Key.EndsWith('/'))
            .OrderBy(entry => entry.Key.Replace('\\', '/'), StringComparer.Ordinal)
            .ToList();
        if (ordered.Count == 0) return null;

        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        foreach (var (path, bytes) in ordered)
        {
            // Putting path and length ahead of the bytes keeps file boundaries unambiguous in the
            // hash.
            hash.AppendData(Encoding.UTF8.GetBytes($"{path.Replace('\\', '/')}|{bytes.Length}\n"));
            hash.AppendData(bytes);
        }

        // The "m" prefix keeps these folders apart from package folders, which use the bare 16-hex
        // name (the first 8 hash bytes).
        var target = Path.Combine(cacheRoot, "m" + Convert.ToHexString(hash.GetHashAndReset())[..16]);
        var marker = Path.Combine(target, CompleteMarker);
        if (File.Exists(marker)) return target;

        Directory.CreateDirectory(target);
        var targetRoot = Path.GetFullPath(target);
        foreach (var (path, bytes) in ordered)
        {
            var relative = path.Replace('\\', '/');
            var destination = Path.GetFullPath(Path.Combine(targetRoot, relative));
            // The separator is appended so a sibling folder sharing the prefix does not pass.
            if (!destination.StartsWith(targetRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException(
                    $"The bundle entry \"{relative}\" would extract outside the cache; refusing to open this bundle.");
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            File.WriteAllBytes(destination, bytes);
        }

        File.WriteAllText(marker, string.Empty);
        return target;
    }

    private static string? Extract(string bundlePath, string cacheRoot)
    {
        using var stream = File.OpenRead(bundlePath);
        using var archive = new ZipArchive(stream, ZipArchiveMode.Read);

        // An empty Name means a folder entry.
        var cards = archive.Entries
            .Where(entry => entry.Name.Length > 0 && IsCardName(Normalise(entry)))
            .OrderBy(Normalise, StringComparer.Ordinal)
            .ToList();
        if (cards.Count == 0) return null;

        var manifest = new StringBuilder();
        foreach (var entry in cards)
            manifest.Append(Normalise(entry)).Append('|').Append(entry.Length).Append('|').Append(entry.Crc32).Append('\n');
        var set = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(manifest.ToString())))[..16];

        var target = Path.Combine(cacheRoot, set);
        var marker = Path.Combine(target, CompleteMarker);
        if (File.Exists(marker)) return target;

        Directory.CreateDirectory(target);
        var targetRoot = Path.GetFullPath(target);
        foreach (var entry in cards)
        {
            var relative = Normalise(entry);
            var destination = Path.GetFullPath(Path.Combine(targetRoot, relative));
            // Guard traversal: every extracted card file must stay inside the cache folder.
            if (!destination.StartsWith(targetRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException(
                    $"The bundle entry \"{relative}\" would extract outside the cache; refusing to open this bundle.");
            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            // Overwriting lets an unmarked, partly written folder be completed.
            entry.ExtractToFile(destination, overwrite: true);
        }

        File.WriteAllText(marker, string.Empty);
        return target;
    }

    private static string Normalise(ZipArchiveEntry entry) => entry.FullName.Replace('\\', '/');
}
