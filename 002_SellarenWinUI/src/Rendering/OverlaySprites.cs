using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Microsoft.UI.Xaml.Media.Imaging;
using Sellaren.Layout;
using Sellaren.Layout.Editing.Bloom;

namespace Sellaren.WinUI.Rendering;

/// <summary>
/// The lamp overlay on the WinUI renderer: a picture or a shaped colour fill baked with the
/// overlay image through <see cref="LampOverlayMask"/>, premultiplied and turned into a bitmap.
/// The bake memoises by asset bytes × size × mode × strength (× shape for fills); once the
/// cache cap is exceeded the cache is cleared and bakes start over.
/// </summary>
internal static class OverlaySprites
{
    /// <summary>Cache cap in bytes (96 MB). Past it the cache is cleared before the next bake.</summary>
    private const long MaxBuiltBytes = 96L * 1024 * 1024;

    /// <summary>Fill bakes ride at ≤2× on the long axis, capped — an editor thumbnail must not mint a surface per tile.</summary>
    private const int MaxFillSide = 512;

    /// <summary>
    /// Values are tasks, so callers asking for the same key share one bake. A bake that resolved to
    /// null stays cached until the next clear.
    /// </summary>
    private static readonly Dictionary<string, Task<WriteableBitmap?>> Built = new(StringComparer.Ordinal);
    /// <summary>
    /// Counts width × height × 4 bytes per finished bake. A 512×256 fill adds 524,288.
    /// </summary>
    private static long _builtBytes;

    /// <summary>
    /// The overlay image the element's overlay bakes with, looked up in <paramref name="assets"/>.
    /// False when the element has no overlay, no image, no strength, or the asset is missing.
    /// </summary>
    public static bool TryOverlay(LampElement element, IReadOnlyDictionary<string, byte[]> assets, out byte[] bytes)
    {
        bytes = Array.Empty<byte>();
        LampOverlay? overlay = element.Overlay;
        // A strength of zero or below counts as no overlay.
        if (overlay == null || !overlay.HasImage || overlay.Strength <= 0d) return false;
        if (!assets.TryGetValue(overlay.Image, out byte[]? found)) return false;
        bytes = found;
        return true;
    }

    /// <summary>The overlaid lit lamp as a premultiplied-BGRA surface (the render's derivation), memoised.</summary>
    public static Task<WriteableBitmap?> PictureAsync(
        byte[] picture, byte[] overlayBytes, LampOverlay overlay)
    {
        ArgumentNullException.ThrowIfNull(picture);
        ArgumentNullException.ThrowIfNull(overlayBytes);
        ArgumentNullException.ThrowIfNull(overlay);
        // The "picture|" prefix keeps picture keys apart from the "fill|" keys in the shared
        // cache.
        string key = "picture|" + LineSprites.Key(picture) + "|"
                     + LampOverlayMask.Signature(LineSprites.Key(overlayBytes), overlay.Mode, overlay.Strength);
        return Cached(key, async () =>
        {
            var decodedPicture = await LineSprites.DecodeShared(picture);
            // An undecodable picture or overlay image makes the whole bake null.
            if (decodedPicture == null) return null;
            var decoded = await LineSprites.DecodeShared(overlayBytes);
            if (decoded == null) return null;
            (byte[] source, int width, int height) = decodedPicture.Value;
            var overlayImage = decoded.Value;
            // Baking and premultiplying run on the thread pool. The bitmap itself is only made
            // after the await.
            byte[] image = await Task.Run(() =>
            {
                byte[] img = LampOverlayMask.Bake(source, width, height, overlayImage, overlay.Mode, overlay.Strength);
                LineMask.Premultiply(img);
                return img;
            });
            return (image, width, height);
        });
    }

    /// <summary>
    /// A colour fill inside its shape baked with the overlay image
    /// (<see cref="LampOverlayMask.ColourFill"/>). The shape is rendered over square pixels;
    /// its key separates cache entries.
    /// </summary>
    public static Task<WriteableBitmap?> FillAsync(
        Windows.UI.Color colour, double width, double height,
        string shapeKey, Func<double, double, bool> inside,
        byte[] overlayBytes, LampOverlay overlay)
    {
        ArgumentNullException.ThrowIfNull(inside);
        ArgumentNullException.ThrowIfNull(overlayBytes);
        ArgumentNullException.ThrowIfNull(overlay);
        // At most 2×, and the long side is capped at 512. For example, 100×50 scales by 2 to
        // 200×100, while 1000×300 scales by 0.512 to 512×154. Max(1, …) keeps a zero size from
        // dividing by zero.
        double scale = Math.Min(2d, MaxFillSide / Math.Max(1d, Math.Max(width, height)));
        // Each side is at least 4 pixels, so a 0×0 request still bakes 4×4.
        int pw = Math.Max(4, (int)Math.Round(width * scale));
        int ph = Math.Max(4, (int)Math.Round(height * scale));
        // Packs the colour as AARRGGBB: opaque red is FF FF 00 00, keyed as "FFFF0000".
        uint argb = (uint)colour.A << 24 | (uint)colour.R << 16 | (uint)colour.G << 8 | colour.B;
        // The key holds the pixel size, not the requested size, so sizes that round to the same
        // pixels share one bake. Invariant formatting keeps keys culture-independent.
        string key = FormattableString.Invariant($"fill|{argb:X8}|{pw}x{ph}|{shapeKey}|")
                     + LampOverlayMask.Signature(LineSprites.Key(overlayBytes), overlay.Mode, overlay.Strength);
        return Cached(key, async () =>
        {
            var decoded = await LineSprites.DecodeShared(overlayBytes);
            if (decoded == null) return null;
            (byte[] mask, int mw, int mh) = decoded.Value;
            byte[] image = await Task.Run(() =>
            {
                byte[] img = LampOverlayMask.ColourFill(
                    argb, pw, ph, mask, mw, mh, overlay.Mode, overlay.Strength, inside);
                LineMask.Premultiply(img);
                return img;
            });
            return (image, pw, ph);
        });
    }

    private static Task<WriteableBitmap?> Cached(string key,
        Func<Task<(byte[] Pixels, int Width, int Height)?>> bake)
    {
        // A hit returns the same task, including one still running or one that gave null.
        if (Built.TryGetValue(key, out Task<WriteableBitmap?>? cached)) return cached;
        // The cap is tested before the new bake is added, against bytes counted from finished
        // bakes only. Clearing drops the dictionary's references; tasks already handed out still
        // complete.
        if (_builtBytes > MaxBuiltBytes)
        {
            // Over the cap: drop every bake and start counting again.
            Built.Clear();
            _builtBytes = 0;
        }
        cached = Render(bake);
        Built[key] = cached;
        return cached;
    }

    private static async Task<WriteableBitmap?> Render(
        Func<Task<(byte[] Pixels, int Width, int Height)?>> bake)
    {
        var baked = await bake();
        if (baked == null) return null;
        (byte[] pixels, int width, int height) = baked.Value;
        // Bytes are counted only when a bake succeeds. Null results add nothing.
        _builtBytes += (long)width * height * 4;
        return LineSprites.ToBitmap(pixels, width, height);
    }
}

/// <summary>
/// Decodes an image to BGRA8 (straight alpha), lets a caller rewrite its pixels and
/// re-encodes the result as PNG, keeping the source's DPI (96 when it has none).
/// </summary>
public static class PngPixelEdit
{
    /// <summary>Rewrites the image pixels through <paramref name="edit"/> (BGRA8, row-major);
    /// <c>false</c> from the edit returns null.</summary>
    public static async Task<byte[]?> EditAsync(byte[] source,
        Func<byte[], int, int, bool> edit)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(edit);
        using var input = new Windows.Storage.Streams.InMemoryRandomAccessStream();
        await BitmapCrop.WriteBytesAsync(input, source);
        var decoder = await Windows.Graphics.Imaging.BitmapDecoder.CreateAsync(input);
        int width = (int)decoder.PixelWidth, height = (int)decoder.PixelHeight;
        // An identity transform with EXIF orientation and colour management both off leaves the
        // stored pixels as they are: width × height × 4 bytes, row-major.
        Windows.Graphics.Imaging.PixelDataProvider pixels = await decoder.GetPixelDataAsync(
            Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8, Windows.Graphics.Imaging.BitmapAlphaMode.Straight,
            new Windows.Graphics.Imaging.BitmapTransform(),
            Windows.Graphics.Imaging.ExifOrientationMode.IgnoreExifOrientation,
            Windows.Graphics.Imaging.ColorManagementMode.DoNotColorManage);
        byte[] buffer = pixels.DetachPixelData();
        // A false edit returns null before anything is encoded.
        if (!edit(buffer, width, height)) return null;
        using var output = new Windows.Storage.Streams.InMemoryRandomAccessStream();
        var encoder = await Windows.Graphics.Imaging.BitmapEncoder.CreateAsync(
            Windows.Graphics.Imaging.BitmapEncoder.PngEncoderId, output);
        // A DPI of 0 is treated as absent and written as 96.
        encoder.SetPixelData(Windows.Graphics.Imaging.BitmapPixelFormat.Bgra8,
            Windows.Graphics.Imaging.BitmapAlphaMode.Straight, (uint)width, (uint)height,
            decoder.DpiX > 0 ? decoder.DpiX : 96, decoder.DpiY > 0 ? decoder.DpiY : 96, buffer);
        await encoder.FlushAsync();
        output.Seek(0);
        using var ms = new System.IO.MemoryStream();
        await output.AsStreamForRead().CopyToAsync(ms);
        return ms.ToArray();
    }
}
