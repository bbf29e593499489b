namespace Sellaren.Layout.Library.Identity;

/// <summary>
/// CRC-32 as ZIP, PNG and gzip mean it: reflected, initial value and final XOR both
/// 0xFFFFFFFF, polynomial 0xEDB88320.
/// </summary>
/// <remarks>
/// <para>
/// This is not the BZIP2 variety.
/// </para>
/// <para>
/// The running-value form is exposed so that data read in pieces can be folded in as it
/// arrives.
/// </para>
/// </remarks>
public static class RomCrc32
{
    /// <summary>The starting value, for <see cref="Append"/>.</summary>
    public const uint Start = 0xFFFFFFFFu;

    /// <summary>The CRC-32 of <paramref name="bytes"/>.</summary>
    public static uint Compute(ReadOnlySpan<byte> bytes) => Finish(Append(Start, bytes));

    /// <summary>
    /// Folds <paramref name="bytes"/> into a running CRC started at <see cref="Start"/> and
    /// finished with <see cref="Finish"/>.
    /// </summary>
    public static uint Append(uint running, ReadOnlySpan<byte> bytes)
    {
        // Over "123456789" the finished CRC is 0xCBF43926, the usual check value for this variant.
        foreach (var value in bytes)
        {
            // The low byte of the running value XOR the input byte picks the table entry; the
            // other 24 bits shift down and are folded in. That is one lookup per byte instead of
            // eight bit steps.
            running = Table[(running ^ value) & 0xFF] ^ (running >> 8);
        }

        return running;
    }

    /// <summary>The CRC of everything folded into <paramref name="running"/>.</summary>
    public static uint Finish(uint running) => running ^ Start;

    /// <summary>
    /// The reflected 0xEDB88320 table, built once.
    /// </summary>
    private static readonly uint[] Table = BuildTable();

    private static uint[] BuildTable()
    {
        var table = new uint[256];

        for (uint i = 0; i < 256; i++)
        {
            uint crc = i;
            for (var bit = 0; bit < 8; bit++)
            {
                // Reflected form: the low bit is shifted out, and the polynomial is XORed in only
                // when that bit was 1. Table[1] comes out as 0x77073096.
                crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
            }

            table[i] = crc;
        }

        return table;
    }
}
