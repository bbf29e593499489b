namespace Sellaren.Layout.Arcade;

/// <summary>One machine's window inside the sheet.</summary>
public readonly record struct ArcadeCell(int X, int Y, int Width, int Height);
