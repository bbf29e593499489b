namespace Sellaren.Core.Devices.Reels;

/// <summary>
/// Where a reel's index opto sees its tab: from position
/// <see cref="Start"/> for <see cref="Length"/> positions, reading
/// <see cref="Pattern"/> on the opto line while it does.
/// </summary>
public sealed record ReelIndexWindow(int Start, int Length, byte Pattern)
{
    /// <summary>Whether the opto sees the tab at a position of a reel with that many positions.</summary>
    public bool Covers(int position, int positionsPerRevolution)
    {
        var from = position - Start;
        var wrapped = ((from % positionsPerRevolution) + positionsPerRevolution) % positionsPerRevolution;
        return wrapped < Length;
    }
}
