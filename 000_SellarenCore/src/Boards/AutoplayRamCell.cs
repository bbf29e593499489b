namespace Sellaren.Core.Boards;

/// <summary>
/// One money counter in a board's RAM: where it is, how many bytes it takes (least significant
/// first), whether they hold packed BCD, and what one count is worth.
/// </summary>
public sealed record AutoplayRamCell(int Address, int UnitPence = 1, int Bytes = 2, bool Bcd = false)
{
    /// <summary>The counter's value in pence; a cell reaching past the RAM reads 0.</summary>
    public int Read(ReadOnlySpan<byte> ram) => (int)RamCells.Read(ram, Address, Bytes, Bcd, true) * UnitPence;

    /// <summary>The pence the cells hold together.</summary>
    public static int Sum(IReadOnlyList<AutoplayRamCell> cells, ReadOnlySpan<byte> ram)
    {
        ArgumentNullException.ThrowIfNull(cells);
        var total = 0;
        foreach (var cell in cells) total += cell.Read(ram);
        return total;
    }
}
