namespace Sellaren.Core.Boards.Scorpion4;

/// <summary>Where a Scorpion 4 game keeps its money and stake, which inputs play it, its coins, hoppers and price of play.</summary>
public sealed record Scorpion4AutoplayMap
{
    public required IReadOnlyList<Scorpion4RamCell> Credit { get; init; }
    public IReadOnlyList<Scorpion4RamCell> Bank { get; init; } = [];
    public required int Start { get; init; }
    public IReadOnlyList<int> Holds { get; init; } = [];
    public IReadOnlyList<int> OtherButtons { get; init; } = [];
    public int Collect { get; init; } = -1;

    /// <summary>What each coin the player can put in is worth.</summary>
    public IReadOnlyList<int> CoinsPence { get; init; } = [];

    /// <summary>How long a coin is signalled for, in board cycles.</summary>
    public long CoinPulseCycles { get; init; }

    /// <summary>What each hopper pays a coin.</summary>
    public IReadOnlyList<int> HopperCoinPence { get; init; } = [];

    public required int PriceOfPlayPence { get; init; }

    /// <summary>Where the game keeps the stake of a game, where it does.</summary>
    public Scorpion4RamCell? Stake { get; init; }
}
