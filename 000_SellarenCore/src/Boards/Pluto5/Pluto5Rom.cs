namespace Sellaren.Core.Boards.Pluto5;

/// <summary>How Pluto 5 ROM files make the board's program image.</summary>
public static class Pluto5Rom
{
    /// <summary>The program image: the even and odd ROMs interleaved, or the even ROM alone where there is no odd one.</summary>
    public static byte[] BuildImage(byte[] even, byte[]? odd)
        => odd is null ? (byte[])even.Clone() : RomImages.Interleave(even, odd);
}
