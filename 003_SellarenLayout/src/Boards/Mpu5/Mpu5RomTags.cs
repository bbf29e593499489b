using System.Buffers.Binary;

namespace Sellaren.Layout.Boards.Mpu5;

/// <summary>
/// The tag chain inside an MPU5 program image, and the values the library reads back out of it.
/// </summary>
/// <remarks>
/// Records are walked from each 256-byte page whose first word matches the word at the magic
/// address; each record holds a tag word, a tag long word, a flag byte and the offset to the next.
/// </remarks>
public static class Mpu5RomTags
{
    public const ushort PicIdTagWord = 0x1902;

    /// <summary>A record's tag long word; a hit needs both the tag word and this.</summary>
    public const uint PicIdTagLong = 0x437C9120;

    /// <summary>The address of the word a chain's first page starts with.</summary>
    private const int MagicAddress = 0x140;

    /// <summary>A chain is short; the bound only stops a corrupt next offset from walking the whole image.</summary>
    private const int MaxRecords = 20_000;

    /// <summary>
    /// The four-character picture ID the image's tag chain names, or <c>null</c> when there is no
    /// such record or its value lies outside the image.
    /// </summary>
    public static string? FindPicId(ReadOnlySpan<byte> image)
    {
        var at = FindValue(image, PicIdTagWord, PicIdTagLong);
        // The value needs four bytes inside the image, since an out-of-line offset can point
        // anywhere.
        if (at < 0 || at + 4 > image.Length)
        {
            return null;
        }
        Span<char> id = stackalloc char[4];
        for (var i = 0; i < 4; i++)
        {
            // Each byte becomes one char of the same code.
            id[i] = (char)image[at + i];
        }
        return new string(id);
    }

    /// <summary>
    /// Whether the image carries the <c>OLD </c> marker followed, within a hundred bytes, by
    /// compares at two points that differ from the one before.
    /// </summary>
    public static bool HasMfmePicCode(ReadOnlySpan<byte> image)
    {
        var old = image.IndexOf("OLD "u8);
        if (old < 0)
        {
            return false;
        }

        // The outer loop advances once before searching, so the first byte looked at is the one
        // right after the marker.
        var at = old + 3;
        // The hundred-byte budget is shared by both searches, not reset per compare, so both
        // compares must lie within a hundred skipped bytes after the marker.
        var gap = 0;
        var matched = 0;
        var last = (hi: (byte)0, lo: (byte)0);

        while (matched < 2)
        {
            at++;
            while (gap < 100 && at + 1 < image.Length && !IsCompare(image, at))
            {
                at++;
                gap++;
            }
            if (at + 1 >= image.Length)
            {
                return false;
            }

            var point = (hi: image[at], lo: image[at + 1]);
            // A compare counts only when its two bytes differ from the previous compare's; the
            // first always counts, since (0, 0) is never a compare.
            matched = point != last ? matched + 1 : matched;
            last = point;
        }

        // The loop can also stop once the budget is spent, on bytes that are not a compare, so
        // this check rejects that case.
        return gap < 100 && IsCompare(image, at);
    }

    /// <summary>A compare: the byte 0xB0 followed by 0x92, 0x94 or 0x95.</summary>
    private static bool IsCompare(ReadOnlySpan<byte> image, int at) =>
        image[at] == 0xb0 && (image[at + 1] == 0x92 || image[at + 1] == 0x94 || image[at + 1] == 0x95);

    /// <summary>
    /// The offset of the value of the record tagged <paramref name="tagWord"/>/<paramref name="tagLong"/>,
    /// walked from every 256-byte page that starts with the word at the magic address. -1 when the
    /// image carries no such record.
    /// </summary>
    public static int FindValue(ReadOnlySpan<byte> image, ushort tagWord, uint tagLong)
    {
        // The image must hold the whole 4-byte word at the magic address.
        if (image.Length < MagicAddress + 4)
        {
            return -1;
        }

        var first = BinaryPrimitives.ReadUInt32BigEndian(image[MagicAddress..]);
        // Pages are tried from 0x100, so page 0 never starts a chain; each needs room for one
        // 16-byte header.
        for (var start = 0x100; start + 16 <= image.Length; start += 0x100)
        {
            if (BinaryPrimitives.ReadUInt32BigEndian(image[start..]) != first)
            {
                continue;
            }
            // The first page whose chain holds the record wins; later pages are not searched.
            var value = Walk(image, start, tagWord, tagLong);
            if (value >= 0)
            {
                return value;
            }
        }
        return -1;
    }

    /// <summary>
    /// Walks one chain from <paramref name="start"/>: a matching record's value is inline after its
    /// header, or, when the flag byte's top bit is set, at the offset the record gives. -1 when the
    /// chain ends without a match.
    /// </summary>
    private static int Walk(ReadOnlySpan<byte> image, int start, ushort tagWord, uint tagLong)
    {
        // A long, so adding a large next offset cannot overflow before the bounds test.
        long at = start;
        // The 16-byte bound covers every header read, up to record + 15, and MaxRecords stops
        // offsets that cycle.
        for (var hops = 0; hops < MaxRecords && at >= 0 && at + 16 <= image.Length; hops++)
        {
            var record = (int)at;
            // A zero tag word marks the end of the chain.
            if (BinaryPrimitives.ReadUInt16BigEndian(image[record..]) == 0)
            {
                return -1;
            }
            if (BinaryPrimitives.ReadUInt16BigEndian(image[record..]) == tagWord
                && BinaryPrimitives.ReadUInt32BigEndian(image[(record + 2)..]) == tagLong)
            {
                // With the top bit set, the offset is relative to the record, so a record at 0x200
                // giving 0x40 points at 0x240; callers must bounds-check it.
                return (image[record + 7] & 0x80) == 0
                    ? record + 12
                    : record + BinaryPrimitives.ReadInt32BigEndian(image[(record + 12)..]);
            }
            var next = BinaryPrimitives.ReadInt32BigEndian(image[(record + 8)..]);
            // A zero or negative next offset would revisit or back up, so it ends the chain.
            if (next <= 0)
            {
                return -1;
            }
            at += next;
        }
        return -1;
    }
}
