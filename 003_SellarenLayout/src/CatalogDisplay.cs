namespace Sellaren.Layout;

/// <summary>
/// One segment-display channel — channel index, digit count and name — as the project
/// browser lists it.
/// </summary>
public sealed record CatalogDisplay(int Channel, int Digits, string Name);
