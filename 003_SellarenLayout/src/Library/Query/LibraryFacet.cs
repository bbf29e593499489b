namespace Sellaren.Layout.Library.Query;

/// <summary>One dimension the library's sidebar filters by, in the order the sidebar shows them.
/// <see cref="Plays"/> is <see cref="Status"/>.</summary>
public enum LibraryFacet
{
    /// <summary>Where the game's files came from.</summary>
    Source,
    Maker,
    /// <summary>The board the game runs on.</summary>
    Board,
    Jackpot,
    /// <summary>Whether the game plays, from its play-check.</summary>
    Status,
    /// <summary>DX, classic, club and linked-unit chips.</summary>
    Type,
    Plays = Status,
}
