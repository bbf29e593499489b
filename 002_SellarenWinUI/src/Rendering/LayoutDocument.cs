/*
 * Holds an open layout bundle (manifest, catalogue, raw asset and ROM bytes, profiles and other
 * entries) and mirrors each asset to a file under a working directory so bitmaps load from file
 * URIs. Load writes every asset, rejecting paths that leave the directory, and opens a bitmap for
 * each. AddAsset, LoadArtworkFile and RemoveAsset keep the byte dictionary, the files and the
 * bitmap caches in step. Pixel sizes read from asset bytes feed decode capping, the
 * background-based asset scale and button fit detection.
 */
using Microsoft.UI.Xaml.Media.Imaging;
using Sellaren.Layout;

namespace Sellaren.WinUI.Rendering;

public sealed class LayoutDocument
{
    /// <summary>
    /// Holds document bitmaps keyed case-insensitively by relative asset path; Load, AddAsset and
    /// LoadArtworkFile fill it, and Image reads it.
    /// </summary>
    private readonly Dictionary<string, BitmapImage> _images = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds bitmaps opened by BandImage at native size, cached apart from the possibly capped ones
    /// in _images.
    /// </summary>
    private readonly Dictionary<string, BitmapImage> _bandImages = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Caches pixel sizes per path, including null for a path with no asset or an unreadable size;
    /// entries are never removed.
    /// </summary>
    private readonly Dictionary<string, (int Width, int Height)?> _pixelSizes =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Reel theme overrides by pay code; a null value hides the image even when the manifest names
    /// one.
    /// </summary>
    private readonly Dictionary<int, string?> _themeOverrides = new();

    private LayoutDocument(
        LayoutManifest manifest,
        HardwareCatalogue catalogue,
        string workingDirectory,
        Dictionary<string, byte[]> assets,
        Dictionary<string, byte[]> roms,
        string? profileJson,
        Dictionary<string, string> variantProfiles,
        Dictionary<string, byte[]> otherEntries)
    {
        OtherEntries = otherEntries;
        Manifest = manifest;
        Catalogue = catalogue;
        WorkingDirectory = workingDirectory;
        Assets = assets;
        Roms = roms;
        ProfileJson = profileJson;
        VariantProfiles = variantProfiles;
    }

    public LayoutManifest Manifest { get; }
    public HardwareCatalogue Catalogue { get; }
    public string WorkingDirectory { get; }
    public Dictionary<string, byte[]> Assets { get; }
    public Dictionary<string, byte[]> Roms { get; }
    public string? ProfileJson { get; internal set; }
    public Dictionary<string, string> VariantProfiles { get; }
    public Dictionary<string, byte[]> OtherEntries { get; }

    public static LayoutDocument Load(LayoutBundle bundle, HardwareCatalogue catalogue, string workingDirectory)
    {
        ArgumentNullException.ThrowIfNull(bundle);
        ArgumentNullException.ThrowIfNull(catalogue);
        Directory.CreateDirectory(workingDirectory);
        var document = new LayoutDocument(
            bundle.Manifest, catalogue, workingDirectory, bundle.Assets, bundle.Roms,
            bundle.ProfileJson, bundle.VariantProfiles, bundle.OtherEntries);
        // The prefix check appends a separator so a sibling folder whose name merely starts with
        // the root's name does not count as inside; an asset path such as "../x.png" resolves
        // outside the root and makes the whole load throw.
        var rootFull = Path.GetFullPath(workingDirectory);
        // Assets are written in turn, so a rejected path throws after earlier assets are already
        // on disk.
        foreach (var (path, bytes) in bundle.Assets)
        {
            var full = Path.GetFullPath(Path.Combine(workingDirectory, path.Replace('/', Path.DirectorySeparatorChar)));
            if (!string.Equals(full, rootFull, StringComparison.OrdinalIgnoreCase)
                && !full.StartsWith(rootFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException($"Bundle asset path \"{path}\" escapes the layout working directory.");
            var directory = Path.GetDirectoryName(full);
            if (directory != null) Directory.CreateDirectory(directory);
            WriteAssetAtomic(full, bytes);
            document._images[path] = OpenBitmap(full, bytes);
        }
        return document;
    }

    /// <summary>
    /// A process-wide decode cap shared by every document; ArtworkDecodePlan.Fit reads it to decide
    /// whether a bitmap's decode size is reduced.
    /// </summary>
    public static int DecodeLimit { get; set; }

    /// <summary>
    /// Returns a drawn box only when the asset's size is known and Fit yields a capped plan;
    /// otherwise it returns null.
    /// </summary>
    public (int width, int height)? AsDrawnBoxIfCapped(string? relativePath, ImageFit fit)
    {
        var size = PixelSize(relativePath);
        var plan = size is not { } px ? null : ArtworkDecodePlan.Fit(px.Width, px.Height, DecodeLimit);
        return plan == null ? null : ArtworkDecodePlan.AsDrawnBox(fit, size);
    }

    private static BitmapImage OpenBitmap(string full, byte[] bytes)
    {
        var bitmap = new BitmapImage(new Uri(full));
        // Decode size is set only when the size can be read from the bytes and Fit returns a plan;
        // otherwise the bitmap keeps its default decoding.
        if (Sellaren.Layout.ImagePixelSize.TryRead(bytes) is { } px
            && ArtworkDecodePlan.Fit(px.Width, px.Height, DecodeLimit) is { } capped)
        {
            bitmap.DecodePixelType = DecodePixelType.Physical;
            bitmap.DecodePixelWidth = capped.Width;
            bitmap.DecodePixelHeight = capped.Height;
        }
        return bitmap;
    }

    /// <summary>
    /// Writes to a uniquely named temp file beside the target and then moves it over, so the target
    /// is replaced whole; a target that already holds identical content is left untouched.
    /// </summary>
    private static void WriteAssetAtomic(string full, byte[] bytes)
    {
        if (FileHasBytes(full, bytes)) return;

        var temporary = $"{full}.{Guid.NewGuid():N}.tmp";
        File.WriteAllBytes(temporary, bytes);
        try
        {
            File.Move(temporary, full, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            try { File.Delete(temporary); } catch { }
            if (!FileHasBytes(full, bytes)) throw;
        }
    }

    /// <summary>
    /// Any failure while reading counts as a mismatch, so callers go on to write.
    /// </summary>
    private static bool FileHasBytes(string path, byte[] bytes)
    {
        try
        {
            return File.Exists(path)
                   && File.ReadAllBytes(path).AsSpan().SequenceEqual(bytes);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Reads width and height from the asset bytes once per path and caches the result, including
    /// null.
    /// </summary>
    public (int Width, int Height)? PixelSize(string? relativePath)
    {
        if (relativePath == null) return null;
        if (_pixelSizes.TryGetValue(relativePath, out var known)) return known;
        (int Width, int Height)? size = Assets.TryGetValue(relativePath, out var bytes)
            ? Sellaren.Layout.ImagePixelSize.TryRead(bytes) : null;
        _pixelSizes[relativePath] = size;
        return size;
    }

    /// <summary>
    /// Uses the first background element with an image of known size and a positive box, and
    /// returns the mean of the displayed-to-pixel ratios on both axes. For example, a 2000 by 1000
    /// image shown at 1000 by 500 gives (0.5 + 0.5) / 2 = 0.5. It uses the manifest passed in, not
    /// Manifest, and returns 1.0 when no background qualifies.
    /// </summary>
    public double AssetScale(LayoutManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);
        foreach (var element in manifest.Elements)
        {
            if (element is not BackgroundElement bg) continue;
            if (bg.Image is not { } path) continue;
            if (PixelSize(path) is not { } px) continue;
            if (bg.Width <= 0 || bg.Height <= 0) continue;
            var (_, _, imageWidth, imageHeight) =
                BitmapCropMapping.DisplayedImageBounds(bg.Width, bg.Height, bg.Fit, px.Width, px.Height);
            if (imageWidth <= 0 || imageHeight <= 0) continue;
            return (imageWidth / px.Width + imageHeight / px.Height) / 2.0;
        }
        return 1.0;
    }

    /// <summary>
    /// Measures the off image, falling back to the on image; an unknown size reaches the detector
    /// as 0 by 0.
    /// </summary>
    public ImageButtonFit ButtonFit(ButtonElement element, double assetScale)
    {
        ArgumentNullException.ThrowIfNull(element);
        var size = PixelSize(element.OffImage ?? element.OnImage);
        return ImageButtonFitDetector.Resolve(
            Manifest.ImageButtonFit,
            element.Width,
            element.Height,
            size?.Width ?? 0,
            size?.Height ?? 0,
            assetScale: assetScale);
    }

    /// <summary>
    /// Only returns bitmaps already opened by Load, AddAsset or LoadArtworkFile; it never reads
    /// from disk.
    /// </summary>
    public BitmapImage? Image(string? relativePath)
        => relativePath != null && _images.TryGetValue(relativePath, out var image) ? image : null;

    /// <summary>
    /// Opens a bitmap at the image's full pixel size, setting decode options before UriSource. A
    /// missing asset or file returns null without caching, so later calls try again.
    /// </summary>
    public BitmapImage? BandImage(string? relativePath)
    {
        if (relativePath == null) return null;
        if (_bandImages.TryGetValue(relativePath, out var cached)) return cached;
        if (!Assets.TryGetValue(relativePath, out var bytes)) return null;
        var full = Path.Combine(WorkingDirectory, relativePath.Replace('/', Path.DirectorySeparatorChar));
        if (!File.Exists(full)) return null;
        var bitmap = new BitmapImage();
        if (Sellaren.Layout.ImagePixelSize.TryRead(bytes) is { } px)
        {
            bitmap.DecodePixelType = DecodePixelType.Physical;
            bitmap.DecodePixelWidth = px.Width;
            bitmap.DecodePixelHeight = px.Height;
        }
        bitmap.UriSource = new Uri(full);
        _bandImages[relativePath] = bitmap;
        return bitmap;
    }

    /// <summary>
    /// AssetStore picks the relative path. If a bitmap is already open at that path, the file is
    /// not rewritten; otherwise it is written directly rather than through WriteAssetAtomic.
    /// </summary>
    public string AddAsset(byte[] bytes, string fileName)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        ArgumentException.ThrowIfNullOrWhiteSpace(fileName);
        var relativePath = new AssetStore(Assets).Add(bytes, fileName);
        if (_images.ContainsKey(relativePath)) return relativePath;
        var full = Path.Combine(WorkingDirectory, relativePath.Replace('/', Path.DirectorySeparatorChar));
        var directory = Path.GetDirectoryName(full);
        if (directory != null) Directory.CreateDirectory(directory);
        File.WriteAllBytes(full, bytes);
        _images[relativePath] = OpenBitmap(full, bytes);
        return relativePath;
    }

    /// <summary>
    /// Reads a picture file into the assets under assets/ by its own name, a name whose
    /// extension is not a kept picture one gaining ".png"; an asset of that name is replaced.
    /// </summary>
    public string LoadArtworkFile(string path)
    {
        var fileName = Path.GetFileName(path);
        // The extension match is case-sensitive, so "a.PNG" becomes "assets/a.PNG.png"; only the
        // name changes, and the bytes are stored as read.
        var relativePath = Path.GetExtension(fileName) is ".png" or ".jpg" or ".jpeg" or ".bmp"
            ? "assets/" + fileName : "assets/" + fileName + ".png";
        var bytes = File.ReadAllBytes(path);
        Assets[relativePath] = bytes;
        var full = Path.Combine(WorkingDirectory, relativePath.Replace('/', Path.DirectorySeparatorChar));
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        File.WriteAllBytes(full, bytes);
        _images[relativePath] = OpenBitmap(full, bytes);
        // Dropping the band bitmap makes the next BandImage reopen the new file.
        _bandImages.Remove(relativePath);
        return relativePath;
    }

    /// <summary>
    /// Does nothing unless the path was in Assets; a file that cannot be deleted because of an
    /// IOException stays on disk without an error.
    /// </summary>
    public void RemoveAsset(string? relativePath)
    {
        if (relativePath == null || !Assets.Remove(relativePath)) return;
        _images.Remove(relativePath);
        _bandImages.Remove(relativePath);
        try
        {
            var full = Path.Combine(WorkingDirectory, relativePath.Replace('/', Path.DirectorySeparatorChar));
            if (File.Exists(full)) File.Delete(full);
        }
        catch (IOException) { }
    }

    /// <summary>
    /// A stored override wins, and a null override returns null; otherwise the manifest's path is
    /// used, and its image is returned only if Image has it open.
    /// </summary>
    public BitmapImage? ReelImage(int payCode)
    {
        if (_themeOverrides.TryGetValue(payCode, out var overridePath))
            return overridePath == null ? null : Image(overridePath);
        return Manifest.ReelTheme.TryGetValue(payCode, out var path) ? Image(path) : null;
    }

    public string? ReelThemePath(int payCode) =>
        _themeOverrides.TryGetValue(payCode, out var overridePath)
            ? overridePath
            : Manifest.ReelTheme.TryGetValue(payCode, out var path) ? path : null;

    /// <summary>
    /// Setting null hides the reel image for this pay code.
    /// </summary>
    public void SetReelTheme(int payCode, string? assetPath) => _themeOverrides[payCode] = assetPath;
}
