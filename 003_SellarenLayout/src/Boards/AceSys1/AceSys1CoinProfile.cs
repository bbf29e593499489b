namespace Sellaren.Layout.Boards.AceSys1;

/// <summary>
/// A coin line of the System 1 board and the value in pence it credits.
/// </summary>
public sealed record AceSys1CoinProfile(int Line, int Pence);
