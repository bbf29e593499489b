namespace Sellaren.Layout.Boards.Pluto6.Format;

/// <summary>Zip entry names inside a <c>.pfme</c> artwork package.</summary>
public static class BundleEntries
{
    public const string ManifestName = "layout.json";       // required
    /// <summary>
    /// The trailing slash keeps "assets2/x" from matching as an asset.
    /// </summary>
    public const string AssetsFolder = "assets" + "/";

    public static bool IsAssetName(string entryPath)
        => entryPath.StartsWith(AssetsFolder, StringComparison.OrdinalIgnoreCase);

    /// <summary>The extension of a PFME artwork package.</summary>
    public const string BundleExtension = ".pfme";

    /// <summary>PFME's placeholder directory (screens and reel artwork it said it would fill later).</summary>
    public const string BlockedFolderName = "blocked";
    public const string UnmeasuredFolderName = "unmeasured";

    /// <summary>A symbol artwork entry - a Windows bitmap.</summary>
    public const string SymbolArtworkExtension = ".bmp";

    /// <summary>
    /// An entry must be under assets/ and end in .bmp to count.
    /// </summary>
    public static bool IsSymbolArtworkName(string entryPath)
        => IsAssetName(entryPath) && entryPath.EndsWith(SymbolArtworkExtension, StringComparison.OrdinalIgnoreCase);
}
