namespace Sellaren.Core.Boards.Mpu6;

/// <summary>Where an MPU6 game keeps its money, which inputs play it, its coins and their ccTalk codes, and its price of play.</summary>
public sealed record Mpu6AutoplayMap
{
    public required IReadOnlyList<Mpu6RamCell> Credit { get; init; }
    public IReadOnlyList<Mpu6RamCell> Bank { get; init; } = [];

    /// <summary>The coins the player can put in: the ccTalk code the coin mech reports and what the coin is worth.</summary>
    public IReadOnlyList<(int Code, int Pence)> Coins { get; init; } = [];

    public required int PriceOfPlayPence { get; init; }
    public required int Start { get; init; }
    public IReadOnlyList<int> Holds { get; init; } = [];
    public IReadOnlyList<int> OtherButtons { get; init; } = [];
    public int? Collect { get; init; }
}
