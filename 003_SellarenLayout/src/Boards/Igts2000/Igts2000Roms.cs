using System.IO;

namespace Sellaren.Layout.Boards.Igts2000;

/// <summary>
/// The S2000's ROM images: the boot ROM, the game ROM, and the optional VS and VFD ROMs.
/// </summary>
public sealed record Igts2000Roms(
    byte[] Boot,
    byte[] Game,
    byte[]? Vs,
    byte[]? Vfd)
{
    /// <summary>The VS ROM's length in a joined image.</summary>
    public const int VsRomSize = 131072;

    /// <summary>The game set's joined ROM image: boot, game, VS, VFD.</summary>
    public byte[] Join()
    {
        var joined = new List<byte>();
        // The order here (boot, game, VS, VFD) must match the order in which Split takes the
        // parts.
        joined.AddRange(Boot);
        joined.AddRange(Game);
        // A missing VS or VFD adds nothing, so Split has to be told whether each part is there.
        joined.AddRange(Vs ?? []);
        joined.AddRange(Vfd ?? []);
        return [.. joined];
    }

    /// <summary>Splits a set's joined ROM image at its parts' lengths — the boot
    /// (0x80000), the game (0x200000), the VS, then the VFD ROM — when its length is
    /// the set's; refused otherwise.</summary>
    public static Igts2000Roms Split(byte[] joined, bool hasVs, int vfdLength)
    {
        ArgumentNullException.ThrowIfNull(joined);
        int vsLength = hasVs ? VsRomSize : 0;
        // With no VS and no VFD this is 0x280000 (2,621,440) bytes; adding the VS makes it
        // 2,752,512.
        int expected = 0x80000 + 0x200000 + vsLength + vfdLength;
        if (joined.Length != expected)
        {
            throw new InvalidDataException($"The layout's game ROM is {joined.Length} bytes, not the S2000 set's {expected}.");
        }

        int offset = 0;
        byte[] Take(int length)
        {
            // A range on an array copies it, so the parts do not share storage with joined.
            byte[] part = joined[offset..(offset + length)];
            offset += length;
            return part;
        }

        byte[] boot = Take(0x80000);
        byte[] game = Take(0x200000);
        // Arguments are evaluated left to right, so the VS is taken before the VFD, as Join laid
        // them out.
        return new Igts2000Roms(boot, game, hasVs ? Take(vsLength) : null, vfdLength > 0 ? Take(vfdLength) : null);
    }

    /// <summary>An image laid into its ROM space: what the image holds, the rest
    /// of its bytes not-programmed (all ones).</summary>
    public static byte[] Fit(byte[] image, int size)
    {
        ArgumentNullException.ThrowIfNull(image);
        if (image.Length == size)
        {
            // An image of the right size is returned as it is, not as a copy.
            return image;
        }

        var fitted = new byte[size];
        Array.Fill(fitted, (byte)0xFF);
        // An image longer than the space is cut to size.
        image.AsSpan(0, Math.Min(image.Length, size)).CopyTo(fitted);
        return fitted;
    }
}
