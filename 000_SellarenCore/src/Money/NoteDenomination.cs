namespace Sellaren.Core.Money;

/// <summary>A banknote a note validator takes; its number is its value in pence.</summary>
/// <remarks>Boards name the same note in their own words, kept as other names of it.</remarks>
public enum NoteDenomination
{
    Five = 500,
    Ten = 1000,
    Twenty = 2000,

    FivePound = Five,
    P500 = Five,
    TenPound = Ten,
    P1000 = Ten,
    TwentyPound = Twenty,
    P2000 = Twenty,
}
