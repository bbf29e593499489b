namespace Sellaren.Layout.Boards.Scorpion5;

/// <summary>
/// Joins a Scorpion 5 set's program ROMs into the image the board runs from.
/// </summary>
public static class Scorpion5Rom
{
    /// <summary>Smallest size of one pair block in the joined image.</summary>
    public const int PairBytes = 1048576;

    /// <summary>
    /// Joins the set's ROM files into the program image. The first card of each
    /// pair goes to the odd bytes of its block and the second to the even bytes.
    /// Each block is at least <see cref="PairBytes"/> and twice the largest card.
    /// A single-card set is its own image.
    /// </summary>
    public static byte[] BuildImage(IReadOnlyList<byte[]> files)
    {
        ArgumentNullException.ThrowIfNull(files);

        // A single card comes back as a copy, so changing the image never changes the caller's
        // card.
        if (files.Count == 1)
        {
            return (byte[])files[0].Clone();
        }

        // Pairs round up. Three cards make two blocks, and the last block's even bytes stay zero.
        var pairs = (files.Count + 1) / 2;
        // An empty list gives an empty image instead of letting Max throw on no elements.
        var block = files.Count == 0 ? 0 : files.Max(f => f.Length);
        // Cards of 0x80000 bytes give a stride of 0x100000, and cards of 0x180000 give 0x300000.
        var stride = Math.Max(PairBytes, 2 * block);
        var image = new byte[pairs * stride];
        for (var index = 0; index < files.Count; index++)
        {
            // Card 0 starts at byte 1, card 1 at byte 0, card 2 at stride + 1 and card 3 at
            // stride.
            var offset = stride * (index / 2) + ((index ^ 1) & 1);
            var file = files[index];
            // A card shorter than the largest fills only the front of its lanes, and the rest
            // stays zero.
            for (var at = 0; at < file.Length && offset + 2 * at < image.Length; at++)
            {
                image[offset + 2 * at] = file[at];
            }
        }

        return image;
    }

    /// <summary>
    /// What is wrong with posting these bytes as a Scorpion 5 program, or null
    /// when they look like one. The bytes look like a program when the address
    /// at bytes 4 to 7 is even and lies inside the file, and when the file
    /// either starts with "SC5 " or that address is at least 0x400.
    /// </summary>
    public static string? ProgramProblem(ReadOnlySpan<byte> image)
    {
        if (image.Length >= 8)
        {
            // Bytes 00 00 04 00 read as 0x400.
            var initialSp = ((uint)image[4] << 24) | ((uint)image[5] << 16) | ((uint)image[6] << 8) | image[7];
            var cipheredHalf = image[..4].SequenceEqual("SC5 "u8);
            if (initialSp % 2 == 0 && initialSp < image.Length && (cipheredHalf || initialSp >= 0x400))
            {
                return null;
            }
        }

        // The sound header is checked before the half-pair prefixes.
        var sound = BfmSoundRom.Title(image);
        if (sound is not null)
        {
            return $"it is a sound ROM (its header reads \"{sound}\"), not the program: {CueProgramSource}.";
        }

        if (image.Length >= 2 && image[0] == (byte)'S' && image[1] == (byte)'5')
        {
            return "it is one half of a program pair (it starts \"S5\", the even bytes of the \"SC5 \" " +
                $"header), so the other half is missing: {CueProgramSource}.";
        }

        if (image.Length >= 2 && image[0] == (byte)'C' && image[1] == (byte)' ')
        {
            return "it is one half of a program pair (it starts \"C \", the odd bytes of the \"SC5 \" " +
                $"header), so the other half is missing: {CueProgramSource}.";
        }

        return "it does not start like a Scorpion 5 program (no reset address inside the file at bytes 4 to 7); " +
            $"it may be a sound ROM or one half of a program pair: {CueProgramSource}.";
    }

    /// <summary>
    /// The sound ROMs' joined image: every card in the order given. Null for an
    /// empty card list.
    /// </summary>
    public static byte[]? BuildSoundImage(IReadOnlyList<byte[]> files)
    {
        ArgumentNullException.ThrowIfNull(files);
        return files.Count == 0 ? null : files.SelectMany(f => f).ToArray();
    }

    private const string CueProgramSource =
        "a Scorpion 5 program is the game's two program ROMs (the .LO and .HI pair a set's .gam names on its ROM " +
        "lines) joined into one file, the .HI on the even bytes; open the set's .gam instead, or join the pair";
}
