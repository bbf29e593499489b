using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Sellaren.Core.Boards.Mmm;

namespace Sellaren.Layout.Boards.Mmm;

/// <summary>
/// An MMM game's settings: the EPROM size, the reel count and positions, DIP 1 and the switches.
/// It names the ROM by SHA-1, which construction checks — a profile from one game does not drive
/// another's program.
/// </summary>
public sealed record MmmProfile
{
    /// <summary>The version this edition reads and writes.</summary>
    public const int CurrentSchemaVersion = 1;

    /// <summary>The settings profiles are read and written with.</summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>The version.</summary>
    public int SchemaVersion { get; init; } = CurrentSchemaVersion;

    /// <summary>The board id.</summary>
    public string Board { get; init; } = MmmBoardSet.BoardKey;

    /// <summary>The SHA-1 of the program ROM, 40 hex digits. Construction refuses another ROM.</summary>
    public required string ProgramRomSha1 { get; init; }

    /// <summary>The size of each program EPROM.</summary>
    public int EpromSize { get; init; }

    /// <summary>How many reels the game runs.</summary>
    public int Reels { get; init; } = 4;

    /// <summary>DIP switch bank 1 as a byte.</summary>
    public int Dip1 { get; init; }

    /// <summary>Where each reel rests, by reel.</summary>
    public int[] ReelPositions { get; init; }

    /// <summary>The switch settings as hex, or null.</summary>
    public string? Switches { get; init; }

    /// <summary>Where these numbers came from, for the record.</summary>
    public string Provenance { get; init; }

    /// <summary>Reads a profile, checking its board.</summary>
    public static MmmProfile Parse(string json)
    {
        // The JSON literal null deserialises to null, which is reported as an empty profile.
        var profile = JsonSerializer.Deserialize<MmmProfile>(json, JsonOptions)
                   ?? throw new FormatException("The profile is empty.");
        // The check is case-sensitive. A profile with no board field keeps the "mmm" default and
        // passes.
        if (profile.Board != MmmBoardSet.BoardKey)
            throw new FormatException($"The profile is for board '{profile.Board}', not {MmmBoardSet.BoardKey}.");
        return profile;
    }

    /// <summary>The SHA-1 of a program image, 40 uppercase hex digits.</summary>
    public static string Sha1(byte[] program)
    {
        ArgumentNullException.ThrowIfNull(program);
        // Convert.ToHexString yields uppercase, and every comparison of these hashes ignores case.
        return Convert.ToHexString(SHA1.HashData(program));
    }

    /// <summary>The profile as JSON.</summary>
    public string ToJson() => JsonSerializer.Serialize(this, JsonOptions);

    /// <summary>
    /// Builds the board configuration from this profile and the program ROM it was made for.
    /// </summary>
    /// <remarks>
    /// Refuses another ROM.
    /// </remarks>
    public MmmConfiguration ToConfiguration(byte[] program, byte[]? initialRam = null)
    {
        // The hash is checked again here, so a board is never configured with a profile made for
        // another image.
        var actual = Sha1(program);
        if (!string.Equals(actual, ProgramRomSha1, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(
                $"The profile is for ROM {ProgramRomSha1}, not {actual}.");
        return new MmmConfiguration
        {
            ProgramRom = program,
            EpromSize = EpromSize,
            InitialRam = initialRam,
            Reels = Reels,
            Dip1 = (byte)Dip1,
            ReelPositions = ReelPositions,
            Switches = Switches is null ? null : Convert.FromHexString(Switches),
        };
    }
}
