namespace Sellaren.Core.Boards.Sys5;

/// <summary>How System 5 ROM files make the board's program image.</summary>
public static class Sys5Rom
{
    /// <summary>The program image: its banks in even and odd pairs, each pair interleaved.</summary>
    public static byte[] BuildImage(IReadOnlyList<byte[]> banks) => RomImages.InterleavePairs(banks);
}
