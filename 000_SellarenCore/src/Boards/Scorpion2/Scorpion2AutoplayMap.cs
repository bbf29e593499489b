namespace Sellaren.Core.Boards.Scorpion2;

/// <summary>Where a Scorpion 2 game keeps its money, which switches play it, its coins and its price of play.</summary>
public sealed record Scorpion2AutoplayMap
{
    public required IReadOnlyList<Scorpion2RamCell> Credit { get; init; }
    public IReadOnlyList<Scorpion2RamCell> Bank { get; init; } = [];
    public required Scorpion2Switch Start { get; init; }
    public IReadOnlyList<Scorpion2Switch> Holds { get; init; } = [];
    public IReadOnlyList<Scorpion2Switch> OtherButtons { get; init; } = [];
    public Scorpion2Switch? Collect { get; init; }

    /// <summary>What each coin the player can put in is worth.</summary>
    public IReadOnlyList<int> CoinsPence { get; init; } = [];

    public required int PriceOfPlayPence { get; init; }

    /// <summary>Where the game keeps its price of play, or -1.</summary>
    public int PriceAddress { get; init; } = -1;
}
