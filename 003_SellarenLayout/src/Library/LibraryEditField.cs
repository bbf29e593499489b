namespace Sellaren.Layout.Library;

/// <summary>A library field the operator can type over.</summary>
public enum LibraryEditField
{
    Title,
    Maker,
    Jackpot,
    Club,
}
