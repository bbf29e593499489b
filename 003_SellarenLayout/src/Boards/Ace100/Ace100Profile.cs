using System;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Sellaren.Core.Boards.Ace100;

namespace Sellaren.Layout.Boards.Ace100;

/// <summary>
/// Everything that configures one System 100 program: its game (the wiring), its theoretical percentage, and
/// its reel stops.
/// </summary>
public sealed record Ace100Profile
{
    public const int CurrentSchemaVersion = 1;

    /// <summary>
    /// Parse must use these same options. Names are camelCase, nulls are left out, and enums are
    /// written by name.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>
    /// A profile whose JSON lacks these fields reads back with these defaults, so a missing "board"
    /// still passes Parse's check.
    /// </summary>
    public int SchemaVersion { get; init; } = CurrentSchemaVersion;
    public string Board { get; init; } = "ace100";

    public required string ProgramRomSha1 { get; init; }

    /// <summary>The machine this program is: <c>ace100</c>, <c>rainbow</c>, <c>silver</c>, <c>nifty</c> or <c>climber</c>.</summary>
    public required string Game { get; init; }

    public Ace100Wiring Wiring { get; init; }

    /// <summary>Bits 0-1 of the .gam's DIP 1 line: 0 to 3.</summary>
    public int Percentage { get; init; }

    /// <summary>One stop per reel.</summary>
    public int[]? ReelStops { get; init; }

    public string? Provenance { get; init; }

    /// <summary>
    /// Serialises this profile.
    /// </summary>
    public string ToJson() => JsonSerializer.Serialize(this, JsonOptions);

    /// <summary>Parses a profile written by <see cref="ToJson"/>.</summary>
    public static Ace100Profile Parse(string json)
    {
        var profile = JsonSerializer.Deserialize<Ace100Profile>(json, JsonOptions)
            ?? throw new FormatException("The profile is empty.");
        // This check is ordinal and case-sensitive, so "ACE100" is refused.
        if (profile.Board != Ace100BoardSet.BoardKey) throw new FormatException($"The profile is for board '{profile.Board}', not {Ace100BoardSet.BoardKey}.");
        return profile;
    }

    /// <summary>
    /// SHA-1 of the program image in hex, the profile's proof that it was made for that ROM.
    /// </summary>
    public static string Sha1(byte[] program)
    {
        ArgumentNullException.ThrowIfNull(program);
        // Gives 40 upper-case hex characters.
        return Convert.ToHexString(SHA1.HashData(program));
    }

    /// <exception cref="InvalidOperationException">The profile is for a different ROM.</exception>
    public Ace100Configuration ToConfiguration(byte[] program, byte[]? initialRam = null)
    {
        var hash = Sha1(program);
        // Checked again here so a configuration is never built for an image other than the one the
        // profile was made for, however the profile was obtained.
        if (!string.Equals(hash, ProgramRomSha1, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException($"The profile is for ROM {ProgramRomSha1}, not {hash}.");
        // The arrays are passed on as references, not copies.
        return new Ace100Configuration { ProgramRom = program, Wiring = Wiring, Percentage = Percentage, InitialRam = initialRam, ReelStops = ReelStops };
    }
}
