/*
 * Holds a Space board's autoplay settings as read from a profile and turns them into the runtime
 * map through ToMap. Each credit or bank address becomes a RAM cell that shares one cell width and
 * BCD flag but takes its own pence unit.
 */
using Sellaren.Core.Boards.Space;

namespace Sellaren.Layout.Boards.Space;

/// <summary>
/// The RAM cells and panel inputs the autoplay of a Space board works from, as kept in its profile.
/// </summary>
public sealed record SpaceAutoplayProfile
{
    public required IReadOnlyList<ushort> Credit { get; init; }
    public required IReadOnlyList<ushort> Bank { get; init; }
    /// <summary>
    /// Width in bytes given to every credit and bank cell built by ToMap; it defaults to 2.
    /// </summary>
    public int CellBytes { get; init; } = 2;
    public bool Bcd { get; init; }
    public int CreditUnitPence { get; init; } = 1;
    public int BankUnitPence { get; init; } = 1;
    public required int Start { get; init; }
    public required IReadOnlyList<int> Holds { get; init; }
    public IReadOnlyList<int>? Other { get; init; }
    public int? Collect { get; init; }
    public required IReadOnlyList<int> TubePence { get; init; }
    public required IReadOnlyList<SpaceCoinProfile> Coins { get; init; }
    public required int PriceOfPlay { get; init; }

    /// <summary>
    /// The collection expressions build new lists, so the map holds copies of the profile's lists.
    /// A missing Other becomes an empty list and a missing Collect becomes -1.
    /// </summary>
    public SpaceAutoplayMap ToMap() => new()
    {
        Credit = [.. Credit.Select(a => new SpaceRamCell(a, CreditUnitPence, CellBytes, Bcd))],
        Bank = [.. Bank.Select(a => new SpaceRamCell(a, BankUnitPence, CellBytes, Bcd))],
        Start = Start,
        Holds = [.. Holds],
        OtherButtons = [.. Other ?? []],
        Collect = Collect ?? -1,
        TubePence = [.. TubePence],
        Coins = [.. Coins.Select(c => ((byte)c.Line, c.Pence))],
        PriceOfPlayPence = PriceOfPlay,
    };
}
