namespace Sellaren.Layout.Boards.Proconn;

/// <summary>
/// A PROCONN coin code and its price in pence.
/// </summary>
public sealed record ProconnCoinProfile(int Code, int Pence);
