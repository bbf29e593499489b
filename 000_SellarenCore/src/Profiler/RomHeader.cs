using System.Text;

namespace Sellaren.Core.Profiler;

/// <summary>
/// What a game ROM's header says about it: the identity block (the tag <c>ELC</c> and the game's
/// id, letters, digits and dashes, up to <see cref="MaxIdLength"/> of them) and a build stamp (the
/// printable text the block is followed by), found in the first <see cref="HeaderBytes"/> bytes.
/// </summary>
/// <param name="ElcId">The game's id, or null where the header carries no identity block.</param>
/// <param name="BuildStamp">The build stamp after the id, or null.</param>
public sealed record RomHeader(string? ElcId, string? BuildStamp)
{
    /// <summary>How far into the ROM the header is searched.</summary>
    public const int HeaderBytes = 512;

    /// <summary>The longest id read.</summary>
    public const int MaxIdLength = 12;

    private static readonly byte[] Tag = "ELC"u8.ToArray();

    /// <summary>The header of a ROM image.</summary>
    public static RomHeader Parse(byte[] rom)
    {
        ArgumentNullException.ThrowIfNull(rom);
        var head = rom.AsSpan(0, Math.Min(rom.Length, HeaderBytes));
        for (int at = head.IndexOf(Tag); at >= 0;)
        {
            int start = at + Tag.Length;
            int end = start;
            while (end < head.Length && end - start < MaxIdLength && IsIdByte(head[end])) end++;
            if (end > start)
            {
                string id = Encoding.ASCII.GetString(head[start..end]).TrimStart('-');
                if (id.Length > 0) return new RomHeader(id, Stamp(head[end..]));
            }
            int next = head[(at + 1)..].IndexOf(Tag);
            at = next < 0 ? -1 : at + 1 + next;
        }
        return new RomHeader(null, null);
    }

    private static bool IsIdByte(byte b) => b is (>= (byte)'0' and <= (byte)'9') or (>= (byte)'A' and <= (byte)'Z') or (byte)'-';

    private static string? Stamp(ReadOnlySpan<byte> rest)
    {
        while (!rest.IsEmpty && rest[0] == (byte)' ') rest = rest[1..];
        int length = 0;
        while (length < rest.Length && length < 32 && rest[length] is >= 0x20 and < 0x7F) length++;
        var stamp = Encoding.ASCII.GetString(rest[..length]).Trim();
        return stamp.Length > 0 ? stamp : null;
    }
}
