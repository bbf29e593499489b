using System.IO.Compression;
using System.Text;
using Sellaren.Core.Storage;

namespace Sellaren.Layout;

/// <summary>
/// Writes a <c>.sellaren</c> zip. <c>layout.json</c> comes first; every entry is compressed OPTIMAL.
/// </summary>
public static class LayoutBundleWriter
{
    /// <summary>Stamped into manifest.Generator at package time, with the required features re-derived. Null → Generator left as authored.</summary>
    public static string? GeneratorStamp { get; set; }

    public static void WriteFile(LayoutBundle bundle, string path)
    {
        ArgumentNullException.ThrowIfNull(bundle);
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        AtomicFile.Write(path, stream => Write(bundle, stream));
    }

    public static void Write(LayoutBundle bundle, Stream stream)
    {
        ArgumentNullException.ThrowIfNull(bundle);
        ArgumentNullException.ThrowIfNull(stream);
        // The stream must be writable and stays open. Disposing the archive at the end of Write
        // completes the zip.
        using var archive = new ZipArchive(stream, ZipArchiveMode.Create, leaveOpen: true);

        // The root goes first, so its layout.json is the first entry.
        WriteNode(archive, bundle, prefix: null);

        if (bundle.IsMultiNode) WriteSlaveNodes(archive, bundle);
    }

    private static void WriteSlaveNodes(ZipArchive archive, LayoutBundle bundle)
    {
        // Walk declared nodes in order; for each one that names a sub-bundle, write it under its prefix.
        int nodeIdx = 0;
        foreach (var node in bundle.Manifest.Nodes)
        {
            if (node.EntryPrefix is null) continue;
            if (nodeIdx >= bundle.Nodes.Count)
                throw new InvalidDataException($"Manifest declares node '{node.Id}' under '{node.EntryPrefix}' but the bundle has no sub-bundle for it.");
            WriteNode(archive, bundle.Nodes[nodeIdx], node.EntryPrefix);
            nodeIdx++;
        }
    }

    private static void WriteNode(ZipArchive archive, LayoutBundle node, string? prefix)
    {
        prefix ??= "";

        LayoutManifest manifest;
        // GeneratorStamp is static, so setting it affects every write in the process.
        if (GeneratorStamp is not null)
        {
            // re-derive: a stamped bundle must not ship stale required features
            manifest = node.Manifest with { Generator = GeneratorStamp, RequiredFeatures = LayoutFeatures.Required(node.Manifest) };
        }
        else
            manifest = node.Manifest;

        // Carrying entries without declaring the feature would let a consumer that gates on the
        // required features drop the carried entries.
        if (node.OtherEntries.Count > 0 && !manifest.RequiredFeatures.Contains("embeddedContent", StringComparer.Ordinal))
            manifest = manifest with { RequiredFeatures = [.. manifest.RequiredFeatures, "embeddedContent"] };
        var json = LayoutJson.Serialize(manifest);
        // UTF-8 without a BOM.
        WriteEntry(archive, $"{prefix}layout.json", new UTF8Encoding(encoderShouldEmitUTF8Identifier: false).GetBytes(json));

        if (node.ProfileJson is not null)
            WriteEntry(archive, $"{prefix}profile.json", new UTF8Encoding(encoderShouldEmitUTF8Identifier: false).GetBytes(node.ProfileJson));
        foreach (var (profileEntry, variantJson) in node.VariantProfiles)
            WriteEntry(archive, $"{prefix}{profileEntry}", new UTF8Encoding(encoderShouldEmitUTF8Identifier: false).GetBytes(variantJson));

        foreach (var (assetPath, assetBytes) in node.Assets)
            WriteEntry(archive, $"{prefix}{assetPath}", assetBytes);

        foreach (var (romName, romBytes) in node.Roms)
            WriteEntry(archive, $"{prefix}{romName}", romBytes);

        // Carried-forward entries are written verbatim under their own paths, in ordinal key order.
        foreach (var (rawPath, rawBytes) in node.OtherEntries.OrderBy(e => e.Key, StringComparer.Ordinal))
            WriteEntry(archive, $"{prefix}{rawPath}", rawBytes);
    }

    private static void WriteEntry(ZipArchive archive, string name, byte[] bytes)
    {
        var entry = archive.CreateEntry(name, CompressionLevel.Optimal);
        using var stream = entry.Open();
        stream.Write(bytes, 0, bytes.Length);
    }
}
