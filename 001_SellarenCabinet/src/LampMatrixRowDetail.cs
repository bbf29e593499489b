namespace Sellaren.Cabinet;

/// <summary>
/// What a port-bit binding's lamp is, for the terminal's rows: its
/// name and its address.
/// </summary>
public sealed record LampMatrixRowDetail(string Name, string Address);
