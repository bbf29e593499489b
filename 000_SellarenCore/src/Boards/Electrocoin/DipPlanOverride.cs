namespace Sellaren.Core.Boards.Electrocoin;

/// <summary>
/// An operator's relabelling of a game's DIP plan: the parts that differ from the plan the game
/// ships with. A null part keeps the plan's own.
/// </summary>
public sealed class DipPlanOverride
{
    public string[]? Cost { get; set; }
    public string[]? Prize { get; set; }
    /// <summary>Each prize structure's awards in pounds.</summary>
    public int[][]? PrizeLadder { get; set; }
    public string? PayoutOff { get; set; }
    public string? PayoutOn { get; set; }

    /// <summary>Whether the override changes nothing.</summary>
    public bool IsEmpty => Cost is null && Prize is null && PrizeLadder is null && PayoutOff is null && PayoutOn is null;
}
