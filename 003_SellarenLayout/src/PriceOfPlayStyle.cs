namespace Sellaren.Layout;

/// <summary>How the price of play is drawn.</summary>
public enum PriceOfPlayStyle
{
    /// <summary>A printed line.</summary>
    Text,
    /// <summary>A sticker carrying the play multiplier.</summary>
    Sticker,
}
