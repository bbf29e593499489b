namespace Sellaren.Core.Boards.Mpu4Video;

/// <summary>Where an MPU4 video game keeps its credit, what it costs, its coins and the switches the player presses.</summary>
public sealed record Mpu4VideoAutoplayMap
{
    /// <summary>The main board RAM byte that holds the credit.</summary>
    public required int CreditAddress { get; init; }

    public int CreditUnitPence { get; init; } = 1;
    public required int PriceOfPlayPence { get; init; }

    /// <summary>The coins the player can put in: the bit each sets and what it is worth.</summary>
    public IReadOnlyList<(int Bit, int Pence)> Coins { get; init; } = [];

    /// <summary>The switches the player presses in turn: each a page and a bit.</summary>
    public IReadOnlyList<(int Page, int Bit)> Buttons { get; init; } = [];
}
