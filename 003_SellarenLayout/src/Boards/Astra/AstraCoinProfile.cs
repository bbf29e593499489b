namespace Sellaren.Layout.Boards.Astra;

/// <summary>
/// One accepted coin: what it is worth and the coin-switch lines that signal it.
/// </summary>
/// <param name="Pence">The coin's value.</param>
/// <param name="Lines">The coin-switch lines.</param>
public sealed record AstraCoinProfile(int Pence, int Lines);
