namespace Sellaren.Core.Boards.Marian;

/// <summary>
/// How a Marian game's ROM files make the board's program: the low chip (ic5) at <c>$0000</c>, where
/// the CPU starts, and the next (ic4) at <c>$2000</c>, each in an 8 KB slot.
/// </summary>
public static class MarianRom
{
    /// <summary>The bytes each chip's slot spans.</summary>
    public const int SlotBytes = 8192;

    /// <summary>
    /// The program image: each file at the start of its slot, in order, the gap after a short chip
    /// left blank (<c>0xFF</c>); empty files at the end add nothing.
    /// </summary>
    public static byte[] Image(IReadOnlyList<byte[]> files)
    {
        ArgumentNullException.ThrowIfNull(files);
        var used = files.Count;
        while (used > 0 && files[used - 1].Length == 0) used--;
        if (used == 0) return [];
        var image = new byte[(used - 1) * SlotBytes + Math.Min(files[used - 1].Length, SlotBytes)];
        image.AsSpan().Fill(0xFF);
        for (var i = 0; i < used; i++)
            files[i].AsSpan(0, Math.Min(files[i].Length, SlotBytes)).CopyTo(image.AsSpan(i * SlotBytes));
        return image;
    }

    /// <summary>
    /// Which of a set's chips is the low one: the first whose code starts with the reset jump, else
    /// the first named as ic5, else the first.
    /// </summary>
    public static int LowIndex(IReadOnlyList<string> names, IReadOnlyList<byte[]> chips)
    {
        ArgumentNullException.ThrowIfNull(names);
        ArgumentNullException.ThrowIfNull(chips);
        for (var i = 0; i < chips.Count; i++)
            if (StartsWithResetVector(chips[i])) return i;
        for (var i = 0; i < names.Count && i < chips.Count; i++)
            if (names[i].Contains("ic5", StringComparison.OrdinalIgnoreCase)) return i;
        return 0;
    }

    /// <summary>
    /// Whether <paramref name="image"/> starts as code the CPU runs from reset: a jump (<c>JP nn</c>,
    /// <c>$C3</c>), after an optional <c>DI</c> (<c>$F3</c>), to an address inside the image.
    /// </summary>
    public static bool StartsWithResetVector(ReadOnlySpan<byte> image)
    {
        var at = image.Length > 0 && image[0] == 0xF3 ? 1 : 0;
        if (image.Length < at + 3 || image[at] != 0xC3) return false;
        var target = image[at + 1] | image[at + 2] << 8;
        return target > at && target < image.Length;
    }
}
