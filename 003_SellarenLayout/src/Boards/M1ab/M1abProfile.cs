using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Sellaren.Core.Boards.M1ab;
using Sellaren.Core.Boards.M1ab.Binding;

namespace Sellaren.Layout.Boards.M1ab;

/// <summary>
/// A game's complete identity: which ROM set it was recorded from and every constant that reading
/// of that set turned out to need. With the ROM it is a ready machine; alone it is only the
/// conclusions, which in a year's time will be wanted without the ROM rather than checked against
/// it. See BINDING.md for the reading behind each field.
/// </summary>
/// <remarks>
/// A set registers its Id only once a known-good delivered session exists for it (see MachineProfiles).
/// A profile on disk is the same evidence from the same binary, so it needs none of that ceremony.
/// </remarks>
public sealed record M1abProfile
{
    /// <summary>The profile format this code reads; written into the file so a newer one refuses cleanly.</summary>
    public const int CurrentSchemaVersion = 1;

    /// <summary>The board every M1AB ROM set has, and so the only board this loader opens.</summary>
    public const string BoardKey = "m1ab";

    /// <summary>
    /// Property names are read case-sensitively, so files must use the camelCase names written
    /// here. Null members are left out on write and come back as their defaults on read.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase) },
    };

    /// <summary>The switch byte fed as rows 0-3, DIPs 5-8 in.</summary>
    public const int Dip1Row = 0;

    /// <summary>The switch byte fed as rows 4-7, DIPs 1-4 in.</summary>
    public const int Dip2Row = 4;

    /// <summary>Whose PULSESW key supplies the set percentage's low two bits.</summary>
    public const int PercentageRow = 5;

    public int SchemaVersion { get; init; } = CurrentSchemaVersion;

    public string Board { get; init; } = BoardKey;

    /// <summary>The set's identity, SHA-1 over its program ROMs in order; EMU-PROFILE-04 starts here.</summary>
    public required string ProgramRomSha1 { get; init; }

    /// <summary>
    /// What the sounds are. StarDart's set carries none: two 16MHz OKI chips and handwritten code,
    /// where every other M1AB set pairs its program with a simple sound board and MAME's rates.
    /// </summary>
    public M1abSound Sound { get; init; } = M1abSound.Simple;

    /// <summary>Both OKIs' clock; null leaves the fitment default of 16000Hz.</summary>
    public int? OkiSampleRateHz { get; init; }

    /// <summary>
    /// This is the count handed to the configuration, as distinct from the displayed range below.
    /// </summary>
    public int Reels { get; init; } = 6;

    /// <summary>Index of the first displayed reel in the odometers; 1 for every known set.</summary>
    public int ReelIndexStart { get; init; } = 1;

    /// <summary>Index of the last displayed reel; 3 for every known set (the hidden reels 5-6).</summary>
    public int ReelIndexEnd { get; init; } = 3;

    /// <summary>
    /// Reel-present feedback: active-high inverts the odometers' opto inputs (StarDart active-low).
    /// </summary>
    public bool OptoActiveHigh { get; init; }

    /// <summary>
    /// Only the low eight bits reach the machine, ORed into switch byte 0.
    /// </summary>
    public int Dip1 { get; init; }

    public int Dip2 { get; init; }

    /// <summary>The four-way percentage selector.</summary>
    public int PercentageKey { get; init; }

    /// <summary>
    /// Raw machine switch levels as hex byte pairs (pressed low), e.g. "7e 5e 18...": NVRAM SWDATA 0-3
    /// and SWSCAN 0-3, all confirmed live at boot. With Dip1/Dip2/PercentageKey written over bytes 0, 4
    /// and 5, SwitchLevels() gives the byte the switch banks 2 and 3 read as rows 0-3 and DIPs 5-8.
    /// </summary>
    public string? Switches { get; init; }

    /// <summary>The switch variable whose press is a coin; row 7 in the ROM.</summary>
    public int CoinRow { get; init; } = 7;

    /// <summary>The variable the slide reads for Start; -1 where it has no separate Start line.</summary>
    public int StartInput { get; init; } = -1;

    /// <summary>How the requested default session plays; null leaves the session unchanged.</summary>
    public M1abAutoplayProfile? Autoplay { get; init; }

    /// <summary>The percentage this set plays at today; recorded, for no code's benefit.</summary>
    public int? SetPercent { get; init; }

    /// <summary>Where the reading came from, and what gates its confirmation; a sentence, for a person.</summary>
    public string? Provenance { get; init; }

    /// <summary>
    /// The length of every program ROM in playback order, for a set that shipped as several. The
    /// profile's Ids bind an ordered set, so the files must rejoin exactly as they left the chips;
    /// a lone ROM is recorded as the single length it already has. SPIDER2: ROM1-3 concatenate to
    /// StarDart's 512K from fitments max149 and max150, whose reading and checksums it reuses.
    /// </summary>
    public IReadOnlyList<int>? ProgramFileLengths { get; init; }

    /// <summary>
    /// The dot-matrix display's font ROM, image order, and whose length is the boundary between it
    /// and the set's own program. Weevil joins them into one dump of 0x48000; StarDart leaves the
    /// file as it is. The Id folds the program in first, so the one stable identity the set has
    /// covers both. See <see cref="SplitDotMatrix"/>.
    /// </summary>
    public string? DotMatrixRomSha1 { get; init; }

    /// <summary>The font ROM's length, and so where the program's own file ends; see DotMatrixRomSha1.</summary>
    public int? DotMatrixRomLength { get; init; }

    /// <summary>
    /// The coins the session inserts, as line and pence: the autoplay's own where it lists any,
    /// otherwise the fitment's standard coins.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyList<(int Line, int Pence)> Coins =>
        Autoplay?.Coins is { Count: > 0 } c
            ? [.. c.Select(c => (c.Line, c.Pence))]
            : M1abFitment.StandardCoins;

    /// <summary>
    /// Splits the file an emulator hands a program ROM socket into the program and the font ROM,
    /// at the boundary this set carries, returning the font ROM from the file's end. Null where the
    /// set has no boundary to find: its files are all program, as for StarDart.
    /// </summary>
    /// <remarks>
    /// Weevil's font ROM rode the program socket when the files stopped being fetched from MAME, so
    /// its dump arrived a whole with a duplicated Id and no font. Splitting by length rather than
    /// as Weevil does it, matching the file name "TMCVROM.32", keeps the reading in the profile and
    /// so with the Id: an identity that tracks one binding's detail records nothing the next reads.
    /// </remarks>
    public byte[]? SplitDotMatrix(byte[] joined)
    {
        ArgumentNullException.ThrowIfNull(joined);
        // The font length must be strictly shorter than the file, so a file no longer than the
        // font is never taken as all font. For example, 0x48000 bytes with a font length of 0x8000
        // returns the last 0x8000.
        return DotMatrixRomLength is > 0 and var n && n < joined.Length
            ? joined[^n..]
            : null;
    }

    /// <summary>
    /// Splits the joined file an emulator hands the program socket into the program's own files:
    /// the font ROM first, and where the set is several files, at the boundaries it records.
    /// </summary>
    /// <remarks>
    /// The Id is over the program in playback order and says as much; only the file it arrives in
    /// differs, and a set split at any other boundary would bind to ROMs nothing ever wrote.
    /// </remarks>
    public IReadOnlyList<byte[]> SplitProgram(byte[] joined)
    {
        ArgumentNullException.ThrowIfNull(joined);
        // This uses the same test as SplitDotMatrix, so the two methods agree on where the program
        // ends. The font must be cut off before the lengths below are summed against what remains.
        if (DotMatrixRomLength is > 0 and var font && font < joined.Length)
        {
            joined = joined[..^font];
        }

        // The file is split only when it has more than one recorded length and they add up to
        // exactly what is left. Otherwise the whole remainder comes back as a single file.
        return ProgramFileLengths is { Count: > 1 } l && l.Sum() == joined.Length
            ? [.. Prefix(l)]
            : [joined];

        // Prefix reads joined after the font has been cut off, because the collection expression
        // enumerates it immediately.
        IEnumerable<byte[]> Prefix(IReadOnlyList<int> l)
        {
            var start = 0;
            foreach (var n in l)
            {
                // Each range copies into a new array, so the parts share no storage with the
                // joined file.
                yield return joined[start..(start + n)];
                start += n;
            }
        }
    }

    /// <summary>Reads a profile, refusing one for another board with a reason that says which.</summary>
    public static M1abProfile Parse(string json)
    {
        // The JSON literal null deserialises to null and lands here. A file missing the required
        // ProgramRomSha1 throws JsonException instead.
        var profile = JsonSerializer.Deserialize<M1abProfile>(json, JsonOptions)
            ?? throw new FormatException("The profile is empty.");
        // The board is compared case-sensitively. A file with no board field keeps the m1ab
        // default and passes.
        if (profile.Board != BoardKey)
        {
            throw new FormatException($"The profile is for board '{profile.Board}', not {BoardKey}.");
        }

        return profile;
    }

    /// <summary>
    /// The set's identity: SHA-1 over its program ROMs concatenated in order. That order is the
    /// binding's one stable specification (BINDING.md: MAME permutes StarDart's game-chip files but
    /// its own dumps and checksums read the joined set), so it is THE identity everywhere one is
    /// needed, whatever order the files happen to arrive in.
    /// </summary>
    public static string Sha1(IReadOnlyList<byte[]> files)
    {
        ArgumentNullException.ThrowIfNull(files);
        // The files are appended back to back with nothing between them, so a split set and its
        // joined file give the same Id. Only the order of the bytes counts.
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA1);
        foreach (var file in files)
        {
            hash.AppendData(file);
        }

        // ToHexString writes uppercase, which is why the comparisons against the profile ignore
        // case.
        return Convert.ToHexString(hash.GetHashAndReset());
    }

    /// <summary>
    /// Coins is JsonIgnored and derived, so it is never written and is recomputed from Autoplay
    /// after Parse.
    /// </summary>
    public string ToJson() => JsonSerializer.Serialize(this, JsonOptions);

    /// <summary>
    /// Switch bank levels of an untouched machine: NVRAM SWDATA 0-3 then SWSCAN 0-3 as read at first
    /// boot, with the set's dip switches and percentage recorded in the profile rather than trusted
    /// to their NVRAM defaults.
    /// </summary>
    /// <remarks>
    /// The dips are NOT the DIPSW tables' IPT_DIPSWITCH: holding test after that read two bits
    /// upside-down. PKGDT0124's trailer explains why none of those defaults are right: option
    /// groups 1 and 2 were deliberately switched off and group 0 at once-per-day. Bank 2 is rows
    /// 4-7 and bank 3 rows 0-3, so DIPs 1-4 arrive keyed 4-7 and 5-8 keyed 0-3 (WEEVIL.SESSION:
    /// the floor machine played 0x23/0x15, not 0x25/0x1f, and only explains its allowance).
    /// </remarks>
    public byte[] SwitchLevels()
    {
        // These are eight bytes, SWDATA 0-3 then SWSCAN 0-3, and they stay zero when Switches is
        // null.
        var bytes = new byte[8];
        if (Switches is not null)
        {
            var fields = Switches.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            for (var i = 0; i < fields.Length && i < bytes.Length; i++)
            {
                // A field that is not hex throws FormatException, and one above ff throws
                // OverflowException. Fields past the eighth are ignored, and missing ones leave
                // their bytes at zero.
                bytes[i] = byte.Parse(fields[i], System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture);
            }
        }

        // The DIPs are ORed over the parsed levels rather than written in, so a bit already set in
        // Switches stays set. The cast keeps only Dip1's low eight bits, and the same holds for
        // Dip2 below.
        bytes[Dip1Row] |= (byte)Dip1;
        bytes[Dip2Row] |= (byte)Dip2;
        // PercentageKey's low two bits stay at bits 0-1 and its bits 2-3 move up to bits 6-7;
        // anything above bit 3 is dropped. For example, key 13 (0b1101) gives 0b01 | 0b11000000 =
        // 0xC1, which is then ORed into byte 5.
        bytes[PercentageRow] |= (byte)((PercentageKey & 0b0011) | ((PercentageKey & 0b1100) << 4));
        return bytes;
    }

    /// <summary>
    /// The profile as a runnable configuration, verified against the files it is being applied to.
    /// A stale profile is a refusal, ludic-style: booting someone else's EPROMs with it surfaces
    /// nowhere that could be mistaken for a finding.
    /// </summary>
    public M1abConfiguration ToConfiguration(IReadOnlyList<byte[]> programRoms, byte[] soundRom, byte[]? initialRam = null, byte[]? dotMatrixRom = null)
    {
        // Because Sha1 joins its input, the check passes whether the ROMs arrive split or joined,
        // as long as they are in playback order.
        var sha1 = Sha1(programRoms);
        if (!string.Equals(sha1, ProgramRomSha1, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException($"The profile is for ROM {ProgramRomSha1}, not {sha1}.");
        }

        // A set with a font ROM is bound only with one: without it the dots are blank and nothing
        // else says the wiring went wrong.
        if (DotMatrixRomSha1 is not null &&
            (dotMatrixRom is null || !string.Equals(Sha1([dotMatrixRom]), DotMatrixRomSha1, StringComparison.OrdinalIgnoreCase)))
        {
            throw new InvalidOperationException($"The profile is for dot-matrix ROM {DotMatrixRomSha1}, which the set does not carry.");
        }

        // With no rate in the profile, the OKIs get 16000Hz. A dot-matrix ROM is passed on only
        // when the profile names one, so a ROM supplied to a set without a font is dropped.
        return new M1abConfiguration
        {
            ProgramRom = programRoms,
            Sound = Sound,
            SoundRom = soundRom,
            OkiSampleRateHz = OkiSampleRateHz ?? 16000,
            Reels = Reels,
            ReelIndexStart = ReelIndexStart,
            ReelIndexEnd = ReelIndexEnd,
            OptoActiveHigh = OptoActiveHigh,
            Switches = SwitchLevels(),
            CoinRow = CoinRow,
            SlidePence = Autoplay?.SlidePence,
            InitialRam = initialRam,
            DotMatrixRom = DotMatrixRomSha1 is null ? null : dotMatrixRom,
        };
    }
}
