namespace Sellaren.Core.Boards;

/// <summary>
/// A player seated at a board: engaged, it plays games by itself on each <see cref="Tick"/>.
/// </summary>
public interface IAutoplay
{
    /// <summary>Whether the player is playing.</summary>
    bool IsEngaged { get; }

    /// <summary>Games played since the player was seated.</summary>
    int GamesPlayed { get; }

    /// <summary>The games count at which the player lets go by itself; null for no limit.</summary>
    int? StopAfterGames { get; set; }

    /// <summary>What the player is doing, in a few words.</summary>
    string Status { get; }

    /// <summary>Starts playing.</summary>
    void Engage();

    /// <summary>Stops playing and lets go of every control.</summary>
    void Disengage();

    /// <summary>Advances the player by one step of its play.</summary>
    void Tick();
}

/// <summary>A player that keeps the books of what it has played.</summary>
public interface IAutoplayAccount
{
    /// <summary>The books so far.</summary>
    AutoplayLedger Ledger { get; }

    /// <summary>Whether the machine's money words are known, so the books can be trusted.</summary>
    bool BooksKnown { get; }

    /// <summary>Whether the books keep counting once the player has let go.</summary>
    bool CountsWhenLetGo { get; }
}

/// <summary>A player that hands on the account of the player it seats.</summary>
public interface IAutoplayAccountSource
{
    /// <summary>The seated player's account, or null where it keeps none.</summary>
    IAutoplayAccount? Account { get; }
}

/// <summary>Finds the account a player keeps.</summary>
public static class AutoplayAccounts
{
    /// <summary>The player's own account, or the one it hands on; null where there is none.</summary>
    public static IAutoplayAccount? Of(IAutoplay? autoplay) => autoplay switch
    {
        IAutoplayAccount account => account,
        IAutoplayAccountSource source => source.Account,
        _ => null,
    };
}
