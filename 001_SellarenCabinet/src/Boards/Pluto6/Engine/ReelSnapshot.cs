namespace Sellaren.Cabinet.Boards.Pluto6.Engine;

/// <summary>The mechanical reel state.</summary>
public sealed record ReelSnapshot(int Index, int Position, int SymbolCount, int StepsPerSymbol, bool Homed, bool Driven);
