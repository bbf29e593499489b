using System;
using System.Buffers.Binary;

namespace Sellaren.Layout;

/// <summary>
/// Reads the pixel dimensions from the header of an image's bytes without decoding it. Used to
/// recover the authoring sprite size for a raster layout image so a legacy image-button rect can
/// be classified by its real intent rather than by guessing.
/// </summary>
public static class ImagePixelSize
{
    /// <summary>The pixel dimensions, or null when the bytes are absent or not a recognised raster
    /// format. Recognised: PNG, BMP, GIF, and JPEG (including progressive encodings).</summary>
    public static (int Width, int Height)? TryRead(byte[]? bytes)
    {
        // Anything under 16 bytes is rejected before any format is tried, even though the GIF
        // check itself needs only 10.
        if (bytes == null || bytes.Length < 16)
        {
            return null;
        }

        ReadOnlySpan<byte> b = bytes;

        // The signature prefixes tested do not overlap, so at most one of these readers can match.
        return TryPng(b) ?? TryBmp(b) ?? TryGif(b) ?? TryJpeg(b);
    }

    private static (int Width, int Height)? TryPng(ReadOnlySpan<byte> b)
    {
        // Only the first four signature bytes are checked. Bytes 16–23 are read as big-endian
        // width and height.
        if (b.Length < 24 || b[0] != 0x89 || b[1] != 0x50 || b[2] != 0x4E || b[3] != 0x47)
        {
            return null;
        }

        // A stored value above int.MaxValue reads back negative here, and Sane then rejects it.
        int width = BinaryPrimitives.ReadInt32BigEndian(b.Slice(16, 4));
        int height = BinaryPrimitives.ReadInt32BigEndian(b.Slice(20, 4));
        return Sane(width, height);
    }

    private static (int Width, int Height)? TryBmp(ReadOnlySpan<byte> b)
    {
        if (b.Length < 26 || b[0] != 0x42 || b[1] != 0x4D)
        {
            return null;
        }

        uint headerSize = BinaryPrimitives.ReadUInt32LittleEndian(b.Slice(14, 4));
        // A 12-byte header stores 16-bit dimensions; every other header size is read as 32-bit.
        if (headerSize == 12)
        {
            return Sane(
                BinaryPrimitives.ReadInt16LittleEndian(b.Slice(18, 2)),
                Math.Abs((int)BinaryPrimitives.ReadInt16LittleEndian(b.Slice(20, 2))));
        }

        int width = BinaryPrimitives.ReadInt32LittleEndian(b.Slice(18, 4));
        // Height is widened to long below because Math.Abs(int.MinValue) would throw. The
        // resulting magnitude, 2^31, then fails Sane.
        int height = BinaryPrimitives.ReadInt32LittleEndian(b.Slice(22, 4));

        // A negative height marks a top-down DIB; its magnitude is the real height.
        return Sane(width, Math.Abs((long)height));
    }

    private static (int Width, int Height)? TryGif(ReadOnlySpan<byte> b)
    {
        if (b.Length < 10 || b[0] != 0x47 || b[1] != 0x49 || b[2] != 0x46)
        {
            return null;
        }

        // Logical screen size, not any one frame. It is the envelope every frame shares, so it is
        // what a rect drawn over the art is measured against.
        return Sane(BinaryPrimitives.ReadUInt16LittleEndian(b.Slice(6, 2)),
                    BinaryPrimitives.ReadUInt16LittleEndian(b.Slice(8, 2)));
    }

    private static (int Width, int Height)? TryJpeg(ReadOnlySpan<byte> b)
    {
        if (b.Length < 4 || b[0] != 0xFF || b[1] != 0xD8)
        {
            return null;
        }

        int offset = 2;
        while (offset + 3 < b.Length)
        {
            // Bytes outside a marker are skipped one at a time until the next 0xFF.
            if (b[offset] != 0xFF)
            {
                offset++;
                continue;
            }

            byte marker = b[offset + 1];

            // Fill bytes between segments, and markers that carry no payload of their own.
            if (marker == 0xFF)
            {
                offset++;
                continue;
            }

            // These markers stand alone with no length field, so only their two marker bytes are
            // stepped over.
            if (marker == 0x01 || marker == 0xD8 || (marker >= 0xD0 && marker <= 0xD7))
            {
                offset += 2;
                continue;
            }

            if (offset + 3 >= b.Length)
            {
                return null;
            }

            int length = BinaryPrimitives.ReadUInt16BigEndian(b.Slice(offset + 2, 2));
            // The length counts its own two bytes. A value under 2 would stall the scan or move it
            // backwards.
            if (length < 2)
            {
                return null;
            }

            // A start-of-frame segment (baseline, progressive and the rest); C4, C8 and CC are
            // other segment types in the same range.
            bool startOfFrame = marker >= 0xC0 && marker <= 0xCF
                && marker != 0xC4 && marker != 0xC8 && marker != 0xCC;

            if (startOfFrame)
            {
                // The frame header holds the length (2 bytes), precision (1), height (2) and width
                // (2), so nine bytes from the marker must exist. Height comes before width.
                if (offset + 9 > b.Length)
                {
                    return null;
                }

                int height = BinaryPrimitives.ReadUInt16BigEndian(b.Slice(offset + 5, 2));
                int width = BinaryPrimitives.ReadUInt16BigEndian(b.Slice(offset + 7, 2));
                return Sane(width, height);
            }

            // Steps over the two marker bytes plus the length. For example, length 16 at offset 2
            // moves the scan to offset 20.
            offset += 2 + length;
        }

        return null;
    }

    /// <summary>
    /// Takes long so that BMP magnitudes and other widened values are range-checked before
    /// narrowing.
    /// </summary>
    private static (int Width, int Height)? Sane(long width, long height)
    {
        if (width <= 0 || height <= 0 || width > int.MaxValue || height > int.MaxValue)
        {
            return null;
        }

        return ((int)width, (int)height);
    }
}
