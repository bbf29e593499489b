namespace Sellaren.Layout.Boards.Scorpion1;

/// <summary>One coin input and what counting it is worth.</summary>
public sealed record Scorpion1CoinProfile(int Line, int Pence);
