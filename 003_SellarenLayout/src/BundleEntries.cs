using System;
using System.IO;

namespace Sellaren.Layout;

/// <summary>
/// Well known entry names inside the bundle zip, shared by the packager (writes them) and the extractor
/// (reads them), so the two cannot drift apart.
/// </summary>
public static class BundleEntries
{
    public const string ManifestName = "layout.json";
    /// <summary>
    /// There is no hyphen after "profile", so IsVariantProfileName never matches this generic
    /// entry.
    /// </summary>
    public const string ProfileName = "profile.json";
    /// <summary>
    /// Ends with a slash, as zip folder entry names do.
    /// </summary>
    public const string AssetsFolder = "assets/";

    /// <summary>
    /// The profile entry for one board variant of a multi cabinet bundle, stored alongside the shared
    /// <c>profile.json</c>. Bundles without variants read <see cref="ProfileName"/>.
    /// </summary>
    public static string VariantProfileName(string variantId) => "profile-" + variantId + ".json";

    /// <summary>True for a variant profile entry, as opposed to the generic <see cref="ProfileName"/>.</summary>
    public static bool IsVariantProfileName(string fileName) =>
        fileName.StartsWith("profile-", StringComparison.OrdinalIgnoreCase) &&
        fileName.EndsWith(".json", StringComparison.OrdinalIgnoreCase);

    /// <summary>The bundle ROM file names we recognise and extract into the ROM cache.</summary>
    public static bool IsRomName(string fileName)
    {
        // Only the final extension counts, case-insensitively: "GAME.BIN" is a ROM, "game.bin.bak"
        // is not.
        var ext = Path.GetExtension(fileName);
        return ext.Equals(".rom", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".bin", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".snd", StringComparison.OrdinalIgnoreCase);
    }
}
