using Sellaren.Layout.Fonts;

namespace Sellaren.Layout.Boards.Pluto6.Format;

/// <summary>
/// The font files behind the families a layout uses, carried inside the file so that it
/// renders where those fonts are not installed.
///
/// This is the same conveyance <see cref="PortableFaces"/> makes for folders, for the
/// same reason: a font that is not on the PC a file arrives at cannot be drawn there.
/// Stock Windows fonts are never carried, since every machine has them.
/// </summary>
public static class PortableFonts
{
    /// <summary>
    /// A plan that packs nothing and names nothing.
    /// </summary>
    public static Plan Nothing { get; } = new(
        Entries: Array.Empty<(string, string)>(),
        Families: Array.Empty<string>(),
        Skipped: Array.Empty<string>());

    /// <summary>
    /// Claims for packing the files of every non-stock font family the manifest uses,
    /// and notes the families that are not installed or are too heavy to carry.
    ///
    /// <paramref name="filesForFamily"/> is the index the caller holds - the same one
    /// <see cref="FontFaces"/> resolves against.
    /// </summary>
    public static Plan Make(
        LayoutManifest manifest, Func<string, IReadOnlyList<string>> filesForFamily)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentNullException.ThrowIfNull(filesForFamily);

        var entries = new List<(string Entry, string DiskPath)>();
        var packed = new List<string>();
        var skipped = new List<string>();

        // One claim per entry path.
        var claimed = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        foreach (var family in LayoutFontFamilies.Used(manifest))
        {
            // Stock is what every machine has.
            if (StockWindowsFonts.Contains(family))
            {
                continue;
            }

            var files = filesForFamily(family);
            if (files.Count == 0)
            {
                skipped.Add(
                    $"\"{family}\" is not installed on this PC, so the layout cannot carry it.");
                continue;
            }

            var carried = 0;
            foreach (var file in files)
            {
                // Listed files that are no longer on disk are passed over without a note. A family
                // whose files are all gone is neither packed nor reported.
                if (!File.Exists(file))
                {
                    continue;
                }

                // Files of this family claimed before the heavy one stay in the entries and count
                // toward carried. The break drops only the files after it.
                if (new FileInfo(file).Length > 24L * 1024 * 1024)
                {
                    // 24 MB is the most a single font file may weigh to be carried.
                    skipped.Add(
                        $"\"{family}\" is too heavy to carry, so it is left out.");
                    break;
                }

                // A file shared by two families is claimed once; the second family counts it as
                // carried without adding a second entry.
                var entry = Claim(claimed, file);
                if (entry is null)
                {
                    // Already carried.
                    carried++;
                    continue;
                }

                entries.Add((entry, file));
                carried++;
            }

            if (carried > 0)
            {
                packed.Add(family);
            }
        }

        // When there is nothing to pack or report, the shared Nothing plan is returned.
        return entries.Count == 0 && skipped.Count == 0
            ? Nothing
            : new(entries, packed, skipped);
    }

    /// <summary>
    /// The entry path a disk file packs in under - newly claimed for it, or nothing when
    /// the file is already claimed.
    /// </summary>
    private static string? Claim(Dictionary<string, string> claimed, string diskPath)
    {
        var name = Path.GetFileName(diskPath);
        var entry = EmbeddedFonts.EntryPathFor(name);
        // The same file name from a different disk path gets a numbered entry: Foo.ttf, then
        // Foo-2.ttf, then Foo-3.ttf. The same disk path seen again yields null.
        for (var copies = 2; claimed.TryGetValue(entry, out _); copies++)
        {
            if (string.Equals(claimed[entry], diskPath, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }

            entry = EmbeddedFonts.EntryPathFor(
                Path.GetFileNameWithoutExtension(name) + "-" + copies +
                Path.GetExtension(name));
        }

        claimed[entry] = diskPath;
        return entry;
    }

    /// <summary>
    /// The files to write into the archive alongside the document, the families they
    /// carry, and what had to be left behind.
    /// </summary>
    public sealed record Plan(
        IReadOnlyList<(string Entry, string DiskPath)> Entries,
        IReadOnlyList<string> Families,
        IReadOnlyList<string> Skipped);
}
