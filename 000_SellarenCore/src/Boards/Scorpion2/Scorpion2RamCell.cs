namespace Sellaren.Core.Boards.Scorpion2;

/// <summary>
/// One Scorpion 2 money counter: <paramref name="Bytes"/> bytes, most significant first, worth
/// <paramref name="Pence"/> a count, or, where <paramref name="PenceAddress"/> is not -1, the value
/// the game keeps in the byte there.
/// </summary>
public sealed record Scorpion2RamCell(int Address, int Bytes, int Pence, int PenceAddress = -1)
{
    /// <summary>What one count is worth now.</summary>
    public int UnitPence(ReadOnlySpan<byte> ram)
        => PenceAddress >= 0 && PenceAddress < ram.Length ? ram[PenceAddress] : Pence;

    /// <summary>The counter's value in pence; a counter reaching past the RAM reads 0.</summary>
    public int Read(ReadOnlySpan<byte> ram) => (int)RamCells.Read(ram, Address, Bytes, false, false) * UnitPence(ram);

    /// <summary>The pence the cells hold together.</summary>
    public static int Sum(IReadOnlyList<Scorpion2RamCell> cells, ReadOnlySpan<byte> ram)
    {
        ArgumentNullException.ThrowIfNull(cells);
        var total = 0;
        foreach (var cell in cells) total += cell.Read(ram);
        return total;
    }
}
