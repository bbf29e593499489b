using System.Security.Cryptography;
using System.Text;

namespace Sellaren.Layout;

/// <summary>Stable element ids: 8 lowercase hex characters, derived or random.</summary>
public static class ElementId
{
    public const int Length = 8;

    /// <summary>A fresh random id.</summary>
    public static string New() => Guid.NewGuid().ToString("N")[..Length];

    /// <summary>A deterministic id for a key.</summary>
    public static string FromKey(string key)
    {
        // Null, empty or whitespace keys throw.
        ArgumentException.ThrowIfNullOrWhiteSpace(key);
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(key));
        // The same key always yields the same id. Lowercasing matches the "N" format used by New.
        return Convert.ToHexString(bytes)[..Length].ToLowerInvariant();
    }
}
