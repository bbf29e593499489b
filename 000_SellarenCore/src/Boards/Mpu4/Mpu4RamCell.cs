namespace Sellaren.Core.Boards.Mpu4;

/// <summary>One MPU4 money counter: <paramref name="Bytes"/> bytes at <paramref name="Address"/>, most significant first, worth <paramref name="Pence"/> a count.</summary>
public sealed record Mpu4RamCell(int Address, int Bytes = 2, int Pence = 1)
{
    public int Read(ReadOnlySpan<byte> ram) => (int)RamCells.Read(ram, Address, Bytes, false, false) * Pence;

    /// <summary>The pence the cells hold together.</summary>
    public static int Sum(IReadOnlyList<Mpu4RamCell> cells, ReadOnlySpan<byte> ram)
    {
        ArgumentNullException.ThrowIfNull(cells);
        var total = 0;
        foreach (var cell in cells) total += cell.Read(ram);
        return total;
    }
}
