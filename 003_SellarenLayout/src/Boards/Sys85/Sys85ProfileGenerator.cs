using System.Globalization;

namespace Sellaren.Layout.Boards.Sys85;

/// <summary>
/// Builds a profile from a .gam file's own declarations. REEL lines give the reel count.
/// DIP 1 and 2 give the switch groups, which the game reads inverted on 8279 sensor
/// rows 7 and 6. The autoplay keys, start input, coin row and switch groups come from
/// the known-ROM map, keyed by the program's SHA-1. Without a match, the service and
/// back doors are set closed.
/// </summary>
public static class Sys85ProfileGenerator
{
    public static Sys85Profile Generate(IReadOnlyList<byte[]> programRoms, string? gam)
    {
        ArgumentNullException.ThrowIfNull(programRoms);
        var lines = new List<string>();
        var reels = 0;
        var dip1 = 0;
        var dip2 = 0;
        int? setPercent = null;
        var percentageLine = false;
        if (gam != null)
        {
            // Trim also strips a trailing carriage return, so CRLF files parse too. Lines with
            // fewer than two tokens are skipped, so a bare keyword is ignored.
            foreach (var raw in gam.Split('\n'))
            {
                var parts = raw.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length < 2)
                {
                    continue;
                }
                switch (parts[0])
                {
                    case "REEL":
                        if (int.TryParse(parts[1], CultureInfo.InvariantCulture, out var r))
                        {
                            // The highest REEL value wins, so "REEL 1" to "REEL 4" gives 4 and
                            // repeated lines do no harm. Values that are not numbers are ignored.
                            reels = Math.Max(reels, r);
                        }
                        break;
                    // A DIP line without a bit string is ignored, and a later line for the same
                    // switch bank replaces an earlier one.
                    case "DIP" when parts.Length >= 3 && parts[1] == "1":
                        dip1 = ParseDip(parts[2]);
                        break;
                    case "DIP" when parts.Length >= 3 && parts[1] == "2":
                        dip2 = ParseDip(parts[2]);
                        break;
                    // Percentage declares a key that a System 85 does not have: it is only noted.
                    case "Percentage":
                        percentageLine = true;
                        break;
                    // SetPercent is carried into the profile as given.
                    case "SetPercent" when int.TryParse(parts[1], CultureInfo.InvariantCulture, out var pct):
                        setPercent = pct;
                        break;
                }
            }
        }
        // This also holds when every REEL value was zero, negative or not a number.
        if (reels == 0)
        {
            // No REEL lines at all: all six reel drives fitted.
            reels = 6;
            lines.Add("no REEL lines in the .gam: all six reel drives fitted");
        }
        else
        {
            // Over six is cut to six, so "REEL 8" gives 6.
            reels = Math.Min(reels, 6);
            lines.Add(string.Create(CultureInfo.InvariantCulture, $"{reels} reels from the .gam's REEL lines"));
        }
        if (gam != null)
        {
            lines.Add("DIL switches from the .gam's DIP 1 and DIP 2 (switch 1 first), read inverted on 8279 sensor rows 7 and 6");
        }
        if (percentageLine)
        {
            lines.Add("the .gam's Percentage line is ignored: System 85 has no percentage key");
        }
        var sha1 = Sys85Profile.Sha1(programRoms);
        var entry = Sys85KnownRamMaps.Find(sha1);
        lines.Add(entry is null ? "no autoplay map known for this ROM" : $"autoplay map: {entry.Name} (sys85.md, Autoplay)");
        if (entry?.Switches is null)
        {
            // The fallback switch string below sets row 3 to 60 hex, which is bits 5 and 6.
            lines.Add("service and back doors closed (inputs 29 and 30, row 3 bits 5 and 6), as the programs need to take coins");
        }
        // Lengths are kept only for a split program, and a single file gives null. Without a map
        // entry the start input is 17 and the coin row is 0.
        return new Sys85Profile
        {
            ProgramRomSha1 = sha1,
            ProgramFileLengths = programRoms.Count > 1 ? [.. programRoms.Select(r => r.Length)] : null,
            Reels = reels,
            Dip1 = dip1,
            Dip2 = dip2,
            StartInput = entry?.Autoplay.Start ?? 17,
            Autoplay = entry?.Autoplay,
            Switches = entry?.Switches ?? "00 00 00 60 00",
            CoinRow = entry?.CoinRow ?? 0,
            SetPercent = setPercent,
            Provenance = string.Join("; ", lines),
        };
    }

    // The first character is switch 1, bit 0: "10000000" means switch 1 on.
    private static int ParseDip(string bits)
    {
        var v = 0;
        // At most eight characters are read, and anything but '1' counts as off. So "01000001"
        // gives bits 1 and 7, which is 130.
        for (var i = 0; i < bits.Length && i < 8; i++)
        {
            if (bits[i] == '1')
            {
                v |= 1 << i;
            }
        }
        return v;
    }
}
