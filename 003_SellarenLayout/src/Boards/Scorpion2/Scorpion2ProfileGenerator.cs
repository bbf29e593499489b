using System.Globalization;
using Sellaren.Core.Boards.Scorpion2;

namespace Sellaren.Layout.Boards.Scorpion2;

/// <summary>
/// Builds a profile from a program ROM image and its game's cabinet file (.gam),
/// for a ROM that has no hand-built profile yet.
///
/// The .gam carries the reel count (its REEL lines), both DIL states and the
/// SetPercent word, which is exactly what a profile records. The image's own
/// vectors decide whether the program is read plain or P5-descrambled
/// (<see cref="Scorpion2Rom.LooksScrambled"/>).
///
/// What the .gam does NOT say — the autoplay map, the payout slides, the
/// switch presets — comes from the known-ROM tables instead, by ROM identity.
/// A ROM the tables do not know still works everywhere except the autoplay
/// plan, which then runs ungated exactly like a profile without the block.
/// </summary>
public static class Scorpion2ProfileGenerator
{
    /// <summary>Builds a profile for <paramref name="programRom"/> from its game's <paramref name="gam"/> text.</summary>
    public static Scorpion2Profile Generate(
        IReadOnlyList<byte[]> programRom, string? gam, byte[]? dotMatrixRom = null)
    {
        ArgumentNullException.ThrowIfNull(programRom);
        // These notes are joined with "; " into Provenance.
        var notes = new List<string>();

        // A machine carrying the DM01 dot-matrix option serves that board's own
        // 8K slave ROM, which holds none of the common board's sounds
        // (scorpion2-sound-map.md).
        if (dotMatrixRom is not null)
            notes.Add(string.Create(CultureInfo.InvariantCulture,
                $"DM01 dot-matrix board from the .gam's SLAVEROM ({dotMatrixRom.Length:N0} bytes, plain)"));

        // Program image: both readings are offered (scorpion2-cpu-drive.md) and
        // the one whose vectors score higher wins.
        var raw = Scorpion2Rom.BuildImage(programRom);
        // The reset vector in the note is read from the reading that was chosen, not from the raw
        // image.
        bool scrambled = Scorpion2Rom.LooksScrambled(raw);
        var image = scrambled ? Scorpion2Rom.Descramble(raw) : raw;
        notes.Add(string.Create(CultureInfo.InvariantCulture,
            $"{(scrambled ? "scrambled" : "plain")} ROM: that reading's vectors score higher (reset {Scorpion2Rom.ResetVector(image):X4})"));

        // The cabinet file: reel count and DIL settings.
        int maxReel = 0, dip1 = 0, dip2 = 0;
        int? setPercent = null;
        if (gam is not null)
        {
            // Trim strips the carriage return left by CRLF files. Lines with fewer than two tokens
            // are skipped.
            foreach (string raw_ in gam.Split('\n'))
            {
                string[] tok = raw_.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (tok.Length < 2) continue;
                switch (tok[0])
                {
                    // Reels is the highest REEL number seen, not the number of lines. For example,
                    // REEL 1 and REEL 3 give 3. An unparsable number is ignored.
                    case "REEL" when int.TryParse(tok[1], NumberStyles.Integer,
                                                  CultureInfo.InvariantCulture, out int r):
                        maxReel = Math.Max(maxReel, r);
                        break;
                    // Only DIP 1 and DIP 2 are read, and a later line overwrites an earlier one.
                    // Keywords must match case exactly.
                    case "DIP" when tok.Length >= 3 && tok[1] == "1":
                        dip1 = ParseDip(tok[2]);
                        break;
                    case "DIP" when tok.Length >= 3 && tok[1] == "2":
                        dip2 = ParseDip(tok[2]);
                        break;
                    case "SetPercent" when int.TryParse(tok[1], NumberStyles.Integer,
                                                        CultureInfo.InvariantCulture, out int p):
                        setPercent = p;   // the payout percentage (scorpion2-loader.md)
                        break;
                }
            }
        }
        // This also covers a null .gam.
        if (maxReel == 0)
        {
            // No REEL lines at all: the coded maximum, reel indices 1..6.
            maxReel = 6;
            notes.Add("no REEL lines in the .gam: all six reel drives fitted");
        }
        else notes.Add(string.Create(CultureInfo.InvariantCulture, $"{maxReel} reels from the .gam's REEL lines"));
        if (gam is not null) notes.Add("DIL switches from the .gam's DIP 1 and DIP 2 (switch 1 first)");

        // The tables, by ROM identity.
        string sha = Scorpion2Profile.Sha1(programRom);
        var known = Scorpion2KnownRamMaps.Find(sha);
        if (known is not null)
        {
            notes.Add($"switch presets: {known.Name} (scorpion2-autoplay.md)");
            if (known.Autoplay is not null)
                notes.Add("autoplay map and payout slides from the known-ROM table (scorpion2-autoplay.md)");
        }
        // The corpus presets are consulted only when the known-ROM table misses, so a known entry
        // always wins. With neither, Switches stays null and SwitchLevels starts from zero plus
        // the DIP bits.
        var corpus = known is null ? Scorpion2KnownSwitchPresets.Find(sha) : null;
        if (corpus is not null)
            notes.Add($"switch presets: {corpus.Name} (scorpion2-corpus.md)");
        else if (known is null)
            notes.Add("switch presets: none known for this ROM, every switch starts open");

        // ProgramFileLengths is recorded only for sets of more than one file, so SplitProgram
        // hands a single image back whole.
        return new Scorpion2Profile
        {
            ProgramRomSha1 = sha,
            ProgramFileLengths = programRom.Count > 1 ? programRom.Select(r => r.Length).ToArray() : null,
            DotMatrixRomSha1 = dotMatrixRom is null ? null : Scorpion2Profile.Sha1([dotMatrixRom]),
            DotMatrixRomLength = dotMatrixRom?.Length,
            Scrambled = scrambled,
            Reels = maxReel,
            Switches = known?.Switches ?? corpus?.Switches,
            MameSwitches = known?.MameSwitches ?? corpus?.MameSwitches,
            Autoplay = known?.Autoplay,
            Payout = known?.Payout,
            Dip1 = dip1,
            Dip2 = dip2,
            StartInput = 18,
            SetPercent = setPercent,
            // Start is input 18 in every verified game's map.
            Provenance = string.Join("; ", notes)
                + "; Start is input 18 (strobe 2 switch 2) in every Scorpion 2 layout read (scorpion2-layout-numbering.md)"
        };
    }

    /// <summary>Single-image convenience for callers without a set.</summary>
    public static Scorpion2Profile Generate(byte[] programRom, string? gam)
        => Generate(new[] { programRom }, gam, null);

    /// <summary>A .gam DIP line is eight switch bits, switch 1 first.</summary>
    private static int ParseDip(string bits)
    {
        int v = 0;
        // Character i sets bit i, any character other than '1' counts as open, and characters past
        // the eighth are ignored. For example, "10000001" gives 0x81.
        for (int i = 0; i < bits.Length && i < 8; i++)
            if (bits[i] == '1') v |= 1 << i;
        return v;
    }
}
