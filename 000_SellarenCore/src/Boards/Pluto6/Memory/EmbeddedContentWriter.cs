using System.IO.Compression;

namespace Sellaren.Core.Boards.Pluto6.Memory;

/// <summary>Packs files from disk into a written bundle, so it carries the card content it names.</summary>
public static class EmbeddedContentWriter
{
    /// <summary>
    /// Copies <paramref name="source"/> to <paramref name="destination"/> (where they differ) and
    /// adds each file under its entry name, replacing an entry already there.
    /// </summary>
    public static void Append(string source, string destination,
        IReadOnlyList<(string Entry, string DiskPath)> entries)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(source);
        ArgumentException.ThrowIfNullOrWhiteSpace(destination);
        ArgumentNullException.ThrowIfNull(entries);
        if (!string.Equals(Path.GetFullPath(source), Path.GetFullPath(destination), StringComparison.OrdinalIgnoreCase))
        {
            File.Copy(source, destination, overwrite: true);
        }

        using var zip = ZipFile.Open(destination, ZipArchiveMode.Update);
        foreach (var (entry, diskPath) in entries)
        {
            var name = entry.Replace('\\', '/');
            zip.GetEntry(name)?.Delete();
            zip.CreateEntryFromFile(diskPath, name, CompressionLevel.Optimal);
        }
    }
}
