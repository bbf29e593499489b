using System.Text.Json.Serialization;
using Sellaren.Core.Reels;

namespace Sellaren.Core.Boards.Electrocoin;

/// <summary>
/// The symbols a game's reels carry: each symbol's code name, the glyph the panels draw it with,
/// and its rank in the win plan. A symbol ranked above 0 wins when it lines up; the highest rank
/// is the top prize.
/// </summary>
public sealed record SymbolPlan
{
    /// <summary>A plan with no symbols.</summary>
    public static SymbolPlan Empty { get; } = new();

    /// <summary>The plan's name, as the profile lists it.</summary>
    public string Name { get; init; } = string.Empty;

    /// <summary>The symbols, in the order the game numbers them.</summary>
    public IReadOnlyList<SymbolEntry> Symbols { get; init; } = [];

    /// <summary>Every symbol the plan names.</summary>
    [JsonIgnore]
    public IReadOnlyList<ReelSymbol> DefinedSymbols => [.. Symbols.Select(s => s.Symbol)];

    /// <summary>Whether three of <paramref name="symbol"/> on the win line pay.</summary>
    public bool IsWinning(ReelSymbol symbol) => Rank(symbol) > 0;

    /// <summary>The symbol's rank in the win plan; 0 for a symbol that does not pay or is not in the plan.</summary>
    public int Rank(ReelSymbol symbol) => Entry(symbol)?.Rank ?? 0;

    /// <summary>The symbol's code name ("BAR"); the symbol's own name where the plan gives none.</summary>
    public string CodeName(ReelSymbol symbol) => Entry(symbol)?.Code is { Length: > 0 } code ? code : symbol.ToString();

    /// <summary>The glyph the panels draw the symbol with; the code name's first letter where the plan gives none.</summary>
    public string Glyph(ReelSymbol symbol) => Entry(symbol)?.Glyph is { Length: > 0 } glyph ? glyph : CodeName(symbol)[..1];

    private SymbolEntry? Entry(ReelSymbol symbol) => Symbols.FirstOrDefault(s => s.Symbol == symbol);
}

/// <summary>One symbol of a <see cref="SymbolPlan"/>.</summary>
/// <param name="Symbol">The symbol's number on the reel bands.</param>
/// <param name="Code">Its code name.</param>
/// <param name="Glyph">The glyph the panels draw it with.</param>
/// <param name="Rank">Its rank in the win plan; 0 where it does not pay.</param>
public sealed record SymbolEntry(ReelSymbol Symbol, string Code, string? Glyph, int Rank);
