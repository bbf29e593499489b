namespace Sellaren.Core.Boards.M1ab;

/// <summary>One M1A/B money counter in RAM, most significant byte first, worth <c>UnitPence</c> a count.</summary>
public sealed record M1abRamCell(int Address, int UnitPence = 1, int Bytes = 2)
{
    /// <summary>The counter's value in pence; a counter reaching past the RAM reads 0.</summary>
    public int Read(ReadOnlySpan<byte> ram) => (int)(RamCells.Read(ram, Address, Bytes, false, false) * UnitPence);

    /// <summary>The pence the cells hold together.</summary>
    public static int Sum(IReadOnlyList<M1abRamCell> cells, ReadOnlySpan<byte> ram)
    {
        ArgumentNullException.ThrowIfNull(cells);
        var total = 0;
        foreach (var cell in cells) total += cell.Read(ram);
        return total;
    }
}
