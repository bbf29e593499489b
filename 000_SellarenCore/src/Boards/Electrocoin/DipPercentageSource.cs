namespace Sellaren.Core.Boards.Electrocoin;

/// <summary>Where a game's payout percentage comes from.</summary>
public enum DipPercentageSource
{
    /// <summary>DIP switches 3, 4 and 5.</summary>
    Switches,
    /// <summary>The board's percentage links, which the operator sets.</summary>
    Linked,
    /// <summary>A percentage link fitted at the factory: the plan's forced percentage.</summary>
    PercentageLink,
    /// <summary>The percentage switches are not read; the plan's first percentage stands.</summary>
    NonFunctional,
    /// <summary>Each prize structure (DIP 6 and 7) carries its own percentage.</summary>
    Prize,
}
