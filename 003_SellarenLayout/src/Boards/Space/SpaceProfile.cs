using System.Text.Json;
using System.Text.Json.Serialization;
using Sellaren.Core.Boards.Space;

namespace Sellaren.Layout.Boards.Space;

/// <summary>
/// One machine's startup-configuration profile for board <c>space</c>: everything the
/// translation needs that the program ROM itself does not tell it — which reels the
/// cabinet fits, the DIL switch and coin settings, the autoplay map and the SetPercent.
/// </summary>
public sealed record SpaceProfile
{
    /// <summary>The current <see cref="SchemaVersion"/>.</summary>
    public const int CurrentSchemaVersion = 1;

    /// <summary>
    /// Parse and ToJson share these options, so the names read are the camelCase ones written. Null
    /// members are left out of the JSON and read back as null.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>Always <see cref="CurrentSchemaVersion"/>.</summary>
    public int SchemaVersion { get; init; } = CurrentSchemaVersion;

    /// <summary>Always <c>"space"</c>.</summary>
    public string Board { get; init; } = "space";

    /// <summary>
    /// The program ROM's upper-case SHA-1 — the same key <see cref="SpaceKnownRamMaps"/>
    /// files RAM maps under.
    /// </summary>
    public required string ProgramRomSha1 { get; init; }

    /// <summary>Fitted reels, 3 or 4 (<c>SpaceConfiguration.Reels</c>).</summary>
    public int Reels { get; init; } = 4;

    /// <summary>
    /// Steps per stop per reel (<c>SpaceConfiguration.ReelSteps</c>), or
    /// <see langword="null"/> for the default everywhere.
    /// </summary>
    public IReadOnlyList<int>? ReelSteps { get; init; }

    /// <summary>DIL dip 1 as its byte (<c>SpaceConfiguration.Dip1</c>).</summary>
    public int Dip1 { get; init; }

    /// <summary>DIL dip 2 as its byte (<c>SpaceConfiguration.Dip2</c>).</summary>
    public int Dip2 { get; init; }

    /// <summary>Panel switch bytes, hex (<c>SpaceConfiguration.Switches</c>).</summary>
    public string? Switches { get; init; }

    /// <summary>
    /// The start input, or <c>-1</c> for none.
    /// </summary>
    public int StartInput { get; init; } = -1;

    /// <summary>
    /// The autoplay's value map (<see cref="SpaceKnownRamMaps.Find"/>'s entry), or
    /// <see langword="null"/> for a machine that has none.
    /// </summary>
    public SpaceAutoplayProfile? Autoplay { get; init; }

    /// <summary>The .gam's SetPercent, or <see langword="null"/> if it has none.</summary>
    public int? SetPercent { get; init; }

    /// <summary>How this profile was made: the .gam and the decisions taken.</summary>
    public string? Provenance { get; init; }

    /// <summary>
    /// Parses a profile from its JSON form.
    /// </summary>
    /// <exception cref="FormatException">
    /// The text is not a profile, or is for another board.
    /// </exception>
    public static SpaceProfile Parse(string json)
    {
        // The JSON literal null deserializes to null. Malformed text throws the serializer's
        // JsonException, not FormatException.
        var profile = JsonSerializer.Deserialize<SpaceProfile>(json, JsonOptions)
            ?? throw new FormatException("The profile is empty.");
        // A profile with no board member keeps the initializer "space" and passes. The match is
        // case-sensitive.
        if (profile.Board != "space")
        {
            throw new FormatException($"The profile is for board '{profile.Board}', not " +
                "space.");
        }
        return profile;
    }

    /// <summary>A ROM's identity, the way <see cref="ProgramRomSha1"/> is made.</summary>
    public static string Sha1(byte[] rom)
    {
        ArgumentNullException.ThrowIfNull(rom);
        // Upper-case hex, 40 characters: the form Find and ToConfiguration compare against, both
        // ignoring case.
        return Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(rom));
    }

    /// <summary>The profile as its JSON form.</summary>
    public string ToJson() => JsonSerializer.Serialize(this, JsonOptions);

    /// <summary><see cref="Switches"/>, as the five board switch bytes.</summary>
    public byte[] SwitchLevels()
    {
        // Always five bytes: no switches leaves all zero, a short string is zero-padded, and bytes
        // past the fifth are dropped.
        var bytes = new byte[5];
        if (Switches is { Length: > 0 } hex)
        {
            // Spaces are stripped so "0F 00 FF" parses; an odd length or a non-hex character
            // throws FormatException.
            var values = Convert.FromHexString(hex.Replace(" ", string.Empty,
                StringComparison.Ordinal));
            Array.Copy(values, bytes, Math.Min(values.Length, bytes.Length));
        }
        return bytes;
    }

    /// <summary>
    /// The configured coin lines (<c>SpaceConfiguration.Coins</c>): the autoplay's
    /// table, or <see cref="SpaceKnownRamMaps.Coins"/> if there is none.
    /// </summary>
    public IReadOnlyList<(byte Line, int Pence)> Coins() =>
        (Autoplay?.Coins ?? SpaceKnownRamMaps.Coins)
        .Where(c => c.Pence > 0 && c.Line is > 0 and <= byte.MaxValue)
        .Select(c => ((byte)c.Line, c.Pence))
        .ToArray();

    /// <summary>
    /// The machine's configured board. The ROM is checked against the profile's hash,
    /// because every field here was taken from that exact file.
    /// </summary>
    public SpaceConfiguration ToConfiguration(byte[] programRom, byte[]? initialRam = null)
    {
        var actual = Sha1(programRom);
        // Case is ignored, so a lower-case hash written by hand still matches.
        if (!string.Equals(actual, ProgramRomSha1, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException($"The profile is for ROM {ProgramRomSha1}, " +
                $"not {actual}.");
        }
        // The byte casts keep only the low eight bits of Dip1 and Dip2.
        return new SpaceConfiguration
        {
            ProgramRom = programRom,
            Reels = Reels,
            ReelSteps = ReelSteps,
            TubePence = Autoplay?.TubePence,
            Coins = Coins(),
            Dip1 = (byte)Dip1,
            Dip2 = (byte)Dip2,
            Switches = SwitchLevels(),
            InitialRam = initialRam,
        };
    }
}
