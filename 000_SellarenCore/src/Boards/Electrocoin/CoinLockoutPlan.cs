namespace Sellaren.Core.Boards.Electrocoin;

/// <summary>
/// A game that locks its coin mech out once the credit reaches a limit: the cell the credit is
/// kept in and the limit.
/// </summary>
/// <param name="CreditCell">The RAM cell holding the credit.</param>
/// <param name="MaxCredit">The credit at or above which coins are refused.</param>
public sealed record CoinLockoutPlan(ushort CreditCell, int MaxCredit)
{
    /// <summary>Whether a credit of <paramref name="credit"/> locks the mech out.</summary>
    public bool LocksOut(int credit) => credit >= MaxCredit;
}
