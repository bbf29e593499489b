using System.Text.Json;
using System.Text.Json.Serialization;
using Sellaren.Core.Boards;

namespace Sellaren.Layout.Bundles;

/// <summary>
/// The bundled, consolidated known-money-cell table. It looks like a per-ROM
/// <see cref="MoneyProfile"/> and consults before the empirical
/// <see cref="Sellaren.Core.Boards.MoneyProfileDetector"/>, which remains the
/// unknown-binary fallback (some producers cover only a subset, and others
/// keep a digit-doubling or BCD exception the common model cannot express).
/// </summary>
public sealed record KnownMoneyTable
{
    public string Board { get; init; } = string.Empty;
    public IReadOnlyList<KnownMoneyEntry> Entries { get; init; } = Array.Empty<KnownMoneyEntry>();

    /// <summary>
    /// The entry for <paramref name="sha1"/>. Hash-keyed, and the hash pins
    /// the checksum form too (an entry only ever applies to files carrying
    /// its own hash, re-checksummed or not). Where one binary carries several
    /// best-observed profiles, <paramref name="variant"/> picks among them;
    /// with none given, the variant-less default applies.
    /// </summary>
    public KnownMoneyEntry? Find(string sha1, string? variant = null)
    {
        // Hashes compare ignoring case. Listed once because it is searched up to twice; among
        // duplicate entries the first listed wins.
        var HashMatches = Entries.Where(e => string.Equals(e.Sha1, sha1, StringComparison.OrdinalIgnoreCase)).ToList();
        // The ?? applies only to the variant branch. An unmatched variant falls back to the
        // variant-less default, but a null variant never picks a named one. No match at all gives
        // null.
        return variant is null
            ? HashMatches.FirstOrDefault(e => e.Variant is null)
            : HashMatches.FirstOrDefault(e => string.Equals(e.Variant, variant, StringComparison.Ordinal))
            ?? HashMatches.FirstOrDefault(e => e.Variant is null);
    }
}

/// <summary>
/// One known binary's money profile and its provenance. Carries the same
/// values in the same JSON shape as a per-ROM <see cref="MoneyProfile"/>, plus
/// who can vouch for them.
/// </summary>
public sealed record KnownMoneyEntry
{
    [JsonPropertyName("sha1")]
    public required string Sha1 { get; init; }

    [JsonPropertyName("name")]
    public string? Name { get; init; }

    /// <summary>
    /// Which of one binary's several known checksum forms this profile is
    /// for (a re-checksummed flash, say) - <c>null</c> is the form every
    /// consumer computes, so it is the one that applies without asking.
    /// </summary>
    [JsonPropertyName("variant")]
    public string? Variant { get; init; }

    [JsonPropertyName("confidence")]
    public string? Confidence { get; init; }

    [JsonPropertyName("evidence")]
    public string? Evidence { get; init; }

    /// <summary>
    /// Because it is required, an entry without "money" or "sha1" fails to deserialize rather than
    /// loading empty.
    /// </summary>
    [JsonPropertyName("money")]
    public required MoneyProfile Money { get; init; }
}
