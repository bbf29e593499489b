namespace Sellaren.Core.Boards.Astra;

/// <summary>Where an Astra game keeps its money, which inputs play it, its coins and their lines, its hoppers and its price of play.</summary>
public sealed record AstraAutoplayMap
{
    public required IReadOnlyList<AstraRamCell> Credit { get; init; }
    public IReadOnlyList<AstraRamCell> Bank { get; init; } = [];
    public required int Start { get; init; }
    public IReadOnlyList<int> Holds { get; init; } = [];
    public IReadOnlyList<int> OtherButtons { get; init; } = [];
    public int Collect { get; init; } = -1;
    public IReadOnlyList<int> CoinsPence { get; init; } = [];
    /// <summary>The coin lines each coin sets, in coin order.</summary>
    public IReadOnlyList<int> CoinMasks { get; init; } = [];

    /// <summary>How long a coin is signalled for, in board cycles.</summary>
    public long CoinPulseCycles { get; init; }

    public IReadOnlyList<int> HopperCoinPence { get; init; } = [];
    public required int PriceOfPlayPence { get; init; }
}
