namespace Sellaren.Core.Boards.Splus;

/// <summary>One S+ money counter in RAM, least significant byte first, worth <c>UnitPence</c> a count.</summary>
public sealed record SplusRamCell(int Address, int UnitPence = 1, int Bytes = 4, bool Bcd = false, bool Internal = false)
{
    /// <summary>The counter's value in pence; a counter reaching past the RAM reads 0.</summary>
    public int Read(ReadOnlySpan<byte> ram) => (int)(RamCells.Read(ram, Address, Bytes, Bcd, true) * UnitPence);

    /// <summary>The pence the cells hold together.</summary>
    public static int Sum(IReadOnlyList<SplusRamCell> cells, ReadOnlySpan<byte> ram)
    {
        ArgumentNullException.ThrowIfNull(cells);
        var total = 0;
        foreach (var cell in cells) total += cell.Read(ram);
        return total;
    }

    /// <summary>The pence the cells hold together in <paramref name="board"/>'s memory.</summary>
    public static int Sum(IReadOnlyList<SplusRamCell> cells, IBoard board) => Sum(cells, board.Nvram);
}
