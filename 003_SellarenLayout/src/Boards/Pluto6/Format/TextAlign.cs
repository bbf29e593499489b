namespace Sellaren.Layout.Boards.Pluto6.Format;

/// <summary>Where a line of text sits across its box.</summary>
public enum TextAlign
{
    Left,
    Centre,
    Right,
}
