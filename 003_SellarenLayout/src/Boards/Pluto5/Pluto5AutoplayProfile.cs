using System.Diagnostics.CodeAnalysis;
using Sellaren.Core.Boards.Pluto5;

namespace Sellaren.Layout.Boards.Pluto5;

/// <summary>
/// One Pluto5 revision's autoplay RAM addresses, button ids and coin setup.
/// Optional hooks left unset become empty lists, or -1 for single buttons, in the map.
/// </summary>
public sealed record Pluto5AutoplayProfile
{
    public required IReadOnlyList<int> Money { get; init; }

    public required IReadOnlyList<int> Play { get; init; }

    public IReadOnlyList<int>? Win { get; init; }

    /// <summary>
    /// The byte size of each money, play and win cell.
    /// </summary>
    public int CellBytes { get; init; } = 4;

    public required int Start { get; init; }

    public IReadOnlyList<int>? Holds { get; init; }

    public IReadOnlyList<int>? Other { get; init; }

    public int? Collect { get; init; }

    public int? Transfer { get; init; }

    public required int HopperCoinPence { get; init; }

    public required IReadOnlyList<Pluto5CoinProfile> Coins { get; init; }

    public required int PriceOfPlay { get; init; }

    /// <summary>
    /// Every RAM cell gets the same 1 and CellBytes. The lists are copied into new arrays, so later
    /// changes to the profile's lists do not reach the map. Start is required, so it never falls
    /// back to -1. PriceOfPlay lands in the map as pence.
    /// </summary>
    public Pluto5AutoplayMap ToMap() => new()
    {
        Money = Money.Select(a => new Pluto5RamCell(a, 1, CellBytes)).ToArray(),
        Play = Play.Select(a => new Pluto5RamCell(a, 1, CellBytes)).ToArray(),
        Win = (Win ?? Array.Empty<int>()).Select(a => new Pluto5RamCell(a, 1, CellBytes)).ToArray(),
        Start = Start,
        Holds = (Holds ?? Array.Empty<int>()).ToArray(),
        OtherButtons = (Other ?? Array.Empty<int>()).ToArray(),
        Collect = Collect ?? -1,
        Transfer = Transfer ?? -1,
        HopperCoinPence = HopperCoinPence,
        Coins = Coins.Select(c => ((byte)c.Line, c.Pence)).ToArray(),
        PriceOfPlayPence = PriceOfPlay,
    };
}
