namespace Sellaren.Layout.Boards.Pluto5;

/// <summary>One of a programme's coin profiles: the input <see cref="Line"/> a coin arrives on and its value in <see cref="Pence"/>.</summary>
public sealed record Pluto5CoinProfile(int Line, int Pence);
