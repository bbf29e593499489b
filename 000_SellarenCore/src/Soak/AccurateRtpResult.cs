namespace Sellaren.Core.Soak;

/// <summary>
/// A return-to-player measured over several seeds: each seed's soak, the
/// mean and spread of the usable ones, the worst drift, and the verdict
/// against the target.
/// </summary>
public sealed record AccurateRtpResult
{
    /// <summary>Spins a seed needs to count.</summary>
    public const int UsableSpins = 5000;

    public IReadOnlyList<SoakResult> Seeds { get; init; } = [];
    public int TargetSpins { get; init; }
    public int TargetPercent { get; init; }
    /// <summary>How far from the target the mean may be, in percentage points, and still be on target.</summary>
    public double RtpTolerancePercent { get; init; }

    public int SeedCount => Seeds.Count;

    /// <summary>Seeds that played enough spins, saw their winnings move and returned something.</summary>
    public int UsableCount => Usable.Count();

    /// <summary>Seeds that stopped short of the target spins.</summary>
    public int StallCount => Seeds.Count(s => s.Spins < TargetSpins);

    public double? MeanRtpPercent => UsableCount == 0 ? null : Usable.Average(s => s.RtpPercent);

    /// <summary>Highest less lowest usable return, in percentage points.</summary>
    public double? SpreadRtpPercent => UsableCount == 0 ? null : Usable.Max(s => s.RtpPercent) - Usable.Min(s => s.RtpPercent);

    public long WorstDriftMinTenP => Seeds.Count == 0 ? 0 : Seeds.Min(s => s.DriftMinTenP);

    public long WorstDriftMaxTenP => Seeds.Count == 0 ? 0 : Seeds.Max(s => s.DriftMaxTenP);

    /// <summary>On target when the usable mean is within tolerance; inconclusive with fewer than two usable seeds.</summary>
    public AccurateRtpVerdict Verdict => UsableCount < 2 || MeanRtpPercent is not { } mean
        ? AccurateRtpVerdict.Inconclusive
        : Math.Abs(mean - TargetPercent) <= RtpTolerancePercent ? AccurateRtpVerdict.OnTarget : AccurateRtpVerdict.RtpMiss;

    private IEnumerable<SoakResult> Usable => Seeds.Where(s => s.Spins >= UsableSpins && !s.WinningsStuck && s.RtpPercent > 0);
}
