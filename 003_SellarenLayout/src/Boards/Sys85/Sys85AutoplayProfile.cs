using System.Collections.Generic;
using System.Linq;
using Sellaren.Core.Boards;
using Sellaren.Core.Boards.Sys85;

namespace Sellaren.Layout.Boards.Sys85;

/// <summary>
/// The money map of a game's own RAM.
///
/// <para>
/// Which cells hold the credit, the bank and the paid-out count, which lines start a round,
/// hold and collect, what each coin is worth and what a round costs. Autoplay reads the
/// money from here, so a mistake here reads the wrong money.
/// </para>
///
/// <para>
/// The addresses are RAM-image offsets; add <see cref="Sys85Machine.AutoplayRamBase"/> for what
/// to read off a chip.
/// </para>
/// </summary>
public sealed record Sys85AutoplayProfile
{
    /// <summary>The credit, low byte first. System 85 money is BCD.</summary>
    public required IReadOnlyList<ushort> Credit { get; init; }
    /// <summary>
    /// Bank cells are read like the credit cells: CellBytes wide, BCD when Bcd is set, and scaled
    /// by BankUnitPence.
    /// </summary>
    public required IReadOnlyList<ushort> Bank { get; init; }

    /// <summary>How many bytes one money cell occupies.</summary>
    public int CellBytes { get; init; } = 2;
    /// <summary>
    /// One setting covers both credit and bank, so the two cannot differ in encoding.
    /// </summary>
    public bool Bcd { get; init; } = true;

    /// <summary>What one unit of the stored credit is worth, in pence.</summary>
    public int CreditUnitPence { get; init; } = 1;
    /// <summary>
    /// Credit and bank may count in different units. A stored bank of 25 at 10 pence per unit is
    /// 250p.
    /// </summary>
    public int BankUnitPence { get; init; } = 1;

    /// <summary>The paid-out count, where the game has one.</summary>
    public ushort? PaidOut { get; init; }

    /// <summary>
    /// The paid-out cell is always two bytes of plain binary, whatever CellBytes and Bcd say. Only
    /// this scale applies to it.
    /// </summary>
    public int PaidOutUnitPence { get; init; } = 1;

    /// <summary>A new round.</summary>
    public required int Start { get; init; }

    /// <summary>Hold 1..5.</summary>
    public required IReadOnlyList<int> Holds { get; init; }

    /// <summary>Cash out.</summary>
    public int Collect { get; init; } = -1;

    /// <summary>
    /// Nudge and the slides: the other lines a game accepts.
    /// </summary>
    public IReadOnlyList<int> Other { get; init; } = [];

    /// <summary>
    /// What each of the others is worth.
    /// </summary>
    public IReadOnlyList<int> SlidePence { get; init; } = [];

    /// <summary>The coin lines and what each is worth in pence.</summary>
    public required IReadOnlyList<Sys85CoinProfile> Coins { get; init; }

    /// <summary>What a round costs, in pence.</summary>
    public required int PriceOfPlay { get; init; }

    /// <summary>The designer's money map, as a <see cref="Sys85AutoplayMap"/>.</summary>
    public Sys85AutoplayMap ToMap() => new()
    {
        Credit = Credit.Select(a => new AutoplayRamCell(a, CreditUnitPence, CellBytes, Bcd)).ToArray(),
        Bank = Bank.Select(a => new AutoplayRamCell(a, BankUnitPence, CellBytes, Bcd)).ToArray(),
        PaidOut = PaidOut is { } a ? [new AutoplayRamCell(a, PaidOutUnitPence, 2, false)] : [],
        Start = Start,
        Holds = Holds.ToArray(),
        Collect = Collect,
        OtherButtons = (Other ?? []).ToArray(),
        Coins = Coins.Select(c => ((byte)(1 << c.Line), c.Pence)).ToArray(),
        PriceOfPlayPence = PriceOfPlay,
    };
}

/// <summary>One of a machine's coin inputs and what pressing it is worth.</summary>
public sealed record Sys85CoinProfile(int Line, int Pence);
