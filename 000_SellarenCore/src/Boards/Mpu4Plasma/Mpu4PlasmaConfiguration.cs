namespace Sellaren.Core.Boards.Mpu4Plasma;

/// <summary>What an MPU4 plasma card is built with: its program image.</summary>
public sealed record Mpu4PlasmaConfiguration
{
    public required byte[] ProgramRom { get; init; }
}
