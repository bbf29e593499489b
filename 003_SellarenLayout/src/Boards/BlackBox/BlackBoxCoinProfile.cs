namespace Sellaren.Layout.Boards.BlackBox;

/// <summary>A coin a BLACKBOX game takes: what it is worth and the input it arrives on.</summary>
public sealed record BlackBoxCoinProfile(int Pence, int Input);
