namespace Sellaren.Core.Boards;

/// <summary>
/// The books of a player's play: games, the money it put in and staked, what the machine won and
/// paid out, what was paid by hand, and the credit and bank left on the machine.
/// </summary>
/// <param name="PaidPence">Money paid out by hand, which the machine's own books cannot
/// explain.</param>
public sealed record AutoplayLedger(
    int Games,
    long CoinsAcceptedPence,
    long StakedPence,
    long WonPence,
    long PaidOutPence,
    long PaidPence,
    long CreditPence,
    long BankPence)
{
    /// <summary>Books with nothing in them.</summary>
    public static AutoplayLedger Empty { get; } = new(0, 0, 0, 0, 0, 0, 0, 0);

    /// <summary>The pence the machine's books cannot explain: those paid by hand.</summary>
    public long UnexplainedPence => PaidPence;

    /// <summary>
    /// What is left over when the books are balanced against the opening credit and bank: what
    /// the machine holds now, less the opening balance, the money put in and won, plus the money
    /// staked and paid out. Zero when the books balance.
    /// </summary>
    public long Residual(long openingPence)
        => CreditPence + BankPence
           - (openingPence + CoinsAcceptedPence - StakedPence + WonPence - PaidOutPence - PaidPence);
}
