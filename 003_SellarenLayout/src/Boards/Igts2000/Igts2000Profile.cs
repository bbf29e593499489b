using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Sellaren.Core.Boards.Igts2000;

namespace Sellaren.Layout.Boards.Igts2000;

/// <summary>The small identity of a supported S2000 board — ROM hashes and build constants, not PCB wiring. Its JSON is the <c>igts2000</c> section of a profile.json, so the profile system describes every machine in one file shape.</summary>
public sealed record Igts2000Profile
{
    /// <summary>
    /// Written into every new profile; Parse does not check it.
    /// </summary>
    public const int CurrentSchemaVersion = 1;

    public int SchemaVersion { get; init; } = CurrentSchemaVersion;
    /// <summary>
    /// Parse refuses any other value.
    /// </summary>
    public string Board { get; init; } = Igts2000BoardSet.BoardKey;

    /// <summary>SHA1 of the boot ROM this profile reads.</summary>
    public required string BootRomSha1 { get; init; }

    /// <summary>SHA1 of the game ROM this profile reads.</summary>
    public required string GameRomSha1 { get; init; }

    /// <summary>SHA1 of the VS ROM, or null when this set plays without one.</summary>
    public string? VsRomSha1 { get; init; }

    /// <summary>SHA1 of the VFD ROM, or null when this set plays without one.</summary>
    public string? VfdRomSha1 { get; init; }

    /// <summary>The VFD ROM's length; zero when there is no VFD ROM.</summary>
    public int VfdRomLength { get; init; }

    /// <summary>
    /// Three reels unless the profile says otherwise.
    /// </summary>
    public int Reels { get; init; } = 3;

    public IReadOnlyList<int>? ReelSteps { get; init; }
    public IReadOnlyList<int>? ReelPositions { get; init; }

    /// <summary>Idle switch levels as hex bytes (spaces ignored); switches beyond them idle at zero.</summary>
    public string? Switches { get; init; }

    /// <summary>The pence one coin pulse credits.</summary>
    public int CoinPence { get; init; }

    /// <summary>What this profile was generated from.</summary>
    public string? Provenance { get; init; }

    public static Igts2000Profile Parse(string json)
    {
        // JSON of "null" gives FormatException. A missing required hash fails in the deserializer
        // itself.
        var profile = JsonSerializer.Deserialize<Igts2000Profile>(json, JsonOptions)
            ?? throw new FormatException("The profile is empty.");
        if (profile.Board != Igts2000BoardSet.BoardKey)
            throw new FormatException($"The profile is for board '{profile.Board}', not {Igts2000BoardSet.BoardKey}.");
        return profile;
    }

    public static string Sha1(byte[] rom)
    {
        ArgumentNullException.ThrowIfNull(rom);
        // Upper-case hex. Check compares ignoring case, so hand-written lower-case hashes still
        // match.
        return Convert.ToHexString(SHA1.HashData(rom));
    }

    public string ToJson() => JsonSerializer.Serialize(this, JsonOptions);

    /// <summary>The switch-level idle array, zero-padded to the core's read window.</summary>
    public byte[] SwitchLevels()
    {
        // Example: "01 02" gives 1, 2, then thirteen zeros. Levels past the fifteenth are dropped,
        // and an odd count of hex digits throws FormatException.
        var result = new byte[15];
        if (Switches is { Length: > 0 } hex)
        {
            var levels = Convert.FromHexString(hex.Replace(" ", string.Empty, StringComparison.Ordinal));
            Array.Copy(levels, result, Math.Min(levels.Length, result.Length));
        }

        return result;
    }

    /// <summary>Builds the core configuration, verifying the ROMs are the ones this profile was generated from.</summary>
    public Igts2000Configuration ToConfiguration(Igts2000Roms roms, byte[]? initialRam = null, byte[]? initialEeprom = null)
    {
        ArgumentNullException.ThrowIfNull(roms);
        // Every hash is checked before anything is built. Any mismatch throws
        // InvalidOperationException, which Load rewraps.
        Check("boot", BootRomSha1, roms.Boot);
        Check("game", GameRomSha1, roms.Game);
        Check("VS", VsRomSha1, roms.Vs);
        Check("VFD", VfdRomSha1, roms.Vfd);
        // The reel positions and the EEPROM only go with a restored RAM.
        return new Igts2000Configuration
        {
            BootRom = roms.Boot,
            GameRom = roms.Game,
            VsRom = roms.Vs,
            VfdRom = roms.Vfd,
            Reels = Reels,
            ReelSteps = ReelSteps,
            ReelPositions = initialRam is null ? null : ReelPositions,
            Switches = SwitchLevels(),
            InitialRam = initialRam,
            InitialEeprom = initialRam is null ? null : initialEeprom,
        };
    }

    private static void Check(string name, string? expected, byte[]? rom)
    {
        // Absent hash with absent ROM passes. Only one of them present is a mismatch, shown as
        // "(none)".
        if (expected is null && rom is null) return;
        var actual = rom is null ? null : Sha1(rom);
        if (!string.Equals(expected, actual, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException($"The profile is for {name} ROM {expected ?? "(none)"}, not {actual ?? "(none)"}.");
    }

    /// <summary>
    /// Camel-case names with nulls left out. An optional hash absent from the JSON reads back as
    /// null, meaning no such ROM.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };
}
