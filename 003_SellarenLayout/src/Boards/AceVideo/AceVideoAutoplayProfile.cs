using System.Collections.Immutable;
using Sellaren.Core.Boards.AceVideo;

namespace Sellaren.Layout.Boards.AceVideo;

/// <summary>What a game measured for the autoplay rig, in the form a board profile can keep.</summary>
/// <remarks>
///     The cells the running total is kept in, how a cell holds a number, what a credit is won with, and
///     which pads the game reads.
/// </remarks>
public sealed record AceVideoAutoplayProfile
{
    /// <summary>
    /// Credit and Bank cells share CellBytes and Bcd, but each has its own unit in pence.
    /// </summary>
    public required IReadOnlyList<ushort> Credit { get; init; }
    public IReadOnlyList<ushort> Bank { get; init; } = [];
    public int CellBytes { get; init; } = 1;
    public bool Bcd { get; init; }
    public int CreditUnitPence { get; init; } = 1;
    public int BankUnitPence    { get; init; } = 1;
    public required int Start { get; init; }
    public required IReadOnlyList<int> Holds { get; init; }
    public IReadOnlyList<int>? Other { get; init; }
    public int? Collect { get; init; }
    public required IReadOnlyList<AceVideoCoinProfile> Coins { get; init; }
    public required int PriceOfPlay { get; init; }
    public IReadOnlyList<int> PayoutPence { get; init; } = [];

    /// <summary>
    /// A missing Other becomes an empty list, and a missing Collect becomes -1. Each coin's line is
    /// narrowed to a byte.
    /// </summary>
    public AceVideoAutoplayMap ToMap() => new()
    {
        Credit        = [..Credit.Select(a => new AceVideoRamCell(a, CreditUnitPence, CellBytes, Bcd))],
        Bank          = [..Bank.Select(a => new AceVideoRamCell(a, BankUnitPence,    CellBytes, Bcd))],
        Start         = Start,
        Holds         = [..Holds],
        OtherButtons  = [..Other ?? []],
        Collect       = Collect ?? -1,
        PayoutPence   = [..PayoutPence ?? []],
        Coins         = [..Coins.Select(c => ((byte)c.Line, c.Pence))],
        PriceOfPlayPence = PriceOfPlay,
    };
}
