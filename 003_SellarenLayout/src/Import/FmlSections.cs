using System.Buffers.Binary;

namespace Sellaren.Layout.Import;

/// <summary>
/// The layout's numbered configuration sections: each is a four-byte number, a four-byte length and that many bytes.
/// </summary>
/// <remarks>
/// <para>
/// A word no greater than the previous section's number is instead the length of a further value of that section, which
/// follows it directly.
/// </para>
/// <para>
/// Reading stops at the end-of-data marker <c>0xFFFFFFFF</c>.
/// </para>
/// </remarks>
public sealed class FmlSections
{
    /// <summary>
    /// Each number maps to its values in file order; the first is the value that followed the
    /// header.
    /// </summary>
    private readonly Dictionary<uint, List<byte[]>> _sections;

    private FmlSections(Dictionary<uint, List<byte[]>> sections, int end, bool complete)
    {
        _sections = sections;
        End = end;
        IsComplete = complete;
    }

    /// <summary>Offset eight bytes past the start of the end-of-data marker (or where reading stopped, if none was found).</summary>
    public int End { get; }

    /// <summary>True if an end-of-data marker was found; false if reading stopped early.</summary>
    public bool IsComplete { get; }

    /// <summary>Every section number present.</summary>
    public IEnumerable<uint> Numbers => _sections.Keys;

    /// <summary>Reads every section up to the end-of-data marker, throwing if the data runs out first.</summary>
    public static FmlSections Read(ReadOnlySpan<byte> data) => Parse(data, false);

    /// <summary>Reads the whole sections the data holds, stopping without error where it runs out.</summary>
    public static FmlSections ReadHead(ReadOnlySpan<byte> data) => Parse(data, true);

    private static FmlSections Parse(ReadOnlySpan<byte> data, bool head)
    {
        var sections = new Dictionary<uint, List<byte[]>>();
        int pos = 0;
        // Starting below zero means the first word is always read as a section number, never as a
        // value length.
        long last = -1;
        while (pos + 4 <= data.Length)
        {
            uint number = BinaryPrimitives.ReadUInt32LittleEndian(data[pos..]);
            if (number == 0xFFFFFFFFu)
            {
                // End counts the marker word and the word after it without checking that word
                // exists, so it can pass the data's end by four.
                return new FmlSections(sections, pos + 8, true);
            }

            // A word no greater than the last section's number is the length of a further value of that section.
            if (number <= last)
            {
                // A length above int.MaxValue throws OverflowException, not InvalidDataException.
                int len = checked((int)number);
                if (pos + 4 + len > data.Length)
                {
                    if (!head)
                    {
                        throw new InvalidDataException($"Section {last} value at {pos:X} runs past the end.");
                    }

                    // In head mode the returned position is where the unfinished entry starts, so
                    // End marks the last whole value.
                    return new FmlSections(sections, pos, false);
                }

                sections[(uint)last].Add(data.Slice(pos + 4, len).ToArray());
                pos += 4 + len;
                continue;
            }

            if (pos + 8 > data.Length)
            {
                if (!head)
                {
                    throw new InvalidDataException($"Section {number} header at {pos:X} is truncated.");
                }

                return new FmlSections(sections, pos, false);
            }

            uint header = BinaryPrimitives.ReadUInt32LittleEndian(data[(pos + 4)..]);

            // The comparison is done in long so a header above int.MaxValue cannot wrap; the
            // checked casts below then always fit.
            if (header > data.Length - pos - 8)
            {
                if (!head)
                {
                    throw new InvalidDataException($"Section {number} at {pos:X} claims {header} bytes, past the end.");
                }

                return new FmlSections(sections, pos, false);
            }

            // Header numbers strictly rise, so this never replaces an earlier section.
            sections[number] = [data.Slice(pos + 8, checked((int)header)).ToArray()];
            last = number;
            pos += 8 + checked((int)header);
        }

        if (!head)
        {
            throw new InvalidDataException("The layout's configuration sections have no end marker.");
        }

        return new FmlSections(sections, pos, false);
    }

    /// <summary>The first occurrence of a section, or null if it is absent.</summary>
    public byte[]? Get(uint number)
    {
        // Further values of a section are kept but not returned here.
        return _sections.TryGetValue(number, out var occurrences) ? occurrences[0] : null;
    }

    /// <summary>
    /// The first four bytes, read little-endian; null if the section is absent or shorter than four
    /// bytes.
    /// </summary>
    public int? Int(uint number)
    {
        byte[]? data = Get(number);
        return data is { Length: >= 4 } ? BinaryPrimitives.ReadInt32LittleEndian(data) : null;
    }

    public string? Text(uint number)
    {
        byte[]? data = Get(number);
        if (data is null)
        {
            return null;
        }

        // The text runs to the first zero byte, or to the end of the section.
        int terminator = Array.IndexOf(data, (byte)0);
        return GamFile.Latin1(data.AsSpan(0, terminator < 0 ? data.Length : terminator));
    }

    /// <summary>
    /// Section 5's first 72 bytes, or null if the section is shorter or its second byte is zero.
    /// </summary>
    public byte[]? Characteriser
    {
        get
        {
            byte[]? data = Get(5);
            // A zero second byte counts as no characteriser.
            if (data is not { Length: >= 72 } || data[1] == 0)
            {
                return null;
            }

            return data[..72];
        }
    }

    /// <summary>
    /// Section 20, the reel-lamp window's origin: the x and y of its first two words.
    /// </summary>
    public (int X, int Y)? ReelLampOrigin
    {
        get
        {
            byte[]? data = Get(20);
            return data is { Length: >= 8 } ? (BinaryPrimitives.ReadInt32LittleEndian(data), BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(4))) : null;
        }
    }

    /// <summary>
    /// Splits section 4's text into the game name and the author: they are separated by three spaces, or else by
    /// <c>" by "</c>; with neither, the whole text is the name.
    /// </summary>
    public static (string Name, string? Author) SplitGameName(string field)
    {
        ArgumentNullException.ThrowIfNull(field);
        string trimmed = field.Trim();
        // Three spaces take priority. For example, "Reels   Someone" gives ("Reels", "Someone"),
        // and "Reels BY Someone" gives the same through the case-insensitive " by ".
        int trio = trimmed.IndexOf("   ", StringComparison.Ordinal);
        if (trio < 0)
        {
            // No three-space separator: the name, " by ", the author; otherwise just the name.
            int by = trimmed.IndexOf(" by ", StringComparison.OrdinalIgnoreCase);
            // The " by " split needs text on both sides; otherwise the whole trimmed text is the
            // name.
            return by > 0 && by + 4 < trimmed.Length
                ? (trimmed[..by].Trim(), trimmed[(by + 4)..].Trim())
                : (trimmed, null);
        }

        string author = trimmed[trio..].Trim();
        return (trimmed[..trio].Trim(), author.Length == 0 ? null : author);
    }
}
