namespace Sellaren.Core.Boards.Mpu5;

/// <summary>Where an MPU5 game keeps its money, which inputs play it, its coins and their door codes, its hoppers and its price of play.</summary>
public sealed record Mpu5AutoplayMap
{
    public required IReadOnlyList<Mpu5RamCell> Credit { get; init; }
    public IReadOnlyList<Mpu5RamCell> Bank { get; init; } = [];
    public required int Start { get; init; }
    public IReadOnlyList<int> Holds { get; init; } = [];
    public IReadOnlyList<int> OtherButtons { get; init; } = [];
    public int? Collect { get; init; }

    /// <summary>The coins the player can put in: the door-input code the coin sets and what the coin is worth.</summary>
    public IReadOnlyList<(byte Code, int Pence)> Coins { get; init; } = [];

    public required int PriceOfPlayPence { get; init; }

    /// <summary>What each hopper pays a coin; 0 for a hopper not fitted.</summary>
    public int HopperCoinPence { get; init; }
    public int SecondHopperCoinPence { get; init; }
}
