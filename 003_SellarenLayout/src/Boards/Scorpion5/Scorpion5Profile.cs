/*
 * Holds one S5 machine's settings as a JSON-serialisable record and turns them into the emulator's
 * chassis configuration. Parse and ToJson share one set of serializer options, and Parse rejects
 * profiles written for another board. ToConfiguration first checks the SHA-1 of the supplied
 * programme pieces against ProgramRomSha1. It then decodes the hex keys to fixed lengths, merges
 * switch settings into a bitmap, derives reel windows and steps from the optos, and builds the
 * ccTalk devices that are fitted. SplitProgram cuts one joined programme image back into the
 * per-file pieces that ToConfiguration takes.
 */
namespace Sellaren.Layout.Boards.Scorpion5;

using System.Text.Json;
using System.Text.Json.Serialization;
using Sellaren.Core.Boards.Scorpion5;
using Sellaren.Core.Chips.CcTalk;
using Sellaren.Layout.Boards.Mpu4;
using Sellaren.Layout.Boards.Mpu5;
using Sellaren.Layout.Import;

/// <summary>
/// The whole identity of one S5 machine, as <c>=S5=</c> blocks and capture sections produce it.
/// </summary>
public sealed record Scorpion5Profile
{
    public const int CurrentSchemaVersion = 2;
    public const string BoardKey = "scorpion5";

    /// <summary>
    /// These manufacturer strings are copied into every ccTalk device that ToConfiguration builds.
    /// </summary>
    private const string HopperManufacturer = "Money Controls";
    private const string CoinMechManufacturer = "Money Controls";
    private const string NoteValidatorManufacturer = "JCM";

    /// <summary>
    /// Parse and ToJson both use these options, so camelCase property names match in both
    /// directions; null properties are left out when writing.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Property initialisers still run during deserialisation, so a JSON document without
    /// schemaVersion or board gets these defaults.
    /// </summary>
    public int SchemaVersion { get; init; } = CurrentSchemaVersion;

    public string Board { get; init; } = BoardKey;

    /// <summary>
    /// Because the property is required, JsonSerializer throws when the JSON has no programRomSha1.
    /// </summary>
    public required string ProgramRomSha1 { get; init; }

    /// <summary>
    /// SplitProgram uses these lengths, in order, to cut a joined image back into files.
    /// </summary>
    public IReadOnlyList<int>? ProgramFileLengths { get; init; }

    public string? SecurityKey { get; init; }

    public int StakeKey { get; init; }

    public int JackpotKey { get; init; }

    public int PercentageKey { get; init; }

    public int Dip1 { get; init; }

    public int Dip2 { get; init; }

    public int Reels { get; init; }

    public IReadOnlyList<int>? ReelPositions { get; init; }

    public int LedMode { get; init; }

    public string? WaspKey { get; init; }

    public bool S5Alpha { get; init; }

    public bool CoinMechDes { get; init; } = true;

    public string? CoinMechDesKey { get; init; }

    public string? CoinMechCode { get; init; }

    /// <summary>
    /// ToConfiguration parses this as a CcTalkHopperType name, ignoring case; null means no first
    /// hopper is built.
    /// </summary>
    public string? Hopper1Type { get; init; } = "Sch5";

    public bool Hopper1Des { get; init; } = true;

    public string? Hopper1DesKey { get; init; }

    public bool Trusted { get; init; }

    public bool DataLogger { get; init; }

    public int HopperCoinPence { get; init; } = 100;

    public bool CoinMechFitted { get; init; } = true;

    public int CoinSet { get; init; }

    public string? Hopper2Type { get; init; }

    public bool Hopper2Des { get; init; }

    public string? Hopper2DesKey { get; init; }

    /// <summary>
    /// Zero means no note validator; any other value becomes its Type.
    /// </summary>
    public int NoteValidatorType { get; init; }

    public bool NoteValidatorDes { get; init; }

    public string? NoteValidatorDesKey { get; init; }

    public string? NoteValidatorCode { get; init; }

    public uint SecurityTypeWord0 { get; init; }

    public uint SecurityTypeWord1 { get; init; }

    /// <summary>
    /// Switch numbers 0 to 127 are set as closed on top of the Switches bitmap; other numbers are
    /// ignored.
    /// </summary>
    public IReadOnlyList<int>? SwitchesClosed { get; init; }

    public IReadOnlyList<FmlReelOptoProfile>? ReelOptos { get; init; }

    public IReadOnlyList<Mpu5SecMeterProfile>? SecMeters { get; init; }

    /// <summary>
    /// A hex string that Mpu4Profile.FromHex decodes into the starting switch bitmap.
    /// </summary>
    public string? Switches { get; init; }

    public int StartInput { get; init; } = 18;

    public Scorpion5AutoplayProfile? Autoplay { get; init; }

    public int? SetPercent { get; init; }

    public string? Provenance { get; init; }

    /// <summary>
    /// Drum window per reel, in the core's <c>(IndexStart, IndexEnd)</c> form. <c>null</c> when the
    /// profile holds no optos; a reel without one gets <c>(6, 8)</c>.
    /// </summary>
    public IReadOnlyList<(int Start, int End)>? ReelIndexWindows()
    {
        // Null or empty optos both give null, so the core keeps its own windows.
        if (ReelOptos is not { Count: > 0 })
        {
            return null;
        }

        // Produces one entry per reel from 0 to Reels-1, using the first opto that matches each
        // reel. For example, with Reels 3 and optos only for reels 0 and 2, the middle entry is
        // (6, 8).
        return Enumerable.Range(0, Reels).Select(i =>
        {
            var optos = ReelOptos.FirstOrDefault(o => o.Reel == i);

            return optos is null ? (6, 8) : (optos.IndexStart, optos.IndexEnd);
        }).ToArray();
    }

    /// <summary>Step count per reel, taken from the optos over a 96-step drum.</summary>
    public IReadOnlyList<int> ReelSteps() =>
        FmlReelOptoProfile.StepsPerReel(ReelOptos, Reels, 96);

    public IReadOnlyList<byte[]> SplitProgram(byte[] joined)
    {
        ArgumentNullException.ThrowIfNull(joined);

        var files = ProgramFileLengths;

        // With fewer than two lengths, or lengths that don't add up to the image size, the whole
        // image comes back as one piece. For example, lengths [4, 4] against 8 bytes give two
        // pieces, but against 7 bytes give one.
        if (files is not { Count: > 1 } || files.Sum() != joined.Length)
        {
            return [joined];
        }

        var pieces = new List<byte[]>();
        var start = 0;

        foreach (var len in files)
        {
            // An array range makes a new array, so each piece is a separate copy of its slice.
            pieces.Add(joined[start..(start + len)]);
            start += len;
        }

        return pieces;
    }

    public static Scorpion5Profile Parse(string json)
    {
        // Deserialize returns null for the JSON literal null, which is reported as an empty
        // profile.
        var profile = JsonSerializer.Deserialize<Scorpion5Profile>(json, JsonOptions)
            ?? throw new FormatException("The profile is empty.");

        // The board key is compared exactly, including case.
        if (profile.Board != BoardKey)
        {
            throw new FormatException($"The profile is for board '{profile.Board}', not {BoardKey}.");
        }

        return profile;
    }

    public string ToJson() => JsonSerializer.Serialize(this, JsonOptions);

    /// <summary>
    /// Build the chassis configuration, checking the supplied programme is the one the profile was
    /// captured against.
    /// </summary>
    public Scorpion5Configuration ToConfiguration(
        IReadOnlyList<byte[]> programRom,
        IReadOnlyList<byte[]>? soundRom,
        byte[]? initialRam,
        bool audio = true,
        byte[]? eeprom = null,
        byte[]? wasp = null)
    {
        // The hash is taken over the list of pieces and compared ignoring case, so upper- or
        // lower-case hex in the profile both match.
        var sha = Mpu5Profile.Sha1(programRom);

        if (!string.Equals(sha, ProgramRomSha1, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException(
                $"The profile is for ROM {ProgramRomSha1}, not {sha}.");
        }

        // Enum.Parse throws if the type name is not a known hopper type. The first hopper sets no
        // Address or SerialNumber, leaving them at the configuration's defaults.
        CcTalkHopperConfiguration? hopper1 = null;

        if (Hopper1Type is not null)
        {
            hopper1 = new CcTalkHopperConfiguration
            {
                Type = Enum.Parse<CcTalkHopperType>(Hopper1Type, ignoreCase: true),
                Des = Hopper1Des,
                DesKey = Hex(Hopper1DesKey, 8),
                Trusted = Trusted,
                Manufacturer = HopperManufacturer,
            };
        }

        CcTalkHopperConfiguration? hopper2 = null;

        if (Hopper2Type is not null)
        {
            // The second hopper gets a fixed address 0x04 and serial number so it can be told
            // apart from the first on the bus.
            hopper2 = new CcTalkHopperConfiguration
            {
                Type = Enum.Parse<CcTalkHopperType>(Hopper2Type, ignoreCase: true),
                Address = 0x04,
                SerialNumber = 0x12_11_44,
                Des = Hopper2Des,
                DesKey = Hex(Hopper2DesKey, 8),
                Trusted = Trusted,
                Manufacturer = HopperManufacturer,
            };
        }

        var switches = Switches is null ? null : Mpu4Profile.FromHex(Switches);

        if (SwitchesClosed is { Count: > 0 })
        {
            // Without a hex bitmap, the start is 16 zero bytes, one bit for each of 128 switches.
            switches ??= new byte[16];

            foreach (var sw in SwitchesClosed.Where(n => n is >= 0 and < 128))
            {
                // Switch n sets bit n%8 of byte n/8. For example, switch 19 sets mask 0x08 in byte
                // 2.
                switches[sw / 8] |= (byte)(1 << (sw % 8));
            }
        }

        // The integer key and DIP values are cast to byte, keeping only their low 8 bits. The
        // invert mask sets bit r for each inverted reel r from 0 to 30; for example, inverted
        // reels 1 and 3 give 0b1010, which is 10. The hopper key is read from EEPROM only when
        // LedMode is 2.
        var configuration = new Scorpion5Configuration
        {
            ProgramRom = Scorpion5Rom.BuildImage(programRom),
            SoundRom = soundRom is null ? null : Scorpion5Rom.BuildSoundImage(soundRom),
            InitialRam = initialRam,
            InitialEeprom = eeprom,
            InitialWasp = wasp,
            SecurityKey = SecurityKey is null ? null : Hex(SecurityKey, 16),
            StakeKey = (byte)StakeKey,
            JackpotKey = (byte)JackpotKey,
            PercentageKey = (byte)PercentageKey,
            Dip1 = (byte)Dip1,
            Dip2 = (byte)Dip2,
            Reels = Reels,
            ReelPositions = ReelPositions,
            ReelIndexWindows = ReelIndexWindows(),
            ReelSteps = ReelSteps(),
            ReelOptoInvertMask =
                ReelOptos?.Where(o => o.Inverted && o.Reel is >= 0 and < 31).Aggregate(0, (m, o) => m | (1 << o.Reel)) ?? 0,
            LedMode = LedMode,
            HopperKeyInEeprom = LedMode == 2,
            S5Alpha = S5Alpha,
            DataLogger = DataLogger,
            WaspKey = WaspKey is null ? null : Hex(WaspKey, 8),
            SecurityTypeWord0 = SecurityTypeWord0,
            SecurityTypeWord1 = SecurityTypeWord1,
            Switches = switches,
            SecMeters = SecMeters?.Select(m => (m.Label, m.Value)).ToArray(),
            Audio = audio,
            CcTalk = new CcTalkBusConfiguration
            {
                CoinMech = CoinMechFitted
                    ? new CcTalkCoinMechConfiguration
                    {
                        Des = CoinMechDes,
                        DesKey = Hex(CoinMechDesKey, 8),
                        Code = Code(CoinMechCode),
                        Trusted = Trusted,
                        CoinSet = CoinSet,
                        Manufacturer = CoinMechManufacturer,
                    }
                    : null,
                Hopper1 = hopper1,
                Hopper2 = hopper2,
                NoteValidator = NoteValidatorType == 0
                    ? null
                    : new CcTalkNoteValidatorConfiguration
                    {
                        Type = NoteValidatorType,
                        Des = NoteValidatorDes,
                        DesKey = Hex(NoteValidatorDesKey, 8),
                        Code = Code(NoteValidatorCode),
                        Trusted = Trusted,
                        Manufacturer = NoteValidatorManufacturer,
                    },
            },
        };

        return configuration;
    }

    /// <summary>
    /// Turns each character into its value relative to '0', so "4321" becomes [4, 3, 2, 1]. A null
    /// code becomes [1, 2, 3, 4, 5, 6].
    /// </summary>
    private static byte[] Code(string? digits)
    {
        return digits is null
            ? [1, 2, 3, 4, 5, 6]
            : digits.Select(c => (byte)(c - '0')).ToArray();
    }

    /// <summary>
    /// A null string yields a new array of the requested length instead of an error. Otherwise
    /// Convert.FromHexString throws on odd-length or non-hex input, and the length check below
    /// requires exactly length bytes; for example, 16 hex digits pass for 8 bytes, while 14 fail.
    /// </summary>
    private static byte[] Hex(string? hex, int length)
    {
        if (hex is null)
        {
            return new byte[length];
        }

        var bytes = Convert.FromHexString(hex);

        if (bytes.Length != length)
        {
            throw new FormatException($"Expected {length} bytes of hex, got {bytes.Length}.");
        }

        return bytes;
    }
}
