namespace Sellaren.Layout.Editing;

/// <summary>
/// Removes one baked Cabinet Style from a layout. Other baked styles stay, and a
/// default that pointed at the removed style is cleared.
/// </summary>
public static class CabinetStyleRemoval
{
    public static LayoutManifest Delete(LayoutManifest manifest, string skinId)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        ArgumentNullException.ThrowIfNull(skinId);

        // An unknown id returns the same instance, so callers can compare references to see
        // whether anything changed.
        if (!manifest.Skins.Any(skin => skin.Id == skinId))
            return manifest;

        return manifest with
        {
            Skins = manifest.Skins
                .Where(skin => skin.Id != skinId)
                .ToList(),
            DefaultSkinId = manifest.DefaultSkinId == skinId ? null : manifest.DefaultSkinId,
        };
    }
}
