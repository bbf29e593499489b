namespace Sellaren.Layout;

/// <summary>Where a reel's pictures come from.</summary>
public enum ReelArtwork
{
    /// <summary>No artwork: the symbols are drawn as text.</summary>
    None,
    /// <summary>A band image cut into stops.</summary>
    Band,
    /// <summary>One picture a symbol.</summary>
    Symbols,
    /// <summary>A band image drawn whole.</summary>
    Image,
    /// <summary>Symbol names drawn as text.</summary>
    Text,
    /// <summary>The strip of the program's own reel.</summary>
    Strip,
    /// <summary>Artwork the layout carries.</summary>
    Layout,
    /// <summary>A band image the user chose.</summary>
    Custom,
}
