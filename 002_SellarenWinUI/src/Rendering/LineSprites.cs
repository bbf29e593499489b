using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Microsoft.UI.Xaml.Media.Imaging;
using Sellaren.Layout;
using Sellaren.Layout.Editing.Bloom;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;

namespace Sellaren.WinUI.Rendering;

/// <summary>A filament line's sprite, rebuilt only when the value that went into it changes.</summary>
internal static class LineSprites
{
    /// <summary>Built line sprites, keyed by the digests of what went into them. In-flight tasks, so
    /// that two draws asking at once share the work.</summary>
    private static readonly Dictionary<string, Task<WriteableBitmap>> Built = new(StringComparer.Ordinal);

    /// <summary>Decoded picture bytes, so that one line's picture is decoded once however many hotspots
    /// are drawn from it. Evicted wholesale once they add up to <see cref="MaxDecodedBytes"/>.</summary>
    private static readonly Dictionary<string, Task<(byte[] Pixels, int Width, int Height)?>> Decoded = new(StringComparer.Ordinal);

    /// <summary>Ceiling on the bytes the decoded pictures keep between them.</summary>
    private const long MaxDecodedBytes = 64 * 1024 * 1024;
    /// <summary>
    /// Running total of Decoded's pixel bytes; reset to zero whenever Decoded is emptied.
    /// </summary>
    private static long _decodedBytes;

    /// <summary>Ceiling on the bytes the built sprites keep; past it the cache is emptied and each
    /// sprite is built again when it's next asked for.</summary>
    private const long MaxBuiltBytes = 128 * 1024 * 1024;
    /// <summary>
    /// Running total of Built's bitmap bytes; reset to zero whenever Built is emptied.
    /// </summary>
    private static long _builtBytes;

    /// <summary>The sprite for a line's picture, shaped by its mask or hotspot and the lamp's cells;
    /// built once and shared by every draw that asks for the same inputs.</summary>
    public static Task<WriteableBitmap?> BuildAsync(byte[] picture, byte[]? mask, LampSpot spot, IReadOnlyList<LampCell> cells, bool round)
    {
        ArgumentNullException.ThrowIfNull(picture);

        // Keyed by content, so equal bytes in different arrays share one entry.
        string pictureKey = Digest(picture);
        string key = CacheKey(pictureKey, mask, spot, cells, round);
        if (!Built.TryGetValue(key, out Task<WriteableBitmap?>? built))
        {
            // Checked only on a miss and before adding, so the total can sit above the ceiling
            // until the next miss.
            if (_builtBytes > MaxBuiltBytes)
            {
                Built.Clear();
                _builtBytes = 0;
            }
            // Stored before it completes, so a second request for the same key awaits the same
            // bake; a null result stays cached too.
            built = RenderAsync(picture, pictureKey, mask, spot, cells, round);
            Built[key] = built;
        }
        return built;
    }

    /// <summary>Bakes the line's pixels without building or caching a bitmap, for a hotspot drag that
    /// shows them itself.</summary>
    public static Task<(byte[] Pixels, int Width, int Height)?> BakeAsync(byte[] picture, byte[]? mask, LampSpot spot, IReadOnlyList<LampCell> cells, bool round)
    {
        ArgumentNullException.ThrowIfNull(picture);
        // Nothing is cached here: each call bakes again, and only the decode is shared.
        return BakeAsync(picture, Digest(picture), mask, spot, cells, round);
    }

    /// <summary>Copies pixels <see cref="BakeAsync(byte[], byte[], LampSpot, IReadOnlyList{LampCell}, bool)"/>
    /// produced into a bitmap that can be drawn, reusing <paramref name="reuse"/> when it's the same size.</summary>
    public static WriteableBitmap ToBitmap(byte[] pixels, int width, int height, WriteableBitmap? reuse = null)
    {
        ArgumentNullException.ThrowIfNull(pixels);
        // Reused only on an exact size match; a 200×100 bitmap isn't reused for 200×101 pixels.
        WriteableBitmap bitmap = reuse is not null && reuse.PixelWidth == width && reuse.PixelHeight == height
            ? reuse
            : new WriteableBitmap(width, height);
        using (Stream stream = bitmap.PixelBuffer.AsStream()) // the baked pixels are BGRA8, the bitmap's format
        {
            stream.Write(pixels, 0, pixels.Length);
        }
        // Without Invalidate the writes to the pixel buffer don't show on screen.
        bitmap.Invalidate();
        return bitmap;
    }

    /// <summary>Caches a bitmap baked for <paramref name="spot"/>, so the next build for the same inputs
    /// takes it instead of baking again.</summary>
    public static void Remember(byte[] picture, byte[]? mask, LampSpot spot, IReadOnlyList<LampCell> cells, bool round, WriteableBitmap bitmap)
    {
        ArgumentNullException.ThrowIfNull(picture);
        ArgumentNullException.ThrowIfNull(bitmap);

        // Four bytes per BGRA8 pixel, so a 200×100 bitmap counts 80,000 bytes.
        long bytes = (long)bitmap.PixelWidth * bitmap.PixelHeight * 4;
        // Unlike BuildAsync, this checks the total with the new bitmap included.
        if (_builtBytes + bytes > MaxBuiltBytes)
        {
            Built.Clear();
            _builtBytes = 0;
        }
        // Replaces whatever is under this key, including a bake still in flight.
        Built[CacheKey(Digest(picture), mask, spot, cells, round)] = Task.FromResult<WriteableBitmap?>(bitmap);
        _builtBytes += bytes;
    }

    /// <summary>Bakes the line and shows it on a new bitmap, counting its bytes against
    /// <see cref="MaxBuiltBytes"/>.</summary>
    private static async Task<WriteableBitmap?> RenderAsync(byte[] picture, string pictureKey, byte[]? mask, LampSpot spot, IReadOnlyList<LampCell> cells, bool round)
    {
        (byte[] Pixels, int Width, int Height)? baked = await BakeAsync(picture, pictureKey, mask, spot, cells, round);
        if (baked is not var (bakedPixels, bakedWidth, bakedHeight))
        {
            return null;
        }

        WriteableBitmap bitmap = ToBitmap(bakedPixels, bakedWidth, bakedHeight);
        // Counted once baked, so builds still pending don't count toward the ceiling.
        _builtBytes += (long)bakedWidth * bakedHeight * 4;
        return bitmap;
    }

    /// <summary>Decodes the picture and its mask, then bakes the line's shape: by its mask when it has
    /// one, by its hotspot when it doesn't.</summary>
    private static async Task<(byte[] Pixels, int Width, int Height)?> BakeAsync(byte[] picture, string pictureKey, byte[]? mask, LampSpot spot, IReadOnlyList<LampCell> cells, bool round)
    {
        (byte[] source, int width, int height)? decoded = await DecodeAsync(picture, pictureKey);
        // A picture that can't be decoded gives no sprite.
        if (decoded is not var (source, width, height))
        {
            return null;
        }

        // A line with a mask is shaped by it; one without is shaped by its hotspot.
        (byte[] Pixels, int Width, int Height)? decodedMask = mask is { } maskBytes ? await DecodeAsync(maskBytes, Digest(maskBytes)) : null;
        // With a mask the hotspot is ignored, so its position doesn't change the shape.
        LampSpot? shapedBy = mask is null ? spot : null;

        // Baked off the UI thread.
        byte[] baked = await Task.Run(() => LineMask.Bake(source, width, height, decodedMask, shapedBy, cells, round));
        return (baked, width, height);
    }

    /// <summary>Decodes embedded picture bytes to raw BGRA8 once per picture, shared by every caller
    /// that asks for the same bytes: the first starts the decode and the rest await the same task.</summary>
    /// <remarks>The array is handed out as it is rather than copied, so callers must not write to it.</remarks>
    internal static Task<(byte[] Pixels, int Width, int Height)?> DecodeShared(byte[] encoded)
    {
        ArgumentNullException.ThrowIfNull(encoded);
        return DecodeAsync(encoded, Digest(encoded));
    }

    /// <summary>The digest a decode is keyed under.</summary>
    internal static string Key(byte[] bytes) => Digest(bytes);

    /// <summary>
    /// Picture and mask decodes share this cache, keyed by the digest of their bytes.
    /// </summary>
    private static Task<(byte[] Pixels, int Width, int Height)?> DecodeAsync(byte[] encoded, string key)
    {
        if (!Decoded.TryGetValue(key, out Task<(byte[] Pixels, int Width, int Height)?>? decode))
        {
            // Stored before it completes, so callers asking at once share one decode; a failed
            // decode's null is kept as well.
            decode = DecodeNowAsync(encoded);
            Decoded[key] = decode;
        }
        return decode;
    }

    private static async Task<(byte[] Pixels, int Width, int Height)?> DecodeNowAsync(byte[] encoded)
    {
        try
        {
            using InMemoryRandomAccessStream source = new();
            await BitmapCrop.WriteBytesAsync(source, encoded);
            BitmapDecoder decoder = await BitmapDecoder.CreateAsync(source);
            // Straight alpha, no EXIF rotation and no colour management, so the pixels come out as
            // stored, in the BGRA8 layout ToBitmap writes.
            PixelDataProvider pixels = await decoder.GetPixelDataAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Straight, new BitmapTransform(), ExifOrientationMode.IgnoreExifOrientation, ColorManagementMode.DoNotColorManage);
            byte[] bytes = pixels.DetachPixelData();
            _decodedBytes += bytes.Length;
            // The ceiling is 67,108,864 bytes; emptying also drops this decode's entry, yet its
            // result still reaches every caller awaiting it, and the next request decodes again.
            if (_decodedBytes > MaxDecodedBytes)
            {
                Decoded.Clear();
                _decodedBytes = 0;
            }
            // The decoder reports width and height as unsigned values; the pixel arrays are
            // indexed with int.
            return (bytes, (int)decoder.PixelWidth, (int)decoder.PixelHeight);
        }
        catch (Exception error) when (error is ArgumentException or InvalidOperationException or COMException)
        {
            // Not an image this can decode.
            return null;
        }
    }

    /// <summary>A hex digest of the bytes, which keys both caches.</summary>
    private static string Digest(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes), 0, 16);

    /// <summary>The digest of the source bytes plus every input the baked result depends on: the same
    /// picture, mask, hotspot and cells reuse the sprite.</summary>
    private static string CacheKey(string pictureKey, byte[]? mask, LampSpot spot, IReadOnlyList<LampCell> cells, bool round) =>
        pictureKey + "|"
        + LineMask.Signature(mask is null ? null : Digest(mask), spot) + "|"
        + ArtworkMask.Signature(cells, round);
}
