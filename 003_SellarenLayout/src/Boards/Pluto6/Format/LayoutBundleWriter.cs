using System.IO.Compression;
using System.Text;

namespace Sellaren.Layout.Boards.Pluto6.Format;

/// <summary>
/// Builds a bundle: a zip holding <c>layout.json</c> and every asset it references,
/// each once, deflated. Assets are written in ordinal order of their names, each with a
/// fixed timestamp, so the same bundle gives the same bytes.
/// </summary>
public static class LayoutBundleWriter
{
    /// <summary>
    /// When set, each save re-stamps the manifest's <c>generator</c> with it and derives the
    /// manifest's required features afresh.
    /// </summary>
    public static string? GeneratorStamp { get; set; }

    /// <inheritdoc cref="WriteFile(LayoutBundle, string, IReadOnlyList{string})"/>
    public static void WriteFile(LayoutBundle bundle, string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // Saving over an existing bundle keeps that file's extra entries, since the destination is
        // also the carry source.
        WriteFile(bundle, path, new[] { path });
    }

    /// <summary>
    /// Writes the bundle to <paramref name="path"/> through <see cref="BundleFile"/>.
    /// <paramref name="carryContentFrom"/> names files whose entries are carried in after the
    /// bundle's own; missing files and files that are not readable archives carry nothing.
    /// </summary>
    public static void WriteFile(LayoutBundle bundle, string path, IReadOnlyList<string> carryContentFrom)
    {
        ArgumentNullException.ThrowIfNull(bundle);
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(carryContentFrom);

        BundleFile.Write(path, stream => Write(bundle, stream, carryContentFrom));
    }

    /// <summary>Writes with no content carried; the bytes depend on <paramref name="bundle"/> alone.</summary>
    public static void Write(LayoutBundle bundle, Stream stream)
    {
        Write(bundle, stream, Array.Empty<string>());
    }

    private static void Write(LayoutBundle bundle, Stream stream, IReadOnlyList<string> carryContentFrom)
    {
        ArgumentNullException.ThrowIfNull(bundle);
        ArgumentNullException.ThrowIfNull(stream);

        // leaveOpen keeps the caller's stream usable; disposing the archive is what writes the
        // zip's central directory.
        using var archive = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true);

        // Re-stamping happens on a copy: the bundle the caller holds stays untouched.
        var manifest = GeneratorStamp is null
            ? bundle.Manifest
            : bundle.Manifest with { Generator = GeneratorStamp, RequiredFeatures = LayoutFeatures.Required(bundle.Manifest) };

        // No byte-order mark, so the entry holds the JSON text alone.
        WriteEntry(archive, "layout.json", new UTF8Encoding(encoderShouldEmitUTF8Identifier: false).GetBytes(LayoutJson.Serialize(manifest)));

        // Ordinal order makes the entry order independent of the dictionary's insertion order.
        foreach (var asset in bundle.Assets.OrderBy(item => item.Key, StringComparer.Ordinal))
        {
            WriteEntry(archive, asset.Key, asset.Value);
        }

        // Carried after the layout's own entries. Loose and absent sources carry nothing, and
        // neither does a source whose container cannot be read.
        var written = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // The set is shared across sources and ignores case, so for a given name the first source
        // that holds it wins.
        foreach (var source in carryContentFrom)
        {
            CarryContent(archive, source, written);
        }
    }

    /// <summary>
    /// Copies a file's own entries into another bundle, deflated, under their names.
    /// Directory entries and the writer's reserved names are not carried, and a name is
    /// carried only once.
    /// </summary>
    private static void CarryContent(ZipArchive archive, string sourcePath, HashSet<string> written)
    {
        if (string.IsNullOrWhiteSpace(sourcePath) || !File.Exists(sourcePath))
        {
            return;
        }

        using var source = File.OpenRead(sourcePath);
        ZipArchive reader;
        try
        {
            // Only a file that is not a zip is skipped here; other read errors still propagate.
            reader = new ZipArchive(source, ZipArchiveMode.Read);
        }
        catch (InvalidDataException)
        {
            return;
        }

        using (reader)
        {
            // An entry with an empty Name is a directory entry.
            foreach (var entry in reader.Entries
                .Where(entry => entry.Name.Length > 0 && !IsWritersOwn(Normalise(entry)))
                .OrderBy(entry => Normalise(entry), StringComparer.Ordinal))
            {
                var name = Normalise(entry);
                if (!written.Add(name))
                {
                    continue;
                }

                var copy = archive.CreateEntry(name, CompressionLevel.Optimal);
                // Carried entries keep their source timestamps rather than the fixed one, so the
                // output then also depends on the carried files.
                copy.LastWriteTime = entry.LastWriteTime;
                using var from = entry.Open();
                using var to = copy.Open();
                from.CopyTo(to);
            }
        }
    }

    /// <summary>
    /// The writer's own named slots: the manifest and the asset names. A carried file never
    /// replaces them.
    /// </summary>
    private static bool IsWritersOwn(string entryPath)
    {
        // Case is ignored, so "Layout.JSON" is never carried either.
        return string.Equals(entryPath, "layout.json", StringComparison.OrdinalIgnoreCase)
            || BundleEntries.IsAssetName(entryPath);
    }

    /// <summary>
    /// Backslashes become slashes, so "a\b" and "a/b" compete for one slot.
    /// </summary>
    private static string Normalise(ZipArchiveEntry entry) => entry.FullName.Replace('\\', '/');

    /// <summary>
    /// A fixed timestamp rather than the clock: the writer's determinism is its whole
    /// contract, and a zip stamps each entry with the time it was made.
    /// </summary>
    private static void WriteEntry(ZipArchive archive, string name, byte[] bytes)
    {
        var entry = archive.CreateEntry(name, CompressionLevel.Optimal);
        // 1980-01-01 is the earliest time a zip's DOS timestamp can hold.
        entry.LastWriteTime = new DateTimeOffset(1980, 1, 1, 0, 0, 0, TimeSpan.Zero);

        using var stream = entry.Open();
        stream.Write(bytes, 0, bytes.Length);
    }
}
