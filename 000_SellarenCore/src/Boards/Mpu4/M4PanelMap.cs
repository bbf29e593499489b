namespace Sellaren.Core.Boards.Mpu4;

/// <summary>The MPU4 panel's fixed switch inputs.</summary>
public static class M4PanelMap
{
    /// <summary>The door switch: strobe 2, bit 0.</summary>
    public const int InDoor = 16;
}
