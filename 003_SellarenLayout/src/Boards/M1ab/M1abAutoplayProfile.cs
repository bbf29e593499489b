namespace Sellaren.Layout.Boards.M1ab;

/// <summary>
/// An autoplay profile: the RAM cells holding credit and bank, the buttons to press and
/// the coins to insert. <see cref="ToMap"/> turns it into the machine's autoplay map.
/// </summary>
public sealed record M1abAutoplayProfile
{
    public required IReadOnlyList<ushort> Credit { get; init; }
    public required IReadOnlyList<ushort> Bank { get; init; }
    public int CellBytes { get; init; } = 2;
    public int CreditUnitPence { get; init; } = 1;
    public int BankUnitPence { get; init; } = 1;
    public required int Start { get; init; }
    public required IReadOnlyList<int> Holds { get; init; }
    public int Collect { get; init; } = -1;
    public IReadOnlyList<int>? Other { get; init; }
    public IReadOnlyList<int>? SlidePence { get; init; }
    public required IReadOnlyList<M1abCoinProfile> Coins { get; init; }
    public required int PriceOfPlay { get; init; }

    public Sellaren.Core.Boards.M1ab.M1abAutoplayMap ToMap()
        => new()
    {
        Credit = Credit.Select(a => new Sellaren.Core.Boards.M1ab.M1abRamCell(a, CreditUnitPence, CellBytes)).ToArray(),
        Bank = Bank.Select(a => new Sellaren.Core.Boards.M1ab.M1abRamCell(a, BankUnitPence, CellBytes)).ToArray(),
        Start = Start, Holds = Holds.ToArray(), Collect = Collect, OtherButtons = Other?.ToArray() ?? [],
        Coins = [.. Coins.Select(c => ((byte)(1 << c.Line), c.Pence))], PriceOfPlayPence = PriceOfPlay
    };
}
