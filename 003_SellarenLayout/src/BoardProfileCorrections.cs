using System;
using System.Text.Json.Nodes;
using Sellaren.Core.Boards.Electrocoin;

namespace Sellaren.Layout;

/// <summary>
/// Applies verified correction rows to a bundle's profile, keyed on the profile's own software id
/// (so a row can never bleed into a different game).
/// </summary>
public static class BoardProfileCorrections
{
    private static readonly string[] IdentityFields = ["sha256", "romSha256"];

    /// <summary>
    /// Returns the input text unchanged when it is blank, not a JSON object, unparseable, or no
    /// correction writes; then applied stays 0 and fingerprint null.
    /// </summary>
    public static string Heal(
        string profileJson, string board, BundleProfileHeals heals,
        out int applied, out string? fingerprint)
    {
        ArgumentNullException.ThrowIfNull(heals);
        applied = 0;
        fingerprint = null;
        if (string.IsNullOrWhiteSpace(profileJson))
        {
            return profileJson;
        }

        try
        {
            if (JsonNode.Parse(profileJson) is not JsonObject root)
            {
                return profileJson;
            }

            // Fields are tried in order, and the first one whose hash yields any write wins; later
            // fields are skipped.
            foreach (var field in IdentityFields)
            {
                if (root[field] is not JsonValue v || !v.TryGetValue<string>(out var sha) || string.IsNullOrWhiteSpace(sha))
                {
                    continue;
                }

                // The lookup and the fingerprint both use the lower-cased hash.
                var writes = heals.Apply(root, sha.ToLowerInvariant(), board, "program");
                if (writes > 0)
                {
                    applied = writes;
                    fingerprint = heals.EntryFingerprint(sha.ToLowerInvariant());
                    return root.ToJsonString(new System.Text.Json.JsonSerializerOptions { WriteIndented = true });
                }
            }
        }
        catch (System.Text.Json.JsonException)
        {
            // A profile that won't parse is the caller's problem, not this layer's.
        }

        return profileJson;
    }
}
