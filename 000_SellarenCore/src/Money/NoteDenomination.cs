namespace Sellaren.Core.Money;

/// <summary>A banknote a note validator takes; its number is its value in pence.</summary>
public enum NoteDenomination
{
    Five = 500,
    Ten = 1000,
    Twenty = 2000,
}
