using System.Globalization;

namespace Sellaren.Layout.Boards.Splus;

/// <summary>
/// Cuts an S+ machine's profile from its ROM set and, when given, the MFME
/// .gam companion: reel count, saved reel positions and DIP 1 from the .gam,
/// and the autoplay map from the known-titles table by ROM SHA-1.
/// </summary>
public static class SplusProfileGenerator
{
    /// <summary>
    /// Generate a profile. A part that cannot be found is simply absent, and
    /// its provenance says why.
    /// </summary>
    public static SplusProfile Generate(byte[] programRom, byte[]? slaveRom, string? gam)
    {
        ArgumentNullException.ThrowIfNull(programRom);
        var notes = new List<string>();
        var reels = 0;
        var dip1 = 0;
        // Keys are zero-based reel indices. A later REEL line for the same slot overwrites the
        // earlier one.
        SortedDictionary<int, int> positions = [];

        if (gam is not null)
        {
            foreach (var raw in gam.Split('\n'))
            {
                // Trim strips the '\r' of CRLF lines. Fields are split on spaces only, so
                // tab-separated lines do not parse.
                var fields = raw.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (fields.Length < 2) continue;
                switch (fields[0])
                {
                    case "REEL":
                        // Slots beyond 5 are game layout, not machine reels.
                        if (!int.TryParse(fields[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var slot)
                            || slot is < 1 or > 5)
                            continue;
                        // The reel count is the highest slot seen, not the number of lines, so a
                        // lone "REEL 3" gives three reels.
                        reels = Math.Max(reels, slot);
                        // A missing, non-numeric or negative position leaves that reel without an
                        // entry.
                        if (fields.Length >= 3 && int.TryParse(fields[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out var position)
                            && position >= 0)
                            positions[slot - 1] = position;
                        break;
                    case "DIP":
                        // Only bank 1 is read, and the last DIP 1 line wins.
                        if (fields.Length >= 3 && fields[1] == "1")
                            dip1 = ParseDip(fields[2]);
                        break;
                }
            }
        }

        if (reels == 0)
        {
            reels = 3;
            notes.Add("no REEL lines for slots 1-5 in the .gam: three reels fitted");
        }
        else
        {
            notes.Add(string.Create(CultureInfo.InvariantCulture,
                $"{reels} reels from the .gam's REEL lines (slots above 5 are layout-only)"));
        }

        // Reels without a saved position sit at centre.
        int[]? reelPositions = positions.Count == 0
            ? null
            : Enumerable.Range(0, reels).Select(i => positions.GetValueOrDefault(i)).ToArray();
        // For example, a lone "REEL 2 40" with three reels gives 0, 40, 0.
        if (reelPositions is not null)
        {
            notes.Add("saved reel positions " + string.Join(", ", reelPositions.Select(p => p.ToString(CultureInfo.InvariantCulture))) + " from the .gam, used with the saved battery RAM");
        }
        if (gam is not null)
        {
            notes.Add("DIP switches from the .gam's DIP 1 (MFME encoding, switch 1 first)");
        }

        // The autoplay map: the known-titles table matched by the program
        // ROM's SHA-1 and the data ROM's (when there is one).
        var programSha1 = SplusProfile.Sha1(programRom);
        var slaveSha1 = slaveRom is null ? null : SplusProfile.Sha1(slaveRom);
        // A match needs both hashes, so a set with a data ROM that is not in the table gets no
        // autoplay map.
        var known = SplusKnownRamMaps.Find(programSha1, slaveSha1);
        notes.Add(known is null
            ? "no autoplay map known for this ROM"
            : "autoplay map: " + known.Name + " (igtsplus.md, Autoplay)");

        return new SplusProfile
        {
            ProgramRomSha1 = programSha1,
            SlaveRomSha1 = slaveSha1,
            Reels = reels,
            ReelPositions = reelPositions,
            Dip1 = dip1,
            Autoplay = known?.Autoplay,
            Provenance = string.Join("; ", notes)
        };
    }

    /// <summary>"10011100" (switch 1 first) to the MFME-encoded bits.</summary>
    private static int ParseDip(string bits)
    {
        var value = 0;
        for (var i = 0; i < bits.Length && i < 8; i++)
        {
            // Character i sets bit i, so switch 1 is bit 0. "10011100" gives 1+8+16+32 = 57.
            // Characters other than '1' count as off, and those past the eighth are ignored.
            if (bits[i] == '1') value |= 1 << i;
        }
        return value;
    }
}
