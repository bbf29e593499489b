namespace Sellaren.Layout.Boards.Mpu6;

/// <summary>How an MPU6 dump holds its program: as the image, byte-swapped, or as the whole flash around it.</summary>
public enum Mpu6DumpForm
{
    /// <summary>The program image as the CPU reads it.</summary>
    Image,

    /// <summary>The image with each pair of bytes swapped.</summary>
    ByteSwapped,

    /// <summary>The whole flash, the image at its base.</summary>
    WholeFlash,

    /// <summary>The whole flash, byte-swapped.</summary>
    WholeFlashByteSwapped,
}
