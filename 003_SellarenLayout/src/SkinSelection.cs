namespace Sellaren.Layout;

/// <summary>
/// Resolving a skin selection against a manifest's bundled skins. The drawn profile is
/// the built-in skin: the fallback when the requested skin does not ship, and the
/// fallback for a manifest that names an unknown default.
/// </summary>
public static class SkinSelection
{
    /// <summary>The built-in skin backed by the editor's drawn profile.</summary>
    public const string DrawnSkinId = "drawn";

    /// <summary>The drawn skin's name.</summary>
    public const string DrawnSkinName = "Classic";

    /// <summary>The built-in skin unless it names a skin the manifest actually ships.</summary>
    public static string ResolveSkinId(LayoutManifest manifest, string? skinId)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        // The drawn id is answered before the manifest's skins are searched, so a bundled skin
        // with that id never wins; matching here is case-sensitive.
        return skinId is not null
            && skinId != DrawnSkinId
            && manifest.Skins.Any(skin => skin.Id == skinId)
                ? skinId
                : DrawnSkinId;
    }

    /// <summary>The skin a request for <paramref name="requested"/> is answered with: the manifest's default for an absent or unmatched request, the drawn profile when it is asked for, the manifest's own skin otherwise. Matching is case-insensitive, by id first, then by name, so a caller may send either.</summary>
    public static string ResolveRequested(LayoutManifest manifest, string? requested)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        if (requested is null)
        {
            return ResolveSkinId(manifest, manifest.DefaultSkinId);
        }

        // The built-in id and name are checked first, so a bundled skin called "Classic" cannot be
        // picked by name.
        if (requested.Equals(DrawnSkinId, StringComparison.OrdinalIgnoreCase)
            || requested.Equals(DrawnSkinName, StringComparison.OrdinalIgnoreCase))
        {
            return DrawnSkinId;
        }

        // An id match beats a name match anywhere in the list; among duplicates the first wins.
        var match = manifest.Skins.FirstOrDefault(skin => skin.Id.Equals(requested, StringComparison.OrdinalIgnoreCase))
            ?? manifest.Skins.FirstOrDefault(skin => skin.Name.Equals(requested, StringComparison.OrdinalIgnoreCase));
        // An unmatched request falls back to the default rather than failing, and an unknown
        // default falls back to drawn.
        return match?.Id ?? ResolveSkinId(manifest, manifest.DefaultSkinId);
    }

    /// <summary>The manifest with its elements, canvas and background taken from the resolved skin;
    /// the manifest itself when no such skin ships.</summary>
    public static LayoutManifest ManifestFor(LayoutManifest manifest, string? skinId)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        var skin = skinId is null || skinId == DrawnSkinId
            ? null
            : manifest.Skins.FirstOrDefault(skin => skin.Id == skinId);
        // Elements are replaced whole; canvas size and background fall back field by field to the
        // manifest's.
        return skin is null
            ? manifest
            : manifest with
            {
                Elements = skin.Elements,
                CanvasWidth = skin.CanvasWidth ?? manifest.CanvasWidth,
                CanvasHeight = skin.CanvasHeight ?? manifest.CanvasHeight,
                BackgroundColour = skin.BackgroundColour ?? manifest.BackgroundColour,
            };
    }
}
