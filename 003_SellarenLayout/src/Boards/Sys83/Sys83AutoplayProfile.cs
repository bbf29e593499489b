using System.Linq;
using Sellaren.Core.Boards;
using Sellaren.Core.Boards.Sys83;

namespace Sellaren.Layout.Boards.Sys83;

/// <summary>
/// Where the credit and the bank live in a System 83 game's RAM, which
/// switches the autoplay presses, and what the game's coins and plays cost.
/// </summary>
public sealed record Sys83AutoplayProfile
{
    /// <summary>The RAM cells that hold the credit count.</summary>
    public required IReadOnlyList<Sys83CellProfile> Credit { get; init; }

    /// <summary>The RAM cells that hold the bank count.</summary>
    public required IReadOnlyList<Sys83CellProfile> Bank { get; init; }

    /// <summary>UK pence per credit; one unless the profile says otherwise.</summary>
    public int CreditUnitPence { get; init; } = 1;

    /// <summary>UK pence per bank unit; one unless the profile says otherwise.</summary>
    public int BankUnitPence { get; init; } = 1;

    /// <inheritdoc cref="Sys83AutoplayMap.Start"/>
    public required int Start { get; init; }

    /// <inheritdoc cref="Sys83AutoplayMap.Holds"/>
    public required IReadOnlyList<int> Holds { get; init; }

    /// <inheritdoc cref="Sys83AutoplayMap.Collect"/>
    public int Collect { get; init; } = -1;

    /// <inheritdoc cref="Sys83AutoplayMap.OtherButtons"/>
    public IReadOnlyList<int>? Other { get; init; }

    /// <summary>The slide amounts for this game, in pence, or null when the profile gives none.</summary>
    public IReadOnlyList<int>? SlidePence { get; init; }

    /// <summary>The game's coin inputs: the switch line each is wired to and what one coin on it is worth.</summary>
    public required IReadOnlyList<Sys83CoinProfile> Coins { get; init; }

    /// <summary>The cost of one game, in pence, as the operator sees it.</summary>
    public required int PriceOfPlay { get; init; }

    /// <summary>The autoplay map this profile describes.</summary>
    public Sys83AutoplayMap ToMap() => new()
    {
        Credit = Credit.Select(c => new AutoplayRamCell(c.Address, CreditUnitPence, c.Bytes)).ToArray(),
        Bank = Bank.Select(c => new AutoplayRamCell(c.Address, BankUnitPence, c.Bytes)).ToArray(),
        Start = Start,
        Holds = Holds.ToArray(),
        Collect = Collect,
        OtherButtons = (Other ?? Array.Empty<int>()).ToArray(),
        Coins = Coins.Select(c => ((byte)(1 << c.Line), c.Pence)).ToArray(),
        PriceOfPlayPence = PriceOfPlay
    };
}

/// <summary>One of the game's credit sensors: the line it is wired to, and what one coin on it is worth.</summary>
public sealed record Sys83CoinProfile(int Line, int Pence);

/// <summary>One RAM cell of a System 83 image: where it lives and how many bytes a count of it holds.</summary>
public sealed record Sys83CellProfile(ushort Address, int Bytes);
