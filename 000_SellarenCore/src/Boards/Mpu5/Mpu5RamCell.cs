namespace Sellaren.Core.Boards.Mpu5;

/// <summary>
/// One MPU5 money counter, in pence: <paramref name="Bytes"/> bytes at CPU address
/// <paramref name="Address"/>, most significant first. The battery RAM answers at every address by
/// the offset within it.
/// </summary>
public sealed record Mpu5RamCell(uint Address, int Bytes = 4)
{
    public int Read(ReadOnlySpan<byte> ram) => ram.IsEmpty ? 0 : (int)RamCells.Read(ram, Address % (uint)ram.Length, Bytes, false, false);

    /// <summary>The pence the cells hold together.</summary>
    public static int Sum(IReadOnlyList<Mpu5RamCell> cells, ReadOnlySpan<byte> ram)
    {
        ArgumentNullException.ThrowIfNull(cells);
        var total = 0;
        foreach (var cell in cells) total += cell.Read(ram);
        return total;
    }
}
