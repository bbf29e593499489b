using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

using Sellaren.Core.Boards.Sys80;
using Sellaren.Core.Cpu.Tms99xx;

namespace Sellaren.Layout.Boards.Sys80;

/// <summary>
/// A generated SYS80/S12A configuration profile: the outputs, reels and switch presets a
/// given program binary was built with. `Parse` reads one and `ToConfiguration` turns it
/// into a board configuration, with every value traced to where it came from
/// (`Provenance`).
/// </summary>
public sealed record Sys80Profile
{
    public const int CurrentSchemaVersion = 1;

    /// <summary>
    /// Parse and ToJson share these options, so a saved profile reads back with the same camelCase
    /// names. Null members are left out of the JSON and take their defaults when read.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// A profile without this field reads as the current version.
    /// </summary>
    public int SchemaVersion { get; init; } = CurrentSchemaVersion;

    public string Board { get; init; } = "sys80";

    /// <summary>Uppercase hex SHA-1 of the program binary the profile matches.</summary>
    public required string ProgramRomSha1 { get; init; }

    /// <summary>Records of <c>{ type byte, file number byte }</c> in hex - a copy of the
    /// layout's section 156 - or null for "no output table": every output is a lamp and
    /// the reels use MFME v2.1's $00-$0F wiring.</summary>
    public string? Outputs { get; init; }

    public int Reels { get; init; } = 3;

    public int ReelHalfSteps { get; init; } = 96;

    public IReadOnlyList<Sellaren.Layout.Import.FmlReelOptoProfile>? ReelOptos { get; init; }

    /// <summary>Starting centi-step positions (0 for a reel left out), or null.</summary>
    public IReadOnlyList<int>? ReelPositions { get; init; }

    /// <summary>The switch presets' 4 bytes in hex. Absent defaults to close-only input 5,
    /// the I/O board reset.</summary>
    public string Switches { get; init; } = DefaultSwitches;

    /// <summary>
    /// Input i is bit (i &amp; 7) of byte (i &gt;&gt; 3). Input 5 is byte 0, bit 5, which is 0x20.
    /// </summary>
    public const string DefaultSwitches = "20000000";

    /// <summary>Coin inputs and credit in pence, or null.</summary>
    public IReadOnlyList<Sys80Coin>? Coins { get; init; }

    /// <summary>Payout-score multipliers watched by a triac, or null.</summary>
    public IReadOnlyDictionary<int, int>? PayoutTriacs { get; init; }

    /// <summary>The start button's input number, or -1 when the game has no such
    /// button.</summary>
    public int StartInput { get; init; } = -1;

    /// <summary>The autoplay drive, or null for none.</summary>
    public Sys80AutoplayProfile? Autoplay { get; init; }

    /// <summary>The .gam's percentage setting, or null.</summary>
    public int? SetPercent { get; init; }

    /// <summary>Where each value came from, joined with <c>;</c>.</summary>
    public string? Provenance { get; init; }

    public static Sys80Profile Parse(string json)
    {
        // The JSON literal null deserializes to null, which is reported here as an empty profile.
        Sys80Profile profile = JsonSerializer.Deserialize<Sys80Profile>(json, JsonOptions)
            ?? throw new FormatException("The profile is empty.");
        // The comparison is ordinal and case-sensitive. A profile with no board field gets the
        // "sys80" default and passes.
        if (profile.Board != "sys80")
        {
            throw new FormatException($"The profile is for board '{profile.Board}', not {"sys80"}.");
        }
        return profile;
    }

    public static string Sha1(byte[] program)
    {
        ArgumentNullException.ThrowIfNull(program);
        // The result is 40 uppercase hex characters, the form stored in ProgramRomSha1.
        return Convert.ToHexString(SHA1.HashData(program));
    }

    /// <summary>The <see cref="Outputs"/> hex parsed into entries, or null.</summary>
    public IReadOnlyList<Sys80Io>? OutputTable()
    {
        if (Outputs is null)
        {
            return null;
        }
        // Odd-length or non-hex text throws FormatException.
        byte[] raw = Convert.FromHexString(Outputs);
        // An odd trailing byte is dropped: 5 bytes give 2 entries.
        var table = new Sys80Io[raw.Length / 2];
        for (int i = 0; i < table.Length; i++)
        {
            table[i] = new Sys80Io((Sys80IoType)raw[2 * i], raw[2 * i + 1]);
        }
        return table;
    }

    /// <summary>Per-reel first/last index steps; 6 to 8 for a reel the profile does not
    /// list.</summary>
    public IReadOnlyList<(int First, int Last)> ReelIndexWindows()
    {
        return [.. Enumerable.Range(0, Reels).Select((int i) =>
        {
            // Reels are numbered from 0 here. If a reel has several records, only the first one
            // counts.
            Sellaren.Layout.Import.FmlReelOptoProfile? opto = ReelOptos?.FirstOrDefault((Sellaren.Layout.Import.FmlReelOptoProfile o) => o.Reel == i);
            return opto is null ? (6, 8) : (opto.IndexStart, opto.IndexEnd);
        })];
    }

    /// <summary>Per-reel steps; <see cref="ReelHalfSteps"/> for a reel the profile does not
    /// list.</summary>
    public IReadOnlyList<int> ReelSteps()
    {
        return [.. Enumerable.Range(0, Reels).Select((int i) =>
        {
            Sellaren.Layout.Import.FmlReelOptoProfile? opto = ReelOptos?.FirstOrDefault((Sellaren.Layout.Import.FmlReelOptoProfile o) => o.Reel == i);
            // A record with Steps of 0 or less falls back to ReelHalfSteps.
            return opto is not null && opto.Steps > 0 ? opto.Steps : ReelHalfSteps;
        })];
    }

    public IReadOnlyList<(int Input, int Pence)> CoinList() =>
        Coins?.Select((Sys80Coin c) => (c.Input, c.Pence)).ToArray() ?? [];

    public string ToJson() => JsonSerializer.Serialize(this, JsonOptions);

    /// <summary>The board configuration the profile describes, binding the program bytes
    /// only when their SHA matches the profile's - a profile never applies to a ROM it was
    /// not built for.</summary>
    public Sys80Configuration ToConfiguration(byte[] program, byte[]? initialRam = null, Tms99xxTiming timing = Tms99xxTiming.Awe)
    {
        string sha = Sha1(program);
        // The comparison ignores case, so a lowercase SHA in the JSON still matches.
        if (!string.Equals(sha, ProgramRomSha1, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException($"The profile is for ROM {ProgramRomSha1}, not {sha}.");
        }
        // The 4 bytes of switch presets.
        var switches = new byte[4];
        if (Switches is { Length: > 0 } hex)
        {
            // Spaces are allowed. Fewer than 4 bytes leave the rest zero, and extra bytes are
            // dropped: "20 00" gives 20 00 00 00.
            byte[] raw = Convert.FromHexString(hex.Replace(" ", string.Empty, StringComparison.Ordinal));
            Array.Copy(raw, switches, Math.Min(raw.Length, switches.Length));
        }
        var configuration = new Sys80Configuration
        {
            ProgramImage = program,
            Outputs = OutputTable(),
            Reels = Reels,
            ReelHalfSteps = ReelHalfSteps,
            ReelSteps = ReelSteps(),
            ReelIndexWindows = ReelIndexWindows(),
            ReelPositions = ReelPositions,
            Switches = switches,
            Coins = Coins?.Select((Sys80Coin c) => (c.Input, c.Pence)).ToArray(),
            PayoutTriacs = PayoutTriacs,
            InitialRam = initialRam,
            CpuTiming = timing,
        };
        return configuration;
    }
}
