namespace Sellaren.Core.Boards.Scorpion5;

/// <summary>
/// One Scorpion 5 money counter, in pence: <paramref name="Bytes"/> bytes at CPU address
/// <paramref name="Address"/>, most significant first. The 64K RAM answers at every address by its
/// low 16 bits.
/// </summary>
public sealed record Scorpion5RamCell(uint Address, int Bytes = 4)
{
    public int Read(ReadOnlySpan<byte> ram) => (int)RamCells.Read(ram, Address & 0xFFFF, Bytes, false, false);

    /// <summary>The pence the cells hold together.</summary>
    public static int Sum(IReadOnlyList<Scorpion5RamCell> cells, ReadOnlySpan<byte> ram)
    {
        ArgumentNullException.ThrowIfNull(cells);
        var total = 0;
        foreach (var cell in cells) total += cell.Read(ram);
        return total;
    }
}
