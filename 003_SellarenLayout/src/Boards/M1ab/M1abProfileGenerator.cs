using System.Globalization;
using Sellaren.Core.Boards.M1ab;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.M1ab;

/// <summary>
/// Builds an <see cref="M1abProfile"/> from what a game set carries: the program's own scan strobes
/// the sound board, the .gam's REEL lines decide how many reels are fitted, and the layout's
/// section 29 names the OKI's sample rate. Per the roadmap, anything guessed is written down in the
/// profile's Provenance, beside what the game set pinned it with.
/// </summary>
public static class M1abProfileGenerator
{
    /// <summary>The layout's section number for the OKI sample rate, in Hz.</summary>
    public const uint SampleFreqSection = 29;

    public static M1abProfile Generate(IReadOnlyList<byte[]> programRoms, string? gam,
        FmlSections? sections = null)
    {
        ArgumentNullException.ThrowIfNull(programRoms);

        List<string> notes = [];

        // A SampleFreq of zero or less counts as unset, so the profile carries null and the note
        // names the 16000 Hz default. There is no note at all when no layout sections are given.
        int? sampleRateHz = sections?.Int(SampleFreqSection) is > 0 and var hz ? hz : null;
        if (sections is not null)
            notes.Add(sampleRateHz is { } rate
                ? string.Create(CultureInfo.InvariantCulture, $"samples play at {rate} Hz, the layout's SampleFreq (section 29)")
                : "samples play at 16000 Hz, MFME's default: the layout sets no SampleFreq");

        int reels = 0, dip1 = 0, dip2 = 0, percentageKey = 0;
        int? setPercent = null;
        if (gam is not null)
        {
            // Trim below also strips the '\r' of CRLF lines. Tokens split on spaces only, so a
            // tab-separated line stays one token.
            foreach (string line in gam.Split('\n'))
            {
                string[] t = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (t.Length < 2) continue;
                switch (t[0])
                {
                    case "REEL":
                        // The highest REEL number wins, not the number of lines: REEL 1 and REEL 4
                        // give 4. Non-numeric and negative numbers leave it unchanged.
                        if (int.TryParse(t[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int r))
                            reels = Math.Max(reels, r);
                        break;
                    // A DIP line needs a bank and a bit string; banks other than 1 and 2 are
                    // ignored, and a later line for the same bank overwrites an earlier one.
                    case "DIP" when t.Length >= 3 && t[1] == "1":
                        dip1 = ParseDip(t[2]);
                        break;
                    case "DIP" when t.Length >= 3 && t[1] == "2":
                        dip2 = ParseDip(t[2]);
                        break;
                    case "Percentage":
                        if (int.TryParse(t[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int p))
                            percentageKey = p;
                        break;
                    case "SetPercent":
                        if (int.TryParse(t[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int sp))
                            setPercent = sp;
                        break;
                }
            }
        }
        if (reels == 0)
        {
            reels = 6;
            notes.Add("no REEL lines in the .gam: all six reel drives fitted");
        }
        else
        {
            // More than six is clamped to the board's six drives, so REEL 8 gives 6.
            reels = Math.Min(reels, 6);
            notes.Add($"{reels} reels from the .gam's REEL lines");
        }
        // This note is added even when the .gam has no DIP lines, in which case both banks are 0.
        if (gam is not null)
            notes.Add("DIL switches from the .gam's DIP 1 and DIP 2 (switch 1 first), on sensor rows 0 and 4");
        if (percentageKey != 0)
            notes.Add($"percentage key {percentageKey} from the .gam, on sensor row 5");

        M1abSound sound = DetectSound(programRoms, out string soundNote);
        notes.Add(soundNote);

        bool optoActiveHigh = DetectOptoActiveHigh(programRoms);
        notes.Add(optoActiveHigh
            ? "reel optos read 1 on the tab: the program complements the DUART's inputs (LDA $207D; COMA)"
            : "reel optos read 0 on the tab: the program reads the DUART's inputs as they are");

        string sha = M1abProfile.Sha1(programRoms);
        M1abKnownRamMaps.Entry? map = M1abKnownRamMaps.Find(sha);
        notes.Add(map is null
            ? "no autoplay map known for this ROM"
            : $"autoplay map: {map.Name} (m1ab.md, Autoplay)");

        // When there is no known map, the start button falls back to input 47.
        return new M1abProfile
        {
            ProgramRomSha1 = sha,
            ProgramFileLengths = programRoms.Count > 1 ? programRoms.Select(r => r.Length).ToArray() : null,
            Sound = sound,
            OkiSampleRateHz = sampleRateHz,
            OptoActiveHigh = optoActiveHigh,
            Reels = reels,
            Dip1 = dip1,
            Dip2 = dip2,
            PercentageKey = percentageKey,
            StartInput = map?.Autoplay.Start ?? 47,
            Autoplay = map?.Autoplay,
            Switches = map?.Switches,
            SetPercent = setPercent,
            Provenance = string.Join("; ", notes),
        };
    }

    /// <summary>Which sound board a program drives: its OUT strobe addresses are the card's memory map.</summary>
    public static M1abSound DetectSound(IReadOnlyList<byte[]> programRoms, out string note)
    {
        ArgumentNullException.ThrowIfNull(programRoms);

        int msm6376 = 0, upd7759 = 0;
        foreach (byte[] rom in programRoms)
        {
            // The bound keeps the opcode and both address bytes inside this ROM. Each ROM is
            // scanned alone, so a match across a file boundary is never counted.
            for (int i = 0; i + 2 < rom.Length; i++)
            {
                // The byte after the opcode is the address's high byte. This is a raw byte scan,
                // so data can match too; the counts are tallies that get compared, not exact
                // access counts.
                if (rom[i + 1] != 0x24) continue;      // $24xx: the OUT registers
                byte page = rom[i + 2];
                if (rom[i] is 0xB7 or 0xBF or 0xF7 or 0xFD or 0xFF)       // stores, extended addressing
                {
                    msm6376 += page == 0x20 ? 1 : 0;                      // $2420: the OKIM chips select
                    upd7759 += page is 0x04 or 0x06 ? 1 : 0;              // $2404/$2406: the DACs
                }
                else if (rom[i] == 0x7D)                                  // TST extended: sample status
                {
                    msm6376 += page is 0x04 or 0x06 or 0x10 or 0x12 ? 1 : 0;   // $2404/$2406/$2410/$2412
                    upd7759 += page is 0x08 or 0x0C or 0x0E ? 1 : 0;           // $2408/$240C/$240E
                }
            }
        }

        // A tie goes to the MSM6376, so (3, 3) gives Msm6376; only (0, 0) gives None.
        M1abSound sound = (msm6376, upd7759) switch
        {
            (0, 0) => M1abSound.None,
            var (m, u) when m >= u => M1abSound.Msm6376,
            _ => M1abSound.Upd7759C,
        };
        note = $"sample sound {sound} from the program: {msm6376} accesses only the MSM6376 map has ($2420 stores, " +
               $"$2404/$2406/$2410/$2412 strobes), {upd7759} only the uPD7759 map has ($2404/$2406 stores, " +
               $"$2408/$240C/$240E strobes)";
        return sound;
    }

    /// <summary>Whether a reel opto reads one: the program complements the DUART's inputs (LDA $207D; COMA).</summary>
    public static bool DetectOptoActiveHigh(IReadOnlyList<byte[]> programRoms)
    {
        ArgumentNullException.ThrowIfNull(programRoms);
        // The first match in any ROM decides; with no match the optos read as they are.
        foreach (byte[] rom in programRoms)
            for (int i = 0; i + 3 < rom.Length; i++)
                if (rom[i] == 0xB6 && rom[i + 1] == 0x20 && rom[i + 2] == 0x7D && rom[i + 3] == 0x43)
                    return true;
        return false;
    }

    /// <summary>DIP bits as the program reads them: switch 1 first, as in the .gam's DIP lines.</summary>
    private static int ParseDip(string bits)
    {
        int value = 0;
        // Character i sets bit i, so switch 1 is bit 0: "10000000" gives 1 and "00000011" gives
        // 192. Characters other than '1' read as off, and any beyond the eighth are ignored.
        for (int i = 0; i < bits.Length && i < 8; i++)
            if (bits[i] == '1') value |= 1 << i;
        return value;
    }
}
