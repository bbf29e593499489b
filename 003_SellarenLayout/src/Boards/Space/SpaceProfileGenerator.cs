using System.Globalization;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.Space;

/// <summary>
/// Generated <see cref="SpaceProfile"/>s: the .gam supplies reels, steps, DIL settings
/// and SetPercent; the program ROM supplies the autoplay map.
/// </summary>
public static class SpaceProfileGenerator
{
    /// <summary>
    /// A profile from a program ROM and, when there is one, its .gam. Fields a file
    /// does not determine keep the defaults; every decision taken is
    /// recorded in <see cref="SpaceProfile.Provenance"/>.
    /// </summary>
    public static SpaceProfile Generate(byte[] programRom, GamFile? gam)
    {
        ArgumentNullException.ThrowIfNull(programRom);
        var notes = new List<string>();

        // Zero reels means no REEL line was parsed. The dip values stay 0 when the .gam has no DIP
        // line for them.
        int reels = 0, dip1 = 0, dip2 = 0;
        int? setPercent = null;
        // Keyed by zero-based reel index; a later REEL line for the same reel overwrites the
        // earlier one.
        var steps = new SortedDictionary<int, int>();
        if (gam is not null)
        {
            foreach (var raw in gam.Text.Split('\n'))
            {
                // Trim also drops the '\r' of CRLF text. Only spaces separate fields.
                var f = raw.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (f.Length < 2) continue;
                switch (f[0])
                {
                    // reels becomes the highest reel number seen, even one above 4; it is capped
                    // after the loop.
                    case "REEL" when int.TryParse(f[1], NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out var n):
                        reels = Math.Max(reels, n);
                        // Step counts come only from reels 1..4 where stops + color is at least 8,
                        // e.g. 20 and 4 give 24.
                        if (f.Length >= 4 && n >= 1 && n <= 4 &&
                            int.TryParse(f[2], NumberStyles.Integer,
                                CultureInfo.InvariantCulture, out var stops) &&
                            int.TryParse(f[3], NumberStyles.Integer,
                                CultureInfo.InvariantCulture, out var color) &&
                            stops + color >= 8)
                        {
                            steps[n - 1] = stops + color;
                        }
                        break;
                    case "DIP" when f.Length >= 3 && f[1] == "1":
                        dip1 = ParseDip(f[2]);
                        break;
                    case "DIP" when f.Length >= 3 && f[1] == "2":
                        dip2 = ParseDip(f[2]);
                        break;
                    case "SetPercent" when int.TryParse(f[1], NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out var sp):
                        setPercent = sp;
                        break;
                }
            }
        }
        if (reels == 0)
        {
            reels = 4;
            notes.Add("no REEL lines in the .gam: all four reels fitted");
        }
        else
        {
            reels = Math.Min(reels, 4);
            notes.Add($"{reels} reels from the .gam's REEL lines");
        }
        int[]? reelSteps = null;
        if (steps.Count > 0)
        {
            // A reel with no step count takes 96, the same figure as ReelStepsPerTurn. Entries
            // past the fitted reel count are not used.
            reelSteps = Enumerable.Range(0, reels)
                .Select(i => steps.GetValueOrDefault(i, 24 * 4)).ToArray();
            notes.Add($"reel steps {string.Join(", ", reelSteps.Select(s => s.ToString(CultureInfo.InvariantCulture)))} from the .gam's REEL lines");
        }
        // This note is added for any .gam, even one without DIP lines, where both values stay 0.
        if (gam is not null)
        {
            notes.Add("DIL switches from the .gam's DIP 1 and DIP 2 (MFME encoding, " +
                "switch 1 first)");
        }

        var sha1 = SpaceProfile.Sha1(programRom);
        var map = SpaceKnownRamMaps.Find(sha1);
        notes.Add(map is null
            ? "no autoplay map known for this ROM"
            : $"autoplay map: {map.Name} (space.md, Autoplay)");

        return new SpaceProfile
        {
            ProgramRomSha1 = sha1,
            Reels = reels,
            ReelSteps = reelSteps,
            Dip1 = dip1,
            Dip2 = dip2,
            StartInput = map?.Autoplay.Start ?? -1,
            Autoplay = map?.Autoplay,
            SetPercent = setPercent,
            Provenance = string.Join("; ", notes),
        };
    }

    /// <summary>
    /// The 64K image of a machine's program store: the files loaded from the top of
    /// the 64K space, so the last file's last byte sits at $FFFF.
    /// </summary>
    /// <param name="files">The program files in load order.</param>
    public static byte[] ProgramImage(IReadOnlyList<byte[]> files)
    {
        ArgumentNullException.ThrowIfNull(files);
        var image = new byte[65536];
        var total = files.Sum(f => f.Length);
        // A total over 64K starts at 0, and the loop stops once the image is full, so the rest is
        // never copied. Bytes no file covers stay zero.
        var offset = Math.Max(0, 65536 - total);
        for (var i = 0; i < files.Count && offset < image.Length; i++)
        {
            var count = Math.Min(files[i].Length, image.Length - offset);
            Array.Copy(files[i], 0, image, offset, count);
            offset += count;
        }
        return image;
    }

    /// <summary>A DIL byte from its 8-character bit string, switch 1 first.</summary>
    private static int ParseDip(string bits)
    {
        var value = 0;
        for (var i = 0; i < bits.Length && i < 8; i++)
        {
            // Character i sets bit i: "10000000" is 1 and "00000001" is 128. Any character but '1'
            // reads as off, and characters past the eighth are ignored.
            if (bits[i] == '1') value |= 1 << i;
        }
        return value;
    }
}
