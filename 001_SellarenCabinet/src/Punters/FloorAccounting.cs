using Sellaren.Core.Boards;

namespace Sellaren.Cabinet.Punters;

/// <summary>
/// A floor cabinet's own books: whether its play can be reconciled, and what a stretch of
/// play moved.
/// </summary>
public static class FloorAccounting
{
    /// <summary>The words for a program whose money is not known.</summary>
    public const string BooksUnknown = "money words not known for this program";

    /// <summary>
    /// Why this program keeps no books, in the words the cabinet's message speaks - null where
    /// it does.
    /// </summary>
    public static string? Refusal(CabinetSession session)
    {
        ArgumentNullException.ThrowIfNull(session);

        // An autoplay counts only when the session is certified for it. An existing autoplay is
        // preferred over creating one, and creation is asked with 0.
        var autoplay = session.AutoplayCertified
            ? session.Wiring.Autoplay ?? session.Wiring.CreateAutoplay?.Invoke(0)
            : null;

        if (autoplay is null)
        {
            return "there is no autoplay for this program";
        }

        return KeepsAccount(autoplay)
            ? null
            : "its autoplay keeps no money account, so its play cannot be reconciled";
    }

    /// <summary>
    /// What a stretch of the books moved: the residual of the movement against the opening
    /// credit and bank, and the unexplained pence that moved.
    /// </summary>
    public static (long Net, long Unexplained) SessionBalance(AutoplayLedger start, AutoplayLedger end)
    {
        ArgumentNullException.ThrowIfNull(start);
        ArgumentNullException.ThrowIfNull(end);

        // The counters are differences between the two ledgers. Credit and bank are the closing
        // values, and the residual is taken against the opening credit plus bank.
        var moved = new AutoplayLedger(
            end.Games - start.Games,
            end.CoinsAcceptedPence - start.CoinsAcceptedPence,
            end.StakedPence - start.StakedPence,
            end.WonPence - start.WonPence,
            end.PaidOutPence - start.PaidOutPence,
            end.UnexplainedPence - start.UnexplainedPence,
            end.CreditPence,
            end.BankPence);

        return (moved.Residual(start.CreditPence + start.BankPence), moved.UnexplainedPence);
    }

    /// <summary>
    /// Whether the autoplay keeps a money account - itself, through its registration, or as a
    /// <see cref="BoardAutoplaySeat{T}"/> over a type that keeps one.
    /// </summary>
    private static bool KeepsAccount(IAutoplay autoplay)
    {
        // An account on the autoplay itself or through its registration is enough, with no further
        // checks.
        if (autoplay is IAutoplayAccount || AutoplayAccounts.Of(autoplay) is not null)
        {
            return true;
        }

        var type = autoplay.GetType();

        // A seat qualifies only if it is an account source and its type argument implements
        // IAutoplayAccount. The type is checked, not any instance.
        return autoplay is IAutoplayAccountSource
               && type.IsGenericType
               && type.GetGenericTypeDefinition() == typeof(BoardAutoplaySeat<>)
               && typeof(IAutoplayAccount).IsAssignableFrom(type.GetGenericArguments()[0]);
    }
}
