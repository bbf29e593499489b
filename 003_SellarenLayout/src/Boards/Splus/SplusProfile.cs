using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Sellaren.Core.Boards.Splus;

namespace Sellaren.Layout.Boards.Splus;

/// <summary>
/// A per-ROM-set profile for an S+ frame set: the hardware configuration and,
/// when the ROM set is known, the autoplay map.
/// </summary>
public sealed record SplusProfile
{
    /// <summary>The profile format version this build writes and reads.</summary>
    public const int CurrentSchemaVersion = 1;

    /// <summary>
    /// The same options are used to write and to read. camelCase names are used both ways, and null
    /// members are left out when writing, so they read back as null.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// A file without the field reads as the current version.
    /// </summary>
    public int SchemaVersion { get; init; } = CurrentSchemaVersion;
    /// <summary>
    /// A file without a board field takes this default and passes Parse's board check.
    /// </summary>
    public string Board { get; init; } = "igtsplus";

    /// <summary>The SHA-1 of the program ROM this profile is for.</summary>
    public required string ProgramRomSha1 { get; init; }

    /// <summary>The SHA-1 of the data ROM, when the profile was cut against one.</summary>
    public string? SlaveRomSha1 { get; init; }

    /// <summary>Reel count, 3 by default.</summary>
    public int Reels { get; init; } = 3;

    /// <summary>Steps per revolution per reel, when known.</summary>
    public IReadOnlyList<int>? ReelSteps { get; init; }

    /// <summary>Saved reel positions, reel 1 first, from the MFME .gam's REEL lines.</summary>
    public IReadOnlyList<int>? ReelPositions { get; init; }

    /// <summary>DIP 1 bits (MFME order: switch 1 first), from the .gam's DIP lines.</summary>
    public int Dip1 { get; init; }

    /// <summary>Switch-input levels as a hex string, else all zero.</summary>
    public string? Switches { get; init; }

    /// <summary>The autoplay menu's offsets and casino geometry, when the ROM
    /// set is a known title.</summary>
    public SplusAutoplayProfile? Autoplay { get; init; }

    /// <summary>Where the values came from, human-readable.</summary>
    public string? Provenance { get; init; }

    /// <summary>The machine's coin value in pence: the autoplay menu's coin
    /// pence when it is present, else 0.</summary>
    [JsonIgnore]
    public int CoinPence => Autoplay?.CoinPence ?? 0;

    /// <summary>Parse a profile.</summary>
    public static SplusProfile Parse(string json)
    {
        var profile = JsonSerializer.Deserialize<SplusProfile>(json, JsonOptions)
            ?? throw new FormatException("The profile is empty.");
        // This is an exact, case-sensitive comparison, so "IGTSPLUS" is rejected.
        if (profile.Board != "igtsplus")
        {
            throw new FormatException($"The profile is for board '{profile.Board}', not {"igtsplus"}.");
        }
        return profile;
    }

    /// <summary>SHA-1 of a ROM image, hex-encoded, the way profile names ROMs.</summary>
    public static string Sha1(byte[] rom)
    {
        ArgumentNullException.ThrowIfNull(rom);
        // The hex is uppercase. Every hash comparison here ignores case, so lowercase hashes in a
        // file still match.
        return Convert.ToHexString(SHA1.HashData(rom));
    }

    /// <summary>This profile as JSON text.</summary>
    public string ToJson() => JsonSerializer.Serialize(this, JsonOptions);

    /// <summary>The 4 bytes of switch-input levels this profile carries, zero-padded.</summary>
    public byte[] SwitchLevels()
    {
        var levels = new byte[4];
        // A null or empty string leaves all four levels at zero.
        if (Switches is { Length: > 0 } text)
        {
            // Only spaces are removed. Odd-length or non-hex text makes FromHexString throw
            // FormatException. Bytes past the fourth are dropped and missing ones stay zero, so
            // "01 02" gives 01 02 00 00.
            var bytes = Convert.FromHexString(text.Replace(" ", string.Empty, StringComparison.Ordinal));
            Array.Copy(bytes, levels, Math.Min(bytes.Length, levels.Length));
        }
        return levels;
    }

    /// <summary>Build the backend's board configuration from ROM images.</summary>
    public SplusConfiguration ToConfiguration(byte[] programRom, byte[] slaveRom,
        byte[]? initialRam = null, byte[]? initialEeprom = null)
    {
        // The program ROM must match before anything is built.
        var actual = Sha1(programRom);
        if (!string.Equals(actual, ProgramRomSha1, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                $"The profile is for ROM {ProgramRomSha1}, not {actual}.");
        }
        // A profile without a data-ROM hash accepts any data ROM, or none. A profile with one
        // throws when the set has no data ROM or a different one.
        if (SlaveRomSha1 is not null && (slaveRom is null || !string.Equals(Sha1(slaveRom), SlaveRomSha1, StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidOperationException(
                $"The profile is for data ROM {SlaveRomSha1}, which the set does not carry.");
        }
        // The byte cast keeps only DIP 1's low 8 bits. ParseDip never sets more.
        return new SplusConfiguration
        {
            ProgramRom = programRom,
            SlaveRom = slaveRom,
            Reels = Reels,
            ReelSteps = ReelSteps,
            // Saved reel positions travel with the battery RAM that holds
            // them; a profile without RAM leaves the reels at centre.
            ReelPositions = initialRam is not null ? ReelPositions : null,
            CoinPence = CoinPence,
            Dip = (byte)Dip1,
            Switches = SwitchLevels(),
            InitialRam = initialRam,
            InitialEeprom = initialRam is not null ? initialEeprom : null
        };
    }
}
