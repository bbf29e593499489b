namespace Sellaren.Layout.ReelSymbols;

/// <summary>
/// One symbol as the Reels tab shows it.
/// </summary>
/// <param name="Key">The symbol's key. Empty when the game reads symbols by position, so the
/// symbol has no key of its own.</param>
/// <param name="Bank">The symbol's number within its bank, or the position it is drawn in its
/// reel's chart.</param>
/// <param name="Name">The symbol's label, from the profile or the JSON.</param>
/// <param name="Asset">Where the symbol's picture came from. <c>null</c> when none was found.</param>
/// <param name="Reels">Which numbered reels draw the symbol, joined with <c>", "</c>. Empty
/// when the placements on record carry no reel.</param>
/// <param name="Keys">Every symbol key this row's picture stands for, so a mapping's picture
/// reaches the rows it draws, including the other banks' copies of a symbol. Empty when the row
/// stands for no key the JSON uses.</param>
/// <param name="Banks">Each <see cref="Keys"/> member's bank number, joined with <c>", "</c>
/// like <see cref="Reels"/>. Empty when <see cref="Keys"/> is.</param>
public sealed record ReelSymbolRow(
    string Key,
    string Bank,
    string Name,
    string? Asset,
    string Reels,
    IReadOnlyList<string>? Keys,
    IReadOnlyList<string>? Banks);
