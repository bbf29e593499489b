namespace Sellaren.Layout.Library.Identity;

/// <summary>
/// A machine's content identity. Pure: no IO, no store, no DATs.
/// It covers the machine's game ROM images only.
/// </summary>
public static class MachineFingerprint
{
    public const string Prefix = "g1:";

    /// <summary>
    /// The fingerprint for a machine's game ROM images: the SHA-256 hex digests,
    /// lower-cased and sorted ordinally, joined by LF with no trailing newline, and
    /// hashed again with SHA-256.
    /// </summary>
    public static string From(IEnumerable<string> sha256s)
    {
        ArgumentNullException.ThrowIfNull(sha256s);

        // Lower-casing and sorting make the result independent of input order and hex case;
        // duplicate digests are kept and so change it.
        var digests = sha256s.Select(s => s.ToLowerInvariant()).Order(StringComparer.Ordinal).ToList();
        if (digests.Count == 0)
            throw new ArgumentException("A machine needs at least one game ROM.", nameof(sha256s));

        var joined = string.Join('\n', digests);
        var hash = System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.ASCII.GetBytes(joined));
        // The result is "g1:" followed by 64 lower-case hex digits.
        return Prefix + Convert.ToHexString(hash).ToLowerInvariant();
    }
}
