namespace Sellaren.Core.Boards.Mpu1;

/// <summary>
/// How an MPU1 game's ROM files make the board's cartridge. The board's 6800 reads its vectors from
/// the top of its address space, so the cartridge is mapped to end at <c>$FFFF</c>: the game's PROMs
/// first, and the mask ROM - the interpreter that runs them, and the one chip that carries the
/// vectors - assembled over them at the top.
/// </summary>
public static class Mpu1Rom
{
    /// <summary>The mask ROM: the interpreter alone.</summary>
    public const int MaskRomBytes = 2048;

    /// <summary>The most the cartridge window holds.</summary>
    public const int CartridgeBytes = 8192;

    /// <summary>
    /// The cartridge the files make, and whether an interpreter (a chip that boots) is among them.
    /// The files keep their order, save that the first one that boots moves to the top.
    /// </summary>
    public static (byte[] Cartridge, bool Interpreted) Build(IReadOnlyList<byte[]> files)
    {
        ArgumentNullException.ThrowIfNull(files);
        var interpreter = -1;
        for (var i = 0; i < files.Count && interpreter < 0; i++)
            if (Boots(files[i])) interpreter = i;
        var ordered = interpreter < 0 ? files : [.. files.Where((_, i) => i != interpreter), files[interpreter]];
        return (RomImages.Join(ordered), interpreter >= 0);
    }

    /// <summary>Whether <paramref name="image"/> is the mask ROM on its own: it boots, and it has no room for a game below the interpreter.</summary>
    public static bool IsMaskRom(ReadOnlySpan<byte> image) => image.Length <= MaskRomBytes && Boots(image);

    /// <summary>Whether <paramref name="image"/> is a whole game: one that boots, with the game's PROMs below the interpreter, and fits the cartridge.</summary>
    public static bool IsKnownWholeGame(ReadOnlySpan<byte> image)
        => image.Length > MaskRomBytes && image.Length <= CartridgeBytes && Boots(image);

    /// <summary>
    /// The triac wiring of a set known by its files. No list of sets is carried, so every set is
    /// unknown here and takes the stock wiring.
    /// </summary>
    public static Mpu1Wiring? WiringFor(IReadOnlyList<byte[]> files)
    {
        ArgumentNullException.ThrowIfNull(files);
        return null;
    }

    /// <summary>
    /// Whether a chip mapped to end at <c>$FFFF</c> boots: its reset vector, the big-endian word in
    /// its last two bytes, points back into the chip and is not blank (<c>$FFFF</c>).
    /// </summary>
    private static bool Boots(ReadOnlySpan<byte> image)
    {
        if (image.Length < 8 || image.Length > CartridgeBytes) return false;
        var reset = image[^2] << 8 | image[^1];
        return reset != 0xFFFF && reset >= 0x10000 - image.Length;
    }
}
