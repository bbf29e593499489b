namespace Sellaren.Core.Soak;

/// <summary>A multi-seed return-to-player run so far: spins across every seed, and a line saying where it is.</summary>
public sealed record AccurateRtpProgress(long AggregateSpins, long AggregateTargetSpins, string Detail);
