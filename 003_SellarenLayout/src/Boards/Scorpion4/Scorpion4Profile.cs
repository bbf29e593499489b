using System.Text.Json;
using System.Text.Json.Serialization;
using Sellaren.Core.Boards.Scorpion4;
using Sellaren.Core.Chips.CcTalk;
using Sellaren.Layout.Boards.Mpu5;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.Scorpion4;

/// <summary>A complete Scorpion 4 fitment: program ROM hash, security key and the
/// machine options written in the operators' handbook.</summary>
public sealed partial record Scorpion4Profile
{
    public const int CurrentSchemaVersion = 1;
    public const string BoardKey = "scorpion4";

    /// <summary>
    /// Property names go to JSON in camelCase and null members are omitted. Renaming a property
    /// therefore changes its key in saved profiles.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// A profile saved without a version reads back as the current one.
    /// </summary>
    public int SchemaVersion { get; init; } = CurrentSchemaVersion;
    public string Board { get; init; } = BoardKey;

    /// <summary>Upper-case hexadecimal SHA-1 of the program ROM.</summary>
    public required string ProgramRomSha1 { get; init; }
    /// <summary>SHA-1 of the DM01 dot-matrix program this fitment was
    /// mated with; <c>null</c> when no display program was fitted.</summary>
    public string DotMatrixRomSha1 { get; init; }
    /// <summary>Length of that program, recorded so the profile still
    /// carries the fitment's shape once the ROM itself is long gone.</summary>
    public int? DotMatrixRomLength { get; init; }

    public int Reels { get; init; } = 5;
    public int ReelIndexStart { get; init; } = 6;
    public int ReelIndexEnd { get; init; } = 8;
    /// <summary>Each reel's own opto, where the FML records one; reels without
    /// one use the shared index window.</summary>
    public IReadOnlyList<FmlReelOptoProfile> ReelOptos { get; init; }
    public IReadOnlyList<int> ReelPositions { get; init; }
    public int Dip1 { get; init; }
    public int Dip2 { get; init; }
    /// <summary>The bits that select key-operated stake and odds.</summary>
    public int StakeKeyBits { get; init; }
    public int JackpotKey { get; init; }
    public int PercentageKey { get; init; }
    public string SecurityKey { get; init; }
    /// <summary>The machine's own security meters: each one's label and the
    /// minor-unit value it holds in the security RAM.</summary>
    public IReadOnlyList<Mpu5SecMeterProfile> SecMeters { get; init; }
    public bool DataLogger { get; init; }
    public int RandomModule { get; init; }
    /// <summary>The LED mode selector.</summary>
    public int LedMode { get; init; }
    /// <summary>The binary coinage positions and the coin value of each.</summary>
    public IReadOnlyList<Scorpion4BinaryCoin> BinaryCoins { get; init; }
    /// <summary>MFME hopper type codes for each payout unit, converted to
    /// ccTalk hopper types when a configuration is built; 0 or an unknown
    /// code gives no hopper type.</summary>
    public IReadOnlyList<int> PayUnitTypes { get; init; }
    public int CabinetType { get; init; }
    public int HopperOption { get; init; }
    /// <summary>The switch table as hexadecimal bytes, one bit per input.</summary>
    public string Switches { get; init; }
    public int? StartInput { get; init; }
    public int? SetPercent { get; init; }
    public bool NoteValidator { get; init; } = true;
    public bool ParallelHoppers { get; init; } = true;
    public Scorpion4AutoplayProfile Autoplay { get; init; }
    public Scorpion4AccountingProfile Accounting { get; init; }
    public string Provenance { get; init; }
    public static Scorpion4Profile Parse(string json)
    {
        // A JSON literal null deserializes to null and is reported as an empty profile.
        var profile = JsonSerializer.Deserialize<Scorpion4Profile>(json, JsonOptions)
            ?? throw new FormatException("The profile is empty.");
        // A document with no board property keeps the default key and passes. The comparison is
        // case-sensitive.
        if (profile.Board != BoardKey)
        {
            throw new FormatException($"The profile is for board '{profile.Board}', not {BoardKey}.");
        }
        return profile;
    }

    public static string Sha1(byte[] programRom) =>
        Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(programRom));
    public string ToJson() => JsonSerializer.Serialize(this, JsonOptions);

    /// <summary>The switch table expanded to its full 17 bytes, one bit per input.</summary>
    public byte[] SwitchLevels()
    {
        var table = new byte[17];
        if (Switches != null)
        {
            var packed = FromHex(Switches);
            // A longer packed table is cut to 17 bytes, and a shorter one leaves the remaining
            // inputs open.
            Array.Copy(packed, table, Math.Min(packed.Length, table.Length));
        }
        return table;
    }

    /// <summary>Returns a copy of this profile with the listed inputs reported
    /// as closed. Inputs outside the table are ignored; bits already closed
    /// remain closed.</summary>
    public Scorpion4Profile WithSwitchesClosed(IEnumerable<int> inputs)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        var table = SwitchLevels().ToArray();
        foreach (var input in inputs)
        {
            if (input >= 0 && input < 136)
            {
                // Input n sets bit n % 8 of byte n / 8, so input 10 sets 0x04 in byte 1. The 136
                // limit is the 17-byte table times 8 bits.
                table[input / 8] |= (byte)(1 << input % 8);
            }
        }
        // Trailing zero bytes are dropped, so the stored hex stays short. A table with no closed
        // input stores null rather than a string of zeros.
        var end = Array.FindLastIndex(table, b => b != 0);
        return this with
        {
            Switches = end < 0 ? null : ToHex(table.AsSpan(0, end + 1))
        };
    }

    /// <summary>Builds a runnable configuration, refusing a program whose
    /// checksum the fitment wasn't written against: the security key belongs
    /// to the game, not the collection it happened to be picked from. The
    /// dot-matrix program is checked against its stored SHA-1 and is embedded
    /// only when the fitment named it.</summary>
    public Scorpion4Configuration ToConfiguration(byte[] programRom,
        byte[] soundRom = null, byte[] initialRam = null, byte[] dotMatrixRom = null)
    {
        ArgumentNullException.ThrowIfNull(programRom);
        var actual = Sha1(programRom);
        // Sha1 always yields upper-case hex, but the stored hash may have been written in lower
        // case, so case is ignored.
        if (!string.Equals(actual, ProgramRomSha1, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                $"The profile is for ROM {ProgramRomSha1}, not {actual}.");
        }
        var expectedDm = DotMatrixRomSha1;
        // The DM01 program is checked only when the profile names one. If a program is supplied
        // without being named, it passes this check but is then dropped below.
        if (expectedDm != null && (dotMatrixRom == null
            || !string.Equals(Sha1(dotMatrixRom), expectedDm, StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidOperationException(
                $"The profile names DM01 program {expectedDm}, which was not supplied.");
        }
        var configuration = Build(programRom, soundRom, initialRam) with
        {
            DotMatrixRom = DotMatrixRomSha1 == null ? null : dotMatrixRom
        };
        return configuration;
    }

    /// <summary>The cabinet's wiring minus the program: enough to ask what the
    /// fitment's own window is, which needs nothing else from a ROM set.</summary>
    public Scorpion4Configuration FitmentConfiguration() =>
        Build(new byte[1], null, null);

    private Scorpion4Configuration Build(byte[] programRom, byte[] soundRom, byte[] initialRam)
    {
        var configuration = new Scorpion4Configuration
        {
            ProgramRom = programRom,
            SoundRom = soundRom,
            InitialRam = initialRam,
            SecurityKey = SecurityKey == null ? null : FromHex(SecurityKey),
            Reels = Math.Clamp(Reels, 0, 8),
            ReelIndexStart = ReelIndexStart,
            ReelIndexEnd = ReelIndexEnd,
            ReelIndexWindows = ReelOptos is { Count: > 0 }
                ? Enumerable.Range(0, Math.Clamp(Reels, 0, 8)).Select(i =>
                {
                    // Only the first opto record for a reel counts, and later duplicates are
                    // ignored.
                    var o = ReelOptos.FirstOrDefault(o => o.Reel == i);
                    return o == null ? (ReelIndexStart, ReelIndexEnd) : (o.IndexStart, o.IndexEnd);
                }).ToArray()
                : (IReadOnlyList<(int, int)>)null,
            ReelOptoInvertMask = ReelOptos?.Where(o => o.Inverted && o.Reel is >= 0 and < 32)
                               .Aggregate(0, (m, o) => m | 1 << o.Reel) ?? 0,
            ReelPositions = ReelPositions,
            ReelSteps = ReelSteps(Math.Clamp(Reels, 0, 8)),
            Dip1 = (byte)Dip1,
            Dip2 = (byte)Dip2,
            StakeKeyBits = (byte)StakeKeyBits,
            JackpotKey = (byte)JackpotKey,
            PercentageKey = (byte)PercentageKey,
            CabinetType = CabinetType,
            HopperOption = HopperOption,
            ParallelHoppers = ParallelHoppers,
            DataLogger = DataLogger,
            RandomModule = RandomModule,
            LedMode = LedMode,
            PayUnitTypes = PayUnitTypes?.Select(HopperType).ToArray() ?? [],
            BinaryCoins = BinaryCoins,
            SecMeters = SecMeters?.Select(m => (m.Label, m.Value)).ToArray(),
            Switches = Switches == null ? null : SwitchLevels(),
            CoinLinePence = CoinLinePence(),
            HopperPence = Autoplay?.HopperCoins?.Select(p => p > 0 ? p : 100).ToArray() ?? []
        };
        // No note validator fitted: the configuration carries none.
        return NoteValidator ? configuration : configuration with { NoteValidator = null };
    }

    private static CcTalkHopperType? HopperType(int mfme) => mfme switch
    {
        1 => CcTalkHopperType.Strobe,
        2 => CcTalkHopperType.Gx12,
        3 => CcTalkHopperType.Vcoin,
        // Unknown or 0: no hopper type.
        _ => null
    };
    /// <summary>Each reel's own step period from its FML opto record, with 96
    /// for reels that state none.</summary>
    private int[] ReelSteps(int reels) =>
        FmlReelOptoProfile.StepsPerReel(ReelOptos, reels, 96);

    /// <summary>Coin pence per PIA line in bit order: the autoplay record's own
    /// coins when it has any, otherwise the standard value of each of the six
    /// lines.</summary>
    public IReadOnlyList<int> CoinLinePence()
    {
        var fml = Autoplay?.Coins;
        return fml is { Count: > 0 }
            ? fml.ToArray()
            : Enumerable.Range(0, 6).Select(l => Scorpion4FmlBinding.PenceOfLine(l).GetValueOrDefault()).ToArray();
    }

    /// <summary>The distinct non-zero coin values that can be accepted, in
    /// the order they are listed.</summary>
    public IReadOnlyList<int> CoinPence()
    {
        var coins = BinaryCoins;
        return coins is { Count: > 0 }
            // Binary coinage: each position is its own coin value.
            ? coins.Select(c => c.Pence).Where(p => p > 0).Distinct().ToArray()
            : CoinLinePence().Where(p => p > 0).Distinct().ToArray();
    }

    /// <summary>
    /// Only spaces are stripped, so an odd digit count or any other character makes
    /// Convert.FromHexString throw FormatException.
    /// </summary>
    public static byte[] FromHex(string hex) =>
        Convert.FromHexString(hex.Replace(" ", string.Empty, StringComparison.Ordinal));

    /// <summary>The bytes as the hex <see cref="FromHex"/> reads back: two upper-case digits a byte, a space between.</summary>
    public static string ToHex(ReadOnlySpan<byte> bytes) =>
        string.Join(' ', bytes.ToArray().Select(b => b.ToString("X2", System.Globalization.CultureInfo.InvariantCulture)));
}
