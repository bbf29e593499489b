using Sellaren.Core.Boards.Sys80;

namespace Sellaren.Layout.Boards.Sys80;

/// <summary>
/// One set's autoplay settings: the credit cells, the start, collect, hold and other inputs,
/// the coins and the price of play. <see cref="ToMap"/> turns them into a
/// <see cref="Sellaren.Core.Boards.Sys80.Sys80AutoplayMap"/>.
/// </summary>
public sealed record Sys80AutoplayProfile
{
    public required IReadOnlyList<ushort> Credit { get; init; }
    /// <summary>
    /// Each credit cell is scaled by this, 1 pence per unit by default.
    /// </summary>
    public int CreditUnitPence { get; init; } = 1;
    public bool WordCells { get; init; }
    public required int Start { get; init; }
    public int? Collect { get; init; }
    public required IReadOnlyList<int> Holds { get; init; }
    public IReadOnlyList<int>? Other { get; init; }
    public required IReadOnlyList<Sys80Coin> Coins { get; init; }
    public required int PriceOfPlay { get; init; }

    public Sys80AutoplayMap ToMap() => new()
    {
        Credit = Credit.Select(a => new Sys80RamCell(a, CreditUnitPence, WordCells)).ToArray(),
        Start = Start,
        Collect = Collect ?? -1,
        Holds = Holds.ToArray(),
        OtherButtons = (Other ?? Array.Empty<int>()).ToArray(),
        Coins = Coins.Select(c => (c.Input, c.Pence)).ToArray(),
        PriceOfPlayPence = PriceOfPlay,
    };
}
