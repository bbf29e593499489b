namespace Sellaren.Core.Boards.Splus;

/// <summary>
/// Where an S+ game keeps its credit, the inputs that bet and spin and cash out, what a coin is
/// worth, and the meters that count its games and coins.
/// </summary>
public sealed record SplusAutoplayMap
{
    public required IReadOnlyList<SplusRamCell> Credit { get; init; }
    public required int Spin { get; init; }
    public required int BetOne { get; init; }

    /// <summary>The max-bet input, or -1.</summary>
    public int MaxBet { get; init; } = -1;

    /// <summary>The cash-out input, or -1.</summary>
    public int CashOut { get; init; } = -1;

    /// <summary>What one coin, and one credit bet, is worth.</summary>
    public required int CoinPence { get; init; }

    /// <summary>The most coins one game takes.</summary>
    public int MaxCoinsBet { get; init; } = 1;

    /// <summary>The meters that count games played, coins accepted and coins played.</summary>
    public int GamesMeter { get; init; } = 3;
    public int CoinsAcceptedMeter { get; init; } = 5;
    public int CoinsPlayedMeter { get; init; } = 7;
}
