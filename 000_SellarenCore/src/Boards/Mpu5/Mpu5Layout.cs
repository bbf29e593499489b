namespace Sellaren.Core.Boards.Mpu5;

/// <summary>The MPU5 board's memory sizes.</summary>
public static class Mpu5Layout
{
    /// <summary>The stock board's battery RAM.</summary>
    public const int DefaultRamBytes = 64 * 1024;

    /// <summary>The battery RAM of a board with its RAM extended.</summary>
    public const int ExtendedRamBytes = 128 * 1024;
}
