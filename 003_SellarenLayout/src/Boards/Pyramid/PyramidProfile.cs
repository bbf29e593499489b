using System;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Sellaren.Core.Boards.Pyramid;

namespace Sellaren.Layout.Boards.Pyramid;

/// <summary>
/// The per-game facts beside a PHOENIX layout: which reels the game has, its switch settings,
/// and the machine installation served through the configuration dialogs. <c>phoenix.json</c>.
/// </summary>
public sealed record PyramidProfile
{
    /// <summary>The profile format this reads and writes.</summary>
    public const int CurrentSchemaVersion = 1;

    /// <summary>The emulator driver the profile applies to. Required to be <c>pyramid</c>.</summary>
    private string _board = "pyramid";

    /// <summary>The profile format version of this record. Defaults to <see cref="CurrentSchemaVersion"/>.</summary>
    public int SchemaVersion { get; init; } = CurrentSchemaVersion;

    /// <summary>The emulator driver the profile applies to.</summary>
    public string Board
    {
        get => _board;
        // Any board name can be set here; only Parse refuses one that is not pyramid.
        init => _board = value;
    }

    /// <summary>
    /// The SHA-1 of the PHOENIX program ROM image the profile was written against, as upper-case
    /// hex.
    /// </summary>
    public required string ProgramRomSha1 { get; init; }

    /// <summary>The number of reel drives the game has, 1 to 4.</summary>
    public int Reels { get; init; } = 4;

    /// <summary>
    /// The switch bytes, as hex; <c>null</c> leaves them all clear.
    /// </summary>
    public string? Switches { get; init; }

    /// <summary>
    /// Where the values came from and what was inferred rather than read from the game, shown
    /// against a surprising value. Free text; nothing reads it.
    /// </summary>
    public string? Provenance { get; init; }

    /// <summary>The serialiser the profile files are read and written with.</summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>Reads a profile from its JSON text.</summary>
    /// <exception cref="FormatException"><paramref name="json"/> is not a profile for this board.</exception>
    public static PyramidProfile Parse(string json)
    {
        // JSON text of just "null" deserialises to null, which becomes a FormatException like the
        // board check.
        var profile = JsonSerializer.Deserialize<PyramidProfile>(json, JsonOptions)
            ?? throw new FormatException("The profile is empty.");
        // The board match is case-sensitive, so "Pyramid" is refused.
        return profile.Board != "pyramid"
            ? throw new FormatException($"The profile is for board '{profile.Board}', not pyramid.")
            : profile;
    }

    /// <summary>The SHA-1 of <paramref name="program"/>, as upper-case hex - the form the game sets use.</summary>
    public static string Sha1(byte[] program)
    {
        ArgumentNullException.ThrowIfNull(program);
        // Convert.ToHexString writes upper-case, 40 characters for a SHA-1.
        return Convert.ToHexString(SHA1.HashData(program));
    }

    /// <summary>Serialises the profile for storage beside the layout.</summary>
    public string ToJson() => JsonSerializer.Serialize(this, JsonOptions);

    /// <summary>
    /// The configuration this profile installs against <paramref name="program"/>, the image the
    /// collector supplies. Throws rather than serving the wrong game's switches.
    /// </summary>
    /// <param name="program">The program ROM image the game is running.</param>
    /// <param name="initialRam">The old work RAM image, or <c>null</c> for a blank card.</param>
    public PyramidConfiguration ToConfiguration(byte[] program, byte[]? initialRam = null)
    {
        var sha1 = Sha1(program);
        // The hash is compared ignoring case, so a lower-case hash in a hand-edited profile still
        // matches.
        if (!string.Equals(sha1, ProgramRomSha1, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException($"The profile is for ROM {ProgramRomSha1}, not {sha1}.");
        }

        // The switch block is always 8 bytes. Shorter hex is padded with zeros, so "0102" gives 01
        // 02 00 00 00 00 00 00, and longer hex is cut to 8 bytes.
        var switches = new byte[8];
        if (Switches is not null)
        {
            // FromHexString throws FormatException on an odd length or a non-hex character.
            var bytes = Convert.FromHexString(Switches);
            Array.Copy(bytes, switches, Math.Min(bytes.Length, switches.Length));
        }

        return new()
        {
            ProgramImage = program,
            Reels = Reels,
            Switches = switches,
            InitialRam = initialRam,
        };
    }
}
