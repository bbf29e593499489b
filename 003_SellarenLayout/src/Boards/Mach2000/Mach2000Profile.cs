using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using Sellaren.Core.Boards.Mach2000;

namespace Sellaren.Layout.Boards.Mach2000;

/// <summary>
/// The settings of one Mach 2000/VFD 2 program: reel count and steps, the DIL switch levels by
/// the <c>DIP 1</c> and <c>DIP 2</c> bit encoding, the start input, the autoplay map, the set
/// percentage and program identity. JSON-backed.
/// </summary>
public sealed record Mach2000Profile
{
    /// <summary>The profile schema this build writes.</summary>
    public const int CurrentSchemaVersion = 1;

    /// <summary>
    /// Parse and ToJson share these options so a saved profile reads back. Nulls are not written,
    /// and a missing key keeps its initializer (schema 1, board "mach2000", three reels, StartInput
    /// -1). The required ProgramRomSha1 must be present or deserializing throws.
    /// </summary>
    static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>The schema this profile was written at.</summary>
    public int SchemaVersion { get; init; } = CurrentSchemaVersion;

    /// <summary>The board this profile is for.</summary>
    public string Board { get; init; } = "mach2000";

    /// <summary>The program ROM's SHA-1, 40 hex digits: the link between this profile and the RAM map.</summary>
    public required string ProgramRomSha1 { get; init; }

    /// <summary>The fitted reels; three by default.</summary>
    public int Reels { get; init; } = 3;

    /// <summary>The reels' steps, null for the board's default.</summary>
    public IReadOnlyList<int>? ReelSteps { get; init; }

    /// <summary>DIP 1 in MFME's encoding: bit 0 = switch 1 on, LSB first (<c>mach2000.md</c>, On installation).</summary>
    public int Dip1 { get; init; }

    /// <summary>DIP 2, same encoding.</summary>
    public int Dip2 { get; init; }

    /// <summary>
    /// The DIL switch levels as one hex string of bytes 0-4 (<c>&lt;Switches&gt;</c> XML style);
    /// null reads as all-off.
    /// </summary>
    public string? Switches { get; init; }

    /// <summary>The Start input; -1 (the default) leaves it to the panel's line 0.</summary>
    public int StartInput { get; init; } = -1;

    /// <summary>The autoplay map (<c>mach2000.md</c>, Autoplay), null when none is known.</summary>
    public Mach2000AutoplayProfile? Autoplay { get; init; }

    /// <summary>The set percentage, null when none is declared.</summary>
    public int? SetPercent { get; init; }

    /// <summary>Where the profile's numbers came from, for its owner to read.</summary>
    public string? Provenance { get; init; }

    /// <summary>The profile of a JSON document.</summary>
    public static Mach2000Profile Parse(string json) =>
        JsonSerializer.Deserialize<Mach2000Profile>(json, JsonOptions) is { } profile
            ? profile.Board == "mach2000"
                ? profile
                : throw new FormatException($"The profile is for board '{profile.Board}', not mach2000.")
            : throw new FormatException("The profile is empty.");

    /// <summary>A ROM's SHA-1 as the 40 upper-case hex digits profiles carry.</summary>
    public static string Sha1(byte[] rom)
    {
        ArgumentNullException.ThrowIfNull(rom);
        // SHA-1 is 20 bytes, so this is always 40 upper-case hex digits.
        return Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(rom));
    }

    /// <summary>The JSON this profile saves as, indented.</summary>
    public string ToJson() => JsonSerializer.Serialize(this, JsonOptions);

    /// <summary>The configuration for this profile's program ROM; throws when the ROM's SHA-1 is
    /// not the profile's.</summary>
    public Mach2000Configuration ToConfiguration(byte[] programRom, byte[]? initialRam = null)
    {
        // The match ignores case, so a lower-case hash in hand-edited JSON still matches. A null
        // ROM throws from Sha1.
        if (!string.Equals(Sha1(programRom), ProgramRomSha1, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException($"The profile is for ROM {ProgramRomSha1}, not {Sha1(programRom)}.");
        }

        // The casts to byte keep only the low eight bits; for example, 0x1FF becomes 0xFF.
        // ParseDip never sets more than eight.
        return new Mach2000Configuration()
        {
            ProgramRom = programRom,
            Reels = Reels,
            ReelSteps = ReelSteps,
            SlidePence = Autoplay?.TubePence,
            // The autoplay map's coins, else the known programs' shared coin lines.
            Coins = Coins(),
            Dip1 = (byte)Dip1,
            Dip2 = (byte)Dip2,
            Switches = SwitchLevels(),
            InitialRam = initialRam,
        };
    }

    /// <summary>The switch levels as 5 bytes from the hex string; null or empty reads as
    /// all-off, a shorter string leaves the rest off, a longer one is cut.</summary>
    public byte[] SwitchLevels()
    {
        // The result is always five bytes, and bytes the string does not reach stay zero.
        var levels = new byte[5];
        if (Switches is { Length: > 0 } spelt)
        {
            // Spaces are removed first so spaced byte groups parse. An odd digit count or a
            // non-hex character makes FromHexString throw. For example, "0102" gives 01 02
            // followed by three zero bytes.
            var digits = Convert.FromHexString(spelt.Replace(" ", string.Empty, StringComparison.Ordinal));
            Array.Copy(digits, levels, Math.Min(digits.Length, levels.Length));
        }

        return levels;
    }

    /// <summary>The coin lines and pence this profile pays, from its autoplay map or the known
    /// coins; coins without pence or with a line outside 1-255 are left out.</summary>
    public IReadOnlyList<(byte Line, int Pence)> Coins() => (Autoplay?.Coins ?? Mach2000KnownRamMaps.Coins)
        .Where(c => c.Pence > 0 && c.Line is > 0 and <= 255)
        .Select(c => ((byte)c.Line, c.Pence))
        .ToArray();
}
