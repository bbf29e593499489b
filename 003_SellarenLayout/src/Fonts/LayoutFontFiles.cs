namespace Sellaren.Layout.Fonts;

/// <summary>
/// The font files a layout needs carried with it: the files of every family its elements name that
/// Windows does not ship, found beside the program or through the caller's own font index.
/// </summary>
public static class LayoutFontFiles
{
    /// <summary>The extensions of the font files looked for.</summary>
    private static readonly string[] Extensions = [".ttf", ".otf", ".ttc"];

    /// <summary>The entries to carry, by <c>fonts/</c> entry path, and the families no file was found for.</summary>
    public sealed record Found(IReadOnlyDictionary<string, byte[]> Entries, IReadOnlyList<string> Missing);

    /// <summary>The font files directly in <paramref name="folder"/>, in name order; none where it does not exist.</summary>
    public static IReadOnlyList<string> FilesIn(string? folder) =>
        folder is null || !Directory.Exists(folder)
            ? []
            : [.. Directory.EnumerateFiles(folder)
                .Where(file => Extensions.Contains(Path.GetExtension(file), StringComparer.OrdinalIgnoreCase))
                .Order(StringComparer.OrdinalIgnoreCase)];

    /// <summary>
    /// The files behind the layout's non-stock families: those in <paramref name="folder"/> whose names
    /// read as the family, else what <paramref name="filesForFamily"/> gives for it. A file over
    /// <see cref="EmbeddedFonts.FontSizeLimit"/> is not carried.
    /// </summary>
    public static Found Collect(LayoutManifest manifest, string? folder, Func<string, IReadOnlyList<string>>? filesForFamily)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        var beside = FilesIn(folder).Select(file => (File: file, Names: FontFileNames.ReadFile(file))).ToList();
        var entries = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        var missing = new List<string>();
        foreach (var family in Core.Layout.LayoutFontFamilies.Used(manifest).Where(f => !StockWindowsFonts.Contains(f)))
        {
            var files = beside.Where(f => string.Equals(f.Names?.Family, family, StringComparison.OrdinalIgnoreCase)).Select(f => f.File).ToList();
            if (files.Count == 0 && filesForFamily is not null)
            {
                files.AddRange(filesForFamily(family).Where(File.Exists));
            }

            var carried = files.Where(file => new FileInfo(file).Length <= EmbeddedFonts.FontSizeLimit).ToList();
            if (carried.Count == 0)
            {
                missing.Add(family);
                continue;
            }

            foreach (var file in carried)
            {
                entries.TryAdd(EmbeddedFonts.EntryPathFor(file), File.ReadAllBytes(file));
            }
        }

        return new Found(entries, missing);
    }
}
