namespace Sellaren.Cabinet;

/// <summary>
/// A reading of the payout slide: the coins paid out in cash and in tokens, whether the payout is paced,
/// and where each kind of coin comes from.
/// </summary>
public sealed record PayoutSlideReading(
    long CashCoins,
    long TokenCoins,
    bool Paced,
    string CashSource,
    string TokenSource);
