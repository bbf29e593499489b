namespace Sellaren.Core.Reels;

/// <summary>
/// A symbol on a reel band, by its code. A band built from a program's own
/// codes carries those codes; the named ones are the symbols every machine
/// shows.
/// </summary>
public enum ReelSymbol
{
    SevenRed,
    Bar,
    NudgeHold,
}
