using System.Globalization;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.AceSys1;

/// <summary>
/// Derives a <see cref="AceSys1Profile"/> for a System 1 set from its <c>.gam</c> text and its program: the
/// reel count and steps, the reel stops, the DIL switches, the reel drive and the autoplay map.
/// </summary>
public static class AceSys1ProfileGenerator
{
    /// <summary>The steps a turn of the reel whose opto the program reads on $AFE1 bit 7.</summary>
    public const int SwitchIndexReelSteps = 256;

    /// <summary>Section 56 of a board's layout: the reel drive mode.</summary>
    public const uint ReelModeSection = 56;

    /// <summary>The latched reel mode's value in a layout's section 56.</summary>
    public const int LatchedReelMode = 2;

    /// <summary>The program image a set's files make when laid end to end.</summary>
    public static byte[] ProgramImage(IReadOnlyList<byte[]> files)
    {
        ArgumentNullException.ThrowIfNull(files);

        // The files are joined in list order, so the offsets that Find searches depend on that
        // order. An empty list gives an empty image.
        return files.SelectMany(f => f).ToArray();
    }

    /// <summary>
    /// Derives a set's <see cref="AceSys1Profile"/>. <paramref name="gam"/> is its text when it was read from
    /// a <c>.gam</c>, and null for a plain program image.
    /// </summary>
    public static AceSys1Profile Generate(byte[] programRom, string? gam)
    {
        ArgumentNullException.ThrowIfNull(programRom);

        var provenance = new List<string>();

        // This holds the highest reel number any REEL line names, not the number of lines. REEL 2
        // and REEL 3 alone give 3, and 0 means no line parsed.
        var reels = 0;
        var dip1 = 0;
        var dip2 = 0;
        int? setPercent = null;

        // The steps a turn of each reel the .gam's REEL lines give, by reel index.
        var steps = new SortedDictionary<int, int>();

        // The latched reels: OR 8 / LD ($AFD2),A.
        var latched = Find(programRom, 0xF6, 0x08, 0x32, 0xD2, 0xAF) >= 0;

        if (gam != null)
        {
            foreach (var line in gam.Split('\n'))
            {
                // Trim also removes a trailing '\r', so CRLF text yields the same words as LF
                // text.
                var words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);

                // Skipping short lines means every case below can read words[1] without a bounds
                // check.
                if (words.Length < 2)
                {
                    continue;
                }

                switch (words[0])
                {
                    case "REEL":
                        // REEL n A B: A + B counts half steps on the latched drive and twice the steps otherwise.
                        if (!int.TryParse(words[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var reel))
                        {
                            break;
                        }

                        // Numbers above 4 still raise the count here and are clamped to 4 after
                        // the loop. Zero or negative numbers leave it unchanged.
                        reels = Math.Max(reels, reel);

                        // Sums below 48 leave the reel without steps, so it falls back to 120
                        // later. Only reels 1 to 4 get an entry.
                        if (words.Length >= 4 && reel is >= 1 and <= 4
                            && int.TryParse(words[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var first)
                            && int.TryParse(words[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out var second)
                            && first + second >= 48)
                        {
                            // Keys are zero-based. REEL 2 60 61 stores 121 at key 1 when latched,
                            // and 121 / 2 = 60 otherwise, because integer division drops the half.
                            steps[reel - 1] = latched ? first + second : (first + second) / 2;
                        }

                        break;

                    case "DIP":
                        // DIP 1 / DIP 2 carry eight '0'/'1' characters, switch 1 first.
                        if (words.Length >= 3 && words[1] == "1")
                        {
                            dip1 = ParseDip(words[2]);
                        }
                        else if (words.Length >= 3 && words[1] == "2")
                        {
                            dip2 = ParseDip(words[2]);
                        }

                        break;

                    case "SetPercent":
                        // A later line of the same kind overwrites an earlier one. This is true of
                        // SetPercent, DIP and a repeated REEL number alike.
                        if (int.TryParse(words[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var percent))
                        {
                            setPercent = percent;
                        }

                        break;
                }
            }
        }

        // A .gam with no REEL lines and a program image alike: four drives fitted.
        if (reels == 0)
        {
            reels = 4;
            provenance.Add("no REEL lines in the .gam: all four reel drives fitted");
        }
        else
        {
            reels = Math.Min(reels, 4);
            provenance.Add(string.Create(CultureInfo.InvariantCulture, $"{reels} reels from the .gam's REEL lines"));
        }

        var stops = 24;

        if (FindStops(programRom) is int found)
        {
            stops = found;
            provenance.Add(string.Create(CultureInfo.InvariantCulture, $"{stops} symbol pulses a turn from the program's reel routine"));
        }
        else
        {
            provenance.Add(string.Create(CultureInfo.InvariantCulture, $"no pulse-counting reel routine found: {stops} symbol pulses a turn assumed"));
        }

        // Reel 4's opto is read as LD A,($AFE1) / AND $80.
        var switchIndexReel = -1;

        // Finding this read makes the profile four reels whatever the .gam says. It also replaces
        // any REEL 4 steps from the .gam with 256.
        if (Find(programRom, 0x3A, 0xE1, 0xAF, 0xE6, 0x80) >= 0)
        {
            switchIndexReel = 3;
            reels = Math.Max(reels, 4);
            steps[3] = SwitchIndexReelSteps;
            provenance.Add("reel 4 is the 256-step reel with its opto on IC37 port B bit 7 (the program reads $AFE1 bit 7)");
        }

        int[]? reelSteps = null;

        if (steps.Count > 0)
        {
            // reelSteps stays null unless some reel got steps. Gaps are filled with 120: REEL 1 96
            // 96 plus the opto read gives 96, 120, 120, 256 when latched.
            reelSteps = Enumerable.Range(0, reels).Select(i => steps.GetValueOrDefault(i, 120)).ToArray();
            provenance.Add("reel steps " + string.Join(", ", reelSteps.Select(s => s.ToString(CultureInfo.InvariantCulture)))
                + " from the .gam's REEL lines " + (latched ? "(a + b half steps)" : "(a + b is twice the steps)"));
        }

        if (latched)
        {
            provenance.Add("latched coil drive and alpha display: the program strobes IC25 port C bit 3 (OR 8 / LD ($AFD2),A)");
        }

        if (gam != null)
        {
            provenance.Add("DIL switches from the .gam's DIP 1 and DIP 2 (MFME encoding, switch 1 first)");
        }

        // The autoplay map is looked up by the SHA-1 of the whole joined image. Any change to file
        // order or content misses the map.
        var profileSha1 = AceSys1Profile.Sha1(programRom);
        var map = AceSys1KnownRamMaps.Find(profileSha1);

        provenance.Add(map == null ? "no autoplay map known for this ROM" : $"autoplay map: {map.Name} (acesys1.md, Autoplay)");

        var profile = new AceSys1Profile
        {
            ProgramRomSha1 = profileSha1,
            Reels = reels,
            ReelSteps = reelSteps,
            ReelStops = stops,
            SwitchIndexReel = switchIndexReel,
            LatchedReels = latched,
            Dip1 = dip1,
            Dip2 = dip2,
            StartInput = map?.Autoplay.Start ?? -1,
            Autoplay = map?.Autoplay,
            SetPercent = setPercent,

            Provenance = string.Join("; ", provenance),
        };

        return profile;
    }

    /// <summary>
    /// Applies a board's reel mode (its layout's section 56) to a profile, recording it in the provenance.
    /// <paramref name="decoded"/> is the layout file as decoded; with none the profile is returned as read.
    /// A program that drives the latched coils keeps that drive whatever the layout says.
    /// </summary>
    public static AceSys1Profile WithLayout(AceSys1Profile profile, byte[]? decoded)
    {
        ArgumentNullException.ThrowIfNull(profile);

        if (decoded is null || FmlSections.Read(decoded).Int(AceSys1ProfileGenerator.ReelModeSection) is not int mode)
        {
            return profile;
        }

        // Arm order matters. Mode 2 always wins, and after it a latched program overrides every
        // other mode, so 0 only reaches its own arm on a step-drive program.
        var note = (profile.LatchedReels, mode) switch
        {
            (_, AceSys1ProfileGenerator.LatchedReelMode) => $"the layout's reel mode {AceSys1ProfileGenerator.LatchedReelMode} (section {AceSys1ProfileGenerator.ReelModeSection}): latched coil drive and alpha display",
            (true, _) => $"the layout's reel mode {mode} (section {AceSys1ProfileGenerator.ReelModeSection}) ignored: the program drives the latched coils",
            (_, 0) => $"the layout's reel mode 0 (section {AceSys1ProfileGenerator.ReelModeSection}): step and direction drive",
            _ => $"the layout's reel mode {mode} (section {AceSys1ProfileGenerator.ReelModeSection}) is not modelled: step and direction drive",
        };

        return profile with
        {
            LatchedReels = mode == AceSys1ProfileGenerator.LatchedReelMode || profile.LatchedReels,
            Provenance = string.Join("; ", new[] { profile.Provenance, note }.Where(n => !string.IsNullOrEmpty(n))),
        };
    }

    /// <summary>The symbol pulses a turn the program's reel routine counts, when it is found.</summary>
    private static int? FindStops(byte[] rom)
    {
        // The -1 at index 3 lets the count byte be any value. Only the first match is tried.
        var at = Find(rom, 0xCB, 0x4A, 0x3E, -1, 0x28);

        // A count outside 8 to 48 is treated as not found, and the caller keeps 24.
        return at >= 0 && rom[at + 3] is >= 8 and <= 48 ? rom[at + 3] : null;
    }

    /// <summary>The first offset of <paramref name="pattern"/> in the first 32 KB of the ROM, -1 matching any byte.</summary>
    private static int Find(byte[] rom, params int[] pattern)
    {
        // Only the first 32768 bytes are searched. A ROM shorter than the pattern makes last
        // negative, and the result is -1.
        var last = Math.Min(rom.Length, 32768) - pattern.Length;

        for (var at = 0; at <= last; at++)
        {
            var i = 0;

            // A negative pattern entry matches any byte. Real entries compare against bytes as 0
            // to 255.
            while (i < pattern.Length && (pattern[i] < 0 || rom[at + i] == pattern[i]))
            {
                i++;
            }

            if (i == pattern.Length)
            {
                return at;
            }
        }

        return -1;
    }

    /// <summary>Eight '0'/'1' characters, switch 1 first, as bits 0-7.</summary>
    private static int ParseDip(string bits)
    {
        var value = 0;

        // Characters past the eighth are ignored. A short string leaves the high bits clear, and
        // any character but '1' reads as off.
        for (var i = 0; i < bits.Length && i < 8; i++)
        {
            if (bits[i] == '1')
            {
                value |= 1 << i;
            }
        }

        return value;
    }
}
