using System.Globalization;

namespace Sellaren.Layout;

/// <summary>
/// Turns a ROM file's bytes into the form the rest of this library works with: a straight dump, one byte per
/// address, with a file's own gaps already filled.
/// </summary>
/// <remarks>
/// ROMs are often distributed as <b>Intel HEX</b> rather than as raw binary. HEX is <b>recognised by its content
/// rather than by extension</b>: a file that really is raw binary stays that way.
/// </remarks>
public static class RomImage
{
    /// <summary>The decoded bytes of a ROM file: binary read as it stands, Intel HEX decoded.</summary>
    public static byte[] Load(string path) => Decode(File.ReadAllBytes(path));

    /// <summary>The decoded form of bytes already in hand - what a .sellaren carries can be HEX all the same.</summary>
    public static byte[] Decode(byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);

        // Only the head has been checked. A non-ASCII byte further in decodes to '?' and fails the
        // record parse with a FormatException.
        return IsIntelHex(bytes) ? DecodeIntelHex(System.Text.Encoding.ASCII.GetString(bytes)) : bytes;
    }

    /// <summary>
    /// <see langword="true"/> only for <b>text</b> that opens with Intel HEX - after any leading whitespace, the
    /// opening colon, and then nothing but colons, whitespace and hex digits through the head.
    /// </summary>
    /// <remarks>
    /// The head is checked up to <c>4096</c> bytes in.
    /// </remarks>
    public static bool IsIntelHex(ReadOnlySpan<byte> bytes)
    {
        var start = 0;

        // An empty or all-whitespace file is not HEX, so it comes back unchanged as binary.
        while (start < bytes.Length && bytes[start] is (byte)' ' or (byte)'\r' or (byte)'\n' or (byte)'\t')
            start++;

        if (start >= bytes.Length || bytes[start] != (byte)':') return false;

        // Scanning is capped from the colon on, so a large binary is rejected cheaply on its first
        // stray byte.
        var end = Math.Min(bytes.Length, start + 4096);

        for (var i = start; i < end; i++)
        {
            var b = bytes[i];

            var isData = b is (byte)':' or (byte)'\r' or (byte)'\n' or (byte)' ' or (byte)'\t'

                         or >= (byte)'0' and <= (byte)'9'
                         or >= (byte)'A' and <= (byte)'F'
                         or >= (byte)'a' and <= (byte)'f';

            // Anything else means the file is not HEX text.
            if (!isData) return false;
        }

        return true;
    }

    /// <summary>
    /// Turns Intel HEX text into a straight dump: one byte per address, lowest first, gaps between records filled
    /// with 0xFF - what a blank EPROM reads as.
    /// </summary>
    /// <remarks>
    /// Records handled: <c>00</c> (data), <c>01</c> (end of file, which stops the read here), <c>02</c> (extended
    /// segment address, times sixteen) and <c>04</c> (extended linear address, the upper sixteen bits), which set
    /// the base of every address that follows. The start-address records (<c>03</c>/<c>05</c>) are accepted and
    /// ignored. Each line's checksum is verified - a file whose records do not add up is corrupt.
    /// </remarks>
    public static byte[] DecodeIntelHex(string text)
    {
        // Index 0 is always address 0, so data that starts higher is preceded by 0xFF padding.
        var output = new List<byte>();
        // With no extended address record, addresses reach only the first 64 KiB.
        var upper = 0L;
        var line = 0;

        // Splitting on '\n' and trimming each line accepts both LF and CRLF endings.
        foreach (var raw in text.Split('\n'))
        {
            line++;

            var record = raw.Trim();
            if (record.Length == 0) continue;

            // The colon is the start code, then the length, address, type, data and checksum follow as pairs of
            // hex characters.
            if (record[0] != ':' || record.Length < 11 || (record.Length - 1) % 2 != 0)
                throw new FormatException($"Intel HEX line {line} is malformed.");

            // The checks above leave an even number of hex characters, at least ten, so there are
            // always at least five bytes here.
            var bytes = Convert.FromHexString(record.AsSpan(1));
            var length = bytes[0];

            // Count, two address bytes, type and checksum add five, so a count of 0x10 needs 21
            // bytes.
            if (bytes.Length != length + 5)
                throw new FormatException($"Intel HEX line {line} has the wrong length.");

            // Every byte, checksum included, must sum to 0 mod 256. For example, 00 00 00 01 FF
            // sums to 0x100.
            var sum = 0;
            foreach (var b in bytes) sum += b;
            if ((sum & 0xFF) != 0)
                throw new FormatException($"Intel HEX line {line} fails its checksum.");

            var offset = (bytes[1] << 8) | bytes[2];

            switch (bytes[3])
            {
                case 0x00: // Data
                    var address = upper + offset;

                    // This is checked before padding, so a far-off address fails at once rather
                    // than growing the list until memory runs out.
                    if (address + length > Array.MaxLength)
                        throw new FormatException($"Intel HEX line {line} addresses data beyond what a ROM image can hold.");

                    while (output.Count < address + length) output.Add(0xFF);

                    // A later record at the same address overwrites an earlier one, and untouched
                    // gaps stay 0xFF.
                    for (var j = 0; j < length; j++) output[(int)(address + j)] = bytes[4 + j];

                    break;

                case 0x01: // End of file
                    // Lines after the end record are never read, even malformed ones.
                    return output.ToArray();

                case 0x02: // Extended segment - bits 4-19 of every later address
                    // Segment 0x1000 sets a base of 0x10000. This replaces any earlier base
                    // instead of adding to it.
                    upper = ((bytes[4] << 8) | bytes[5]) * 16L;
                    break;

                case 0x03: // Start segment address
                case 0x05: // Start linear address
                    break;

                case 0x04: // Extended linear - bits 16-31 of every later address
                    // A value of 0x0001 sets a base of 0x10000.
                    upper = ((long)((bytes[4] << 8) | bytes[5])) << 16;
                    break;

                default:
                    throw new FormatException(string.Create(CultureInfo.InvariantCulture,
                        $"Intel HEX line {line} has unknown record type {bytes[3]:X2}."));
            }
        }

        // A file with no end record still has its data - what was written is read, not refused.
        return output.ToArray();
    }
}
