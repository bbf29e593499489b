namespace Sellaren.Cabinet.Boards.Pluto6;

/// <summary>
///   What one paint of <see cref="Pluto6ReelWindow"/> hands the REELS window:
///   the cells that fill it and the fractional scroll between rows.
/// </summary>
/// <param name="Cells">
///   The symbol names of the cells along the spin axis, laid out around the
///   payline cell.
/// </param>
/// <param name="ScrollFraction">
///   The fractional position between rows; 0 at rest.
/// </param>
public readonly record struct Pluto6ReelWindowPaint(string[] Cells, double ScrollFraction);
