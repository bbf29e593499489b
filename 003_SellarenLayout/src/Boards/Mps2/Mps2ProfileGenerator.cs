using System.Globalization;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.Mps2;

/// <summary>
/// Fills in an MPS2 <see cref="Mps2Profile"/> for a ROM. It never empties a profile: a game the app
/// has not seen before still gets worked-out reels, DIPs and hopper flag, and an autoplay map only
/// where one is known for that exact program image.
/// </summary>
public static class Mps2ProfileGenerator
{
    /// <summary>The standard MPS2 layout's hex-switch section number (its rotary switch).</summary>
    public const uint RotarySection = 36;

    /// <summary>The standard MPS2 layout's hopper-type section number.</summary>
    public const uint HoppersSection = 24;

    /// <summary>
    /// Builds the profile. <paramref name="gam"/> supplies the reel count and DIPs the set saves;
    /// <paramref name="sections"/> the standard layout's own settings switches. Anything missing
    /// falls back to the usual metro set-up: 4 reels, no hopper.
    /// </summary>
    public static Mps2Profile Generate(byte[] programRom, GamFile? gam, FmlSections? sections = null)
    {
        ArgumentNullException.ThrowIfNull(programRom);
        var provenance = new List<string>();

        // -------- reels: the highest number the REEL lines give ------------------------------
        // No REEL lines at all falls back to the usual four.
        int reels = gam is null ? 0 : gam.Values("REEL").Select(v => int.TryParse(
            v.Split(' ')[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : 0).DefaultIfEmpty(0).Max();
        // A missing DIP line parses as 0, every switch off. Only a line starting "1 " or "2 "
        // counts, so "10 ..." is not DIP 1.
        int dip1 = ParseDip(gam?.Values("DIP").FirstOrDefault(v => v.StartsWith("1 ", StringComparison.Ordinal)));
        int dip2 = ParseDip(gam?.Values("DIP").FirstOrDefault(v => v.StartsWith("2 ", StringComparison.Ordinal)));
        int? setPercent = int.TryParse(gam?.Value("SetPercent"), NumberStyles.Integer,
            CultureInfo.InvariantCulture, out var percent) ? percent : null;
        // A REEL line whose first word is not a number counts as 0, so a set with only such lines
        // also gets four reels.
        if (reels == 0)
        {
            reels = 4;
            provenance.Add("no REEL lines in the .gam: four reels");
        }
        else
        {
            // Eight is the most kept: a REEL line numbered 12 gives 8, and the provenance records
            // the capped count.
            reels = Math.Min(reels, 8);
            provenance.Add(string.Create(CultureInfo.InvariantCulture, $"{reels} reels from the .gam's REEL lines"));
        }
        if (gam is not null)
        {
            provenance.Add("DIL switches from the .gam's DIP 1 and DIP 2 (MFME encoding, switch 1 first)");
        }

        // -------- rotary: section 36 of the layout the set was saved with ---------------------
        int rotary = sections?.Int(RotarySection) is int r && r is >= 0 and <= 15 ? r : 0;
        if (sections is not null)
        {
            provenance.Add(string.Create(CultureInfo.InvariantCulture, $"hex switch {rotary}, the layout's section {RotarySection}"));
        }

        // -------- hopper: section 24 (non-zero with bit 6 clear = hopper) ---------------------
        bool hopper = sections?.Int(HoppersSection) is int h && h != 0 && (h & 0x40) == 0;
        // When a layout is given, a missing section 24 also reports tubes. E.g. 0x02 means a
        // hopper, while 0x42 means tubes because bit 6 is set.
        if (sections is not null)
        {
            provenance.Add(hopper
                ? $"hopper fitted, the layout's section {HoppersSection}"
                : $"tubes, not a hopper (the layout's section {HoppersSection})");
        }

        // -------- autoplay: only where the program image is known -----------------------------
        string sha1 = Mps2Profile.Sha1(programRom);
        // The map is keyed by the SHA-1 of the exact image, so any change to the program bytes
        // loses both the autoplay map and its start input.
        var known = Mps2KnownRamMaps.Find(sha1);
        provenance.Add(known is null
            ? "no autoplay map known for this ROM"
            : $"autoplay map: {known.Name} (mps2-autoplay.md)");

        // HopperPence is looked up only when a hopper is fitted; tubes leave it null.
        return new Mps2Profile
        {
            ProgramRomSha1 = sha1,
            Reels = reels,
            Dip1 = dip1,
            Dip2 = dip2,
            Rotary = rotary,
            Hopper = hopper,
            HopperPence = hopper ? Mps2KnownRamMaps.HopperCoinPence(sha1) : null,
            // On a blank slate Start is slot 3; a known game uses its measured map's start.
            StartInput = known?.Autoplay.Start ?? 3,
            CoinInputs = Mps2KnownRamMaps.CoinInputs,
            TubeOutputs = known?.TubeOutputs,
            Autoplay = known?.Autoplay,
            SetPercent = setPercent,
            Provenance = string.Join("; ", provenance),
        };
    }

    /// <summary>
    /// A .gam's DIP line: after its number, its first eight characters are the switch states,
    /// switch 1 first ('1' is on).
    /// </summary>
    private static int ParseDip(string? line)
    {
        // No line gives 0. A line without a space is read whole, since IndexOf gives -1. E.g. "1
        // 10000001" sets bits 0 and 7, giving 129; characters past the eighth, and anything but
        // '1', are ignored.
        string states = line is null ? string.Empty : line[(line.IndexOf(' ') + 1)..].Trim();
        int magnitude = 0;
        for (int i = 0; i < states.Length && i < 8; i++)
        {
            if (states[i] == '1')
            {
                magnitude |= 1 << i;
            }
        }
        return magnitude;
    }
}
