using Sellaren.Core.Money;

namespace Sellaren.Cabinet;

/// <summary>
/// The cold machine's own declared figures — meters, hopper levels, the streaks — gathered into one
/// value, together with the live wager and winnings figures and the pool target, and the lifetime,
/// expected-return and drift figures derived from them.
/// </summary>
public sealed record DiagnosticsReadings {
    /// <summary>Money the machine holds on the club side, pence. Null until it has been read.</summary>
    public int? ClubCreditPence { get; init; }
    /// <summary>
    /// Nullable like ClubCreditPence, so a missing reading stays distinct from zero.
    /// </summary>
    public int? ClubWinPence { get; init; }
    public int? ClubBankPence { get; init; }
    /// <summary>True when a link to the club box is expected to be open. Null on a box that hasn't
    /// declared its shape.</summary>
    public bool? BoxLinkExpected { get; init; }
    /// <summary>True when the club box link reports a fault. Null when nothing was reported.</summary>
    public bool? BoxLinkFault { get; init; }
    /// <summary>True on the tube hopper; false on the bowl hopper.</summary>
    public bool HopperIsTube { get; init; }
    /// <summary>The coin hopper's count of coins on hand, pence.</summary>
    public long HopperLevelPence { get; init; }
    /// <summary>Token hopper's count, when this board runs one beside the coin pot. Null on boards
    /// without one.</summary>
    public long? TokenHopperLevelPence { get; init; }
    /// <summary>Overflow routing — coins divert to the cashbox once the pot is full.</summary>
    public bool CoinDivertToCashbox { get; init; }
    /// <summary>Coins parked in the cashbox, pence.</summary>
    public long CashboxPence { get; init; }
    /// <summary>The longest run of losing pulls this life's tally carries.</summary>
    public int LongestLosingStreak { get; init; }
    /// <summary>How many losing pulls are behind the cabinet right now.</summary>
    public int CurrentLosingStreak { get; init; }
    /// <summary>The hardware coin-drop meter this life runs on, null until it has been seen.</summary>
    public int? CashMeter { get; init; }
    /// <summary>The hardware payout meter this life runs on, null until it has been seen.</summary>
    public int? CashOut { get; init; }
    /// <summary>Gross tokens taken by the drop meter this life, null until seen.</summary>
    public int? TokensIn { get; init; }
    /// <summary>Gross tokens paid by the payout meter this life, null until seen.</summary>
    public int? TokensOut { get; init; }
    /// <summary>The hopper-refill meter this life runs on, null until seen.</summary>
    public int? Refills { get; init; }
    /// <summary>
    /// The settings table's own key. 0 means the box hasn't declared one.
    /// </summary>
    public int SettingsKey { get; init; }
    /// <summary>The machine's stored return-to-player target, percent.</summary>
    public int TargetPercent { get; init; }

    /// <summary>The pence the machine's wager meters reported when this life launched.</summary>
    public long LiveWageredSeedPence { get; init; }

    /// <summary>The pence the machine's winnings meters reported at that same moment. Together with
    /// <see cref="LiveWageredSeedPence"/> it is the wager record this life builds on.</summary>
    public long LiveWinningsSeedPence { get; init; }

    /// <summary>How this machine's own meters resolve toward the saved lifetime total.</summary>
    public LifetimeKeeping LifetimeKeeping { get; init; }

    /// <summary>
    /// The lifetime figures at this moment: the seed plus what the meters have climbed by since launch,
    /// and the money taken and paid out by the hardware meters. Built fresh on every read.
    /// </summary>
    public LifetimeRecord LifetimeNow => new(
        LiveWageredSeedPence + WageredLaunchPence,
        LiveWinningsSeedPence + WinningsTenP * 10,
        AuditMeterMath.TotalMoneyTaken(CashMeter, TokensIn).GetValueOrDefault() * 10,
        AuditMeterMath.TotalMoneyPaidOut(CashOut, TokensOut).GetValueOrDefault() * 10);

    /// <summary>The readings with the live wager and winnings pair seeded from a saved lifetime
    /// record. Only applies when a record is given and the keeping mode is
    /// <see cref="LifetimeKeeping.BoardSeeds"/>; everything else stays as read.</summary>
    public DiagnosticsReadings SeededFrom(LifetimeRecord? saved)
    {
        // A missing record or any other keeping mode returns this same instance, not a copy.
        if (saved is null || LifetimeKeeping != LifetimeKeeping.BoardSeeds) return this;
        var (wageredPence, winningsPence) = LifetimeRecord.LaunchSeed(saved,
            LiveWageredSeedPence, LiveWinningsSeedPence);
        // Only the seed pair changes; every other reading carries over through the record copy.
        return this with
        {
            LiveWageredSeedPence = wageredPence,
            LiveWinningsSeedPence = winningsPence,
        };
    }

    /// <summary>The game's stake word, pence — the amount one pull wagered.</summary>
    public long StakePence { get; init; }
    /// <summary>The price the stake was declared at.</summary>
    public int PricePence { get; init; }

    /// <summary>True once a real money number has been read from the machine this life.</summary>
    public bool LiveMoneyKnown { get; init; } = true;

    /// <summary>The wager meter's total this life, in ten-pence units.</summary>
    public long WageredTenP { get; init; }

    /// <summary>The winnings meter's total this life, same unit.</summary>
    public long WinningsTenP { get; init; }

    /// <summary>
    /// The expected return measured at launch, when there is one. Null until it is known.
    /// </summary>
    public ExpectedReturn? LaunchExpectedReturn { get; init; }

    /// <summary>
    /// This has no initializer, so it is null unless set, including on None.
    /// </summary>
    public IReadOnlyList<DiagnosticsMeterBlock> BoardMeters { get; init; }

    /// <summary>Warnings the safety calls raised when these readings were last refreshed. Empty when
    /// nothing is wrong.</summary>
    public IReadOnlyList<string> Warnings { get; init; }

    /// <summary>False when this head couldn't reach the cash routing binding.</summary>
    public bool HasCashRouting { get; init; } = true;

    /// <summary>False when the audit meters weren't seen this life.</summary>
    public bool HasAuditMeters { get; init; } = true;

    /// <summary>Whether emptying the cashbox can run through the mechanism.</summary>
    public bool CanEmptyCashbox { get; init; } = true;

    /// <summary>The pence wagered since launch, from the stake, price and wager meter.</summary>
    public long WageredLaunchPence =>
        AuditMeterMath.WageredLaunchPence(StakePence, PricePence, WageredTenP);

    /// <summary>
    /// Folds the live tally into the stake and price. When the frame reports no staked amount the
    /// readings are returned unchanged.
    /// </summary>
    public DiagnosticsReadings WithTally(CabinetFrame frame)
    {
        // A null frame throws rather than being treated as a frame with no stake.
        ArgumentNullException.ThrowIfNull(frame);
        // A stake of zero still counts as reported; only a null stake skips the update.
        if (frame.StakedPence is { } staked)
            return this with
            {
                StakePence = staked,
                // The frame's stake price, else its last stake price, else zero.
                PricePence = frame.StakePence ?? frame.LastStakePence ?? 0,
            };
        // The previous stake and price stay as they were.
        return this;
    }

    /// <summary>
    /// What this machine expects to return over its lifetime: the pool's expectation over the seed
    /// wager plus the launch expectation, or the pool's expectation over the wager since launch when
    /// no launch expectation is known.
    /// </summary>
    public ExpectedReturn LiveExpectedLife =>
        ExpectedReturn.AtPercent(LiveWageredSeedPence, TargetPercent) +
        (LaunchExpectedReturn ?? ExpectedReturn.AtPercent(WageredLaunchPence, TargetPercent));

    /// <summary>
    /// With a launch expectation, drift is measured against lifetime winnings: the seed plus the
    /// winnings meter scaled from ten-pence units, so 30 becomes 300 pence. Otherwise the
    /// fixed-target calculation is used.
    /// </summary>
    public long LiveDriftLifePence => LaunchExpectedReturn.HasValue
        ? LiveExpectedLife.DriftPence(LiveWinningsSeedPence + WinningsTenP * 10)
        : AuditMeterMath.LiveDriftLifePence(LiveWageredSeedPence, StakePence, PricePence,
            WageredTenP, LiveWinningsSeedPence, WinningsTenP, TargetPercent);

    /// <summary>
    /// Null when there is no launch expectation and either nothing has been wagered over the
    /// lifetime or no target is stored.
    /// </summary>
    public double? LiveTargetLifePercent => LaunchExpectedReturn.HasValue
        ? LiveExpectedLife.TargetPercent
        : FixedTarget(LiveWageredSeedPence + WageredLaunchPence);

    /// <summary>
    /// The launch expectation less the session base leaves what this session alone should return.
    /// Without a launch expectation the fixed target applies, which is null on a zero wager.
    /// </summary>
    public double? LiveTargetSessionPercent(long wageredSessionPence, ExpectedReturn sessionBase) =>
        LaunchExpectedReturn is { } b
            ? (b - sessionBase).TargetPercent
            : FixedTarget(wageredSessionPence);

    /// <summary>
    /// Without a launch expectation, drift is expected winnings at the fixed target minus actual
    /// winnings. For example, 1000 wagered at 85% expects 850, so 800 won is a drift of 50.
    /// Math.Round rounds halves to even, so 250 at 85% is 212.5 and becomes 212.
    /// </summary>
    public long LiveDriftSessionPence(long wageredSessionPence, long winningsSessionPence,
        ExpectedReturn sessionBase) =>
        LaunchExpectedReturn is { } b
            ? (b - sessionBase).DriftPence(winningsSessionPence)
            : (long)Math.Round(wageredSessionPence * TargetPercent / 100.0) - winningsSessionPence;

    /// <summary>
    /// A wager or target of zero or less yields null, so an empty record shows no target rather
    /// than a figure.
    /// </summary>
    private double? FixedTarget(long wageredPence) =>
        wageredPence > 0 && TargetPercent > 0 ? TargetPercent : null;

    /// <summary>
    /// One shared all-default instance: nullable readings are null, numbers are zero, and the four
    /// flags that default to true stay true.
    /// </summary>
    public static DiagnosticsReadings None { get; } = new();
}
