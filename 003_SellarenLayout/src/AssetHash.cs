/*
 * Hashes bytes with SHA-256 and returns the digest as lowercase hexadecimal text.
 */
namespace Sellaren.Layout;

using System.Security.Cryptography;

public static class AssetHash
{
    public static string Sha256Hex(ReadOnlySpan<byte> bytes)
        => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
}
