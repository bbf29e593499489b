using Sellaren.Core.Boards.BlackBox;

namespace Sellaren.Layout.Boards.BlackBox;

/// <summary>A BLACKBOX board's 8K program window, and how to find it in a set's image.</summary>
/// <remarks>The orientation is per set: the 2K ROMs may be stored in either order, and nothing in the
/// image says which. It is chosen by where the reset vector points.</remarks>
public static class BlackBoxRom
{
    /// <summary>The 8K window at $6000-$7FFF: the program in the given order, placed against the top
    /// of the window, with the space below it left as $FF.</summary>
    public static byte[] Image(byte[] joined, bool reversed)
    {
        ArgumentNullException.ThrowIfNull(joined);
        byte[] ordered = reversed ? Reverse(joined) : joined;
        byte[] image = new byte[8192];
        // Space the program does not fill reads as $FF.
        Array.Fill(image, (byte)0xFF);
        int length = Math.Min(ordered.Length, image.Length);
        // Right-aligned so the program's end meets $7FFF. A 6K program starts at $6800. Beyond 8K,
        // only the last 8192 bytes are kept.
        Array.Copy(ordered, ordered.Length - length, image, image.Length - length, length);
        return image;
    }

    /// <summary>Whether the image is stored in reverse order: only when the reset vector misses the
    /// program window as given and lands in it reversed.</summary>
    public static bool ShouldReverse(byte[] joined)
    {
        ArgumentNullException.ThrowIfNull(joined);
        // When both orders or neither land in the window, the image is kept as given.
        return !ResetVectorInProgram(Image(joined, false)) && ResetVectorInProgram(Image(joined, true));
    }

    /// <summary>The image with its 2K ROMs in reverse order, the last one first.</summary>
    private static byte[] Reverse(byte[] joined)
    {
        var blocks = new List<byte>(joined.Length);
        // Starts at the last block's offset; a partial last block comes first. For 5000 bytes, the
        // blocks go in the order 4096 (904 bytes), 2048, 0.
        for (int offset = (joined.Length - 1) / 2048 * 2048; offset >= 0; offset -= 2048)
            blocks.AddRange(joined.AsSpan(offset, Math.Min(2048, joined.Length - offset)).ToArray());
        return blocks.ToArray();
    }

    private static bool ResetVectorInProgram(byte[] image)
    {
        // The reset vector sits in the last two bytes, high byte first. The 15-bit mask folds
        // $E000 onto $6000.
        int vector = ((image[8190] << 8) | image[8191]) & 0x7FFF;
        return vector >= 0x6000 && vector < 0x8000;
    }
}
