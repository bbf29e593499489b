using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Sellaren.Core.Boards.PclMaxi;

namespace Sellaren.Layout.Boards.PclMaxi;

/// <summary>The <c>profile.json</c> a PCL Maxi layout bundle carries - what makes the
/// program image revivable.</summary>
/// <remarks>
/// A program image says nothing about how many reels the game drives or which switches close.
/// The profile is generated beside the set, and is keyed to the image's SHA-1, so it fits only
/// its own game.
/// </remarks>
public sealed record PclMaxiProfile
{
    /// <summary>The profile's own schema version, which rides with the bundle.</summary>
    public const int CurrentSchemaVersion = 1;

    /// <summary>
    /// Parse and ToJson share these options, so a written profile reads back under the same
    /// camelCase names, and null ReelPositions and Switches are left out of the file rather than
    /// written as null.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public int SchemaVersion { get; init; } = CurrentSchemaVersion;

    /// <summary>The board this describes - always <c>pclmaxi</c>, carried so a profile that has
    /// wandered between boards is refused.</summary>
    public string Board { get; init; } = PclMaxiBoardSet.BoardKey;

    /// <summary>The SHA-1 of the program image, as <see cref="Sha1"/> renders it. The one field
    /// that locks the profile to a game.</summary>
    public required string ProgramRomSha1 { get; init; }

    /// <summary>The reels the game drives, between one and three.</summary>
    public int Reels { get; init; } = 3;

    /// <summary>The saved positions, reel by reel, or null to leave them loaded as drawn.</summary>
    public int[]? ReelPositions { get; init; }

    /// <summary>The opto levels as hex, one byte per input, or null to leave those switches
    /// however the board's own defaults put them.</summary>
    public string? Switches { get; init; }

    /// <summary>Where the profile came from, for a player reading the bundle.</summary>
    public string Provenance { get; init; } = "";

    /// <summary>
    /// A JSON null throws FormatException here, and so does a board mismatch. Because
    /// ProgramRomSha1 is required, a profile without it fails inside Deserialize.
    /// </summary>
    public static PclMaxiProfile Parse(string json)
    {
        var profile = JsonSerializer.Deserialize<PclMaxiProfile>(json, JsonOptions)
            ?? throw new FormatException("The profile is empty.");
        // Board defaults to the key, so a profile that omits "board" is accepted. Only a different
        // key that is actually written is refused.
        if (profile.Board != PclMaxiBoardSet.BoardKey)
        {
            throw new FormatException($"The profile is for board '{profile.Board}', not {PclMaxiBoardSet.BoardKey}.");
        }
        return profile;
    }

    /// <summary>The hex SHA-1 of a program image.</summary>
    public static string Sha1(byte[] image)
    {
        ArgumentNullException.ThrowIfNull(image);
        // ToHexString gives 40 uppercase hex digits. ToConfiguration compares ignoring case, so a
        // lowercase hash in an edited profile still matches.
        return Convert.ToHexString(SHA1.HashData(image));
    }

    public string ToJson() => JsonSerializer.Serialize(this, JsonOptions);

    /// <summary>The seven opto levels the <see cref="Switches"/> string denotes, padded to a full set.</summary>
    public byte[] SwitchLevels()
    {
        // The result is always seven bytes. Extra bytes are dropped and missing ones stay zero, so
        // "01 02" gives 01 02 00 00 00 00 00.
        var levels = new byte[7];
        var text = Switches;
        if (!string.IsNullOrEmpty(text))
        {
            // Spaces are stripped first. An odd digit count or a non-hex character makes
            // FromHexString throw FormatException.
            var bytes = Convert.FromHexString(text.Replace(" ", string.Empty, StringComparison.Ordinal));
            Array.Copy(bytes, levels, Math.Min(bytes.Length, levels.Length));
        }
        return levels;
    }

    /// <summary>The simulator configuration the profile describes, against the program image it
    /// must belong to.</summary>
    public PclMaxiConfiguration ToConfiguration(byte[] image, byte[]? initialRam = null)
    {
        var sha1 = Sha1(image);
        if (!string.Equals(sha1, ProgramRomSha1, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                $"The profile is for ROM {ProgramRomSha1}, not {sha1}.");
        }
        return new PclMaxiConfiguration
        {
            ProgramImage = image,
            Reels = Reels,
            ReelPositions = ReelPositions,
            Switches = SwitchLevels(),
            InitialRam = initialRam,
        };
    }
}

/// <summary>Builds the profile a set's metadata and program image knew.</summary>
public static class PclMaxiProfileGenerator
{
    /// <summary>The profile for a program image, taking the reel count and saved positions from a
    /// .gam's REEL lines when there are any.</summary>
    public static PclMaxiProfile Generate(byte[] image, string? gamText)
    {
        ArgumentNullException.ThrowIfNull(image);

        var description = gamText ?? string.Empty;
        var reels = 0;
        var positions = new Dictionary<int, int>();
        // Only '\n' splits lines. The Trim below removes a trailing '\r' from CRLF text.
        foreach (var raw in description.Split('\n'))
        {
            var parts = raw.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length >= 2 && parts[0] == "REEL" && int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var index))
            {
                // Any REEL index counts towards the reel total, even one above three. Indexes of
                // zero or below leave the total where it was.
                reels = Math.Max(reels, index);
                // Positions are kept only for reels 1 to 3 and stored zero-based. A later REEL
                // line for the same reel overwrites an earlier one.
                if (parts.Length >= 3 && index >= 1 && index <= 3
                    && int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var position))
                {
                    positions[index - 1] = position;
                }
            }
        }
        // With no REEL lines the profile assumes three reels. Larger counts are capped, so "REEL
        // 5" gives 3.
        reels = reels == 0 ? 3 : Math.Min(reels, 3);
        // Reels without a saved position get 0, and no positions at all gives null. For example,
        // "REEL 1 5" and "REEL 3 9" give three reels at 5, 0, 9.
        return new PclMaxiProfile
        {
            ProgramRomSha1 = PclMaxiProfile.Sha1(image),
            Reels = reels,
            ReelPositions = positions.Count > 0 ? Enumerable.Range(0, reels).Select(i => positions.GetValueOrDefault(i)).ToArray() : null,
            Provenance = $"{reels} reels and their saved positions from the .gam's REEL lines; "
                + "wiring from MFME v20.1's PCL machine class (read 0x543F6C, write 0x5441E0)",
        };
    }
}
