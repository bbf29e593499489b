namespace Sellaren.Core.Boards.Impact;

/// <summary>How Impact ROM files make the board's program image.</summary>
public static class ImpactRom
{
    /// <summary>The program image: the files one after another.</summary>
    public static byte[] BuildImage(IReadOnlyList<byte[]> files) => RomImages.Join(files);
}
