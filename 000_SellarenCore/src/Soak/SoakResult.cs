namespace Sellaren.Core.Soak;

/// <summary>
/// How one soak run ended: the totals (stake in pence; wagered, won and drift
/// in ten-pence units), its verdict and what led to it.
/// </summary>
public sealed record SoakResult
{
    /// <summary>The ROM's SHA-256, naming what was soaked.</summary>
    public string RomSha { get; init; } = string.Empty;
    /// <summary>The seed the punter's choices were drawn from.</summary>
    public ulong Seed { get; init; }
    public int Spins { get; init; }
    public int TargetSpins { get; init; }
    public string PriceLabel { get; init; } = string.Empty;
    public long StakePence { get; init; }
    public long WageredTenP { get; init; }
    public long WinningsTenP { get; init; }
    public double RtpPercent { get; init; }
    public int TargetPercent { get; init; }
    public long DriftTenP { get; init; }
    public long DriftMinTenP { get; init; }
    public long DriftMaxTenP { get; init; }
    /// <summary>Whether the winnings meter never moved, so the run says nothing of the return.</summary>
    public bool WinningsStuck { get; init; }
    public SoakOutcome Outcome { get; init; }
    public IReadOnlyList<string> Failures { get; init; } = [];
    public IReadOnlyList<string> Warnings { get; init; } = [];
}
