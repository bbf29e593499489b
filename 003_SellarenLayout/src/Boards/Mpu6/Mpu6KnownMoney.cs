namespace Sellaren.Layout.Boards.Mpu6;

/// <summary>
/// The flash words observed to hold money, keyed by the SHA-256 of the image
/// they were seen in.
/// </summary>
public static class Mpu6KnownMoney
{
    public static (IReadOnlyList<string> Credit, IReadOnlyList<string> Bank)? For(string imageSha256)
    {
        ArgumentNullException.ThrowIfNull(imageSha256);
        // Case is ignored, so upper- or lower-case hex digests match; an unknown hash gives null,
        // not empty lists.
        return Entries.TryGetValue(imageSha256, out var entry)
            ? (entry.Addresses, entry.Values) : null;
    }

    /// <summary>
    /// Keys are hashes of the normalised image, since the four layouts of one game hash
    /// differently.
    /// </summary>
    static readonly Dictionary<string, (string[] Addresses, string[] Values)> Entries =
        new(StringComparer.OrdinalIgnoreCase)
        {
            // SHA-256 of the resolved image.
            ["f60d8dd19232ca105283a2e4d7fd6bda1b565af9a18ef2266816ac8745d0a29b"] =
            (
                Addresses: new[] { "0x1002246A:4" },
                Values: Array.Empty<string>()
            ),
        };
}
