using System;
using System.Buffers.Binary;

namespace Sellaren.Layout;

/// <summary>
/// Builds a Windows BMP from raw, top-down RGB pixel data, entirely in memory.
/// </summary>
public static class BmpEncoder
{
    private const int BmpHeaderBytes = 54;

    /// <summary>
    /// Encodes <paramref name="rgbPixels"/> — a top-down, tightly packed (no row padding) 24 bit RGB
    /// buffer exactly <c>width * height * 3</c> bytes long — into a complete BMP file.
    /// </summary>
    public static byte[] Encode24(int width, int height, ReadOnlySpan<byte> rgbPixels)
    {
        if (width <= 0)
            throw new ArgumentOutOfRangeException(nameof(width));
        if (height <= 0)
            throw new ArgumentOutOfRangeException(nameof(height));
        var expected = width * height * 3;
        if (rgbPixels.Length != expected)
            throw new ArgumentException(
                $"Expected {expected} bytes for {width}x{height} 24-bit, got {rgbPixels.Length}.",
                nameof(rgbPixels));
        // Each BMP row is padded to a multiple of 4 bytes; width 5 gives 15 bytes, rounded up to
        // 16.
        var stride = ((width * 3) + 3) / 4 * 4;
        var pixelBytesTotal = stride * height;
        var fileSize = BmpHeaderBytes + pixelBytesTotal;
        // A new array is zero-filled, so the row padding bytes need no writes.
        var bytes = new byte[fileSize];

        ReadOnlySpan<byte> source = rgbPixels;
        var dest = bytes.AsSpan();
        // File header (14 bytes)
        dest[0] = 0x42;
        dest[1] = 0x4D;
        BinaryPrimitives.WriteUInt32LittleEndian(dest.Slice(2, 4), (uint)fileSize);
        BinaryPrimitives.WriteUInt16LittleEndian(dest.Slice(6, 2), 0);
        BinaryPrimitives.WriteUInt16LittleEndian(dest.Slice(8, 2), 0);
        BinaryPrimitives.WriteUInt32LittleEndian(dest.Slice(10, 4), BmpHeaderBytes);
        // DIB header (40 bytes, BITMAPINFOHEADER)
        BinaryPrimitives.WriteUInt32LittleEndian(dest.Slice(14, 4), 40);
        BinaryPrimitives.WriteInt32LittleEndian(dest.Slice(18, 4), width);
        BinaryPrimitives.WriteInt32LittleEndian(dest.Slice(22, 4), height);
        BinaryPrimitives.WriteUInt16LittleEndian(dest.Slice(26, 2), 1);
        BinaryPrimitives.WriteUInt16LittleEndian(dest.Slice(28, 2), 24);
        // Compression 0 means uncompressed RGB.
        BinaryPrimitives.WriteUInt32LittleEndian(dest.Slice(30, 4), 0);
        BinaryPrimitives.WriteUInt32LittleEndian(dest.Slice(34, 4), (uint)pixelBytesTotal);
        // Resolution in pixels per metre; 2835 is about 72 DPI.
        BinaryPrimitives.WriteInt32LittleEndian(dest.Slice(38, 4), 2835);
        BinaryPrimitives.WriteInt32LittleEndian(dest.Slice(42, 4), 2835);
        BinaryPrimitives.WriteUInt32LittleEndian(dest.Slice(46, 4), 0);
        BinaryPrimitives.WriteUInt32LittleEndian(dest.Slice(50, 4), 0);

        // Pixel data, bottom-up with 4-byte row padding, BGR byte order.
        for (var y = 0; y < height; y++)
        {
            // With a positive height BMP stores the bottom row first, so file row y takes source
            // row height - 1 - y.
            var sourceRow = (height - 1 - y) * width * 3;
            var destRow = BmpHeaderBytes + (y * stride);
            for (var x = 0; x < width; x++)
            {
                var s = sourceRow + (x * 3);
                var d = destRow + (x * 3);
                // BMP pixels are stored blue, green, red, so the source red and blue bytes swap
                // places.
                bytes[d] = source[s + 2];
                bytes[d + 1] = source[s + 1];
                bytes[d + 2] = source[s];
            }
        }
        return bytes;
    }
}
