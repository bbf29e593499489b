using System.Buffers.Binary;

namespace Sellaren.Layout.Import;

/// <summary>The length of a Windows bitmap embedded in a stream, read from its own file header.</summary>
public static class BmpLength
{
    /// <summary>The smallest whole bitmap: the 14-byte file header and a 12-byte core header.</summary>
    private const int Smallest = 26;

    /// <summary>
    /// The length of the bitmap starting at <paramref name="offset"/>: its header's file size, when
    /// the bytes there start "BM" and the header is one a bitmap could have; -1 otherwise.
    /// </summary>
    public static int At(byte[] data, int offset)
    {
        ArgumentNullException.ThrowIfNull(data);
        if (offset < 0 || (long)offset + Smallest > data.Length || data[offset] != (byte)'B' || data[offset + 1] != (byte)'M')
        {
            return -1;
        }

        uint size = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(offset + 2));
        uint pixels = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(offset + 10));
        uint header = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(offset + 14));
        // The pixels follow the headers and lie inside the file; the info header is one of the sizes
        // the format defines (12 for the core header, 40 to 124 for the others).
        bool plausible = size >= Smallest && size <= int.MaxValue && pixels >= 14 + header && pixels <= size
            && (header == 12 || header is >= 40 and <= 124);
        return plausible ? (int)size : -1;
    }
}
