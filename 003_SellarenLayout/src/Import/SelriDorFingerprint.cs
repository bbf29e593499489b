/*
 * Holds the positional fields from one SelriDor database line, each nullable so that an absent
 * field stays null.
 */
namespace Sellaren.Layout.Import;

/// <summary>One line of a SelriDor database: just the few positional fields SELLAREN cares about.</summary>
public sealed record SelriDorFingerprint
{
    public int? Index { get; init; }
    public int? Type { get; init; }
    public IReadOnlyList<int>? Rect { get; init; }
    public int? Number { get; init; }
    public string? Caption { get; init; }
}
