using System;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Sellaren.Core.Boards.Phoenix2;

namespace Sellaren.Layout.Boards.Phoenix2;

/// <summary>
/// What the ROM itself proves about a PHOENIX2 layout, recorded in
/// <c>profile.json</c> and compared against the program ROM it travels with.
/// </summary>
public sealed record Phoenix2Profile
{
    /// <summary>The profile format this build reads and writes.</summary>
    public const int CurrentSchemaVersion = 1;

    /// <summary>
    /// Camel-case names are used in both directions. Null members such as an unfound FontAddress
    /// are left out on write and read back as null.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>The profile format version.</summary>
    public int SchemaVersion { get; init; } = CurrentSchemaVersion;

    /// <summary>The board the profile is for — <c>phoenix2</c>.</summary>
    public string Board { get; init; } = Phoenix2BoardSet.BoardKey;

    /// <summary>The program ROM's SHA-1, uppercase hex.</summary>
    public required string ProgramRomSha1 { get; init; }

    /// <summary>The reel count, from the stock <c>.gam</c>'s <c>REEL</c> lines.</summary>
    public int Reels { get; init; } = 3;

    /// <summary>The address of the alpha-numeric font, or <c>null</c> where the ROM
    /// lacks the code that names it.</summary>
    public int? FontAddress { get; init; }

    /// <summary>The switch columns, uppercase hex without a prefix.</summary>
    public string? Switches { get; init; }

    /// <summary>A one-line record of what was found, so the profile defends itself.</summary>
    public string? Provenance { get; init; }

    /// <summary>Reads a profile back in.</summary>
    /// <exception cref="FormatException">The profile is malformed or for another board.</exception>
    public static Phoenix2Profile Parse(string json)
    {
        // A JSON literal null deserialises to null and is reported as an empty profile.
        var profile = JsonSerializer.Deserialize<Phoenix2Profile>(json, JsonOptions)
            ?? throw new FormatException("The profile is empty.");

        // A file without a board member keeps the default phoenix2 and passes this check.
        if (profile.Board != Phoenix2BoardSet.BoardKey)
        {
            throw new FormatException($"The profile is for board '{profile.Board}', not {Phoenix2BoardSet.BoardKey}.");
        }

        return profile;
    }

    /// <summary>The SHA-1 of a program ROM, uppercase hex.</summary>
    public static string Sha1(byte[] program)
    {
        ArgumentNullException.ThrowIfNull(program);
        // Convert.ToHexString gives uppercase, but every comparison ignores case, so a lowercase
        // hash in a hand-edited profile still matches.
        return Convert.ToHexString(SHA1.HashData(program));
    }

    /// <summary>The profile as pretty-printed JSON.</summary>
    public string ToJson() => JsonSerializer.Serialize(this, JsonOptions);

    /// <summary>Builds the board configuration the profile describes, checking the program
    /// ROM is the one it was made for.</summary>
    /// <exception cref="InvalidOperationException">The program ROM's SHA-1 is not the
    /// profile's.</exception>
    public Phoenix2Configuration ToConfiguration(byte[] program, byte[]? sampleRom,
        byte[]? initialRam = null)
    {
        var sha1 = Sha1(program);
        // This check runs on every board build, so a profile never configures a board around a
        // different program.
        if (!string.Equals(sha1, ProgramRomSha1, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                $"The profile is for ROM {ProgramRomSha1}, not {sha1}.");
        }

        var switches = new byte[8];
        if (Switches != null)
        {
            // This throws FormatException for an odd length or a non-hex character. A shorter
            // string leaves the trailing switch bytes zero, and extra bytes past eight are
            // dropped.
            var bytes = Convert.FromHexString(Switches);
            System.Array.Copy(bytes, switches, System.Math.Min(bytes.Length, switches.Length));
        }

        return new Phoenix2Configuration
        {
            ProgramImage = program,
            SampleRom = sampleRom,
            Reels = Reels,
            FontAddress = FontAddress,
            Switches = switches,
            InitialRam = initialRam
        };
    }
}
