namespace Sellaren.Core.Boards.Astra;

/// <summary>One Astra money counter: <paramref name="Bytes"/> bytes at <paramref name="Offset"/>, most significant first, worth <paramref name="Pence"/> a count.</summary>
public sealed record AstraRamCell(int Offset, int Bytes = 2, int Pence = 1)
{
    /// <summary>The counter's value in pence; a counter reaching past the RAM reads 0.</summary>
    public long Read(ReadOnlySpan<byte> ram) => RamCells.Read(ram, Offset, Bytes, false, false) * Pence;

    /// <summary>The pence the cells hold together.</summary>
    public static long Sum(IReadOnlyList<AstraRamCell> cells, ReadOnlySpan<byte> ram)
    {
        ArgumentNullException.ThrowIfNull(cells);
        long total = 0;
        foreach (var cell in cells) total += cell.Read(ram);
        return total;
    }
}
