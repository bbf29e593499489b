namespace Sellaren.Cabinet;

/// <summary>
/// Which form of a board is held on to; only BoardSeeds rebuilds the rest from layout.
/// </summary>
public enum LifetimeKeeping
{
    /// Keep the panel itself.
    Panel,

    /// Keep the board's seeds, reconstruct the rest from layout.
    BoardSeeds,

    /// Keep the parsed board itself.
    Board,
}
