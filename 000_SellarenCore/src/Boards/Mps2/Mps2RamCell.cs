namespace Sellaren.Core.Boards.Mps2;

/// <summary>One MPS2 money counter: a byte, or a big-endian word, worth <paramref name="UnitPence"/> a count.</summary>
public sealed record Mps2RamCell(int Address, int UnitPence = 1, bool WordCells = true)
{
    public int Read(ReadOnlySpan<byte> ram) => (int)RamCells.Read(ram, Address, WordCells ? 2 : 1, false, false) * UnitPence;

    public static int Sum(IReadOnlyList<Mps2RamCell> cells, ReadOnlySpan<byte> ram)
    {
        var total = 0;
        foreach (var cell in cells) total += cell.Read(ram);
        return total;
    }
}
