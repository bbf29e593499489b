/*
 * Turns a program image and an optional .gam text into an ImpactProfile in one pass. The .gam's
 * REEL, DIP and SetPercent lines and its Stake, Jackpot and Percentage values give the counts and
 * keys. The image's SHA-1 looks up known data that supplies a hopper sense fallback and autoplay
 * settings, and the caller passes in layout section 24 and the reel opto records. Each derived
 * value adds a sentence to a list that becomes Provenance, so the profile records where its
 * settings came from.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Sellaren.Layout.Boards.Mpu5;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.Impact;

/// <summary>
/// Derives an <see cref="ImpactProfile"/> from a set: its program, its <c>.gam</c>, and the
/// layout that plays it. Pure derivation, nothing is read from a machine's memory, so the
/// whole thing is testable with a fake image.
/// </summary>
public static class ImpactProfileGenerator
{
    /// <summary>The start input used when no autoplay map is known for the ROM.</summary>
    public const int DefaultStartInput = 40;

    /// <summary>Generates the profile. <paramref name="gamText"/> is the set's own <c>.gam</c>;
    /// without it the reel count assumes all six.</summary>
    public static ImpactProfile Generate(byte[] programImage, string? gamText,
        FmlSections? sections = null, IReadOnlyList<FmlReelOptoProfile>? reelOptos = null)
    {
        ArgumentNullException.ThrowIfNull(programImage);
        var assumptions = new List<string>();

        int reels = 0, dip = 0;
        int? setPercent = null;
        var gam = gamText is null ? null : GamFile.Parse(gamText);
        if (gam is not null)
        {
            foreach ((string key, string value) in gam.Lines)
            {
                string[] fields = value.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length == 0) continue;
                switch (key)
                {
                    case "REEL":
                        // The largest first field over all REEL lines wins. A value of zero or
                        // below leaves the zero sentinel, so six reels are assumed.
                        if (int.TryParse(fields[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int r))
                            reels = Math.Max(reels, r);
                        break;
                    case "DIP":
                        // Only the DIP line whose first field is 1 is read, and its second field
                        // is the bit string ParseDip decodes.
                        if (fields.Length >= 2 && fields[0] == "1") dip = ParseDip(fields[1]);
                        break;
                    case "SetPercent":
                        if (int.TryParse(fields[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int p))
                            setPercent = p;
                        break;
                }
            }
        }
        if (reels == 0)
        {
            reels = 6;
            // No .gam at hand, or one that names no reels: a set carries six.
            assumptions.Add("no REEL lines in the .gam: all six reel drives fitted");
        }
        else
        {
            // Counts above six are capped: REEL fields 3 and 8 give a maximum of 8, stored as 6.
            reels = Math.Min(reels, 6);
            assumptions.Add(string.Create(CultureInfo.InvariantCulture, $"{reels} reels from the .gam's REEL lines"));
        }

        // Key gives -1 for a missing or non-numeric entry. The results are masked to 3, 4 and 8
        // bits only when the profile is built, so the provenance shows the unmasked values.
        int stakeKey = Mpu5ProfileGenerator.StakeKeyOf(Key(gam, "Stake"));
        int jackpotKey = Mpu5ProfileGenerator.JackpotKeyOf(Key(gam, "Jackpot"));
        int percentageKey = Mpu5ProfileGenerator.PercentageKeyOf(Key(gam, "Percentage"));
        assumptions.Add(string.Create(CultureInfo.InvariantCulture, $"keys stake {stakeKey}, jackpot {jackpotKey}, " +
            $"percentage {percentageKey} from the .gam's menu positions; DIP 1 from the .gam"));
        if (reelOptos is { Count: > 0 })
            assumptions.Add("reel optos from the layout: " + string.Join(", ",
                reelOptos.Where(o => o.Reel < reels).Select(ImpactReelOptos.Describe)));

        string sha1 = ImpactProfile.Sha1(programImage);
        var known = ImpactKnownRamMaps.Find(sha1);
        // A section 24 value is masked with 80 (0x50), so only bits 4 and 6 survive: 0xFF gives
        // 0x50. Without it, the known entry's value is used, or else 80.
        int hopperSense = (sections?.Int(24u) & 80)
                          ?? (known is not null ? known.HopperSense : 80);
        assumptions.Add(sections?.Int(24u) is { } layoutHopperSense
            ? string.Create(CultureInfo.InvariantCulture,
                $"hopper sense ${hopperSense:X2} from layout section 24 (${layoutHopperSense:X2})")
            : string.Create(CultureInfo.InvariantCulture,
                $"hopper sense ${hopperSense:X2}, no layout section 24"));

        assumptions.Add(known is null
            ? "no autoplay map known for this ROM"
            : $"autoplay map: {known.Name} (impact-autoplay.md)");

        // Optos for reels at or past the count are dropped, as in the provenance. StartInput falls
        // back to DefaultStartInput when no known entry matches.
        return new ImpactProfile
        {
            ProgramRomSha1 = sha1,
            Reels = reels,
            Dip1 = dip,
            StakeKey = stakeKey & 7,
            JackpotKey = jackpotKey & 15,
            PercentageKey = percentageKey & 0xFF,
            HopperSense = hopperSense,
            ReelOptos = reelOptos is { Count: > 0 }
                ? reelOptos.Where(o => o.Reel < reels).ToArray()
                : null,
            StartInput = known?.Autoplay.Start ?? DefaultStartInput,
            Autoplay = known?.Autoplay,
            SetPercent = setPercent,
            Provenance = string.Join("; ", assumptions),
        };
    }

    private static int Key(GamFile? gam, string key)
    {
        // A missing .gam, a missing entry, or text that is not an integer once trimmed all give
        // -1.
        string? value = gam?.Value(key);
        return value is not null && int.TryParse(value.Trim(), NumberStyles.Integer,
            CultureInfo.InvariantCulture, out int number) ? number : -1;
    }

    private static int ParseDip(string bits)
    {
        int value = 0;
        for (int i = 0; i < bits.Length && i < 8; i++)
            if (bits[i] == '1') value |= 1 << i;
        return value;
    }
}
