namespace Sellaren.Layout.Boards.Scorpion5;

/// <summary>A coin mech's code and the pence it credits.</summary>
public sealed record Scorpion5CoinProfile(int Code, int Pence);
