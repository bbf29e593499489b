namespace Sellaren.Core.Boards.Scorpion4;

/// <summary>One Scorpion 4 money counter: <paramref name="Bytes"/> bytes at <paramref name="Offset"/>, most significant first, worth <paramref name="Pence"/> a count.</summary>
public sealed record Scorpion4RamCell(int Offset, int Bytes = 2, int Pence = 1)
{
    /// <summary>The counter's value in pence; a counter reaching past the RAM reads 0.</summary>
    public long Read(ReadOnlySpan<byte> ram) => RamCells.Read(ram, Offset, Bytes, false, false) * Pence;

    /// <summary>The pence the cells hold together.</summary>
    public static long Sum(IReadOnlyList<Scorpion4RamCell> cells, ReadOnlySpan<byte> ram)
    {
        ArgumentNullException.ThrowIfNull(cells);
        long total = 0;
        foreach (var cell in cells) total += cell.Read(ram);
        return total;
    }
}
