using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace Sellaren.Layout.Fonts;

/// <summary>
/// Font files bundled inside a <c>.ufe</c> — every entry under <c>fonts/</c>.
/// </summary>
public static class EmbeddedFonts
{
    /// <summary>The bundle folder fonts live in.</summary>
    public const string FontsFolder = "fonts/";

    /// <summary>The size limit for an embedded font file.</summary>
    public const long FontSizeLimit = 24L * 1024 * 1024;

    /// <summary>Whether an entry path is one this service treats as an embedded font.</summary>
    public static bool IsFontName(string entryPath) =>
        entryPath.StartsWith(FontsFolder, StringComparison.OrdinalIgnoreCase);

    /// <summary>The canonical entry path for a file name.</summary>
    public static string EntryPathFor(string fileName)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(fileName);
        // Any directory part is dropped, so "a/b/x.ttf" becomes "fonts/x.ttf".
        return FontsFolder + Path.GetFileName(fileName);
    }

    /// <summary>The embedded fonts of a <c>.ufe</c> — empty when the bundle cannot be read.</summary>
    public static IReadOnlyList<EmbeddedFont> List(string bundlePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(bundlePath);
        // A missing or unreadable bundle yields an empty list, but other exception types still
        // propagate.
        if (!File.Exists(bundlePath)) return [];
        try
        {
            using var stream = File.OpenRead(bundlePath);
            using var archive = new ZipArchive(stream, ZipArchiveMode.Read);
            return List(archive);
        }
        catch (Exception error) when (error is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    /// <summary>
    /// The embedded fonts of an already-open archive.
    /// </summary>
    public static IReadOnlyList<EmbeddedFont> List(ZipArchive archive)
    {
        ArgumentNullException.ThrowIfNull(archive);
        var fonts = new List<EmbeddedFont>();
        // Ordinal ordering makes the result order independent of how entries are stored in the
        // archive.
        foreach (var entry in archive.Entries.OrderBy(item => item.FullName, StringComparer.Ordinal))
        {
            var entryPath = entry.FullName.Replace('\\', '/');
            // Directory entries have an empty Name and are skipped. The check runs on the
            // slash-normalized path, so backslash-separated entries still match "fonts/".
            if (entry.Name.Length == 0 || !IsFontName(entryPath)) continue;
            using (var content = new MemoryStream())
            {
                using (var source = entry.Open())
                    source.CopyTo(content);
                var names = FontFileNames.Read(content);
                // Files whose names cannot be read are left out rather than failing the listing.
                if (names is not null)
                    fonts.Add(new EmbeddedFont(entryPath, names.Family, names.Subfamily, names.FullName));
            }
        }
        return fonts;
    }

    /// <summary>
    /// The embedded fonts among an archive's pre-read entries.
    /// </summary>
    public static IReadOnlyList<EmbeddedFont> List(IReadOnlyDictionary<string, byte[]> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);
        var fonts = new List<EmbeddedFont>();
        foreach (var (entry, data) in entries.OrderBy(entry => entry.Key, StringComparer.Ordinal))
        {
            var entryPath = entry.Replace('\\', '/');
            // A key ending in '/' is a folder entry and is skipped, as in the archive overload.
            if (!IsFontName(entryPath) || entryPath.EndsWith('/')) continue;
            var names = FontFileNames.Read(new MemoryStream(data, writable: false));
            if (names is not null)
                fonts.Add(new EmbeddedFont(entryPath, names.Family, names.Subfamily, names.FullName));
        }
        return fonts;
    }

    /// <summary>Extracts the entries to the folder and returns the full paths of the font files.</summary>
    public static IReadOnlyList<string> Extract(
        IReadOnlyDictionary<string, byte[]> entries,
        IReadOnlyList<EmbeddedFont> fonts,
        string targetFolder)
    {
        ArgumentNullException.ThrowIfNull(entries);
        ArgumentNullException.ThrowIfNull(fonts);
        ArgumentException.ThrowIfNullOrWhiteSpace(targetFolder);
        Directory.CreateDirectory(targetFolder);
        var paths = new List<string>();
        foreach (var font in fonts)
        {
            // Lookup uses the normalized EntryPath, so a key stored with backslashes is not found
            // and that font is skipped.
            if (!entries.TryGetValue(font.EntryPath, out var data)) continue;
            var target = Path.Combine(targetFolder, font.FileName);
            // Rewrite only when absent or a different size.
            if (!File.Exists(target) || new FileInfo(target).Length != data.Length)
                File.WriteAllBytes(target, data);
            // The path is returned whether or not the file was rewritten.
            paths.Add(target);
        }
        return paths;
    }

    /// <summary>
    /// The distinct family names the bundle embeds. Empty for a bundle with none.
    /// </summary>
    public static IReadOnlyList<string> Families(string bundlePath) =>
        [.. List(bundlePath).Select(font => font.Family).Distinct(StringComparer.OrdinalIgnoreCase)
            .OrderBy(family => family, StringComparer.OrdinalIgnoreCase)];

    /// <summary>
    /// Extracts the fonts of a bundle on disk to the folder. Same-size files survive, as in the
    /// other extractor.
    /// </summary>
    public static IReadOnlyList<string> Extract(string bundlePath, IReadOnlyList<EmbeddedFont> fonts, string targetFolder)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(bundlePath);
        ArgumentNullException.ThrowIfNull(fonts);
        ArgumentException.ThrowIfNullOrWhiteSpace(targetFolder);
        // With nothing to extract, the bundle is never opened, so a missing bundle does not throw
        // here.
        if (fonts.Count == 0) return [];
        Directory.CreateDirectory(targetFolder);
        // Unlike List, read and format errors propagate to the caller.
        using var stream = File.OpenRead(bundlePath);
        using var archive = new ZipArchive(stream, ZipArchiveMode.Read);
        var paths = new List<string>();
        foreach (var font in fonts)
        {
            var entry = archive.GetEntry(font.EntryPath);
            if (entry is null) continue;
            var target = Path.Combine(targetFolder, font.FileName);
            // Only absence or a length change triggers extraction, so a different file of equal
            // length is kept.
            if (!File.Exists(target) || new FileInfo(target).Length != entry.Length)
                entry.ExtractToFile(target, overwrite: true);
            paths.Add(target);
        }
        return paths;
    }

    /// <summary>One embedded font.</summary>
    public sealed record EmbeddedFont(string EntryPath, string Family, string Subfamily, string FullName)
    {
        /// <summary>The extracted file name.</summary>
        public string FileName => EntryPath[(EntryPath.LastIndexOf('/') + 1)..];
    }
}
