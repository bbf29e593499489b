using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Sellaren.Core.Boards.Electrocoin;

/// <summary>
/// Reads a bundle's profile for the game ROM it rides with: the published corrections for that ROM
/// are written in first, then the profile is read and checked against the ROM's own bytes.
/// </summary>
public static class BundleProfileLoader
{
    /// <summary>The profile for <paramref name="rom"/>, corrected and checked.</summary>
    /// <exception cref="InvalidDataException">There is no profile, it cannot be read, or it is pinned to another ROM.</exception>
    public static RomProfile LoadValidated(byte[] rom, string? profileJson, BundleProfileHeals? heals)
        => LoadValidated(rom, profileJson, heals, out _);

    /// <summary>The profile for <paramref name="rom"/>, corrected and checked; <paramref name="healsApplied"/> counts the corrections written in.</summary>
    /// <exception cref="InvalidDataException">There is no profile, it cannot be read, or it is pinned to another ROM.</exception>
    public static RomProfile LoadValidated(byte[] rom, string? profileJson, BundleProfileHeals? heals, out int healsApplied)
    {
        ArgumentNullException.ThrowIfNull(rom);
        healsApplied = 0;
        if (string.IsNullOrWhiteSpace(profileJson))
            throw new InvalidDataException("The layout has no ROM profile (profile.json).");

        string sha = Convert.ToHexString(SHA256.HashData(rom)).ToLowerInvariant();
        RomProfile? profile;
        try
        {
            string json = profileJson;
            if (heals is not null && JsonNode.Parse(profileJson) is JsonObject root)
            {
                healsApplied = heals.Apply(root, sha, "electrocoin", "program");
                if (healsApplied > 0)
                {
                    json = root.ToJsonString();
                    heals.Log?.Invoke($"electrocoin: {healsApplied} correction(s) for {sha[..12]}");
                }
            }
            profile = RomProfileJson.Deserialize(json);
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException($"The ROM profile could not be read: {ex.Message}", ex);
        }

        if (profile is null)
            throw new InvalidDataException("The ROM profile is empty.");
        if (!string.IsNullOrWhiteSpace(profile.DeclaredRomSha256)
            && !string.Equals(profile.DeclaredRomSha256.Trim(), sha, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(
                $"The profile {profile.Name} is for another ROM (SHA-256 {Short(profile.DeclaredRomSha256)}), not this one ({sha[..12]}).");
        }
        return profile;
    }

    private static string Short(string sha) => sha.Trim().Length > 12 ? sha.Trim()[..12] : sha.Trim();
}
