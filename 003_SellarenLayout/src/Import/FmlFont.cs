namespace Sellaren.Layout.Import;

/// <summary>A font as the text surfaces carry it.</summary>
public sealed record FmlFont(string Family, int Points, uint Colour, byte Style);

/// <summary>Where an image sits: its offset and length.</summary>
public sealed record FmlImage(int Offset, int Length);
