namespace Sellaren.Layout.ReelSymbols;

/// <summary>
/// One group of a reel picture's symbols - a reel's chart, or a winner screen.
/// </summary>
/// <param name="Title">The group's title, shown above it in the Reels tab.</param>
/// <param name="Symbols">The group's symbols, in their own order.</param>
/// <param name="Id">The group's id, which a multi-group reel's changes are searched by.</param>
/// <param name="Heading">The heading a group on the same board starts with, so two ten-symbol
/// groups on one reel read apart; <c>null</c> when no heading is drawn.</param>
/// <param name="CanRename">Whether the group's title and symbols may be renamed.</param>
/// <param name="Boards">The numbered reels whose boards the group is - a 3D game's winner
/// screen spans two. <c>null</c> means it belongs to no board, as a reel's own group does.</param>
public sealed record ReelSymbolGroup(
    string Title,
    IReadOnlyList<ReelSymbolRow> Symbols,
    string Id,
    string? Heading = null,
    bool CanRename = true,
    IReadOnlyList<int>? Boards = null);
