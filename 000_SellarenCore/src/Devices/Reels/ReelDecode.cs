namespace Sellaren.Core.Devices.Reels;

/// <summary>How a reel's position is read from its coil patterns.</summary>
public enum ReelDecode
{
    /// <summary>Each pattern of the drive order is one position.</summary>
    Phase,
    /// <summary>Each pattern of the drive order is two positions, the opposed patterns the ones between.</summary>
    HalfStep,
}
