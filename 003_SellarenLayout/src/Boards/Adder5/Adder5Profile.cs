using System.Text.Json;
using System.Text.Json.Serialization;
using Sellaren.Core.Boards.Adder5;
using Sellaren.Layout.Boards.Mpu5;
using Sellaren.Layout.Boards.Scorpion5;

namespace Sellaren.Layout.Boards.Adder5;

/// <summary>
/// The machine a game is meant for: the layout's program ROM and how it uses its screens, beside
/// the Scorpion 5 section that holds the program's own facts.
/// </summary>
public sealed record Adder5Profile
{
    /// <summary>The file layout version this type writes.</summary>
    public const int CurrentSchemaVersion = 1;

    /// <summary>Value of <see cref="Board"/> that selects this file layout.</summary>
    public const string BoardKey = "adder5";

    /// <summary>
    /// A file with no schemaVersion field reads as the current version, because the deserializer
    /// keeps this initial value.
    /// </summary>
    public int SchemaVersion { get; init; } = CurrentSchemaVersion;

    /// <summary>
    /// A file with no board field keeps this default and so passes Parse's board check.
    /// </summary>
    public string Board { get; init; } = BoardKey;

    /// <summary>Hex SHA-1 of the program ROM.</summary>
    public required string ProgramRomSha1 { get; init; }

    /// <summary>How many video screens the layout has: 1 or 2.</summary>
    public int Screens { get; init; } = 1;

    /// <summary>Each screen's orientation as the layout stores it.</summary>
    public int Screen1Orientation { get; init; }

    /// <summary>
    /// For a one-screen layout the generator copies screen 1's orientation here.
    /// </summary>
    public int Screen2Orientation { get; init; }

    /// <summary>
    /// The profile half shared with the Scorpion 5: the facts of the program ROM, which
    /// Scorpion5Profile.ToConfiguration applies.
    /// </summary>
    public required Scorpion5Profile Scorpion5 { get; set; }

    /// <summary>Human-readable record of how the profile was derived.</summary>
    public string? Provenance { get; init; }

    /// <summary>
    /// Parses the file's JSON. Refuses a profile that is for another board, or is not one: a
    /// malformed file is a refusal, not a fallback.
    /// </summary>
    public static Adder5Profile Parse(string json)
    {
        // Null only for a JSON literal null. Malformed JSON, or a missing required field, throws
        // JsonException from the deserializer instead.
        var profile = JsonSerializer.Deserialize<Adder5Profile>(json, JsonOptions)
            ?? throw new FormatException("The profile is empty.");
        // Ordinal and case-sensitive: "Adder5" is refused.
        if (profile.Board != BoardKey)
            throw new FormatException($"The profile is for board '{profile.Board}', not {BoardKey}.");
        // Still needed after required: an explicit "scorpion5": null satisfies required but leaves
        // the section null.
        if (profile.Scorpion5 is null)
            throw new FormatException("The profile has no scorpion5 section.");
        return profile;
    }

    /// <summary>The file's JSON.</summary>
    public string ToJson() => JsonSerializer.Serialize(this, JsonOptions);

    /// <summary>
    /// Applies this profile to the ROMs it was generated from and returns the derived
    /// configuration. Throws when the program ROM is not the one the profile is for.
    /// </summary>
    public Adder5Configuration ToConfiguration(
        IReadOnlyList<byte[]> programRom,
        IReadOnlyList<byte[]> soundRom,
        byte[] initialRam,
        bool audio = true,
        byte[]? eeprom = null,
        byte[]? wasp = null)
    {
        ArgumentNullException.ThrowIfNull(programRom);
        // The stored hash may be either case, hence the case-insensitive compare below.
        var actual = Mpu5Profile.Sha1(programRom);
        if (!string.Equals(actual, ProgramRomSha1, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(
                $"The profile is for ROM {ProgramRomSha1}, not {actual}.");

        // The Scorpion 5 configuration is built from the raw ROM list first. The with then
        // replaces its program image with the Adder 5 build and sets the Adder 5 clock start.
        var main = Scorpion5.ToConfiguration(programRom, soundRom, initialRam, audio, eeprom, wasp)
            with { ProgramRom = Adder5Rom.BuildImage(programRom), ClockStart = Adder5Configuration.ClockStart };
        return new Adder5Configuration
        {
            Main = main,
            Screen1Orientation = Screen1Orientation,
            Screen2Orientation = Screen2Orientation,
        };
    }

    /// <summary>
    /// camelCase gives the file's names, e.g. programRomSha1 and scorpion5. Null fields such as an
    /// absent provenance are left out of the file.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
}
