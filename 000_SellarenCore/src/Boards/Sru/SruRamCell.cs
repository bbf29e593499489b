namespace Sellaren.Core.Boards.Sru;

/// <summary>One SRU money counter in RAM, most significant byte first, worth <c>UnitPence</c> a count.</summary>
public sealed record SruRamCell(int Address, int UnitPence = 1, bool WordCells = true)
{
    /// <summary>The counter's value in pence; a counter reaching past the RAM reads 0.</summary>
    public int Read(ReadOnlySpan<byte> ram) => (int)(RamCells.Read(ram, Address, WordCells ? 2 : 1, false, false) * UnitPence);

    /// <summary>The pence the cells hold together.</summary>
    public static int Sum(IReadOnlyList<SruRamCell> cells, ReadOnlySpan<byte> ram)
    {
        ArgumentNullException.ThrowIfNull(cells);
        var total = 0;
        foreach (var cell in cells) total += cell.Read(ram);
        return total;
    }
}
