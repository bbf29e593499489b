namespace Sellaren.Layout;

/// <summary>Where a line of text sits on the height it was given.</summary>
public enum VerticalTextAlign
{
    Top,
    Center,
    Bottom,
}
