using System.Globalization;
using System.Security.Cryptography;

namespace Sellaren.Layout.Boards.Sys83;

/// <summary>
/// Builds the <see cref="Sys83Profile"/> a set needs from the .gam text around it and the
/// program ROM's SHA-1. The reel count, DIL switches and set percentage come from the .gam.
/// The autoplay map comes from the known-ROM table, keyed by the program's SHA-1. Every choice
/// and every fallback is recorded in <see cref="Sys83Profile.Provenance"/>.
/// </summary>
public static class Sys83ProfileGenerator
{
    /// <summary>
    /// <paramref name="programRoms"/> is one entry for a single program image, more for a split one.
    /// </summary>
    public static Sys83Profile Generate(IReadOnlyList<byte[]> programRoms, string? gam)
    {
        ArgumentNullException.ThrowIfNull(programRoms);
        var provenance = new List<string>();

        var reels = 0;
        var dip1 = 0;
        var dip2 = 0;
        int? setPercent = null;
        if (gam is not null)
        {
            // Lines split on '\n' alone; Trim drops a trailing '\r', and tokens split on spaces
            // only, so a line with fewer than two tokens is skipped.
            foreach (var rawLine in gam.Split('\n'))
            {
                var tokens = rawLine.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (tokens.Length < 2)
                    continue;
                switch (tokens[0])
                {
                    case "REEL":
                        if (int.TryParse(tokens[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var reel))
                            reels = Math.Max(reels, reel);
                        break;
                    // A later DIP line for the same bank overrides an earlier one. Other bank
                    // numbers are ignored.
                    case "DIP" when tokens.Length >= 3 && tokens[1] == "1":
                        dip1 = ParseDip(tokens[2]);
                        break;
                    case "DIP" when tokens.Length >= 3 && tokens[1] == "2":
                        dip2 = ParseDip(tokens[2]);
                        break;
                    case "SetPercent":
                        if (int.TryParse(tokens[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var percent))
                            setPercent = percent;
                        break;
                }
            }
        }

        // No usable REEL line, or no .gam, means four reels. Any higher count is capped at 4.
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
        if (gam is not null)
        {
            provenance.Add("DIL switches from the .gam's DIP 1 and DIP 2 (switch 1 first), read bit-reversed and inverted on AY ports A and B");
        }

        var sha1 = Sys83Profile.Sha1(programRoms);
        var known = Sys83KnownRamMaps.Find(sha1);
        provenance.Add(known is null
            ? "no autoplay map known for this ROM"
            : $"autoplay map: {known.Name} (sys83.md, Autoplay)");

        return new Sys83Profile
        {
            ProgramRomSha1 = sha1,
            ProgramFileLengths = programRoms.Count > 1 ? programRoms.Select(r => r.Length).ToArray() : null,
            Reels = reels,
            Dip1 = dip1,
            Dip2 = dip2,
            StartInput = known?.Autoplay.Start ?? 20,
            Autoplay = known?.Autoplay,
            Switches = known?.Switches ?? "00 20 00 00 00",
            SetPercent = setPercent,
            Provenance = string.Join("; ", provenance),
        };
    }

    /// <summary>A .gam DIP line's "1101101" - switch 1 first, which is bit 0.</summary>
    private static int ParseDip(string bits)
    {
        var dip = 0;
        // Only the first eight characters count, and anything but '1' is off. "1101101" sets bits
        // 0, 1, 3, 4 and 6, giving 91.
        for (var i = 0; i < bits.Length && i < 8; i++)
            if (bits[i] == '1')
                dip |= 1 << i;
        return dip;
    }
}
