using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Sellaren.Core.Boards.Mpu4;
using Sellaren.Core.Boards.Mpu4.Binding;

namespace Sellaren.Layout.Boards.Mpu4;

/// <summary>
/// Operator configuration for one MPU4 cassette that the source cannot give us.
///
/// The ROM is a clean-room re-implementation, so anything it does not reveal for
/// itself is stated here rather than guessed in code: how many reels are fitted,
/// how many lamp pages there are, and which resistances open those keys.
///
/// A profile only exists once an operator - or the character-mode recogniser -
/// has said what a cassette is.
/// </summary>
public sealed record Mpu4Profile
{
    /// <summary>
    /// A new profile takes this value. A parsed profile keeps whatever its JSON holds.
    /// </summary>
    public const int CurrentSchemaVersion = 13;

    /// <summary>
    /// Which board wiring code goes with the software, per ROM board (CLAUDE.md
    /// seam 5). Hopper test line, opto input, motor driver - a machine sets no
    /// switch for these, so without this field a hopper payout is dead.
    /// </summary>
    public const string Triac3HopperTest = "triac3";
    /// <summary>
    /// These strings are what saved profiles hold, and HopperMotorLine matches them exactly and
    /// case-sensitively. Changing one makes existing files throw.
    /// </summary>
    public const string Meter5HopperMotor = "meter5";
    public const string Triac1HopperMotor = "triac1";
    public const string Ic4Cb2HopperMotor = "ic4cb2";
    public const string Meter7HopperMotor = "meter7";

    public int SchemaVersion { get; init; } = CurrentSchemaVersion;

    /// <summary>
    /// Parse rejects any value other than exactly "mpu4".
    /// </summary>
    public string Board { get; init; } = "mpu4";

    /// <summary>
    /// The program ROM this profile belongs to. A cassette's name is not
    /// evidence - exactly why the character recogniser exists - so the bytes are.
    /// </summary>
    public required string ProgramRomSha1 { get; init; }

    /// <summary>
    /// The cassette's own characteriser recipe (.m4p), decoded from ROM.
    /// Null leaves the board without a characteriser.
    /// </summary>
    public Mpu4CharacteriserProfile? Characteriser { get; init; }

    /// <summary>i/p 4: reels fitted to the cabinet. Only the first four are driven as x/0-x/3.</summary>
    public int Reels { get; init; } = 4;

    /// <summary>
    /// i/p 6: start position for the reel column permutation.
    /// </summary>
    public int ReelIndexStart { get; init; } = 1;

    /// <summary>
    /// i/p 6: end position for the reel column permutation. Mpu4 uses this slot
    /// as the explicit final parse boundary, not as PO7's half-open OFFEND.
    /// </summary>
    public int ReelIndexEnd { get; init; } = 6;

    /// <summary>Dynamic memory index windows that supersede the scalar i/p 6.</summary>
    public IReadOnlyList<Mpu4ReelIndexWindow> ReelWindows { get; init; } = [];

    /// <summary>keys "+testbit0" - a 6.8k resistor somewhere on the opt.isolated board switches the loader on.</summary>
    public bool LowVoltageDetect { get; init; } = true;

    /// <summary>keys "+testbit2" - selects the second bank of lamp data tables (CB1..CB3 both high).</summary>
    public bool ExtendedPaging { get; init; }

    /// <summary>keys ":0" - the ONLY cassettes whose boot screen starts on lamp PAGE 1 (asics.c).</summary>
    public bool StartsOnFirstPage { get; init; }

    /// <summary>
    /// keys ":0:2" - three lamp pages, selected by CB1|CB2 on the sound board. Deliberately
    /// NOT the three-bit boot read the Salopette expects: verifying that made that cassette
    /// open in a tornado of red. Only the Lightning cassettes set this.
    /// </summary>
    public bool SoundCb2Paging { get; init; }

    /// <summary>The cassette carries OKI samples (2441fd), so there is a sound ROM to dump.</summary>
    public bool SampledSound { get; init; }

    /// <summary>2441fd: a YM2413 sits on the sound CPU's bus and answers every chip access. i/p 0;!0x01.</summary>
    public bool Ym2413 { get; init; }

    /// <summary>512 wiring: the cassette has a hopper. Without this a real MPU4 pays out through the
    /// dip-bits model while the firmware clocks its real hopper - asics.c lists no dip input for it.</summary>
    public bool DuartHopper { get; init; }

    /// <summary>512 board wiring code: who drives the hopper motor.</summary>
    public string? HopperMotor { get; init; }

    /// <summary>512 board wiring code: which triac the hopper test line hangs off. Null if none.</summary>
    public string? HopperTest { get; init; }

    /// <summary>800134 board wiring code: which switch line opens the cassette's HOPPER switch. Null if none.</summary>
    public string? HopperOpto { get; init; }

    /// <summary>Pence ONE payout pulse pays for. The board paces pulses by this.</summary>
    public int? HopperPence { get; init; }

    /// <summary>Pence one mechanical-meter pulse stands for (allbls.c credit_meter_value - asics.c money). Null reads as 10p.</summary>
    public int? CashOutMeterPence { get; init; }

    /// <summary>
    /// i/p 0 bit mask: which lamp inputs are inverted on a dispenser card - A rake that
    /// "lit" LEDs by grounding the pin would show every segment otherwise.
    /// 0 none, 1 rake0, 2 rake1, 3 both. Read per cassette's lamp setup.
    /// </summary>
    public int AuxInvert { get; init; }

    /// <summary>
    /// How many of the meter card's power-selection lines the cassette's firmware raises.
    /// 1 to 7 builds a mask of that many low lines; any other value keeps the full mask (0xFF).
    /// </summary>
    public int MeterLines { get; init; } = 15;

    /// <summary>keys header bit-mask 0xC0 bit6 "Configured for board with data logger" - CB2 pulses on pseudo-random reel losses.</summary>
    public bool DataLogger { get; init; }

    /// <summary>0=none, 1=per-cassette 74LS595 aux4-card, 2=DUART pin3 one-wire.</summary>
    public int LampExtender { get; init; }

    /// <summary>
    /// md900abated reel-strip multiplexer: the CB pair asics.c tests IF0/IF1 on (p458)
    /// while building the reel image. 0 = none (Mpu4Mux.None), 3 = CB1|CB2 - the only
    /// cassettes with reel multiplexer screens are the md900abated IF variants.
    /// Without it one reel holds every strip and the machine shows e.g. C6 E6 E6 O
    /// instead of C6 A6 B6 C6 (F11 shows which strip is in use).
    /// </summary>
    public int ReelMux { get; init; }

    /// <summary>
    /// How the machine handles money at the edge: the mec PAL enables, and the
    /// screen the dipped cassette does NOT start on (asics.c menu() - EU mechs
    /// skip MENUCASHOUT when the cassette is not in credit, UK mechs are forced
    /// into it). Null lets the DIP switches decide, as before any mech was byte
    /// verified.
    /// </summary>
    public string? CoinMech { get; init; }

    /// <summary>
    /// The autoplay unit's own switches, read off its printed card rather than
    /// guessed: eight mode switches, the three motor lines the code comments
    /// name, and four credit thresholds. Null leaves the board with no unit -
    /// the blank card most setups carry.
    /// </summary>
    public Mpu4AutoplayProfile? Autoplay { get; init; }

    /// <summary>i/o 4,16 low three bits - the stake key (22/40/60/...). Without it every defined button sits behind a modal screen that will not close.</summary>
    public int StakeKey { get; init; }

    /// <summary>i/o 4,17 low nibble - the jackpot key (150 ... MAXJACKPOT).</summary>
    public int JackpotKey { get; init; }

    /// <summary>i/o 4,17 high nibble - attract percentage on non-Bacchus cassettes (80/87/90/92/95).</summary>
    public int PercentageKey { get; init; }

    /// <summary>i/o 7,6 - the ROM's Dipb0 low eight bits.</summary>
    public int Dip1 { get; init; }

    /// <summary>i/o 7,7 - the ROM's Dipb0 high eight bits.</summary>
    public int Dip2 { get; init; }

    /// <summary>Where this came from, so the card can say "configured from <cassette>".</summary>
    public string Provenance { get; init; } = "";

    // -- 512/800134 board wiring (CLAUDE.md seam 5) ---------------------------

    /// <summary>
    /// The two hopper motor drivers hang off DIFFERENT lines, and which one a
    /// cassette is fitted with is not a setting the board has - it is the
    /// cassette's own hopper test line. No motor named means meter5.
    /// </summary>
    [JsonIgnore]
    public Mpu4HopperMotor HopperMotorLine =>
        HopperMotor switch
        {
            null or Meter5HopperMotor => Mpu4HopperMotor.Meter5,
            Triac1HopperMotor => Mpu4HopperMotor.Triac1,
            Ic4Cb2HopperMotor => Mpu4HopperMotor.Ic4Cb2,
            Meter7HopperMotor => Mpu4HopperMotor.Meter7,
            _ => throw new FormatException($"Unknown hopper motor '{HopperMotor}'."),
        };

    /// <summary>
    /// Only "triac3" or null is accepted, compared exactly. Any other value throws when the
    /// property is read, which happens in ToConfiguration, not in Parse.
    /// </summary>
    [JsonIgnore]
    public Mpu4HopperTestLine HopperTestLine =>
        HopperTest switch
        {
            null => Mpu4HopperTestLine.None,
            Triac3HopperTest => Mpu4HopperTestLine.Triac3,
            _ => throw new FormatException($"Unknown hopper test line '{HopperTest}'."),
        };

    /// <summary>
    /// Null means no opto line. A text that TryParseSwitch rejects throws rather than leaving the
    /// switch unwired.
    /// </summary>
    [JsonIgnore]
    public int? HopperOptoInput =>
        HopperOpto is null ? null
        : Mpu4Connections.TryParseSwitch(HopperOpto, out int line)
            ? line
            : throw new FormatException($"Unknown hopper opto '{HopperOpto}'.");

    /// <summary>
    /// An undefined number falls back to None instead of throwing, unlike the hopper wiring codes.
    /// </summary>
    [JsonIgnore]
    public Mpu4LampExtender LampExtenderCard =>
        Enum.IsDefined(typeof(Mpu4LampExtender), LampExtender)
            ? (Mpu4LampExtender)LampExtender : Mpu4LampExtender.None;

    /// <summary>
    /// An undefined number, such as 1 or 2, quietly reads as None.
    /// </summary>
    [JsonIgnore]
    public Mpu4ReelMux ReelMuxMode =>
        Enum.IsDefined(typeof(Mpu4ReelMux), ReelMux) ? (Mpu4ReelMux)ReelMux : Mpu4ReelMux.None;

    // -- Io ---------------------------------------------------------------

    private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public static Mpu4Profile Parse(string json)
    {
        // Deserialize returns null for the JSON literal null, which becomes FormatException. In
        // .NET 8 a missing required ProgramRomSha1 makes the serializer itself throw
        // JsonException.
        Mpu4Profile profile = JsonSerializer.Deserialize<Mpu4Profile>(json, JsonOptions)
            ?? throw new FormatException("The profile is empty.");
        // The comparison is ordinal and case-sensitive. A file with no board field keeps the
        // default "mpu4" and passes.
        if (profile.Board != "mpu4") throw new FormatException(
            "The profile is for board '" + profile.Board + "', not mpu4.");
        return profile;
    }

    public static string Sha1(byte[] rom)
    {
        // The result is always 40 upper-case hex characters, with no separators.
        return Convert.ToHexString(SHA1.HashData(rom));
    }

    /// <summary>
    /// Names are written in camelCase and nulls are left out, and Parse reads an absent member back
    /// as null. The [JsonIgnore] properties are never written.
    /// </summary>
    public string ToJson() => JsonSerializer.Serialize(this, JsonOptions);

    /// <summary>Builds the board this profile describes, for the ROM it describes.</summary>
    public Mpu4Configuration ToConfiguration(byte[] programRom, byte[] soundRom,
                                              byte[]? initialRam = null)
    {
        string actual = Sha1(programRom);
        // Convert.ToHexString always gives upper-case hex, so the comparison ignores case to
        // accept a hash stored in lower case. This check runs before anything is built, so a wrong
        // ROM never produces a configuration.
        if (!string.Equals(actual, ProgramRomSha1, StringComparison.OrdinalIgnoreCase))
        {
            // The message shows the expected hash first and the computed one second.
            throw new InvalidOperationException(
                $"The profile is for ROM {ProgramRomSha1}, not {actual}.");
        }

        // SoundRom is passed only when SampledSound is set, and a null soundRom then becomes an
        // empty array. Reading HopperMotorLine, HopperTestLine and HopperOptoInput here throws
        // FormatException on an unknown wiring code. MeterLines 3 gives mask 0x07, while the
        // default of 15 gives 0xFF.
        return new Mpu4Configuration
        {
            ProgramRom = programRom,
            Characteriser = Characteriser?.Create(),
            SoundRom = SampledSound ? soundRom ?? [] : null,
            Reels = Reels,
            ReelMux = ReelMuxMode,
            ReelIndexStart = ReelIndexStart,
            ReelIndexEnd = ReelIndexEnd,
            ReelIndexWindows = ReelWindows,
            LowVoltageDetect = LowVoltageDetect,
            ExtendedPaging = ExtendedPaging,
            StartsOnFirstPage = StartsOnFirstPage,
            SoundCb2Paging = SoundCb2Paging,
            DuartHopper = DuartHopper,
            HopperMotor = HopperMotorLine,
            HopperTestLine = HopperTestLine,
            HopperOptoSwitch = HopperOptoInput,
            HopperCoinPence = HopperPence,
            // A port pin reads the INVERTED line: high pin = a closed switch.
            Aux1Inverted = (AuxInvert & 1) != 0,
            Aux2Inverted = (AuxInvert & 2) != 0,
            // Only 1 to 7 lines can be selected; any other value keeps the full mask.
            MeterLineMask = MeterLines is > 0 and < 8
                ? (byte)((1 << MeterLines) - 1) : (byte)0xFF,
            Ym2413 = Ym2413,
            DataLogger = DataLogger,
            LampExtender = LampExtenderCard,
            InitialRam = initialRam,
            // The profile answers Fitment's first question - which cassette is
            // in the slot - so the wiring follows it (CLAUDE.md seam 5).
            Fitment = Mpu4DeviceCatalogue.Instance.DefaultSpecs(this),
        };
    }

    /// <summary>
    /// Puts the switches the stake and money keys press onto the board (i/o 4,16 and
    /// 4,17), then the two DIP banks. The stake sits in the top three bits; the
    /// jackpot sits in the LOW nibble, the percentage in the high one.
    /// </summary>
    public void ApplySwitches(Mpu4Board board)
    {
        ArgumentNullException.ThrowIfNull(board);
        // Only the low three bits of StakeKey count, and they move to bits 5-7: StakeKey 3 gives
        // 0x60, and StakeKey 11 gives 0x60 too.
        byte stake = (byte)((StakeKey & 0x07) << 5);
        // The jackpot goes in bits 0-3 and the percentage in bits 4-7. With JackpotKey 5 and
        // PercentageKey 2 this is 0x25. Higher bits of either key are dropped.
        byte money = (byte)((JackpotKey & 0x0F) | ((PercentageKey & 0x0F) << 4));
        // Only the top three bits are replaced, so whatever the board already holds in bits 0-4 of
        // banks 0 and 4 survives. Banks 0 and 4 always get the same stake.
        board.SetSwitches(0, (byte)((board.Switches(0) & ~0xE0) | stake));
        board.SetSwitches(4, (byte)((board.Switches(4) & ~0xE0) | stake));
        // The money byte fills all eight bits, so banks 1 and 5 are overwritten outright rather
        // than merged, and always with the same value.
        board.SetSwitches(1, money);
        board.SetSwitches(5, money);
        // The cast keeps only the low eight bits, so a Dip1 of 0x1A3 sets 0xA3.
        board.SetSwitches(6, (byte)Dip1);
        board.SetSwitches(7, (byte)Dip2);
    }

    /// <summary>
    /// Only spaces are stripped. Any other separator, or an odd number of digits, makes
    /// Convert.FromHexString throw FormatException.
    /// </summary>
    public static byte[] FromHex(string hex)
    {
        return Convert.FromHexString(hex.Replace(" ", "", StringComparison.Ordinal));
    }

    /// <summary>The bytes as the hex <see cref="FromHex"/> reads back: two upper-case digits a byte, a space between.</summary>
    public static string ToHex(ReadOnlySpan<byte> bytes) =>
        string.Join(' ', bytes.ToArray().Select(b => b.ToString("X2", System.Globalization.CultureInfo.InvariantCulture)));
}
