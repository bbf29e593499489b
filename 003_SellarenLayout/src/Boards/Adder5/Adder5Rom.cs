using System.Security.Cryptography;
using Sellaren.Core.Boards.Adder5;

namespace Sellaren.Layout.Boards.Adder5;

/// <summary>Building the window an Adder 5 program reads.</summary>
public static class Adder5Rom
{
    /// <summary>The size of the window a program's checksum is taken over.</summary>
    public const int WindowBytes = 0x0100_0000;

    /// <summary>The chips joined end to end, cut at the window's size.</summary>
    public static byte[] BuildImage(IReadOnlyList<byte[]> files)
    {
        ArgumentNullException.ThrowIfNull(files);
        // The image is capped at the window size; 0x0100_0000 is 16 MiB. With two 12 MiB chips,
        // only the first 4 MiB of the second chip is copied. Chips after the cap add nothing, and
        // an empty list gives an empty image.
        var image = new byte[Math.Min(WindowBytes, files.Sum(f => f.Length))];
        var at = 0;
        foreach (var file in files)
        {
            var count = Math.Min(file.Length, image.Length - at);
            file.AsSpan(0, count).CopyTo(image.AsSpan(at));
            at += count;
        }
        return image;
    }

    /// <summary>
    /// The image must start with "SC5 " followed by a big-endian 32-bit value from 1 to 0xFFFF.
    /// </summary>
    public static bool LooksLikeAdder5(ReadOnlySpan<byte> image) =>
        image.Length >= 8 && image[..4].SequenceEqual("SC5 "u8) &&
        ((uint)image[4] << 24 | (uint)image[5] << 16 | (uint)image[6] << 8 | image[7]) is > 0 and < 0x1_0000;
}
