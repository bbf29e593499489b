namespace Sellaren.Core.Boards.Mpu4;

/// <summary>Where an MPU4 game keeps its money, which switches play it, its coins, its price of play and, where known, its rules.</summary>
public sealed record Mpu4AutoplayMap
{
    public required IReadOnlyList<Mpu4RamCell> Credit { get; init; }
    public IReadOnlyList<Mpu4RamCell> Bank { get; init; } = [];

    /// <summary>The cells of the money cashed out.</summary>
    public IReadOnlyList<Mpu4RamCell> CashOut { get; init; } = [];

    public required Mpu4Switch Start { get; init; }
    public IReadOnlyList<Mpu4Switch> Holds { get; init; } = [];
    public Mpu4Switch? Collect { get; init; }
    public IReadOnlyList<Mpu4Switch> OtherButtons { get; init; } = [];

    /// <summary>What each coin the player can put in is worth.</summary>
    public IReadOnlyList<int> CoinsPence { get; init; } = [];

    public required int PriceOfPlayPence { get; init; }
    public Mpu4PlayRules? Rules { get; init; }
}
