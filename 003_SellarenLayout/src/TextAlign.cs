namespace Sellaren.Layout;

/// <summary>Where a line of text sits across the width it was given.</summary>
public enum TextAlign
{
    Left,
    Center,
    Right,
}
