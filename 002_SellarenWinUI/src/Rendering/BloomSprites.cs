using System.Buffers;
using System.Globalization;
using Microsoft.UI.Xaml.Media.Imaging;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;
using Sellaren.Layout;
using Sellaren.Layout.Editing.Bloom;

namespace Sellaren.WinUI.Rendering;

/// <summary>
/// The tinted bloom sprite of a lit figure: its coverage alpha out to a transparent margin as a
/// pre-multiplied bitmap. Built once and cached by everything it depends on (art bytes, size,
/// spread, tint, masks).
/// </summary>
internal static class BloomSprites
{
    /// <summary>
    /// Holds the task rather than the bitmap, so requests for the same key made while a render is
    /// still running share that one render. A null result is cached too, and nothing in this class
    /// removes entries.
    /// </summary>
    private static readonly Dictionary<string, Task<WriteableBitmap?>> Built = new(StringComparer.Ordinal);

    internal const double SpreadFactor = 2.2;

    /// <summary>
    /// Cap on the sprite's larger side, in pixels. The bloom is a low-frequency blur, so it can
    /// be built far below the artwork's resolution.
    /// </summary>
    internal const int MaxHaloSide = 320;

    /// <summary>
    /// The tinted bloom sprite for the given artwork, box and spread, masked to the lit cells
    /// and lines, cached by everything that goes into it.
    /// </summary>
    public static Task<WriteableBitmap?> BuildAsync(string key, byte[] encoded, double boxWidth, double boxHeight, double spread, Windows.UI.Color? tint, IReadOnlyList<LampCell>? cells = null, bool round = false, byte[]? unlit = null, string? unlitKey = null, IReadOnlyList<(string Key, byte[]? Mask, LampSpot Spot)>? lines = null)
    {
        var maskSig = ArtworkMask.Signature(cells, round);
        // Per-line mask signatures (or just the spot's, where a line has no mask).
        var lineSig = lines == null ? string.Empty : string.Join(";", lines.Select(l => LineMask.Signature(l.Mask is null ? null : l.Key, l.Spot)));
        // Everything the render path reads is in the key.
        var cacheKey = string.Create(CultureInfo.InvariantCulture, $"{key}|{boxWidth:F1}x{boxHeight:F1}|{spread:F1}|{tint?.ToString() ?? "own"}|{maskSig}|{(unlit is null ? string.Empty : unlitKey)}|{lineSig}");
        // The task is stored before it finishes, so a repeat request awaits it instead of decoding
        // again.
        if (!Built.TryGetValue(cacheKey, out var build))
            Built[cacheKey] = build = RenderAsync(encoded, boxWidth, boxHeight, spread, tint, cells, round, unlit, lines);
        return build;
    }

    private static async Task<WriteableBitmap?> RenderAsync(byte[] encoded, double boxWidth, double boxHeight, double spread, Windows.UI.Color? tint, IReadOnlyList<LampCell>? cells, bool round, byte[]? unlit, IReadOnlyList<(string Key, byte[]? Mask, LampSpot Spot)>? lines)
    {
        // Sized from the box the artwork is lit over; degenerate only when there is nothing
        // at all to light.
        var extent = Math.Max(boxWidth, boxHeight);
        // Returning null here also keeps the division below from seeing a zero extent.
        if (extent <= 0 || spread <= 0)
            return null;
        // The halo grid: 48 cells along the box's longer side, the spread padded in the same cells.
        var cellsPerDip = 48.0 / extent;
        // Example: a 200x100 box with spread 20 gives 0.24 cells per DIP, a 48x24 grid, padding
        // round(4.8) = 5, and detail 320 / max(58, 34) = 5 by integer division.
        var gridWidth = Math.Max(1, (int)Math.Round(boxWidth * cellsPerDip));
        var gridHeight = Math.Max(1, (int)Math.Round(boxHeight * cellsPerDip));
        // Any positive spread, however small, still gets at least one cell of margin.
        var padding = Math.Max(1, (int)Math.Round(spread * cellsPerDip));
        // The coarsest output cell whose padded extent still fits the cap — measured in the
        // larger padded side and clamped to [1, 8].
        var detail = Math.Clamp(MaxHaloSide / Math.Max(gridWidth + 2 * padding, gridHeight + 2 * padding), 1, 8);

        // Decode, then mask and build the bloom off the UI thread.
        if (await DecodeAsync(encoded) is not { } decoded)
            return null;
        var (pixels, width, height) = decoded;
        // The unlit artwork, when given, decoded for the lit-change pass.
        var decodedUnlit = unlit is null ? null : await DecodeAsync(unlit);
        // Per-line masked patches.
        List<((byte[] Pixels, int Width, int Height)?, LampSpot)>? patches = null;
        if (lines != null)
        {
            patches = [];
            foreach (var (_, lineMask, spot) in lines)
                patches.Add((lineMask is null ? null : await DecodeAsync(lineMask), lineMask is null ? spot : null));
        }
        // Each pass rewrites the pixels in place before BloomMask reads them, so the bloom sees
        // the combined result of the cell mask, the line patches and the lit change.
        var result = await Task.Run(() =>
        {
            ArtworkMask.Apply(pixels, width, height, cells, round);
            if (patches != null)
                LineMask.ApplyPatches(pixels, width, height, patches);
            if (decodedUnlit != null)
                LitChange.Apply(pixels, width, height, decodedUnlit.Value.Pixels, decodedUnlit.Value.Width, decodedUnlit.Value.Height);
            return BloomMask.Build(pixels, width, height, gridWidth, gridHeight, padding, detail);
        });
        if (result is not { } mask)
            return null;

        // Tint toward the lamp's own colour: coverage alpha is shape, so set the hue and keep
        // the coverage.
        var hue = tint ?? Windows.UI.Color.FromArgb(255, mask.Red, mask.Green, mask.Blue);
        // Without a tint, the hue is the mask's own colour at full alpha.
        var pixelBytes = new byte[mask.Width * mask.Height * 4];
        for (var i = 0; i < mask.Alpha.Length; i++)
        {
            var a = mask.Alpha[i];
            var p = i * 4; // bgra, pre-multiplied by the coverage alpha
            // Integer pre-multiply that truncates. For example, R 200 at coverage 128 gives 200 *
            // 128 / 255 = 100.
            pixelBytes[p] = (byte)(hue.B * a / 255);
            pixelBytes[p + 1] = (byte)(hue.G * a / 255);
            pixelBytes[p + 2] = (byte)(hue.R * a / 255);
            pixelBytes[p + 3] = a;
        }

        var sprite = new WriteableBitmap(mask.Width, mask.Height);
        using (var stream = sprite.PixelBuffer.AsStream())
        {
            stream.Write(pixelBytes, 0, pixelBytes.Length);
        }
        // Without this, the bytes written to PixelBuffer are not shown.
        sprite.Invalidate();
        return sprite;
    }

    /// <summary>Decodes encoded artwork bytes to BGRA8-straight pixels.</summary>
    private static async Task<(byte[] Pixels, int Width, int Height)?> DecodeAsync(byte[] encoded)
    {
        try
        {
            using var mem = new InMemoryRandomAccessStream();
            await BitmapCrop.WriteBytesAsync(mem, encoded);
            var decoder = await BitmapDecoder.CreateAsync(mem);
            var pixels = await decoder.GetPixelDataAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Straight,
                new BitmapTransform(), ExifOrientationMode.IgnoreExifOrientation, ColorManagementMode.DoNotColorManage);
            return (pixels.DetachPixelData(), (int)decoder.PixelWidth, (int)decoder.PixelHeight);
        }
        catch (Exception e) when (e is ArgumentException or InvalidOperationException or System.Runtime.InteropServices.COMException)
        {
            // A codec refusal: the control then simply draws no bloom. Cancellation is not caught.
            return null;
        }
    }
}
