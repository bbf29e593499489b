namespace Sellaren.Core.Boards.Space;

/// <summary>One Space money counter in RAM, least significant byte first, worth <c>UnitPence</c> a count.</summary>
public sealed record SpaceRamCell(int Address, int UnitPence = 1, int Bytes = 2, bool Bcd = false)
{
    /// <summary>The counter's value in pence; a counter reaching past the RAM reads 0.</summary>
    public int Read(ReadOnlySpan<byte> ram) => (int)(RamCells.Read(ram, Address, Bytes, Bcd, true) * UnitPence);

    /// <summary>The pence the cells hold together.</summary>
    public static int Sum(IReadOnlyList<SpaceRamCell> cells, ReadOnlySpan<byte> ram)
    {
        ArgumentNullException.ThrowIfNull(cells);
        var total = 0;
        foreach (var cell in cells) total += cell.Read(ram);
        return total;
    }
}
