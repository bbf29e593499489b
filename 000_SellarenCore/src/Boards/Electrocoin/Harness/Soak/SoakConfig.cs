namespace Sellaren.Core.Boards.Electrocoin.Harness.Soak;

/// <summary>How a soak is run: how many games, how close the return must come to its target, and the seed.</summary>
public sealed record SoakConfig
{
    public int TargetSpins { get; init; } = 10_000;

    /// <summary>How far, in percentage points, the realised return may sit from the target and still pass.</summary>
    public double RtpTolerancePercent { get; init; } = 2.0;

    /// <summary>The seed the machine and its player start from; null seeds them from the clock.</summary>
    public uint? Seed { get; init; }
}
