namespace Sellaren.WinUI;

/// <summary>
/// Folds payout reports into coin counts. Whole-coin instruments credit their rise. Pence meters credit their
/// difference against the prior reading, with remainders carried across reports, so a run of sub-coin slides still
/// credits once the pieces add up. A meter's first reading, or a meter moving down, pins a new baseline without
/// crediting.
/// </summary>
internal sealed class PayoutCoinTally
{
    /// <summary>
    /// Coin values in the meters' ten-pence units: a pound coin is 10 units and a token coin is 2.
    /// </summary>
    public const int PoundCoinTenP = 10;
    public const int TokenCoinTenP = 2;

    /// <summary>Last observed pound coin-out instrument reading.</summary>
    private long _poundInstrumentSeen;
    /// <summary>Last observed token instrument reading.</summary>
    private long _tokenInstrumentSeen;
    /// <summary>
    /// -1 means no meter reading yet, so the first reading only sets the baseline.
    /// </summary>
    private int _cashOutSeenTenP = -1;
    private int _cashOutRemainderTenP;
    private int _tokensOutSeenTenP = -1;
    private int _tokensOutRemainderTenP;
    private long _poundCoins;
    private long _tokenCoins;

    public long PoundCoins => _poundCoins;

    public long TokenCoins => _tokenCoins;

    /// <summary>
    /// Folds one payout report. The pound instrument is used when present, otherwise the pound pence meter;
    /// the token instrument and token meter are handled the same way.
    /// </summary>
    public void Observe(long? poundInstrumentCoins, int? cashOutTenP, long? tokenInstrumentCoins, int? tokensOutTenP)
    {
        // While an instrument is reported, the matching meter state is left as it was, so its next
        // reading counts from its last one.
        if (poundInstrumentCoins is { } pound)
            FoldInstrument(pound, ref _poundInstrumentSeen, ref _poundCoins);
        else
            FoldPayoutSlide(cashOutTenP, PoundCoinTenP, ref _cashOutSeenTenP, ref _cashOutRemainderTenP, ref _poundCoins);

        if (tokenInstrumentCoins is { } tokens)
            FoldInstrument(tokens, ref _tokenInstrumentSeen, ref _tokenCoins);
        else
            FoldPayoutSlide(tokensOutTenP, TokenCoinTenP, ref _tokensOutSeenTenP, ref _tokensOutRemainderTenP, ref _tokenCoins);
    }

    /// <summary>
    /// Credits any rise of a whole-coin instrument; a fall only moves the baseline.
    /// </summary>
    private static void FoldInstrument(long counter, ref long seen, ref long total)
    {
        // The instrument baseline starts at zero, so the first instrument reading is credited in
        // full.
        if (counter > seen)
            total += counter - seen;

        // The baseline follows a fall too, so later rises count from the lower reading.
        seen = counter;
    }

    /// <summary>
    /// Credits the meter's rise since the prior reading in whole coins and carries the remainder; the first
    /// reading, or a fall, pins the baseline without crediting.
    /// </summary>
    private static void FoldPayoutSlide(int? meterTenP, int coinTenP, ref int seen, ref int remainder, ref long total)
    {
        if (meterTenP is not { } meter)
            return;

        if (seen < 0 || meter < seen)
        {
            seen = meter;
            // A partial coin from before a reset is dropped rather than joined to the new run.
            remainder = 0;
            return;
        }

        // With token coins (2 units) and readings 10, 13, 14: 10 sets the baseline; 13 credits 1
        // and carries 1; 14 credits 1 and carries 0.
        remainder += meter - seen;
        seen = meter;
        total += remainder / coinTenP;
        remainder %= coinTenP;
    }
}
