using System.Buffers;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using Sellaren.Layout;

namespace Sellaren.Layout;

/// <summary>
/// Opens a <c>.sellaren</c> zip into a <see cref="LayoutBundle"/>. A missing <c>layout.json</c> means the
/// archive is not a layout bundle, which is a hard error here.
/// </summary>
public static class LayoutBundleReader
{
    public static LayoutBundle ReadFile(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        using var stream = File.OpenRead(path);
        return Read(stream);
    }

    public static LayoutBundle Read(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);
        // leaveOpen: the caller owns the stream. ReadFile's using is what closes the file.
        using var archive = new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen: true);

        LayoutManifest? manifest = null;
        string? profileJson = null;
        var variantProfiles = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var assets = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        var romsTop = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        // ROM entries are resolved once the manifest is known; everything else unrecognized is
        // carried forward so a bundle that embeds content unpacks to the entries the writer packed.
        var romsTopEntries = new List<ZipArchiveEntry>();
        var carriedEntries = new List<ZipArchiveEntry>();
        var nodeBuilders = new Dictionary<string, NodeBuilder>(StringComparer.OrdinalIgnoreCase);

        foreach (var entry in archive.Entries)
        {
            // Entries whose full name ends in a separator have an empty Name.
            if (entry.Name.Length == 0) continue; // directory entry

            var full = entry.FullName.Replace('\\', '/');
            int slash = full.IndexOf('/');
            // A leading slash (slash == 0) never counts as a node. "node12/profile.json" yields
            // the prefix "node12/" and the inner path "profile.json". Node entries skip root
            // classification, so a node's layout.json never becomes the root manifest.
            if (slash > 0 && IsNodeSegment(full.AsSpan(0, slash + 1)))
            {
                var prefix = full[..(slash + 1)];
                var inner = full[(slash + 1)..];
                if (!nodeBuilders.TryGetValue(prefix, out var builder))
                {
                    builder = new NodeBuilder();
                    nodeBuilders[prefix] = builder;
                }
                // Pass the already-read bytes so Add doesn't need to re-open the entry.
                builder.Add(entry, inner, ReadAll(entry));
                continue;
            }

            if (string.Equals(full, "layout.json", StringComparison.OrdinalIgnoreCase))
            {
                var text = Encoding.UTF8.GetString(ReadAll(entry));
                manifest = LayoutSchema.Deserialize(text);
                // Validation runs on every root layout.json met. If the zip holds two, the last
                // one read is kept.
                ValidateManifestId(manifest.Id);
                ValidateRomVariantIds(manifest);
            }
            else if (string.Equals(full, "profile.json", StringComparison.OrdinalIgnoreCase))
            {
                profileJson = Encoding.UTF8.GetString(ReadAll(entry));
            }
            else if (BundleEntries.IsVariantProfileName(full))
            {
                variantProfiles[full] = Encoding.UTF8.GetString(ReadAll(entry));
            }
            else if (full.StartsWith("assets/", StringComparison.OrdinalIgnoreCase))
            {
                RejectTraversal(full);
                assets[full] = ReadAll(entry);
            }
            else if (BundleEntries.IsRomName(entry.Name))
            {
                // Deferred because embeddedContent is known only after the manifest is read, and
                // layout.json may come after the ROMs in the zip.
                romsTopEntries.Add(entry); // resolved in the second pass once the manifest is known
            }
            else
            {
                carriedEntries.Add(entry); // re-packable as-is when the bundle embeds content
            }
        }

        if (manifest is null) throw new InvalidDataException("Bundle has no layout.json; it is not a valid .sellaren layout.");

        // The feature name is matched case-sensitively.
        bool embedContents = manifest.RequiredFeatures.Contains("embeddedContent", StringComparer.Ordinal);
        var carried = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in romsTopEntries)
        {
            string full = entry.FullName.Replace('\\', '/');
            // On a non-embedding bundle, "roms/a.bin" is keyed as "a.bin" and its folder is
            // dropped. Same-named ROMs from different folders then overwrite each other, and the
            // last one read wins.
            if (!embedContents || full.IndexOf('/') < 0)
            {
                // Legacy bundle, or a root-level ROM on an embedding one: keyed by bare filename.
                romsTop[entry.Name] = ReadAll(entry);
            }
            else
            {
                // A ROM inside a folder keeps its folder path and is carried forward.
                RejectTraversal(full);
                carried[full] = ReadAll(entry);
            }
        }
        // Without embeddedContent, unrecognized root entries are dropped.
        if (embedContents)
        {
            foreach (var entry in carriedEntries)
            {
                string full = entry.FullName.Replace('\\', '/');
                RejectTraversal(full);
                carried[full] = ReadAll(entry);
            }
        }

        // Node entries collected from the zip are ignored when the manifest declares no nodes.
        if (manifest.Nodes.Count == 0)
        {
            return WithCarried(WithVariantProfiles(new LayoutBundle(manifest, assets, romsTop)
            {
                ProfileJson = profileJson,
            }, variantProfiles), carried);
        }

        var orderedNodes = new List<LayoutBundle>(manifest.Nodes.Count);
        foreach (var node in manifest.Nodes)
        {
            if (node.EntryPrefix is null) continue; // nodes without a prefix have no zip entries to resolve
            // The prefix lookup ignores case and must include the trailing slash, e.g. "node1/".
            // Node order follows the manifest, not the zip. Prefixed entries that no node declares
            // are dropped.
            if (!nodeBuilders.TryGetValue(node.EntryPrefix, out var builder))
                throw new InvalidDataException($"Bundle declares node '{node.Id}' under prefix '{node.EntryPrefix}' but the zip carries no entries there.");
            var built = builder.Build();
            orderedNodes.Add(built);
        }

        return WithCarried(WithVariantProfiles(new LayoutBundle(manifest, assets, romsTop, orderedNodes)
        {
            ProfileJson = profileJson,
        }, variantProfiles), carried);
    }

    private static LayoutBundle WithCarried(LayoutBundle bundle, Dictionary<string, byte[]> carried)
    {
        foreach (var (name, bytes) in carried) bundle.OtherEntries[name] = bytes;
        return bundle;
    }

    private static LayoutBundle WithVariantProfiles(LayoutBundle bundle, Dictionary<string, string> variantProfiles)
        => bundle.WithVariantProfiles(variantProfiles);

    private static byte[] ReadAll(ZipArchiveEntry entry)
    {
        using var input = entry.Open();
        using var output = new MemoryStream();
        input.CopyTo(output);
        return output.ToArray();
    }

    /// <summary>
    /// The set comes from the running platform, so an id accepted on one OS can be refused on
    /// another.
    /// </summary>
    private static readonly char[] ForbiddenIdChars = Path.GetInvalidFileNameChars().ToArray();

    /// <summary>
    /// A layout id must contain neither '..' nor invalid file-name characters, so it can never be turned
    /// into a path outside its folder. An empty id is accepted.
    /// </summary>
    private static void ValidateManifestId(string? id)
    {
        // Null or empty skips the check.
        if (string.IsNullOrEmpty(id)) return;
        if (id.Contains("..", StringComparison.Ordinal) || id.IndexOfAny(ForbiddenIdChars) >= 0)
            throw new InvalidDataException($"Layout manifest Id \"{id}\" is not valid; refusing to open this bundle.");
    }

    /// <summary>
    /// Each declared ROM variant's Id must be non-blank and reject the same hostile shapes as the
    /// manifest Id: '..' and invalid file-name chars.
    /// </summary>
    private static void ValidateRomVariantIds(LayoutManifest manifest)
    {
        // A blank variant id is refused here, unlike the manifest id.
        foreach (var v in manifest.RomVariants)
            if (string.IsNullOrWhiteSpace(v.Id) || v.Id.Contains("..", StringComparison.Ordinal) || v.Id.IndexOfAny(ForbiddenIdChars) >= 0)
                throw new InvalidDataException($"Layout ROM variant id \"{v.Id}\" is not valid; refusing to open this bundle.");
    }

    private static void RejectTraversal(string entryPath)
    {
        // Any occurrence is refused, including inside a single name such as "x..png".
        if (entryPath.Contains("..")) // covers "..",  "../x", "a/../b"
            throw new InvalidDataException($"Bundle entry \"{entryPath}\" contains a path traversal segment (\"..\").");
    }

    internal static bool IsNodeSegment(ReadOnlySpan<char> segment)
    {
        // The minimum is "node", one digit and a slash, i.e. 6 characters. "node/" and "nodeA/"
        // fail. The "node" match is case-sensitive.
        if (segment.Length < NodeBuilder.Prefix.Length + 2 || segment[^1] != '/') return false;
        if (!segment[..NodeBuilder.Prefix.Length].SequenceEqual(NodeBuilder.Prefix)) return false;
        for (int i = NodeBuilder.Prefix.Length; i < segment.Length - 1; i++)
            if (!char.IsAsciiDigit(segment[i])) return false;
        return true;
    }

    /// <summary>Assembles a node's <see cref="LayoutBundle"/> from its prefix-stripped entries.</summary>
    private sealed class NodeBuilder
    {
        public const string Prefix = "node";

        private LayoutManifest? _manifest;
        private string? _profileJson;
        private readonly Dictionary<string, string> _variantProfiles = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, byte[]> _assets = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, byte[]> _roms = new(StringComparer.OrdinalIgnoreCase);

        public void Add(ZipArchiveEntry entry, string innerPath, byte[] bytes)
        {
            if (string.Equals(innerPath, "layout.json", StringComparison.OrdinalIgnoreCase))
            {
                _manifest = LayoutSchema.Deserialize(Encoding.UTF8.GetString(bytes));
                ValidateManifestId(_manifest.Id);
                ValidateRomVariantIds(_manifest);
            }
            else if (string.Equals(innerPath, "profile.json", StringComparison.OrdinalIgnoreCase))
            {
                _profileJson = Encoding.UTF8.GetString(bytes);
            }
            else if (BundleEntries.IsVariantProfileName(innerPath))
            {
                _variantProfiles[innerPath] = Encoding.UTF8.GetString(bytes);
            }
            else if (innerPath.StartsWith("assets/", StringComparison.OrdinalIgnoreCase))
            {
                RejectTraversal(innerPath);
                _assets[innerPath] = bytes;
            }
            else if (BundleEntries.IsRomName(entry.Name))
            {
                // Node ROMs are keyed by bare filename regardless of folder. Unrecognized node
                // entries are dropped, not carried.
                _roms[entry.Name] = bytes;
            }
        }

        public LayoutBundle Build()
        {
            // Each declared node needs its own layout.json.
            if (_manifest is null) throw new InvalidDataException("Bundle node has no layout.json; it is not a valid node.");
            return WithVariantProfiles(new LayoutBundle(_manifest, _assets, _roms) { ProfileJson = _profileJson },
                _variantProfiles);
        }
    }
}
