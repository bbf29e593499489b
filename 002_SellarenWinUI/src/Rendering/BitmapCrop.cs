/*
 * Decodes an image held in a byte array, crops it to a pixel rectangle and re-encodes the crop as
 * PNG. Both crop paths go through DecodeCropAsync and then EncodePngAsync, which must agree on
 * alpha mode and bounds, since the encoder reads the buffer as Bgra8 of the bounds' width and
 * height. The outline path also clears pixels outside a polygon before encoding and reports how
 * many were removed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;
using Sellaren.Layout.Editing;

namespace Sellaren.WinUI.Rendering;

public static class BitmapCrop
{
    private static async Task<(byte[] Pixels, double DpiX, double DpiY)> DecodeCropAsync(
        byte[] source,
        BitmapBounds bounds,
        BitmapAlphaMode alphaMode)
    {
        using var stream = new InMemoryRandomAccessStream();
        await WriteBytesAsync(stream, source);

        var decoder = await BitmapDecoder.CreateAsync(stream);
        // The decoder applies the crop itself, so only the pixels inside the bounds come back.
        // EXIF orientation is ignored, so the bounds refer to the stored, unrotated pixel grid.
        var transform = new BitmapTransform { Bounds = bounds };
        var provider = await decoder.GetPixelDataAsync(
            BitmapPixelFormat.Bgra8,
            alphaMode,
            transform,
            ExifOrientationMode.IgnoreExifOrientation,
            ColorManagementMode.DoNotColorManage);

        // A missing or zero DPI falls back to 96, so the encoder always gets a positive value.
        var dpiX = decoder.DpiX > 0 ? decoder.DpiX : 96d;
        var dpiY = decoder.DpiY > 0 ? decoder.DpiY : 96d;
        return (provider.DetachPixelData(), dpiX, dpiY);
    }

    public static async Task<byte[]> CropToPngAsync(byte[] source, BitmapBounds bounds)
    {
        ArgumentNullException.ThrowIfNull(source);
        var (pixels, dpiX, dpiY) = await DecodeCropAsync(source, bounds, BitmapAlphaMode.Premultiplied);
        return await EncodePngAsync(pixels, BitmapAlphaMode.Premultiplied, bounds, dpiX, dpiY);
    }

    public static async Task<(byte[] Pixels, int RemovedPixels)> CropOutlineToPngAsync(
        byte[] source,
        BitmapBounds bounds,
        IReadOnlyList<(double X, double Y)> outline)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(outline);

        // Straight alpha is requested here and also passed to the encoder, so the mask edits and
        // the PNG use the same alpha convention.
        var (pixels, dpiX, dpiY) = await DecodeCropAsync(source, bounds, BitmapAlphaMode.Straight);
        var width = (int)bounds.Width;
        var height = (int)bounds.Height;
        var coverage = OutlineMask.Coverage(outline, width, height);
        var removed = OutlineMask.Apply(pixels, width, height, coverage);
        var png = await EncodePngAsync(pixels, BitmapAlphaMode.Straight, bounds, dpiX, dpiY);
        return (png, removed);
    }

    public static async Task<(uint Width, uint Height, double DpiX, double DpiY)> GetImageSizeAsync(byte[] source)
    {
        ArgumentNullException.ThrowIfNull(source);

        using var stream = new InMemoryRandomAccessStream();
        await WriteBytesAsync(stream, source);
        var decoder = await BitmapDecoder.CreateAsync(stream);
        // Unlike the crop path, DPI is returned as the decoder reports it, with no 96 fallback.
        return (decoder.PixelWidth, decoder.PixelHeight, decoder.DpiX, decoder.DpiY);
    }

    private static async Task<byte[]> EncodePngAsync(
        byte[] pixels,
        BitmapAlphaMode alphaMode,
        BitmapBounds bounds,
        double dpiX,
        double dpiY)
    {
        using var encodeStream = new InMemoryRandomAccessStream();
        var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, encodeStream);
        encoder.SetPixelData(
            BitmapPixelFormat.Bgra8,
            alphaMode,
            bounds.Width,
            bounds.Height,
            dpiX,
            dpiY,
            pixels);
        await encoder.FlushAsync();
        // Rewinding after the flush lets the copy below read the PNG from its first byte.
        encodeStream.Seek(0);

        using var buffer = new MemoryStream();
        await encodeStream.AsStreamForRead().CopyToAsync(buffer);
        return buffer.ToArray();
    }

    internal static async Task WriteBytesAsync(IRandomAccessStream stream, byte[] bytes)
    {
        var writer = new DataWriter(stream);
        writer.WriteBytes(bytes);
        await writer.StoreAsync();
        await writer.FlushAsync();
        // Detaching leaves the stream open for the caller, and the rewind lets the decoder start
        // reading at byte 0.
        writer.DetachStream();
        stream.Seek(0);
    }
}
