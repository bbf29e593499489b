namespace Sellaren.Layout.Library.Identity;

/// <summary>
/// Everything this library knows how to say about a ROM's bytes.
/// </summary>
/// <remarks>
/// <para>
/// One pass over a stream produces all of it, which matters: a cache miss on a 2 GB disc should
/// cost one read, not three. Sizes in this library are <see langword="long"/> throughout.
/// </para>
/// <para>
/// The CRC is not a substitute for the SHA: it is the lookup key of several datfile formats and
/// it is what a zip already recorded for its members.
/// </para>
/// </remarks>
public sealed record RomHash(uint Crc32, string Sha256, long Size)
{
    /// <summary>
    /// Hashes everything in <paramref name="stream"/> from its current position to its end,
    /// leaving the stream at its end.
    /// </summary>
    public static RomHash Compute(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);

        using var sha256 = System.Security.Cryptography.IncrementalHash.CreateHash(System.Security.Cryptography.HashAlgorithmName.SHA256);

        var crc = RomCrc32.Start;
        long size = 0;
        // 81920 bytes stays under the 85000-byte large object heap threshold, so the buffer is an
        // ordinary allocation.
        var buffer = new byte[81920];

        int read;
        while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
        {
            // Both hashes must see the same `read` bytes, because the last read is usually short.
            crc = RomCrc32.Append(crc, buffer.AsSpan(0, read));
            sha256.AppendData(buffer, 0, read);
            size += read;
        }

        // Hex is lowercased, 64 characters. An empty stream gives size 0 and CRC 0, since
        // Finish(Start) is 0.
        return new RomHash(RomCrc32.Finish(crc), Convert.ToHexString(sha256.GetHashAndReset()).ToLowerInvariant(), size);
    }
}
