/*
 * Holds one title's settings as a JSON record, tied to its programme ROM by SHA-1. Parse and
 * ToJson share one set of serializer options, so a profile read in and written out keeps the same
 * property names. ToConfiguration first checks the supplied ROM against the stored hash, then
 * Build maps the fields onto an AstraConfiguration. Build clamps the reel count and derives
 * per-reel windows, step counts and an invert mask from ReelOptos. Switch levels are stored as
 * space-separated hex bytes and expand to a fixed 12-byte panel.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using Sellaren.Core.Boards.Astra;
using Sellaren.Core.Boards.Astra.Binding;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.Astra;

/// <summary>
/// The transferable description of one Astra title: the configuration shape that must travel with
/// it. It names the programme ROM by SHA-1, so it cannot be pointed at the wrong one.
/// </summary>
public sealed record AstraProfile
{
    public const int CurrentSchemaVersion = 1;

    public const string BoardKey = "astra";

    /// <summary>
    /// Property names are camelCase and null properties are left out, so optional settings do not
    /// appear in written JSON.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// The initializers supply the defaults when the JSON omits a property, because the
    /// deserializer builds the record and then assigns only the properties present.
    /// </summary>
    public int SchemaVersion { get; init; } = CurrentSchemaVersion;

    public string Board { get; init; } = BoardKey;

    /// <summary>The uppercase hexadecimal SHA-1 of the programme ROM this profile is for.</summary>
    public required string ProgramRomSha1 { get; init; }

    public int FpgaType { get; init; } = 1;

    public int IoType { get; init; } = 1;

    public int HopperType { get; init; }

    public int IdDetect { get; init; }

    public int? Reel56Optos { get; init; }

    public int Reels { get; init; } = 4;

    public int ReelIndexStart { get; init; } = 6;

    public int ReelIndexEnd { get; init; } = 8;

    public IReadOnlyList<FmlReelOptoProfile>? ReelOptos { get; init; }

    public IReadOnlyList<int>? ReelPositions { get; init; }

    public int Dip1 { get; init; }

    public int Dip2 { get; init; }

    public int PercentageKey { get; init; }

    public int JackpotKey { get; init; }

    public int StakeKey { get; init; }

    public int LinkType { get; init; }

    public string? Switches { get; init; }

    public int? StartInput { get; init; }

    public int? SetPercent { get; init; }

    public IReadOnlyList<AstraSecMeterProfile>? SecMeters { get; init; }

    public bool DataLogger { get; init; }

    public bool CodedCoins { get; init; }

    public IReadOnlyList<AstraCoinProfile>? Coins { get; init; }

    /// <summary>
    /// Whether a game restarts from its saved NVRAM (resume where left, meters kept) rather than
    /// starting the game afresh.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool BootFromSavedRam { get; init; }

    public AstraAutoplayProfile? Autoplay { get; init; }

    public string? Provenance { get; init; }

    public static AstraProfile Parse(string json)
    {
        // The deserializer returns null when the JSON is the literal null, and that case becomes a
        // FormatException here; malformed JSON throws from the deserializer itself.
        var profile = JsonSerializer.Deserialize<AstraProfile>(json, JsonOptions) ?? throw new FormatException("The profile is empty.");
        // The comparison is ordinal and case-sensitive, so "Astra" is rejected.
        if (profile.Board != BoardKey)
        {
            throw new FormatException($"The profile is for board '{profile.Board}', not {BoardKey}.");
        }
        return profile;
    }

    /// <summary>
    /// Convert.ToHexString returns 40 uppercase hex digits, matching the form the ProgramRomSha1
    /// summary describes.
    /// </summary>
    public static string Sha1(byte[] programRom) =>
        Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(programRom));

    public string ToJson() => JsonSerializer.Serialize(this, JsonOptions);

    /// <summary>
    /// The switch levels the title defines, in input order, zero padded to the full 12 bytes — the
    /// form the switch panel takes.
    /// </summary>
    public byte[] SwitchLevels()
    {
        // 12 bytes give 96 switch inputs, which is the range WithSwitchesClosed accepts.
        byte[] levels = new byte[12];
        if (Switches is not null)
        {
            // Bytes beyond the twelfth are dropped. A token that is not hex throws from
            // byte.Parse.
            byte[] definitions = FromHex(Switches);
            Array.Copy(definitions, levels, Math.Min(definitions.Length, levels.Length));
        }
        return levels;
    }

    /// <summary>
    /// A copy with the given inputs closed — a door or stop at power-on.
    /// </summary>
    public AstraProfile WithSwitchesClosed(IEnumerable<int> inputs)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        byte[] levels = SwitchLevels();
        foreach (int input in inputs)
        {
            // Inputs outside 0–95 are ignored. Because % binds tighter than <<, input 13 sets bit
            // 5 of byte 1, giving 0x20.
            if (input is >= 0 and < 96)
            {
                levels[input / 8] |= (byte)(1 << input % 8);
            }
        }
        // Trailing zero bytes are trimmed, and a panel with no bits set becomes null. For example,
        // closing only input 13 on a profile with no switches stores "00 20".
        int last = Array.FindLastIndex(levels, b => b != 0);
        return this with { Switches = last < 0 ? null : ToHex(levels.AsSpan(0, last + 1)) };
    }

    /// <summary>
    /// The coin acceptors' pulse levels: the listed acceptors in order, then the autoplay coins,
    /// then the programme's standard set, each value taken once.
    /// </summary>
    public IReadOnlyList<(int Pence, byte Lines)> CoinLines()
    {
        var coins = new List<(int Pence, byte Lines)>();
        void Add(int pence, int lines)
        {
            // The first source to supply a pence value wins. The lines value must lie between 1
            // and 31, and a coin with zero or negative pence is skipped.
            if (pence > 0 && lines is > 0 and < 32 && !coins.Exists(c => c.Pence == pence))
            {
                coins.Add((pence, (byte)lines));
            }
        }

        foreach (var coin in Coins ?? [])
        {
            Add(coin.Pence, coin.Lines);
        }
        if (Autoplay is { } autoplay)
        {
            for (int i = 0; i < autoplay.Coins.Count; i++)
            {
                // When CoinMasks has entries, coin i takes masks[i], or 0 past the end, which Add
                // then rejects. Without masks, the first five coins get 1 << i, so the third coin
                // gets 4 and a sixth coin is dropped.
                int mask = autoplay.CoinMasks is { Count: > 0 } masks ? i < masks.Count ? masks[i] : 0 : i < 5 ? 1 << i : 0;
                Add(autoplay.Coins[i], mask);
            }
        }

        // The fallback set depends on CodedCoins, and it cannot override a pence value already
        // listed.
        foreach ((int pence, byte lines) in CodedCoins ? AstraFitment.CodedCoins : AstraFitment.StandardCoins)
        {
            Add(pence, lines);
        }
        return coins;
    }

    /// <summary>
    /// The configuration it describes, given the ROM it is for.
    /// </summary>
    public AstraConfiguration ToConfiguration(byte[] programRom, byte[]? initialRam = null)
    {
        ArgumentNullException.ThrowIfNull(programRom);
        string actual = Sha1(programRom);
        // The check is case-insensitive, so a stored lowercase hash still matches.
        if (!string.Equals(actual, ProgramRomSha1, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException($"The profile is for ROM {ProgramRomSha1}, not {actual}.");
        }
        return Build(programRom, initialRam);
    }

    /// <summary>
    /// The configuration it describes, with a placeholder in place of the programme ROM.
    /// </summary>
    public AstraConfiguration ToConfigurationShape() => Build([0], null);

    private AstraConfiguration Build(byte[] programRom, byte[]? initialRam)
    {
        // Reels is clamped to 0–6. The byte casts keep only the low eight bits, so a Dip1 of 300
        // becomes 44. Only inverted optos on reels 0–31 set mask bits. Any SecMeters list turns
        // the data logger on.
        AstraConfiguration configuration = new()
        {
            ProgramRom = programRom,
            InitialRam = initialRam,
            FpgaType = FpgaType,
            IoType = IoType,
            HopperType = HopperType,
            Reels = Math.Clamp(Reels, 0, 6),
            Reel56Optos = Reel56Optos ?? 0,
            ReelIndexStart = ReelIndexStart,
            ReelIndexEnd = ReelIndexEnd,
            ReelIndexWindows = IndexWindows(),
            ReelOptoInvertMask = ReelOptos?.Where(o => o.Inverted && o.Reel is >= 0 and < 32).Aggregate(0, (m, o) => m | 1 << o.Reel) ?? 0,
            ReelPositions = ReelPositions,
            ReelSteps = ReelSteps(),
            Dip1 = (byte)Dip1,
            Dip2 = (byte)Dip2,
            PercentageKey = (byte)PercentageKey,
            JackpotKey = (byte)JackpotKey,
            StakeKey = (byte)StakeKey,
            LinkType = LinkType,
            IdDetect = IdDetect,
            SecMeters = SecMeters?.Select(m => (m.Label, m.Value)).ToArray(),
            DataLogger = DataLogger || SecMeters is not null,
            Switches = Switches is null ? null : SwitchLevels(),
            CodedCoins = CodedCoins,
        };
        return configuration;
    }

    private int[]? ReelSteps()
    {
        // Without opto entries, the configuration carries no step counts.
        if (ReelOptos is not { Count: > 0 })
        {
            return null;
        }
        return Enumerable.Range(0, Math.Clamp(Reels, 0, 6))
            .Select(i => ReelOptos.FirstOrDefault(o => o.Reel == i) is { } reel && reel.Steps > 0 ? reel.Steps : 96)
            .ToArray();
    }

    private (int Start, int End)[]? IndexWindows()
    {
        if (ReelOptos is not { Count: > 0 })
        {
            return null;
        }
        var windows = new (int Start, int End)[Math.Clamp(Reels, 0, 6)];
        for (int i = 0; i < windows.Length; i++)
        {
            var reel = ReelOptos.FirstOrDefault(o => o.Reel == i);
            // A reel with no opto entry falls back to the profile-wide window, 6–8 by default.
            windows[i] = reel is null ? (ReelIndexStart, ReelIndexEnd) : (reel.IndexStart, reel.IndexEnd);
        }
        return windows;
    }

    /// <summary>
    /// "X2" writes two uppercase digits per byte, joined by spaces, so 0x00 and 0x20 become "00
    /// 20".
    /// </summary>
    private static string ToHex(ReadOnlySpan<byte> bytes) => string.Join(' ', bytes.ToArray().Select(b => b.ToString("X2", CultureInfo.InvariantCulture)));

    /// <summary>
    /// Empty entries are removed, so repeated spaces are tolerated. A token worth more than FF
    /// fails to parse.
    /// </summary>
    private static byte[] FromHex(string hex) => hex.Split(' ', StringSplitOptions.RemoveEmptyEntries)
        .Select(h => byte.Parse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture)).ToArray();
}
