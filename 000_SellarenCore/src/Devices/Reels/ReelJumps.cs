namespace Sellaren.Core.Devices.Reels;

/// <summary>What a reel does when its coils skip a phase.</summary>
public enum ReelJumps
{
    /// <summary>It stays where it is.</summary>
    Hold,
    /// <summary>It follows the shortest way to the new phase.</summary>
    Follow,
}
