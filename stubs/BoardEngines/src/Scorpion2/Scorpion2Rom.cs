// Stand-in for the Scorpion 2 program ROM's P5 scramble: nothing in this tree describes the board's
// data-line scramble, so Descramble hands the image back as it is and LooksScrambled is true only
// when that reading scores better, which it never does; callers take their plain-ROM path. The
// image joining and the vector reading are the board's plain rules.
namespace Sellaren.Core.Boards.Scorpion2;

/// <summary>The Scorpion 2 program image: its files joined, its 6809 vectors, and how plausible they are.</summary>
public static class Scorpion2Rom
{
    /// <summary>The program files joined in address order into one image at the top of the address space.</summary>
    public static byte[] BuildImage(IReadOnlyList<byte[]> files)
    {
        ArgumentNullException.ThrowIfNull(files);
        return [.. files.SelectMany(f => f)];
    }

    /// <summary>One image, as it is.</summary>
    public static byte[] BuildImage(byte[] image) => BuildImage([image]);

    /// <summary>The image read through the board's scramble; see the note at the top of this file.</summary>
    public static byte[] Descramble(byte[] image) => (byte[])image.Clone();

    /// <summary>Whether the image reads better descrambled than as it is.</summary>
    public static bool LooksScrambled(byte[] image) => Plausibility(Descramble(image)) > Plausibility(image);

    /// <summary>The reset vector, read most significant byte first from the image's last two bytes.</summary>
    public static int ResetVector(byte[] image) => image.Length < 2 ? 0 : image[^2] << 8 | image[^1];

    /// <summary>
    /// How plausible the image's seven 6809 vectors are: 100 for each that lands inside the image
    /// as it is mapped at the top of the 64K space, so 700 at most.
    /// </summary>
    public static int Plausibility(byte[] image)
    {
        ArgumentNullException.ThrowIfNull(image);
        if (image.Length < 14) return 0;
        var base_ = 0x10000 - Math.Min(image.Length, 0x10000);
        var score = 0;
        for (var v = 0; v < 7; v++)
        {
            var at = image.Length - 14 + 2 * v;
            var vector = image[at] << 8 | image[at + 1];
            if (vector >= base_ && vector < 0xFFF0) score += 100;
        }
        return score;
    }
}
