namespace Sellaren.WinUI;

/// <summary>
/// Per-snapshot play stats — games played and cash won — live plus seeded baselines.
/// </summary>
internal sealed class SnapshotStats
{
    /// <summary>
    /// WinningsTenP is in tenths of a penny, but the seed and baseline fields are whole pence. So
    /// 12p is 12 in WinningsSeedPence but 120 in WinningsTenP.
    /// </summary>
    public int GamesPlayed { get; set; }

    /// <summary>
    /// Winnings in tenths of a penny.
    /// </summary>
    public long WinningsTenP { get; set; }

    /// <summary>
    /// True once live values have been captured or the seeds have been applied; lets callers
    /// distinguish "no stats yet" from "stats present but happen to be zero".
    /// </summary>
    public bool LiveSeeded { get; set; }

    /// <summary>
    /// Wagered baseline in integer pence, frozen at snapshot load time.
    /// </summary>
    public long WageredSeedPence { get; set; }

    /// <summary>
    /// Winnings baseline, frozen at snapshot load time.
    /// </summary>
    public long WinningsSeedPence { get; set; }

    /// <summary>
    /// Signed Wagered session baseline in integer pence.
    /// </summary>
    public long WageredSessBasePence { get; set; }

    /// <summary>
    /// Signed Winnings session baseline in integer pence. See
    /// <see cref="WageredSessBasePence"/>.
    /// </summary>
    public long WinningsSessBasePence { get; set; }

    /// <summary>
    /// Expected staked amount in integer pence, captured for the session baseline.
    /// Paired with <see cref="ExpectedSessBaseStakePercentPence"/>.
    /// </summary>
    public long ExpectedSessBaseStakedPence { get; set; }

    /// <summary>
    /// Expected stake-percentage value in integer pence, captured for the session baseline.
    /// Paired with <see cref="ExpectedSessBaseStakedPence"/>.
    /// </summary>
    public long ExpectedSessBaseStakePercentPence { get; set; }

    /// <summary>
    /// Live drift extremes for the life and session totals; null when nothing was observed.
    /// </summary>
    public long? LiveMaxDriftLife { get; set; }
    /// <summary>
    /// The live extremes are long while the extremes below are int; the two sets are not
    /// interchangeable.
    /// </summary>
    public long? LiveMinDriftLife { get; set; }
    public long? LiveMaxDriftSess { get; set; }
    public long? LiveMinDriftSess { get; set; }

    /// <summary>
    /// True once the meter baselines below have been set.
    /// </summary>
    public bool MeterBaselinesSet { get; set; }

    /// <summary>
    /// Cash-in meter baseline as an integer count. Live cash-in = current − this baseline.
    /// </summary>
    public int? CashInBaseline { get; set; }

    /// <summary>Cash-out meter baseline as an integer count; see <see cref="CashInBaseline"/>.</summary>
    public int? CashOutBaseline { get; set; }

    /// <summary>Tokens-in meter baseline as an integer count; see <see cref="CashInBaseline"/>.</summary>
    public int? TokensInBaseline { get; set; }

    /// <summary>Tokens-out meter baseline as an integer count; see <see cref="CashInBaseline"/>.</summary>
    public int? TokensOutBaseline { get; set; }

    /// <summary>
    /// Cabinet refill counter baseline; see <see cref="CashInBaseline"/>.
    /// </summary>
    public int? RefillsBaseline { get; set; }

    /// <summary>
    /// Drift extremes for the life and session totals; null when nothing was observed.
    /// </summary>
    public int? MaxDriftLife { get; set; }
    /// <summary>
    /// Max and min are set independently and are null until observed, so a null is no extreme yet,
    /// not zero.
    /// </summary>
    public int? MinDriftLife { get; set; }
    public int? MaxDriftSess { get; set; }
    public int? MinDriftSess { get; set; }

    /// <summary>
    /// These are plain setters; nothing here keeps LongestLosingStreak at or above
    /// CurrentLosingStreak.
    /// </summary>
    public int LongestLosingStreak { get; set; }

    public int CurrentLosingStreak { get; set; }

    /// <summary>
    /// Nullable, unlike LongestLosingStreak, so "never recorded" stays distinct from a streak of
    /// zero.
    /// </summary>
    public int? LongestLosingStreakEver { get; set; }
}
