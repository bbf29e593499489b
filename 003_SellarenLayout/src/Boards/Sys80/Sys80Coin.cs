namespace Sellaren.Layout.Boards.Sys80;

/// <summary>
/// Which input a coin mech's line is on, and how many pence one coin on it is worth.
/// </summary>
/// <param name="Input">The input line a coin switch closes.</param>
/// <param name="Pence">What one coin on this mech is worth.</param>
public sealed record Sys80Coin(int Input, int Pence);
