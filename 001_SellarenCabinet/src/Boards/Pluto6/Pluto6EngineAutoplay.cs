using Sellaren.Cabinet.Boards.Pluto6.Engine;
using Sellaren.Core.Boards;

namespace Sellaren.Cabinet.Boards.Pluto6;

/// <summary>
/// The firmware's autoplay behind the controls' meter (<see cref="IAutoplay"/>), read from and
/// switched on the engine.
/// </summary>
public sealed class Pluto6EngineAutoplay : IAutoplay, IAutoplayAccount
{
    /// <remarks>
    /// The worth of one coin the hopper pays out, in pence.
    /// </remarks>
    private const long HopperCoinPence = 100;

    /// <summary>
    /// The engine whose autoplay this meter reads and switches.
    /// </summary>
    private readonly Pluto6CabinetEngine _engine;

    /// <summary>Creates the autoplay meter over a built engine.</summary>
    public Pluto6EngineAutoplay(Pluto6CabinetEngine engine)
    {
        // Every member reads this engine, so a null one is refused here and not on first read.
        ArgumentNullException.ThrowIfNull(engine);
        // While the engine has no snapshot, the games count is 0, the ledger is empty and the
        // books are unknown. Ledger payouts are coins dispensed times 100 pence, so 7 coins give
        // 700. Nothing is ever counted as paid by hand.
        _engine = engine;
    }

    /// <inheritdoc/>
    public bool IsEngaged => _engine.Autoplay;

    /// <inheritdoc/>
    public int GamesPlayed =>
        _engine.TryGetSnapshot(out var snapshot) && snapshot is not null
            ? snapshot.Stats.GamesPlayed
            : 0;

    /// <inheritdoc/>
    public int? StopAfterGames { get; set; }

    /// <inheritdoc/>
    public string Status =>
        _engine.AutoplayStopNotice ?? (_engine.Autoplay ? "Autoplay on" : "Autoplay off");

    /// <summary>The master's books, with the hopper's payouts and nothing paid by hand.</summary>
    public AutoplayLedger Ledger =>
        _engine.TryGetSnapshot(out var snapshot) && snapshot is not null
            ? new AutoplayLedger(snapshot.Stats.GamesPlayed, snapshot.Stats.CashInPence, snapshot.Stats.StakedPence, snapshot.Stats.WinningsPence,
                snapshot.Stats.CoinsDispensed * HopperCoinPence,
                PaidPence: 0, snapshot.Stats.CreditPence, snapshot.Stats.BankPence)
            : AutoplayLedger.Empty;

    /// <summary>Whether the snapshot's money totals have been read yet.</summary>
    public bool BooksKnown =>
        _engine.TryGetSnapshot(out var snapshot) && snapshot is not null
            && snapshot.Stats.MoneyWordsKnown;

    /// <inheritdoc/>
    public bool CountsWhenLetGo => true;

    /// <inheritdoc/>
    public void Engage() => _engine.Autoplay = true;

    /// <inheritdoc/>
    public void Disengage() => _engine.Autoplay = false;

    /// <inheritdoc/>
    /// <remarks>The firmware runs its own autoplay; there is nothing to advance.</remarks>
    public void Tick()
    {
    }
}
