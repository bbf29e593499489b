using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Sellaren.Core.Boards.Scorpion2;
using Sellaren.Core.Boards.Scorpion2.Binding;

namespace Sellaren.Layout.Boards.Scorpion2;

/// <summary>
/// A Scorpion 2 board profile: everything needed to run one known game on one
/// known ROM set, stored as a tiny JSON file.
///
/// A profile names the program ROM it matches — the SHA-1 of the files
/// concatenated in address order IS how MAME names a ROM set — and carries the
/// reel count, the initial DIL switch levels and the payout slides that game
/// uses. Nothing about a game is inferred from the .gam cabinet file beyond the
/// reel count: the cabinet file carries no game version, and every other number
/// differs per game build.
///
/// Switch levels are stored as the HARDWARE reads them (bit 0 = switch 1), so a
/// profile is comparable with a machine's SWITCHPORT labels name by name and a
/// profile operator does not have to know how the machine's display assigns
/// switches to bits.
/// </summary>
public sealed record Scorpion2Profile
{
    /// <summary>The schema version this code writes and understands.</summary>
    public const int CurrentSchemaVersion = 3;

    /// <summary>
    /// Camel-case names match the profile files on disk, and null optional fields such as
    /// ProgramFileLengths or DotMatrixRomSha1 are left out of the written JSON rather than written
    /// as null.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>Format version. Absent in profiles written before it existed.</summary>
    public int SchemaVersion { get; init; } = CurrentSchemaVersion;

    /// <summary>The hard-wired board variant, <see cref="BoardKey"/> for this one.</summary>
    public string Board { get; init; } = BoardKey;

    /// <summary>The board variant this module serves.</summary>
    public const string BoardKey = "scorpion2";

    /// <summary>
    /// SHA-1 (hex) of the program ROM as MAME names it: the files concatenated
    /// in ADDRESS order (file 0 first), BEFORE descrambling.
    /// </summary>
    public required string ProgramRomSha1 { get; init; }

    /// <summary>
    /// Each program file's length, in address order, when the set loads as
    /// several files. Absent for the single-image sets. MAME names such a set
    /// by the SHA-1 of these files concatenated, and the order is the load
    /// offset order.
    /// </summary>
    public IReadOnlyList<int>? ProgramFileLengths { get; init; }

    /// <summary>
    /// SHA-1 (hex) of the DM01's own slave ROM, for a machine carrying the
    /// dot-matrix option: that board has its own 8K ROM at U6, binary-identical
    /// across the DM01 games and serving every one (see scorpion2-dotmatrix.md),
    /// and it holds none of this game's sounds — the common board's own 47K
    /// slave ROM is what the 8255 is pointed at regardless (see
    /// scorpion2-sound-map.md). Absent for a machine without the option, which
    /// keeps the common board's display (scorpion2.md).
    /// </summary>
    public string? DotMatrixRomSha1 { get; init; }

    /// <summary>The DM01's own slave ROM's length.</summary>
    public int? DotMatrixRomLength { get; init; }

    /// <summary>Whether the program ROM image must be P5-descrambled first.</summary>
    public bool Scrambled { get; init; } = true;

    /// <summary>Reels fitted: 3 or 6 are the coded variants (readable after autoprobe).</summary>
    public int Reels { get; init; } = 6;

    /// <summary>
    /// The reel index the fitment's lowest-numbered reel drive answers to. The
    /// two axes are independent (scorpion2-reel-drive-windows.md) and every
    /// verified game has this reel's drive first, the single-drive set included.
    /// </summary>
    public int ReelIndexStart { get; init; } = 1;

    /// <summary>The reel index the fitment's highest-numbered reel drive answers to.</summary>
    public int ReelIndexEnd { get; init; } = 3;

    /// <summary>
    /// Initial DIL switch levels (the game-selected reset), hex, switch 1 first.
    /// The ROM routes switch N to PIA bit N − 1, so bytes are just these pairs
    /// read switch 1 first.
    /// </summary>
    public string? Switches { get; init; }

    /// <summary>
    /// Switch levels for the operator's .mame.lua, in the same hex format as
    /// <see cref="Switches"/> but already swapped to MAME's byte convention
    /// (see scorpion2-switch-swap.md). Written by the profile workflow; absent
    /// on hand-kept profiles, which falls back to the identity reading.
    /// </summary>
    public string? MameSwitches { get; init; }

    /// <summary>
    /// The game's autoplay map: a stopped reel's red start signal while
    /// switch 18 is open, indexed [REEL2..REEL4][REEL1..REEL4], value =
    /// PLAY REEL port+1. Absent on a profile whose game's map is unknown, so
    /// such an image keeps the ungated input.
    /// </summary>
    public Scorpion2AutoplayProfile? Autoplay { get; init; }

    /// <summary>
    /// The game's PLAY REEL coin table, lines 1..6 in pence each, standard
    /// 1·2·3·4·5·10 when absent. Read from the cabinet file's PAYOUT strings
    /// (scorpion2-coins.md), which is why it lives in the profile and not with
    /// the autoplay map. Clustered, not distinct, across the corpus.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyList<int> CoinsPence => Autoplay?.Coins is { Count: > 0 } c
        ? c
        : Scorpion2Fitment.StandardCoinsPence;

    /// <summary>The coin table as (switch line, pence) pairs, for the operator config.</summary>
    [JsonIgnore]
    public IReadOnlyList<(int, int)> Coins => CoinsPence
        .Select((pence, line) => (line, pence))
        .Where(c => c.Item2 > 0)
        .ToArray();

    /// <summary>Splits a joined program-ROM image back into its address-order files.</summary>
    public IReadOnlyList<byte[]> SplitProgram(byte[] joined)
    {
        // If there are no lengths, only one length, or lengths that do not sum to the image size,
        // the whole image comes back as a single file.
        ArgumentNullException.ThrowIfNull(joined);
        IReadOnlyList<int>? lengths = ProgramFileLengths;
        if (lengths is not { Count: > 1 } || lengths.Sum() != joined.Length)
            return [joined];
        var files = new List<byte[]>();
        int offset = 0;
        foreach (int length in lengths)
        {
            // The range slice copies each part into a new array. For example, lengths 16384 and
            // 16384 over a 32768-byte image give bytes 0..16383 and 16384..32767.
            files.Add(joined[offset..(offset + length)]);
            offset += length;
        }
        return files;
    }

    /// <summary>
    /// The game's payout slides: 32 lists of plan addresses, slide 0 first.
    /// Verified from the cabinet files (scorpion2-coins.md); the module's
    /// StandardPayoutSlides remain the fallback for a profile without them.
    /// </summary>
    public IReadOnlyList<Scorpion2SlideProfile>? Payout { get; init; }

    /// <summary>Initial defaults of write-locations 13 and 12, for any DIP the set has.</summary>
    public int Dip1 { get; init; }

    /// <summary>Initial defaults of write-locations 13 and 12, for any DIP the set has.</summary>
    public int Dip2 { get; init; }

    /// <summary>Index of the Start/light-security input in the machine's 24-entry switch-source array.</summary>
    public int StartInput { get; init; } = 18;

    /// <summary>
    /// The game's SetPercent word from its cabinet file
    /// (scorpion2-loader.md), or null when the profile came from a .mame.lua
    /// that does not carry one.
    /// </summary>
    public int? SetPercent { get; init; }

    /// <summary>Free text: where the values came from (cabinet file line, scorpion2-corpus.md row, ...).</summary>
    public string? Provenance { get; init; }

    /// <summary>
    /// The 12 initial switch levels in this file's own bit convention (bit 0 =
    /// switch 1): the hex pairs read switch 1 first, with the DIP 1 and DIP 2
    /// levels merged in and every level clamped to its five bits. A MAME machine
    /// needs the swapped levels instead — which is what
    /// <see cref="WithMameSwitches"/> is for.
    /// </summary>
    public byte[] SwitchLevels()
    {
        // There are always exactly 12 levels. Missing hex pairs leave their level at zero, pairs
        // past the twelfth are ignored, and a pair that is not hex throws FormatException.
        byte[] levels = new byte[12];
        if (Switches is not null)
        {
            string[] pairs = Switches.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < pairs.Length && i < levels.Length; i++)
                levels[i] = byte.Parse(pairs[i], NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        }
        int dip1 = Dip1, dip2 = Dip2;
        // This OR-merges bits 1..4 of Dip1 into bits 1..4 of level 9. For example, Dip1 0x1E adds
        // 0x1E. DIP bits can only raise a level set by Switches, never clear it.
        levels[9] |= (byte)(((dip1 >> 1 & 0xF) << 1));                  // switch 18 ← Start
        // Bits 5..7 of Dip1 become bits 0..2 and bits 1..2 of Dip2 become bits 3..4. For example,
        // Dip1 0xE0 with Dip2 0x06 gives 0x07 | 0x18 = 0x1F.
        levels[10] |= (byte)(((dip1 >> 5) & 7) | ((dip2 >> 1 & 3) << 3));
        // Bits 3..7 of Dip2 become bits 0..4 of level 11. For example, Dip2 0xF8 gives 0x1F.
        levels[11] |= (byte)((dip2 >> 3) & 0x1F);                       // 51 ← light security
        // The mask mostly trims hex pairs from Switches above 0x1F, since each merged DIP term
        // already fits five bits.
        for (int i = 0; i < levels.Length; i++)
            levels[i] &= 0x1F;
        return levels;
    }

    /// <summary>
    /// Builds the machine configuration for a program ROM of this game.
    /// </summary>
    /// <param name="programRom">The game's program ROM, in address order — several files for a set that loads in parts (keep them as images; see scorpion2-cpu-drive.md).</param>
    /// <param name="soundRom">The 47K slave sound ROM.</param>
    /// <param name="initialRam">Machine RAM: the NVRAM the driver serves reading $10000 up.</param>
    /// <exception cref="InvalidOperationException">The ROM is not this game's.</exception>
    public Scorpion2Configuration ToConfiguration(
        IReadOnlyList<byte[]> programRom, byte[]? soundRom, byte[]? initialRam = null,
        byte[]? dotMatrixRom = null)
    {
        // The hash covers the files in the order given, so a set passed out of address order fails
        // to match. Convert.ToHexString gives uppercase hex, which is why the comparison ignores
        // case.
        string sha = Sha1(programRom);
        if (!string.Equals(sha, ProgramRomSha1, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException(
                $"The profile is for ROM {ProgramRomSha1}, not {sha}.");

        // A profile that names a DM01's own ROM must be served its own ROM: the
        // main PIA's 47K slave ROM does not hold the DM01's sounds at all
        // (scorpion2-sound-map.md). Any other DM01 ROM is someone else's board.
        if (DotMatrixRomSha1 is { } dmSha1 && (dotMatrixRom is null
            || !string.Equals(Sha1([dotMatrixRom]), dmSha1, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException(
                $"The profile is for DM01 ROM {dmSha1}, which the set does not carry.");

        // The DM01 ROM is passed on only when the profile names one, so a ROM supplied to a
        // profile without the option is dropped. A profile without Payout yields an empty slide
        // array, not null. Switches here are in the file's own convention; call WithMameSwitches
        // first for a MAME machine.
        return new Scorpion2Configuration
        {
            ProgramRom = programRom, Scrambled = Scrambled, SoundRom = soundRom,
            Reels = Reels, ReelIndexStart = ReelIndexStart, ReelIndexEnd = ReelIndexEnd,
            Switches = SwitchLevels(), InitialRam = initialRam,
            PayoutSlides = Payout?.Select(s => s.ToSlide()).ToArray() ?? [],
            CoinsPence = CoinsPence,
            DotMatrixRom = DotMatrixRomSha1 is not null ? dotMatrixRom : null
        };
    }

    /// <summary>
    /// This profile with <see cref="MameSwitches"/> as its switch levels, or
    /// the profile itself when it carries none.
    /// </summary>
    public Scorpion2Profile WithMameSwitches()
        => MameSwitches is not null ? this with { Switches = MameSwitches } : this;

    /// <summary>
    /// Hex SHA-1 of the files CONCATENATED in the given order. For a
    /// ROM set MAME names, that order is the load offset order (file 0 first),
    /// and a single image is just a set of one — how MAME's .mame.lua computes
    /// the name, and what <see cref="ProgramFileLengths"/> records.
    /// </summary>
    public static string Sha1(IReadOnlyList<byte[]> files)
    {
        // Appending each file to the incremental hash gives the digest of the concatenation
        // without building a joined copy. An empty list hashes zero bytes.
        ArgumentNullException.ThrowIfNull(files);
        using var digest = IncrementalHash.CreateHash(HashAlgorithmName.SHA1);
        foreach (byte[] f in files) digest.AppendData(f);
        return Convert.ToHexString(digest.GetHashAndReset());
    }

    /// <summary>Serialises to JSON (the profile file format).</summary>
    public string ToJson() => JsonSerializer.Serialize(this, JsonOptions);

    /// <summary>Parses a profile, rejecting anything that is not one.</summary>
    public static Scorpion2Profile Parse(string json)
    {
        // The JSON literal null deserialises to null and is rejected here. A missing
        // programRomSha1 is rejected by the serializer, because the property is required.
        var profile = JsonSerializer.Deserialize<Scorpion2Profile>(json, JsonOptions)
            ?? throw new FormatException("The profile is empty.");
        // This comparison is ordinal and case-sensitive. A file with no board field takes the
        // BoardKey default and passes.
        if (profile.Board != BoardKey)
            throw new FormatException($"The profile is for board '{profile.Board}', not {BoardKey}.");
        return profile;
    }
}
