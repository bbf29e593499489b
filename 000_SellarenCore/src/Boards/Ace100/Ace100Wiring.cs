namespace Sellaren.Core.Boards.Ace100;

/// <summary>How an ACE 100 cabinet wires its reels.</summary>
public enum Ace100Wiring
{
    /// <summary>Four reel lines: a four-reel cabinet.</summary>
    Four,

    /// <summary>Five lines: a three-reel cabinet with the spare lines on its feature.</summary>
    Five,
}
