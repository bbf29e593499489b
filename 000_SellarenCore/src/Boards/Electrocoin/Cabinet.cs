namespace Sellaren.Core.Boards.Electrocoin;

/// <summary>The cabinet a game was built into, which decides its deck, its meters and its payout.</summary>
public enum Cabinet
{
    /// <summary>Not recorded; a layout with this defers to its profile.</summary>
    Unset,
    Casino,
    /// <summary>The pink flat-top, with its cost table and nudge lamps.</summary>
    FlatTop,
    /// <summary>The upright deluxe.</summary>
    Deluxe,
    /// <summary>A club top box or station.</summary>
    Club,
}
