namespace Sellaren.Core.Boards.Electrocoin;

/// <summary>
/// Which of a game's audit meters is which. The meters sit in RAM from the profile's cash audit
/// base, <see cref="BytesPerMeter"/> packed-BCD bytes each, least significant byte first; each
/// counts tens of pence.
/// </summary>
public sealed record AuditMeterMap
{
    /// <summary>The bytes of one audit meter.</summary>
    public const int BytesPerMeter = 3;

    public int? CashInIndex { get; init; }
    public int? CashOutIndex { get; init; }
    public int? TokensInIndex { get; init; }
    public int? TokensOutIndex { get; init; }
    public int? RefillsIndex { get; init; }
    /// <summary>The meter counting wins paid to credit.</summary>
    public int? WinsIndex { get; init; }
    /// <summary>Wins paid to credit count as cash in and out, so the wins meter folds into both.</summary>
    public bool WinsCountAsCashInOut { get; init; }

    /// <summary>
    /// A meter's reading from RAM read through <paramref name="read"/>, or null where the map has
    /// no such meter or a byte is not BCD.
    /// </summary>
    public static long? ReadCells(Func<ushort, byte> read, int auditBase, int? index)
    {
        ArgumentNullException.ThrowIfNull(read);
        if (index is not int i || i < 0 || auditBase <= 0)
            return null;
        long value = 0;
        for (int b = BytesPerMeter - 1; b >= 0; b--)
        {
            byte cell = read((ushort)(auditBase + i * BytesPerMeter + b));
            int hi = cell >> 4, lo = cell & 0x0F;
            if (hi > 9 || lo > 9) return null;
            value = value * 100 + hi * 10 + lo;
        }
        return value;
    }
}
