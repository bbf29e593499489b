namespace Sellaren.Core.Boards;

/// <summary>
/// One money counter in a board's NVRAM as a layout's money profile describes it.
/// </summary>
/// <param name="Offset">The counter's offset into the NVRAM.</param>
/// <param name="Pence">What one count is worth.</param>
/// <param name="UnitsPerPenny">Counts that make one penny; 0 where one count is one
/// <paramref name="Pence"/>.</param>
public sealed record MoneyCell(int Offset, int Bytes, int Pence, bool LittleEndian, bool Bcd, int UnitsPerPenny)
{
    /// <summary>The counter's value in pence; a cell reaching past the NVRAM reads 0.</summary>
    public long Read(ReadOnlySpan<byte> nvram)
    {
        var value = RamCells.Read(nvram, Offset, Bytes, Bcd, LittleEndian) * Pence;
        return UnitsPerPenny > 0 ? value / UnitsPerPenny : value;
    }

    /// <summary>The pence the cells hold together.</summary>
    public static long Sum(IReadOnlyList<MoneyCell> cells, ReadOnlySpan<byte> nvram)
    {
        ArgumentNullException.ThrowIfNull(cells);
        long total = 0;
        foreach (var cell in cells) total += cell.Read(nvram);
        return total;
    }
}
