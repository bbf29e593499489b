namespace Sellaren.Core.Boards.Mpu4Plasma;

/// <summary>How the MPU4 plasma card's ROM files make its program image.</summary>
public static class Mpu4PlasmaRom
{
    /// <summary>The card's program image: its even and odd ROMs interleaved.</summary>
    public static byte[] BuildImage(byte[] even, byte[] odd) => RomImages.Interleave(even, odd);
}
