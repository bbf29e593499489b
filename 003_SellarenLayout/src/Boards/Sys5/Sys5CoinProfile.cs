namespace Sellaren.Layout.Boards.Sys5;

/// <summary>A System 5 cabinet's coin line and the value it takes, in pence.</summary>
public sealed record Sys5CoinProfile(int Line, int Pence);
