namespace Sellaren.Layout.Boards.Mach2000;

/// <summary>A RAM cell of the profile: its address, its value in pence, and whether it is held as BCD.</summary>
/// <param name="Address">The cell's address.</param>
/// <param name="Pence">The cell's value in pence.</param>
/// <param name="Bcd">Whether the cell is held as BCD.</param>
public sealed record Mach2000CellProfile(ushort Address, int Pence, bool Bcd = false);

/// <summary>A coin line and its coin's value in pence.</summary>
/// <param name="Line">The coin line.</param>
/// <param name="Pence">The coin's value in pence.</param>
public sealed record Mach2000CoinProfile(int Line, int Pence);
