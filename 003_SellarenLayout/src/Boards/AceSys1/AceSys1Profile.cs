using Sellaren.Core.Boards.AceSys1;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Sellaren.Layout.Boards.AceSys1;

/// <summary>The saved settings for an AceSys1 machine. The program ROM's checksum says whether a profile fits a loaded ROM.</summary>
public sealed record AceSys1Profile
{
    /// <summary>
    /// Written into new profiles. Parse does not check it.
    /// </summary>
    public const int CurrentSchemaVersion = 1;

    public int SchemaVersion { get; init; } = CurrentSchemaVersion;

    public string Board { get; init; } = "acesys1";

    /// <summary>SHA-1 of the program ROM.</summary>
    public required string ProgramRomSha1 { get; init; }

    /// <summary>How many reels the machine drives.</summary>
    public int Reels { get; init; } = 4;

    /// <summary>Steps per revolution, one per reel.</summary>
    public IReadOnlyList<int> ReelSteps { get; init; } = [24, 24, 24, 24];

    /// <summary>Distinct reel positions.</summary>
    public int ReelStops { get; init; } = 24;

    /// <summary>The switch-index reel, or -1 for none.</summary>
    public int SwitchIndexReel { get; init; } = -1;

    /// <summary>Whether the reels are latched.</summary>
    public bool LatchedReels { get; init; }

    /// <summary>
    /// Only the low byte reaches the configuration. For example, 0x1FF becomes 0xFF.
    /// </summary>
    public int Dip1 { get; init; }

    public int Dip2 { get; init; }

    /// <summary>The switch levels, as hex. Omitted bytes are zero.</summary>
    public string Switches { get; init; } = "";

    /// <summary>The input the Start button drives, or -1 for the default.</summary>
    public int StartInput { get; init; } = -1;

    /// <summary>The machine's autoplay settings.</summary>
    public AceSys1AutoplayProfile? Autoplay { get; init; }

    /// <summary>The percentage setting chosen, if any.</summary>
    public int? SetPercent { get; init; }

    /// <summary>Where the settings came from, e.g. whose cabinet they describe.</summary>
    public string? Provenance { get; init; }

    /// <summary>
    /// Shared by Parse and ToJson so both use the same camel-case names. Null properties are left
    /// out when writing.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public static AceSys1Profile Parse(string json)
    {
        // The JSON literal null gives a null result, reported here. A missing programRomSha1 fails
        // in the serializer because the property is required.
        var profile = JsonSerializer.Deserialize<AceSys1Profile>(json, JsonOptions) ?? throw new FormatException("The profile is empty.");
        // The comparison is case-sensitive. A file without a board property keeps the default and
        // passes.
        if (profile.Board != "acesys1") throw new FormatException($"The profile is for board '{profile.Board}', not {"acesys1"}.");
        return profile;
    }

    public static string Sha1(byte[] rom)
    {
        ArgumentNullException.ThrowIfNull(rom);
        // Gives 40 uppercase hex characters. Comparisons against stored hashes ignore case.
        return Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(rom));
    }

    public string ToJson() => JsonSerializer.Serialize(this, JsonOptions);

    /// <summary>The wired switch levels, decoded from the hex string; missing trailing bytes stay zero.</summary>
    public byte[] SwitchLevels()
    {
        // The machine has seven switch bytes. Input beyond seven bytes is dropped. For example,
        // "12 34" gives 12 34 00 00 00 00 00.
        var levels = new byte[7];
        if (Switches is { Length: > 0 } hex)
        {
            // Only spaces are stripped. An odd number of digits or any non-hex character throws
            // FormatException.
            var bytes = Convert.FromHexString(hex.Replace(" ", "", StringComparison.Ordinal));
            Array.Copy(bytes, levels, Math.Min(bytes.Length, levels.Length));
        }
        return levels;
    }

    /// <summary>The machine's coin lines, falling back to the known layout.</summary>
    public IReadOnlyList<(byte Line, int Pence)> Coins() => (Autoplay?.Coins ?? AceSys1KnownRamMaps.Coins).Where(c => c.Pence > 0 && c.Line is > 0 and < 0x80).Select(c => ((byte)c.Line, c.Pence)).ToArray();

    /// <summary>The configuration for a loaded program ROM.</summary>
    public AceSys1Configuration ToConfiguration(byte[] programRom, byte[]? initialRam = null)
    {
        // The hash is checked before anything is built, so a profile is never applied to a
        // different ROM.
        var sha = Sha1(programRom);
        return !string.Equals(sha, ProgramRomSha1, StringComparison.OrdinalIgnoreCase) ? throw new InvalidOperationException($"The profile is for ROM {ProgramRomSha1}, not {sha}.")
               : new AceSys1Configuration
               {
                   ProgramRom = programRom,
                   Reels = Reels,
                   ReelSteps = ReelSteps,
                   ReelStops = ReelStops,
                   SwitchIndexReel = SwitchIndexReel,
                   LatchedReels = LatchedReels,
                   TubePence = Autoplay?.TubePence,
                   Coins = Coins(),
                   Dip1 = (byte)Dip1,
                   Dip2 = (byte)Dip2,
                   Switches = SwitchLevels(),
                   InitialRam = initialRam
               };
    }
}
