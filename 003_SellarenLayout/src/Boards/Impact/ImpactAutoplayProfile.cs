using Sellaren.Core.Boards.Impact;

namespace Sellaren.Layout.Boards.Impact;

/// <summary>
/// The IMPACT credit and bank autoplay RAM recorded for a layout, with the
/// switches and coins that drive autoplay.
/// </summary>
public sealed record ImpactAutoplayProfile
{
    /// <summary>The IMPACT credit autoplay RAM cells.</summary>
    public required IReadOnlyList<uint> Credit { get; init; }

    /// <summary>The IMPACT bank autoplay RAM cells.</summary>
    public required IReadOnlyList<uint> Bank { get; init; }

    /// <summary>The cell width in bytes (2 by default).</summary>
    public int CellBytes { get; init; } = 2;

    /// <summary>The pence one credit-autoplay cell is worth (one pence by default).</summary>
    public int CreditUnitPence { get; init; } = 1;

    /// <summary>The pence one bank-autoplay cell is worth (one pence by default).</summary>
    public int BankUnitPence { get; init; } = 1;

    /// <summary>The start switch, an index into the machine's switch set.</summary>
    public required int Start { get; init; }

    /// <summary>The hold switches, each an index into the same switch set.</summary>
    public required IReadOnlyList<int> Holds { get; init; }

    /// <summary>The other buttons autoplay may press, each an index into the same switch set.</summary>
    public IReadOnlyList<int> Other { get; init; }

    /// <summary>The coin inputs: the switch and the pence one coin is worth.</summary>
    public required IReadOnlyList<ImpactCoinProfile> Coins { get; init; }

    /// <summary>The pence one game costs.</summary>
    public required int PriceOfPlay { get; init; }

    /// <summary>The way the profile hands the RAM and the buttons over.</summary>
    public ImpactAutoplayMap ToMap() => new()
    {
        Credit = [.. Credit.Select(a => new ImpactRamCell(a, CellBytes, CreditUnitPence))],
        Bank = [.. Bank.Select(a => new ImpactRamCell(a, CellBytes, BankUnitPence))],
        Start = Start,
        Holds = [.. Holds],
        OtherButtons = [.. Other ?? []],
        Coins = [.. Coins.Select(c => ((byte)c.Line, c.Pence))],
        PriceOfPlayPence = PriceOfPlay
    };
}
