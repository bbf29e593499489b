using Sellaren.Core.Boards.Sys5;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.Sys5;

/// <summary>
/// Makes a System 5 machine profile from a program image and its game set's text.
///
/// - <c>REEL</c> lines give the reel count. It is capped at eight, and is four when there
///   are no <c>REEL</c> lines.
/// - <c>DIP 1</c> and <c>DIP 2</c> lines give the two eight-switch DIP banks.
/// - a <c>SetPercent</c> line gives the profile's payout percentage.
/// - the reel optos come from the layout, limited to the fitted reels.
///
/// A <c>.gam</c> can't supply the switch wiring, the extension port, the start input or the
/// autoplay map. Those come from the known map (<see cref="Sys5KnownRamMaps"/>), which is
/// looked up by the program's SHA-1. A known entry may also turn on DIP 1 bits so that the
/// program takes GBP 1 coins. Every choice is reported in the profile's provenance.
/// </summary>
public static class Sys5ProfileGenerator
{
    public const int DefaultStartInput = 0x10;  // a plain start button

    /// <summary>
    /// The .gam lines are read in order, so for DIP 1, DIP 2 and SetPercent the last matching line
    /// wins. REEL takes the largest count over all its lines.
    /// </summary>
    public static Sys5Profile Generate(byte[] programImage, string? gamText,
        IReadOnlyList<FmlReelOptoProfile>? reelOptos = null, Sys5SoundChip? soundChip = default)
    {
        ArgumentNullException.ThrowIfNull(programImage);
        var notes = new List<string>();
        // Zero means no REEL line gave a positive count. A negative or unparsable count leaves it
        // at zero, which falls back to four reels.
        var reels = 0;
        var dip1 = 0;
        var dip2 = 0;
        int? setPercent = null;

        if (gamText != null)
        {
            var gam = GamFile.Parse(gamText);
            foreach (var (key, value) in gam.Lines)
            {
                var parts = value.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // A key with an empty value is skipped, as if the line were absent.
                if (parts.Length == 0) continue;
                switch (key)
                {
                    case "REEL":
                        if (int.TryParse(parts[0], System.Globalization.NumberStyles.Integer,
                                System.Globalization.CultureInfo.InvariantCulture, out var count))
                            reels = Math.Max(reels, count);
                        break;
                    // A DIP line needs a bank number and a bit string. A line for any other bank
                    // is ignored.
                    case "DIP" when parts.Length >= 2 && parts[0] == "1":
                        dip1 = ParseDip(parts[1]);
                        break;
                    case "DIP" when parts.Length >= 2 && parts[0] == "2":
                        dip2 = ParseDip(parts[1]);
                        break;
                    case "SetPercent":
                        if (int.TryParse(parts[0], System.Globalization.NumberStyles.Integer,
                                System.Globalization.CultureInfo.InvariantCulture, out var percent))
                            setPercent = percent;
                        break;
                }
            }
        }

        if (reels == 0)
        {
            reels = 4;
            notes.Add("no REEL lines in the .gam: four reels");
        }
        else
        {
            // Counts above eight are capped, so REEL 12 gives eight reels.
            reels = Math.Min(reels, 8);
            notes.Add($"{reels} reels from the .gam's REEL lines");
        }
        notes.Add(
            $"DIP 1 ${dip1:X2} and DIP 2 ${dip2:X2} from the .gam");
        if (reelOptos is { Count: > 0 })
            notes.Add("reel optos from the layout: " +
                      Describe(reelOptos.Where(o => o.Reel < reels)));
        if (soundChip == Sys5SoundChip.Saa1099)
            notes.Add("SAA1099 sound: the layout's section 38 is 0 (sys5.md, \"Sound chip\")");

        var sha1 = Sys5Profile.Sha1(programImage);
        var known = Sys5KnownRamMaps.Find(sha1);
        notes.Add(known == null
            ? "no autoplay map known for this ROM"
            : $"autoplay map: {known.Name} (sys5.md)");
        // The note is only added when the known bits change DIP 1. If the .gam already has them
        // all on, nothing is reported.
        if (known is { Dip1On: not 0 } && ((dip1 | known.Dip1On) != dip1))
        {
            dip1 |= known.Dip1On;
            notes.Add($"DIP 1 ${known.Dip1On:X2} turned on so the program takes GBP 1 coins " +
                $"(sys5.md)");
        }

        return new Sys5Profile
        {
            ProgramRomSha1 = sha1,
            Reels = reels,
            Dip1 = dip1,
            Dip2 = dip2,
            ReelOptos = reelOptos is { Count: > 0 }
                ? reelOptos.Where(o => o.Reel < reels).ToArray() : null,
            Switches = known?.Switches,
            ExtensionPort = known?.ExtensionPort ?? 255,
            StartInput = known?.Autoplay.Start ?? DefaultStartInput,
            SoundChip = soundChip == Sys5SoundChip.Saa1099 ? "saa1099" : null,
            Autoplay = known?.Autoplay,
            SetPercent = setPercent,
            Provenance = string.Join("; ", notes),
        };
    }

    /// <summary>The reel-opto definitions as the console reports them.</summary>
    public static string Describe(IEnumerable<FmlReelOptoProfile> optos) => string.Join(", ",
        optos.Select(o => string.Create(System.Globalization.CultureInfo.InvariantCulture,
            $"reel {o.Reel} type {o.OptoType} ({o.IndexStart}, {o.IndexEnd}){(o.Inverted ? " inverted" : string.Empty)} {o.Steps} steps")));

    /// <param name="bits">Printable LSB-first status text, e.g. <c>"00100001"</c>.</param>
    private static int ParseDip(string bits)
    {
        var dip = 0;
        // The first character is bit 0. For example, "00100001" sets bits 2 and 7, giving $84.
        // Characters after the eighth are ignored, and anything other than '1' counts as off.
        for (var i = 0; i < bits.Length && i < 8; i++)
            if (bits[i] == '1') dip |= 1 << i;
        return dip;
    }
}
