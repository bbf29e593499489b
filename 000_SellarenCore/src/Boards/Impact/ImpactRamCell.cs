namespace Sellaren.Core.Boards.Impact;

/// <summary>One Impact money counter in RAM, least significant byte first, worth <c>UnitPence</c> a count.</summary>
public sealed record ImpactRamCell(uint Address, int Bytes = 2, int UnitPence = 1)
{
    /// <summary>The counter's value in pence; a counter reaching past the RAM reads 0.</summary>
    public int Read(ReadOnlySpan<byte> ram) => (int)(RamCells.Read(ram, Address, Bytes, false, true) * UnitPence);

    /// <summary>The pence the cells hold together.</summary>
    public static int Sum(IReadOnlyList<ImpactRamCell> cells, ReadOnlySpan<byte> ram)
    {
        ArgumentNullException.ThrowIfNull(cells);
        var total = 0;
        foreach (var cell in cells) total += cell.Read(ram);
        return total;
    }
}
