/*
 * Describes where a Scorpion 1 program keeps its credit and bank in RAM, how those cells are
 * encoded and scaled to pence, and which button indices and coin lines autoplay uses. ToMap turns
 * it into a Scorpion1AutoplayMap, wrapping each address in an AutoplayRamCell and each coin line
 * in a bit mask.
 */
using Sellaren.Core.Boards;
using Sellaren.Core.Boards.Scorpion1;

namespace Sellaren.Layout.Boards.Scorpion1;

/// <summary>Where the Scorpion 1 keeps the credit and the bank, and what button does what.</summary>
public sealed record Scorpion1AutoplayProfile
{
    public required IReadOnlyList<ushort> Credit { get; init; }
    public required IReadOnlyList<ushort> Bank { get; init; }
    /// <summary>
    /// One width, default two bytes, applies to every credit and bank cell, as does Bcd.
    /// </summary>
    public int CellBytes { get; init; } = 2;
    public bool Bcd { get; init; }
    public int CreditUnitPence { get; init; } = 1;
    public int BankUnitPence { get; init; } = 1;
    public required int Start { get; init; }
    public required IReadOnlyList<int> Holds { get; init; }
    public int Collect { get; init; } = -1;
    /// <summary>
    /// A null list becomes an empty OtherButtons array in ToMap.
    /// </summary>
    public IReadOnlyList<int>? Other { get; init; }
    public IReadOnlyList<int>? SlidePence { get; init; }
    public required IReadOnlyList<Scorpion1CoinProfile> Coins { get; init; }
    public required int PriceOfPlay { get; init; }


    public Scorpion1AutoplayMap ToMap()
    {
        return new Scorpion1AutoplayMap
        {
            Credit = Credit.Select(a => new AutoplayRamCell(a, CreditUnitPence, CellBytes, Bcd)).ToArray(),
            Bank = Bank.Select(a => new AutoplayRamCell(a, BankUnitPence, CellBytes, Bcd)).ToArray(),
            Start = Start,
            Holds = Holds.ToArray(),
            Collect = Collect,
            OtherButtons = (Other ?? []).ToArray(),
            Coins = Coins.Select(c => ((byte)(1 << c.Line), c.Pence)).ToArray(),
            PriceOfPlayPence = PriceOfPlay,
        };
    }
}
