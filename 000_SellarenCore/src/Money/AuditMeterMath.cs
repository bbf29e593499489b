namespace Sellaren.Core.Money;

/// <summary>
/// The sums an audit reads off a machine's meters: money taken and paid out,
/// profit, percentage paid out, and how far winnings have drifted from the
/// target percentage. A meter the machine does not have reads null.
/// </summary>
public static class AuditMeterMath
{
    /// <summary>Cash in plus tokens in; null only when neither meter is known.</summary>
    public static int? TotalMoneyTaken(int? cashIn, int? tokensIn) => SumKnown(cashIn, tokensIn);

    /// <summary>Cash out plus tokens out; null only when neither meter is known.</summary>
    public static int? TotalMoneyPaidOut(int? cashOut, int? tokensOut) => SumKnown(cashOut, tokensOut);

    /// <summary>What the machine kept: taken less paid out, null unless both are known.</summary>
    public static int? ProfitAndLoss(int? taken, int? paidOut) => taken - paidOut;

    /// <summary>Paid out as a percentage of taken; null unless both are known and something was taken.</summary>
    public static double? PercentagePaidOut(int? paidOut, int? taken)
        => paidOut is { } paid && taken is > 0 ? paid * 100.0 / taken.Value : null;

    /// <summary>
    /// The pence staked since launch: the wager meter counts ten-pence units of
    /// the declared price, so each unit is scaled by the stake over the price.
    /// With no price or stake the meter is taken as it reads.
    /// </summary>
    public static long WageredLaunchPence(long stakePence, int pricePence, long wageredTenP)
    {
        var metered = wageredTenP * 10;
        return pricePence > 0 && stakePence > 0
            ? (long)Math.Round(metered * (double)stakePence / pricePence)
            : metered;
    }

    /// <summary>
    /// Lifetime drift: what the lifetime wager should have paid back at the
    /// target percentage, less what was won. Positive when the machine kept more
    /// than its percentage.
    /// </summary>
    public static long LiveDriftLifePence(
        long wageredSeedPence, long stakePence, int pricePence, long wageredTenP,
        long winningsSeedPence, long winningsTenP, int targetPercent)
    {
        var wagered = wageredSeedPence + WageredLaunchPence(stakePence, pricePence, wageredTenP);
        var won = winningsSeedPence + winningsTenP * 10;
        return (long)Math.Round(wagered * targetPercent / 100.0) - won;
    }

    private static int? SumKnown(int? a, int? b) => a is null && b is null ? null : a.GetValueOrDefault() + b.GetValueOrDefault();
}
