namespace Sellaren.Layout.Boards.Impact;

/// <summary>One IMPACT coin input: the switch and the pence one coin is worth.</summary>
/// <param name="Line">The coin's switch, an index into the machine's switch set.</param>
/// <param name="Pence">The pence one coin on this input is worth.</param>
public sealed record ImpactCoinProfile(int Line, int Pence);
