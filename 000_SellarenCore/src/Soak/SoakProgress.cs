namespace Sellaren.Core.Soak;

/// <summary>
/// A soak run so far. Stake is in pence; wagered, won and drift are in
/// ten-pence units, as the machine's meters count them.
/// </summary>
public sealed record SoakProgress
{
    public int Spins { get; init; }
    public int TargetSpins { get; init; }
    /// <summary>The price of play as the machine shows it.</summary>
    public string PriceLabel { get; init; } = string.Empty;
    public long StakePence { get; init; }
    public long WageredTenP { get; init; }
    public long WinningsTenP { get; init; }
    /// <summary>Won as a percentage of wagered.</summary>
    public double RtpPercent { get; init; }
    public int TargetPercent { get; init; }
    /// <summary>Seconds still to go; zero or less while there is no estimate.</summary>
    public double EtaSeconds { get; init; }
    /// <summary>Expected winnings at the target less actual winnings, now and at its lowest and highest.</summary>
    public long DriftTenP { get; init; }
    public long DriftMinTenP { get; init; }
    public long DriftMaxTenP { get; init; }
}
