// Stand-in for the Scorpion 4 program analysis: nothing in this tree describes where a program keeps
// its security key table or its binary coin table, so FindSecurityKey and FindBinaryCoins find none
// and the profiler takes its "not found" path. The image joining and the 68000 vector check are the
// board's plain rules.
namespace Sellaren.Core.Boards.Scorpion4;

/// <summary>The Scorpion 4 program image: its files joined and the checks run over it.</summary>
public static class Scorpion4Rom
{
    /// <summary>The program files joined in order into one image.</summary>
    public static byte[] BuildImage(IReadOnlyList<byte[]> files)
    {
        ArgumentNullException.ThrowIfNull(files);
        return [.. files.SelectMany(f => f)];
    }

    /// <summary>
    /// Whether the image opens like a 68000 program: an even stack pointer and an even reset
    /// address that lands inside the image.
    /// </summary>
    public static bool LooksLikeScorpion4(ReadOnlySpan<byte> image)
    {
        if (image.Length < 8) return false;
        var stack = (uint)(image[0] << 24 | image[1] << 16 | image[2] << 8 | image[3]);
        var reset = (uint)(image[4] << 24 | image[5] << 16 | image[6] << 8 | image[7]);
        return stack % 2 == 0 && stack != 0 && reset % 2 == 0 && reset >= 8 && reset < image.Length;
    }

    /// <summary>The security key table in a program; see the note at the top of this file.</summary>
    public static Scorpion4SecurityKey? FindSecurityKey(byte[] image) => null;

    /// <summary>The binary coin table in a program; see the note at the top of this file.</summary>
    public static IReadOnlyList<Scorpion4BinaryCoin>? FindBinaryCoins(byte[] image) => null;
}
