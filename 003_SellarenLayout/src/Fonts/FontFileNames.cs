using System.Buffers.Binary;
using System.Text;

namespace Sellaren.Layout.Fonts;

/// <summary>
/// The names a TrueType or OpenType font file gives itself, read from its <c>name</c> table: the
/// family (name 1), the style within it (name 2) and the full name (name 4).
/// </summary>
public sealed record FontFileNames(string Family, string Subfamily, string FullName)
{
    /// <summary>The names of the font file at <paramref name="path"/>, or null where it is no readable font.</summary>
    public static FontFileNames? ReadFile(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        try
        {
            using var stream = File.OpenRead(path);
            return Read(stream);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>
    /// The names of the font the stream holds (the first face of a collection), or null where the bytes
    /// are no font or carry no family name. Windows-platform Unicode names are preferred, US English first.
    /// </summary>
    public static FontFileNames? Read(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);
        using var copy = new MemoryStream();
        stream.CopyTo(copy);
        var data = copy.GetBuffer().AsSpan(0, (int)copy.Length);
        try
        {
            return Parse(data);
        }
        catch (Exception e) when (e is ArgumentOutOfRangeException or OverflowException)
        {
            // A table that points past the end of the file: no font.
            return null;
        }
    }

    private static FontFileNames? Parse(ReadOnlySpan<byte> data)
    {
        int font = 0;
        if (data.Length >= 16 && data[..4].SequenceEqual("ttcf"u8))
        {
            // A collection: the first face's offset table.
            font = checked((int)U32(data, 12));
        }

        uint version = U32(data, font);
        if (version is not (0x00010000 or 0x4F54544F or 0x74727565))
        {
            return null;   // neither TrueType ("\0\1\0\0", "true") nor CFF ("OTTO")
        }

        int tables = U16(data, font + 4);
        for (int i = 0; i < tables; i++)
        {
            int record = font + 12 + 16 * i;
            if (data.Slice(record, 4).SequenceEqual("name"u8))
            {
                return Names(data, checked((int)U32(data, record + 8)));
            }
        }

        return null;
    }

    private static FontFileNames? Names(ReadOnlySpan<byte> data, int table)
    {
        int count = U16(data, table + 2);
        int strings = table + U16(data, table + 4);
        var best = new Dictionary<int, (int Rank, string Text)>();
        for (int i = 0; i < count; i++)
        {
            int r = table + 6 + 12 * i;
            int platform = U16(data, r), encoding = U16(data, r + 2), language = U16(data, r + 4), id = U16(data, r + 6);
            if (id is not (1 or 2 or 4))
            {
                continue;
            }

            int length = U16(data, r + 8), offset = U16(data, r + 10);
            var bytes = data.Slice(strings + offset, length);
            (int rank, string? text) = platform switch
            {
                3 when encoding is 0 or 1 or 10 => (language == 0x0409 ? 0 : 1, Encoding.BigEndianUnicode.GetString(bytes)),
                0 => (2, Encoding.BigEndianUnicode.GetString(bytes)),
                1 when encoding == 0 => (language == 0 ? 3 : 4, Encoding.Latin1.GetString(bytes)),
                _ => (int.MaxValue, null),
            };
            if (text is { Length: > 0 } && (!best.TryGetValue(id, out var held) || rank < held.Rank))
            {
                best[id] = (rank, text.TrimEnd('\0'));
            }
        }

        if (!best.TryGetValue(1, out var family))
        {
            return null;
        }

        string subfamily = best.TryGetValue(2, out var style) ? style.Text : "Regular";
        string full = best.TryGetValue(4, out var name) ? name.Text : $"{family.Text} {subfamily}";
        return new FontFileNames(family.Text, subfamily, full);
    }

    private static int U16(ReadOnlySpan<byte> data, int offset) => BinaryPrimitives.ReadUInt16BigEndian(data.Slice(offset, 2));

    private static uint U32(ReadOnlySpan<byte> data, int offset) => BinaryPrimitives.ReadUInt32BigEndian(data.Slice(offset, 4));
}
