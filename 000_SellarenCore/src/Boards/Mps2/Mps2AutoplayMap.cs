namespace Sellaren.Core.Boards.Mps2;

/// <summary>Where an MPS2 game keeps its money and which inputs play it.</summary>
public sealed record Mps2AutoplayMap
{
    public required IReadOnlyList<Mps2RamCell> Credit { get; init; }
    public IReadOnlyList<Mps2RamCell> Bank { get; init; } = [];
    public required int Start { get; init; }
    public int Collect { get; init; } = -1;
    public IReadOnlyList<int> Holds { get; init; } = [];
    public IReadOnlyList<int> OtherButtons { get; init; } = [];

    /// <summary>The coin inputs and what each coin is worth.</summary>
    public IReadOnlyList<(int Input, int Pence)> Coins { get; init; } = [];

    /// <summary>What each coin tube pays a coin, in pence.</summary>
    public IReadOnlyList<int> TubePence { get; init; } = [];

    public required int PriceOfPlayPence { get; init; }
}
