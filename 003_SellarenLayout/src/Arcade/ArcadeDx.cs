using System.Linq;

namespace Sellaren.Layout.Arcade;

/// <summary>Finds the photo skin a machine's layout carries.</summary>
public static class ArcadeDx
{
    /// <summary>The default skin when it is a photo skin, otherwise the first photo skin, or null when there is none.</summary>
    public static string? FindPhotoSkinId(LayoutManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);

        // The default skin is matched without regard to case. A default that is missing or not a
        // photo skin falls through to the first photo skin in list order.
        if (!string.IsNullOrEmpty(manifest.DefaultSkinId))
        {
            var preferred = manifest.Skins.FirstOrDefault(
                s => string.Equals(s.Id, manifest.DefaultSkinId, StringComparison.OrdinalIgnoreCase));
            if (preferred is not null && IsPhotoSkin(preferred))
            {
                return preferred.Id;
            }
        }
        return manifest.Skins.FirstOrDefault(IsPhotoSkin)?.Id;
    }

    /// <summary>A skin is a photo skin when it holds a background with an image.</summary>
    public static bool IsPhotoSkin(LayoutSkin skin)
    {
        ArgumentNullException.ThrowIfNull(skin);

        // A background whose image is blank does not count.
        return skin.Elements.Any(e => e is BackgroundElement background && !string.IsNullOrWhiteSpace(background.Image));
    }
}
