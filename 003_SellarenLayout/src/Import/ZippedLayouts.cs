using System.IO.Compression;

namespace Sellaren.Layout.Import;

/// <summary>What a <c>.zip</c> handed to the book holds. <see cref="Unrecognized"/> is <see cref="None"/>.</summary>
public enum ZippedLayoutKind
{
    /// <summary>Not a zip the book unpacks: another file, an unreadable zip, or one holding no layout.</summary>
    None,
    /// <summary>A zip holding layout files the book opens.</summary>
    Layouts,
    /// <summary>A layout package of another emulator given a <c>.zip</c> name: it is itself the layout.</summary>
    BundledDll,
    Unrecognized = None,
}

/// <summary>One layout a zip was unpacked into: its name in the zip, where it now is, and what was done to put it there.</summary>
public sealed record UnpackedLayout(string SourceName, string Path, string Outcome);

/// <summary>Layouts handed over zipped, as they are often shared: recognised, and unpacked where the book keeps layouts.</summary>
public static class ZippedLayouts
{
    /// <summary>Whether the path names a layout file the book opens, rather than a program or a zip.</summary>
    public static bool IsLayout(string path) => ImportPlatforms.IsOpenable(path);

    /// <summary>What the zip at <paramref name="path"/> holds.</summary>
    public static ZippedLayoutKind Classify(string path)
    {
        ArgumentNullException.ThrowIfNull(path);
        if (!path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) || !File.Exists(path))
        {
            return ZippedLayoutKind.None;
        }

        try
        {
            using var zip = ZipFile.OpenRead(path);
            if (zip.GetEntry(BundleEntries.ManifestName) is not null)
            {
                return ZippedLayoutKind.BundledDll;
            }

            return zip.Entries.Any(e => e.Name.Length > 0 && IsLayout(e.Name)) ? ZippedLayoutKind.Layouts : ZippedLayoutKind.None;
        }
        catch (InvalidDataException)
        {
            return ZippedLayoutKind.None;
        }
    }

    /// <summary>
    /// Unpacks the zip's layouts into <paramref name="folder"/>; a zip that is itself a package is copied
    /// beside it under the package's own extension. A file already there with the same bytes is kept;
    /// one with other bytes is left alone and the new one numbered.
    /// </summary>
    public static IReadOnlyList<UnpackedLayout> Unpack(string zipPath, string folder)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(zipPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(folder);
        if (Classify(zipPath) == ZippedLayoutKind.BundledDll)
        {
            var beside = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(zipPath))!;
            return [Place(System.IO.Path.GetFileName(zipPath), File.ReadAllBytes(zipPath), beside,
                System.IO.Path.GetFileNameWithoutExtension(zipPath) + Boards.Pluto6.Format.BundleEntries.BundleExtension)];
        }

        Directory.CreateDirectory(folder);
        using var zip = ZipFile.OpenRead(zipPath);
        var placed = new List<UnpackedLayout>();
        foreach (var entry in zip.Entries.Where(e => e.Name.Length > 0 && IsLayout(e.Name)))
        {
            using var content = entry.Open();
            using var bytes = new MemoryStream();
            content.CopyTo(bytes);
            placed.Add(Place(entry.FullName, bytes.ToArray(), folder, entry.Name));
        }

        return placed;
    }

    /// <summary>One line saying where the opened layout came from, for the status bar.</summary>
    public static string Describe(string zipName, ZippedLayoutKind kind, IReadOnlyList<UnpackedLayout> placed, UnpackedLayout chosen)
    {
        ArgumentNullException.ThrowIfNull(placed);
        ArgumentNullException.ThrowIfNull(chosen);
        var name = System.IO.Path.GetFileName(chosen.Path);
        return kind == ZippedLayoutKind.BundledDll
            ? $"{zipName} is a layout from another emulator; it was copied beside it as {name}."
            : placed.Count == 1
                ? $"{name} was unpacked from {zipName} into the layouts folder."
                : $"{name} was opened from {zipName}; its other {placed.Count - 1} layout(s) are in the layouts folder too.";
    }

    private static UnpackedLayout Place(string sourceName, byte[] bytes, string folder, string fileName)
    {
        var target = System.IO.Path.Combine(folder, System.IO.Path.GetFileName(fileName));
        var stem = System.IO.Path.GetFileNameWithoutExtension(fileName);
        var extension = System.IO.Path.GetExtension(fileName);
        for (int copy = 2; File.Exists(target); copy++)
        {
            if (File.ReadAllBytes(target).AsSpan().SequenceEqual(bytes))
            {
                return new UnpackedLayout(sourceName, target, "already there");
            }

            target = System.IO.Path.Combine(folder, $"{stem} ({copy}){extension}");
        }

        File.WriteAllBytes(target, bytes);
        return new UnpackedLayout(sourceName, target, "unpacked");
    }
}
