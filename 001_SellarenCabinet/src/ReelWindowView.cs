namespace Sellaren.Cabinet;

/// <summary>
/// One symbol's reel, as the window shows it: the cell each slot of the window reads, the glass text over
/// a cell, and how the window has scrolled across the reel - in cell heights.
/// </summary>
public sealed record ReelWindowView(
    IReadOnlyList<string> Cells,
    IReadOnlyList<string?> Labels,
    double OffsetCells)
{
    /// <summary>
    /// Whether this symbol's cells fill the window. The viewer fills the slots and centres on the
    /// selection only when this is set.
    /// </summary>
    public bool CellsFill { get; init; }
}
