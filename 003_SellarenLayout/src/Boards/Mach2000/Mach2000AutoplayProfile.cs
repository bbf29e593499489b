using System.Collections.Generic;
using System.Linq;

using Sellaren.Core.Boards.Mach2000;

namespace Sellaren.Layout.Boards.Mach2000;

/// <summary>
/// The autoplay settings of a Mach2000 game, as saved with its profile.
/// </summary>
public sealed record Mach2000AutoplayProfile
{
    /// <summary>Credit cells.</summary>
    public required IReadOnlyList<Mach2000CellProfile> Credit { get; init; }

    /// <summary>Bank cells.</summary>
    public required IReadOnlyList<Mach2000CellProfile> Bank { get; init; }

    /// <summary>Start input.</summary>
    public required int Start { get; init; }

    /// <summary>Hold inputs.</summary>
    public required IReadOnlyList<int> Holds { get; init; }

    /// <summary>Other button inputs.</summary>
    public IReadOnlyList<int>? Other { get; init; }

    /// <summary>Collect input.</summary>
    public int? Collect { get; init; }

    /// <summary>Cash out input.</summary>
    public int? CashOut { get; init; }

    /// <summary>Tube values in pence.</summary>
    public required IReadOnlyList<int> TubePence { get; init; }

    /// <summary>Coin lines.</summary>
    public required IReadOnlyList<Mach2000CoinProfile> Coins { get; init; }

    /// <summary>Price of play in pence.</summary>
    public required int PriceOfPlay { get; init; }

    /// <summary>Builds the core autoplay map from this profile.</summary>
    public Mach2000AutoplayMap ToMap() => new()
    {
        Credit = Credit.Select(c => new Mach2000RamCell(c.Address, c.Pence, 1, c.Bcd)).ToArray(),
        Bank = Bank.Select(c => new Mach2000RamCell(c.Address, c.Pence, 1, c.Bcd)).ToArray(),
        Start = Start,
        Holds = Holds.ToArray(),
        OtherButtons = (Other ?? []).ToArray(),
        Collect = Collect ?? -1,
        CashOut = CashOut ?? -1,
        TubePence = TubePence.ToArray(),
        Coins = Coins.Select(c => ((byte)c.Line, c.Pence)).ToArray(),
        PriceOfPlayPence = PriceOfPlay
    };
}
