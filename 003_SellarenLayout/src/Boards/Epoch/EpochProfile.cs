using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Sellaren.Core.Boards.Epoch;
namespace Sellaren.Layout.Boards.Epoch;

/// <summary>One Epoch board entry's machine settings — the content of the <c>epoch</c> section of its <c>profile.json</c>.</summary>
public sealed record EpochProfile
{
    /// <summary>The profile schema this build writes.</summary>
    public const int CurrentSchemaVersion = 1;

    /// <summary>The shared reader options. Null properties are omitted on write.</summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>The schema revision; <see cref="CurrentSchemaVersion"/> names this one.</summary>
    public int SchemaVersion { get; init; } = CurrentSchemaVersion;

    /// <summary>The board this profile is for — always <see cref="EpochBoardSet.BoardKey"/>; <see cref="Parse"/> refuses a file that disagrees.</summary>
    public string Board { get; init; } = EpochBoardSet.BoardKey;

    /// <summary>SHA-1 of the program ROM this profile was written for (<see cref="Sha1"/>).</summary>
    public required string ProgramRomSha1 { get; init; }

    /// <summary>The number of reels; 4 by default.</summary>
    public int Reels { get; init; } = 4;

    /// <summary>True on a six-reel board.</summary>
    public bool SixReelBoard { get; init; }

    /// <summary>DIP switch bank 1.</summary>
    public int Dip1 { get; init; }

    /// <summary>DIP switch bank 2.</summary>
    public int Dip2 { get; init; }

    /// <summary>The stake key.</summary>
    public int Stake { get; init; }

    /// <summary>The jackpot key.</summary>
    public int Jackpot { get; init; }

    /// <summary>The percentage key.</summary>
    public int Percentage { get; init; }

    /// <summary>The reels' start positions.</summary>
    public int[] ReelPositions { get; init; }

    /// <summary>The output that enables the coin mechanism, or null for none.</summary>
    public int? CoinEnableOutput { get; init; }

    /// <summary>The input whose first closure starts the machine, or null for none.</summary>
    public int? StartSwitch { get; init; }

    /// <summary>The switch block (<see cref="EpochConfiguration.Switches"/>), as hex — absent, the configuration's own reading flows straight through.</summary>
    public string? Switches { get; init; }

    /// <summary>Where this reading came from.</summary>
    public string? Provenance { get; init; }

    /// <summary>Reads and validates a profile from its JSON text: an empty profile or another board's is <see cref="FormatException"/>.</summary>
    public static EpochProfile Parse(string json)
    {
        // A JSON literal null gives null here and is refused as empty. Malformed JSON or a missing
        // ProgramRomSha1 makes the serializer throw JsonException.
        EpochProfile profile = JsonSerializer.Deserialize<EpochProfile>(json, JsonOptions)
            ?? throw new FormatException("The profile is empty.");
        // The comparison is ordinal and case-sensitive, so "Epoch" is refused. An absent board
        // field keeps its "epoch" default and passes.
        if (profile.Board != EpochBoardSet.BoardKey)
            throw new FormatException($"The profile is for board '{profile.Board}', not {EpochBoardSet.BoardKey}.");
        return profile;
    }

    /// <summary>SHA-1 of a program ROM image, as hex: the digest a profile seals itself to.</summary>
    public static string Sha1(byte[] program)
    {
        ArgumentNullException.ThrowIfNull(program);
        // This gives 40 upper-case hex characters. Every comparison against a stored hash ignores
        // case, so lower-case hashes in a file still match.
        return Convert.ToHexString(SHA1.HashData(program));
    }

    /// <summary>The profile as JSON (indented, camel-case, null fields omitted).</summary>
    public string ToJson() => JsonSerializer.Serialize(this, JsonOptions);

    /// <summary>The engine configuration this profile names for one loaded set; refused when the program is not the one the profile was written for.</summary>
    public EpochConfiguration ToConfiguration(byte[] program, byte[]? sound, byte[]? initialRam = null)
    {
        string actual = Sha1(program);
        // This keeps a profile from configuring a board for a program it was not read from.
        if (!string.Equals(actual, ProgramRomSha1, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException($"The profile is for ROM {ProgramRomSha1}, not {actual}.");
        // Odd-length or non-hex text makes FromHexString throw FormatException.
        byte[]? switches = Switches is null ? null : Convert.FromHexString(Switches);
        // The byte casts keep only the low 8 bits of each DIP bank, so 0x1FF becomes 0xFF.
        return new EpochConfiguration
        {
            ProgramImage = program, SoundRom = sound, InitialRam = initialRam,
            Reels = Reels, SixReelBoard = SixReelBoard,
            Dip1 = (byte)Dip1, Dip2 = (byte)Dip2,
            StakeKey = Stake, JackpotKey = Jackpot, PercentageKey = Percentage,
            ReelPositions = ReelPositions, Switches = switches,
            CoinEnableOutput = CoinEnableOutput
        };
    }
}
