namespace Sellaren.Core.Boards.Mpu4Video;

/// <summary>How MPU4 video ROM files make the board's program image.</summary>
public static class Mpu4VideoRom
{
    /// <summary>The program image: its files in even and odd pairs, each pair interleaved.</summary>
    public static byte[] BuildImage(IReadOnlyList<byte[]> files) => RomImages.InterleavePairs(files);
}
