namespace Sellaren.Core.Boards.Scorpion5;

/// <summary>Where a Scorpion 5 game keeps its money, which inputs play it, its coins and their ccTalk codes, and its price of play.</summary>
public sealed record Scorpion5AutoplayMap
{
    public required IReadOnlyList<Scorpion5RamCell> Credit { get; init; }
    public IReadOnlyList<Scorpion5RamCell> Bank { get; init; } = [];
    public required int Start { get; init; }
    public IReadOnlyList<int> Holds { get; init; } = [];
    public IReadOnlyList<int> OtherButtons { get; init; } = [];
    public int? Collect { get; init; }

    /// <summary>The coins the player can put in: the code the coin mech reports and what the coin is worth.</summary>
    public IReadOnlyList<(byte Code, int Pence)> Coins { get; init; } = [];

    public required int PriceOfPlayPence { get; init; }

    /// <summary>What the hoppers pay a coin.</summary>
    public int HopperCoinPence { get; init; }
}
