namespace Sellaren.Core.Boards.Mpu5;

/// <summary>How MPU5 ROM files make the board's program image.</summary>
public static class Mpu5Rom
{
    /// <summary>The program image: its files in even and odd pairs, each pair interleaved.</summary>
    public static byte[] BuildImage(IReadOnlyList<byte[]> files) => RomImages.InterleavePairs(files);
}
