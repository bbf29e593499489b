using System.Globalization;
using Sellaren.Core.Boards.Mach2000;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.Mach2000;

/// <summary>
/// Profile generation from the Mach 2000/VFD 2 game data files (<c>mach2000.md</c>
/// process overview): the .gam HEAD gives the reel count from the <c>REEL</c> lines, the DIL
/// switches from the <c>DIP 1</c>/<c>DIP 2</c> bit encoding, the set percentage from the
/// <c>SetPercent</c> lines, and the known autoplay map from the program ROM's SHA-1.
/// </summary>
public static class Mach2000ProfileGenerator
{
    /// <summary>The profile for one program ROM, from its text sidecar (null: the three-reel and
    /// all-off DIL switch defaults).</summary>
    public static Mach2000Profile Generate(byte[] programRom, GamFile? gam)
    {
        ArgumentNullException.ThrowIfNull(programRom);
        var evidence = new List<string>();
        var reels = 0;
        var dip1 = 0;
        var dip2 = 0;
        int? setPercent = null;
        if (gam is not null)
        {
            // Trim strips a trailing '\r', so CRLF text reads the same. Only spaces separate
            // words; tabs do not.
            foreach (var line in gam.Text.Split('\n'))
            {
                var words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (words.Length >= 2)
                {
                    switch (words[0])
                    {
                        // The highest REEL number counts: REEL 1, 2 and 4 give four reels. A
                        // non-numeric or negative value leaves the count unchanged.
                        case "REEL" when int.TryParse(words[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var n):
                            reels = Math.Max(reels, n);
                            break;
                        // A later DIP or SetPercent line replaces an earlier one.
                        case "DIP" when words.Length >= 3 && words[1] == "1":
                            dip1 = ParseDip(words[2]);
                            break;
                        case "DIP" when words.Length >= 3 && words[1] == "2":
                            dip2 = ParseDip(words[2]);
                            break;
                        case "SetPercent" when int.TryParse(words[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var pc):
                            setPercent = pc;
                            break;
                    }
                }
            }
        }

        // Without REEL lines three reels are fitted; declared counts go no higher than four.
        if (reels == 0)
        {
            reels = 3;
            evidence.Add("no REEL lines in the .gam: three reels fitted");
        }
        else
        {
            // The count is capped, so REEL 6 gives four reels.
            reels = Math.Min(reels, 4);
            evidence.Add(string.Create(CultureInfo.InvariantCulture, $"{reels} reels from the .gam's REEL lines"));
        }

        if (gam is not null)
        {
            evidence.Add("DIL switches from the .gam's DIP 1 and DIP 2 (MFME encoding, switch 1 first)");
        }

        var sha1 = Mach2000Profile.Sha1(programRom);
        var known = Mach2000KnownRamMaps.Find(sha1);
        evidence.Add(known is not null
            ? $"autoplay map: {known.Name} (mach2000.md, Autoplay)"
            : "no autoplay map known for this ROM");
        // Switches and the Start input come only from a known map. An unknown ROM leaves Switches
        // null, which reads as all-off, and StartInput at -1.
        return new()
        {
            ProgramRomSha1 = sha1,
            Reels = reels,
            Dip1 = dip1,
            Dip2 = dip2,
            Switches = known?.Switches,
            StartInput = known?.Autoplay.Start ?? -1,
            Autoplay = known?.Autoplay,
            SetPercent = setPercent,
            Provenance = string.Join("; ", evidence),
        };
    }

    /// <summary>A 64K program image, zero-filled, from ROM files: the files, last one lowest,
    /// are laid end to end so that together they end at the top of the space; whatever does not
    /// fit is cut.</summary>
    public static byte[] ProgramImage(IReadOnlyList<byte[]> files)
    {
        ArgumentNullException.ThrowIfNull(files);
        var image = new byte[0x10000];
        var total = files.Sum(f => f.Length);
        // The last file goes lowest and the first file ends at 0xFFFF. For example, two 0x4000
        // files put files[1] at 0x8000 and files[0] at 0xC000. When the total passes 64K, offsets
        // start at 0 and copying stops at the top, so the earliest files are cut or dropped.
        for (int offset = Math.Max(0, image.Length - total), i = files.Count - 1; i >= 0 && offset < image.Length; i--)
        {
            var count = Math.Min(files[i].Length, image.Length - offset);
            Array.Copy(files[i], 0, image, offset, count);
            offset += count;
        }

        return image;
    }

    /// <summary>A DIP bit string, switch 1 first, as bits from bit 0 up (eight at most).</summary>
    static int ParseDip(string bits)
    {
        var value = 0;
        for (var i = 0; i < bits.Length && i < 8; i++)
        {
            // Any character other than '1' counts as off but still takes its bit position. For
            // example, "10100000" gives 0x05.
            if (bits[i] == '1')
            {
                value |= 1 << i;
            }
        }

        return value;
    }
}
