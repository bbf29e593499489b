using System.Collections.Generic;
using System.Linq;
using Sellaren.Core.Boards.Proconn;

namespace Sellaren.Layout.Boards.Proconn;

/// <summary>
/// Where a ProCONN game's credit and bank are kept, which switches are its buttons and coins,
/// and what they are worth - the per-game half of <see cref="ProconnAutoplayMap"/>.
/// <c>autoplay.json</c>.
/// </summary>
public sealed record ProconnAutoplayProfile
{
    /// <summary>The credit's low and high RAM addresses for the running game.</summary>
    public required IReadOnlyList<ushort> Credit { get; init; }

    /// <summary>The payout meter's low and high RAM addresses for the running game.</summary>
    public required IReadOnlyList<ushort> Bank { get; init; }

    /// <summary>What one unit of credit is worth, in pence.</summary>
    public int CreditUnitPence { get; init; } = 1;

    /// <summary>What one unit of the payout meter is worth, in pence.</summary>
    public int BankUnitPence { get; init; } = 1;

    /// <summary>The button that starts a game, as a switch number.</summary>
    public required int Start { get; init; }

    /// <summary>The buttons that hold the reels, in switch numbers.</summary>
    public required IReadOnlyList<int> Holds { get; init; }

    /// <summary>Any other buttons, in switch numbers; may be <c>null</c>.</summary>
    public IReadOnlyList<int> Other { get; init; }

    /// <summary>What each coin is worth, by coin switch number.</summary>
    public required IReadOnlyList<ProconnCoinProfile> Coins { get; init; }

    /// <summary>What one game costs, in pence.</summary>
    public required int PriceOfPlay { get; init; }

    /// <summary>The correlation map this profile supplies to the core.</summary>
    public ProconnAutoplayMap ToMap() => new()
    {
        Credit = [.. Credit.Select(a => new ProconnRamCell(a, CreditUnitPence))],
        Bank = [.. Bank.Select(a => new ProconnRamCell(a, BankUnitPence))],
        Start = Start,
        Holds = [.. Holds],
        OtherButtons = [.. Other ?? []],
        Coins = [.. Coins.Select(c => ((byte)c.Code, c.Pence))],
        PriceOfPlayPence = PriceOfPlay,
    };
}
