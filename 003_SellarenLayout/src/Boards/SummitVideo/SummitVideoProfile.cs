using Sellaren.Core.Boards.SummitVideo;

namespace Sellaren.Layout.Boards.SummitVideo;

/// <summary>
/// A Push-Over ROM set as data: the image's identity (two SHA-1s), the
/// switch defaults, and the unconfirmed constants the board runs on.
/// </summary>
public sealed record SummitVideoProfile
{
    public const int CurrentSchemaVersion = 1;

    /// <summary>
    /// Property names are camel-cased and null members are omitted, so a profile without switches
    /// or provenance writes neither key.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() },
    };

    public int SchemaVersion { get; init; } = CurrentSchemaVersion;
    /// <summary>
    /// A profile lacking a board field takes this default and passes Parse's check. Likewise, a
    /// missing schemaVersion reads as current and is never checked.
    /// </summary>
    public string Board { get; init; } = "summitvideo";

    /// <summary><c>po40</c> through <c>po42</c> concatenated in order, per MAME's <c>pushover</c>.</summary>
    public required string ProgramRomSha1 { get; init; }

    /// <summary>The character ROMs (<c>pu5</c> through <c>pu8</c>) concatenated in order.</summary>
    public required string GraphicsRomSha1 { get; init; }

    /// <summary>The switch settings as a hex string, if any.</summary>
    public string? Switches { get; init; }

    /// <summary>The frame rate; unconfirmed.</summary>
    public int FrameHz { get; init; } = 50;

    public SummitVideoScroll Scroll { get; init; }

    /// <summary>What the constants were measured from — MAME's driver, or guessed.</summary>
    public string? Provenance { get; init; }

    /// <summary>Parses a profile, refusing one another board wrote.</summary>
    public static SummitVideoProfile Parse(string json)
    {
        // Deserialize gives null for the JSON literal null. A profile missing either checksum
        // throws a JsonException.
        SummitVideoProfile profile = System.Text.Json.JsonSerializer.Deserialize<SummitVideoProfile>(json, JsonOptions)
            ?? throw new System.FormatException("The profile is empty.");
        // The comparison is case-sensitive, so "SummitVideo" is refused.
        if (profile.Board != "summitvideo")
        {
            throw new System.FormatException($"The profile is for board '{profile.Board}', not {"summitvideo"}.");
        }
        return profile;
    }

    /// <summary>An image's SHA-1 as hexadecimal text.</summary>
    public static string Sha1(byte[] image)
    {
        ArgumentNullException.ThrowIfNull(image);
        // ToHexString writes uppercase hex. Comparisons elsewhere ignore case, so a stored
        // lowercase checksum still matches.
        return System.Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(image));
    }

    public string ToJson() => System.Text.Json.JsonSerializer.Serialize(this, JsonOptions);

    public SummitVideoConfiguration ToConfiguration(byte[] program, byte[] graphics, byte[]? initialRam = null)
    {
        // Both images must match, so a profile can't drive a board with ROMs it wasn't made for.
        if (!string.Equals(Sha1(program), ProgramRomSha1, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(Sha1(graphics), GraphicsRomSha1, StringComparison.OrdinalIgnoreCase))
        {
            throw new System.InvalidOperationException("The profile was made for different ROMs.");
        }
        return new SummitVideoConfiguration
        {
            ProgramRom = program,
            GraphicsRom = graphics,
            InitialRam = initialRam,
            Switches = Switches is null ? null : System.Convert.FromHexString(Switches),
            FrameHz = FrameHz,
            Scroll = Scroll,
        };
    }
}
