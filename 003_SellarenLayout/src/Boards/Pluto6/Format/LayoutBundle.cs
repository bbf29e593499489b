using Sellaren.Core.Boards.Pluto6.Content;

namespace Sellaren.Layout.Boards.Pluto6.Format;

/// <summary>A PluTo 6 package in memory: its manifest and the asset bytes it carries, by entry name.</summary>
public sealed record LayoutBundle(LayoutManifest Manifest, IReadOnlyDictionary<string, byte[]> Assets)
{
    /// <summary>The asset bytes by entry name; a package built with none carries an empty set.</summary>
    public IReadOnlyDictionary<string, byte[]> Assets { get; init; } = Assets ?? new Dictionary<string, byte[]>();

    /// <summary>What the content corrections did to the manifest when the package was read.</summary>
    public ContentHotfixResult Hotfix { get; init; }
}
