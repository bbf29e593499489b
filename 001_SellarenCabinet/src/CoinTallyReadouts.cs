using System;
using Sellaren.Core.Money;

namespace Sellaren.Cabinet;

/// <summary>
/// Diagnostics readings for a cabinet with coin-tally hardware, taken from plain coin tallies:
/// <list type="bullet">
///   <item>cash meter — the coins taken in.</item>
///   <item>cash out — what the hoppers have paid out.</item>
/// </list>
/// </summary>
public sealed class CoinTallyReadouts : IBoardReadouts
{
    /// <summary>
    /// Read keeps no state, so one shared instance is enough.
    /// </summary>
    public static CoinTallyReadouts Instance { get; } = new();

    public DiagnosticsReadings Read(CabinetFrame frame)
    {
        ArgumentNullException.ThrowIfNull(frame);
        var paidPence = 0L;
        foreach (var payout in frame.Payouts)
            paidPence += payout.CoinsPaid * payout.PencePerCoin;
        // Winnings truncate to whole 10p units as well, so 59p gives 5.
        return new DiagnosticsReadings
        {
            CashMeter = TenPenceUnits(frame.CoinsInPence),
            CashOut = TenPenceUnits(paidPence),
            WinningsTenP = WinningsPence(frame, paidPence) / 10,
            TokensIn = 0,     // no token path in this emulation
            TokensOut = 0,
            TargetPercent = frame.TargetPercent ?? 0,
            LaunchExpectedReturn = frame.ExpectedReturn,
        }.WithTally(frame);
    }

    /// <summary>
    /// The winnings in pence, never below zero.
    ///
    /// When credit, stake and launch money are all known, winnings are the current stake plus
    /// credit, bank and what has been paid out, less the coins taken in and the launch money.
    /// Otherwise the paid-out figure stands in, less what was paid as change.
    /// </summary>
    public static long WinningsPence(CabinetFrame frame, long paidPence)
    {
        ArgumentNullException.ThrowIfNull(frame);
        return frame is
            {
                // This formula needs all three values; a missing bank counts as 0. Stake 100,
                // credit 250, paid 500, coins in 600 and launch 200 give 50.
                CreditPence: { } credit,
                StakedPence: { } stakedNow,
                LaunchMoneyPence: { } staked,
            }
            ? Math.Max(0, stakedNow + credit + (frame.BankPence ?? 0) + paidPence - frame.CoinsInPence - staked)
            : Math.Max(0, paidPence - frame.ChangePaidPence);
    }

    /// <summary>
    /// Truncates to whole 10p units, so 1,234p reads 123, and clamps at int.MaxValue instead of
    /// wrapping.
    /// </summary>
    private static int TenPenceUnits(long pence) => (int)Math.Min(int.MaxValue, pence / 10);
}
