using Sellaren.Core.Boards.AceSys1;

namespace Sellaren.Layout.Boards.AceSys1;

/// <summary>
/// One board's autoplay description, as found beside a set: the RAM addresses of its credit and
/// bank counters, the input numbers of its buttons, and its coinage.
/// </summary>
public sealed record AceSys1AutoplayProfile
{
    /// <summary>RAM addresses of the credit counters.</summary>
    public required IReadOnlyList<ushort> Credit { get; init; }
    /// <summary>
    /// RAM addresses of the bank counters. They are read with the same CellBytes and Bcd as the
    /// credit counters, and in ToMap each becomes a cell counted in BankUnitPence.
    /// </summary>
    public required IReadOnlyList<ushort> Bank { get; init; }

    /// <summary>Bytes per counter; two unless the profile says otherwise.</summary>
    public int CellBytes { get; init; } = 2;

    /// <summary>True where the counter bytes hold BCD, false where they hold binary.</summary>
    public bool Bcd { get; init; }

    /// <summary>Pence one count of the credit or bank counter stands for; 1 by default.</summary>
    public int CreditUnitPence { get; init; } = 1;
    /// <summary>
    /// Pence one count of the bank counter stands for, kept apart from the credit's so the two can
    /// count in different units. For example, a bank reading of 25 with 10 here is 250 pence.
    /// </summary>
    public int BankUnitPence { get; init; } = 1;

    /// <summary>Input number of the start button.</summary>
    public required int Start { get; init; }

    /// <summary>Input numbers of the holds; -1 where absent.</summary>
    public required IReadOnlyList<int> Holds { get; init; }

    /// <summary>
    /// Further input numbers pulsed beside the start button's at the start of a hand, -1 entries
    /// being absent.
    /// </summary>
    public IReadOnlyList<int>? Other { get; init; }

    /// <summary>The collect button, or null where the profile provides none.</summary>
    public int? Collect { get; init; }

    /// <summary>Pence each lockout tube releases, in the set's order.</summary>
    public required IReadOnlyList<int> TubePence { get; init; }

    /// <summary>Coin inputs and the pence each inserts, in the set's order.</summary>
    public required IReadOnlyList<AceSys1CoinProfile> Coins { get; init; }

    /// <summary>Pence one play costs.</summary>
    public required int PriceOfPlay { get; init; }

    /// <summary>Converts to the playback table, amounts in pence.</summary>
    public AceSys1AutoplayMap ToMap() => new()
    {
        Credit = Credit.Select(a => new AceSys1RamCell(a, CreditUnitPence, CellBytes, Bcd)).ToArray(),
        Bank = Bank.Select(a => new AceSys1RamCell(a, BankUnitPence, CellBytes, Bcd)).ToArray(),
        Start = Start,
        Holds = Holds.ToArray(),
        OtherButtons = (Other ?? []).ToArray(),
        Collect = Collect ?? -1,
        TubePence = TubePence.ToArray(),
        Coins = Coins.Select(c => ((byte)c.Line, c.Pence)).ToArray(),
        PriceOfPlayPence = PriceOfPlay,
    };
}
