using System.Globalization;

namespace Sellaren.Core.Boards.Mpu6;

/// <summary>
/// One MPU6 money counter in chip-select 1 memory, in pence: <paramref name="Bytes"/> bytes at
/// <paramref name="Offset"/>, most significant first.
/// </summary>
public sealed record Mpu6RamCell(int Offset, int Bytes = 4)
{
    /// <summary>Reads <c>offset[:bytes]</c>, the offset in hex (a leading <c>0x</c> or <c>$</c> allowed), four bytes where none are given.</summary>
    public static Mpu6RamCell Parse(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        var parts = text.Trim().Split(':');
        var hex = parts[0].Trim();
        if (hex.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) hex = hex[2..];
        else if (hex.StartsWith('$')) hex = hex[1..];
        if (parts.Length > 2
            || !int.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var offset) || offset < 0)
            throw new InvalidDataException($"'{text}' is not an MPU6 RAM cell (offset[:bytes], the offset in hex).");
        var bytes = 4;
        if (parts.Length == 2 && (!int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out bytes) || bytes is < 1 or > 8))
            throw new InvalidDataException($"'{text}' gives no byte count of 1 to 8.");
        return new Mpu6RamCell(offset, bytes);
    }

    public int Read(ReadOnlySpan<byte> memory) => (int)RamCells.Read(memory, Offset, Bytes, false, false);

    /// <summary>The pence the cells hold together, read off the board's chip-select 1 memory.</summary>
    public static int Sum(IReadOnlyList<Mpu6RamCell> cells, IMpu6Board board)
    {
        ArgumentNullException.ThrowIfNull(cells);
        ArgumentNullException.ThrowIfNull(board);
        var total = 0;
        foreach (var cell in cells) total += cell.Read(board.Cs1);
        return total;
    }
}
