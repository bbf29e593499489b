using System.IO.Compression;
using Sellaren.Core.Boards.Pluto6.Content;

namespace Sellaren.Layout.Boards.Pluto6.Format;

/// <summary>Reads a PluTo 6 package: <c>layout.json</c> through <see cref="LayoutSchema"/>, and the entries under <c>assets/</c>.</summary>
public static class LayoutBundleReader
{
    /// <summary>The manifest of the package at <paramref name="path"/>, with no corrections applied.</summary>
    /// <exception cref="InvalidDataException">The package has no <c>layout.json</c>.</exception>
    public static LayoutManifest ReadManifestFile(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        using var stream = File.OpenRead(path);
        return Read(stream, ContentHotfixTable.Empty).Manifest;
    }

    /// <summary>The package the stream holds, with <paramref name="hotfixes"/> applied to its manifest.</summary>
    /// <exception cref="InvalidDataException">The package has no <c>layout.json</c>.</exception>
    public static LayoutBundle Read(Stream stream, ContentHotfixTable hotfixes)
    {
        ArgumentNullException.ThrowIfNull(stream);
        ArgumentNullException.ThrowIfNull(hotfixes);
        using var archive = new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen: true);
        var manifestEntry = archive.GetEntry(BundleEntries.ManifestName)
            ?? throw new InvalidDataException($"The package has no {BundleEntries.ManifestName}.");
        string json;
        using (var reader = new StreamReader(manifestEntry.Open()))
        {
            json = reader.ReadToEnd();
        }

        var manifest = LayoutSchema.Deserialize(json, hotfixes, out var hotfix);
        var assets = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in archive.Entries)
        {
            var name = entry.FullName.Replace('\\', '/');
            if (BundleEntries.IsAssetName(name) && entry.Name.Length > 0)
            {
                using var content = entry.Open();
                using var bytes = new MemoryStream();
                content.CopyTo(bytes);
                assets[name] = bytes.ToArray();
            }
        }

        return new LayoutBundle(manifest, assets) { Hotfix = hotfix };
    }
}
