using System.Globalization;
using System.Linq;

using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.Sys80;

/// <summary>
/// Builds a <see cref="Sys80Profile"/> from a SYS80/S12A program binary and the layout
/// MFME ships for it. The output table and the reel optos are copied out of the .fml;
/// the coins, the payout triacs and the autoplay map are carried per known game
/// (<see cref="Sys80KnownGames"/>), and a ROM with neither falls back to MFME v2.1's
/// wiring, each assumption named in <see cref="Sys80Profile.Provenance"/>.
/// </summary>
public static class Sys80ProfileGenerator
{
    /// <summary>The layout's section of the output entries - 2 bytes of type / file number
    /// per entry.</summary>
    public const uint OutputTableSection = 156;

    /// <summary>
    /// The .gam, the sections, the optos and the closed switches may each be null. Provenance lists
    /// its entries in the order the steps run.
    /// </summary>
    public static Sys80Profile Generate(
        byte[] program,
        GamFile? gam,
        FmlSections? sections,
        IReadOnlyList<FmlReelOptoProfile>? reelOptos = null,
        IReadOnlyList<int>? closedSwitches = null)
    {
        ArgumentNullException.ThrowIfNull(program);
        var provenance = new List<string>();

        // Reels from the highest reel number in the .gam's REEL rows, capped at four;
        // three when there are none.
        int reels = gam is null ? 0 : gam.Values("REEL").Select((string v) => int.TryParse(v.Split(' ')[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int r) ? r : 0).DefaultIfEmpty(0).Max();
        // Zero means there were no REEL rows, or none began with a number. A highest reel number
        // of 6 gives 4 reels.
        reels = reels == 0 ? 3 : Math.Min(reels, 4);
        // A missing or non-integer SetPercent gives null.
        int? percent = int.TryParse(gam?.Value("SetPercent"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int value) ? value : null;
        provenance.Add(string.Create(CultureInfo.InvariantCulture, $"{reels} reels from the .gam's REEL lines"));

        // The .gam's reel positions ("REEL <n> <centi-step>", counted 1..).
        var positions = new Dictionary<int, int>();
        foreach (string line in gam?.Values("REEL") ?? [])
        {
            string[] fields = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Reel numbers outside 1..4 and lines without a second integer are skipped. A later
            // line for the same reel overwrites an earlier one.
            if (fields.Length >= 2 && int.TryParse(fields[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int number) && number is >= 1 and <= 4 && int.TryParse(fields[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int centiSteps))
            {
                // The .gam counts reels from 1, and the profile counts from 0.
                positions[number - 1] = centiSteps;
            }
        }
        if (positions.Count > 0)
        {
            provenance.Add("reel positions at power-on from the .gam's REEL lines");
        }

        string sha = Sys80Profile.Sha1(program);
        Sys80KnownGames.Entry? known = Sys80KnownGames.Find(sha);

        // The output table: the layout's section 156 when there is one, else the known
        // game's own copy for a ROM whose layout is not at hand, else none.
        string? outputsHex = null;
        byte[]? outputTable = sections?.Get(156U);
        // A section shorter than 2 bytes holds no entry and is treated as absent.
        if (outputTable is not null && outputTable.Length >= 2)
        {
            outputsHex = Convert.ToHexString(outputTable);
            provenance.Add(string.Create(CultureInfo.InvariantCulture, $"output table from the layout's section {OutputTableSection}"));
        }
        else if (known?.Outputs is { } hex)
        {
            outputsHex = hex;
            provenance.Add($"output table of {known.Name}, read from its layout's section {OutputTableSection}");
        }
        else
        {
            provenance.Add("no output table (no layout, or none in it): every output is a lamp and the reels use MFME v2.1's $00-$0F wiring");
        }

        // The reel optos: the layout's records when there are any, else the known
        // game's, restricted to the firmware's reel count.
        IReadOnlyList<FmlReelOptoProfile>? optoList = reelOptos is not null && reelOptos.Count > 0
            ? [.. reelOptos.Where((FmlReelOptoProfile o) => o.Reel < reels)]
            : known?.ReelOptos;
        // Non-empty layout optos win even when the reel filter removes every record, leaving an
        // empty list. The known game's optos are not filtered by reel count.
        if (reelOptos is not null && reelOptos.Count > 0)
        {
            provenance.Add("reel optos from the layout: " + string.Join(", ", optoList!.Select((FmlReelOptoProfile o) => o.Describe())));
        }
        else if (known?.ReelOptos is not null)
        {
            provenance.Add($"reel optos of {known.Name}, read from its layout's reel records");
        }

        // The switch presets: input 5 (the I/O board reset) always closed, plus the
        // inputs 4-31 the layout (or the known game) closes that are not coin inputs.
        provenance.Add("switch presets: input 5 (I/O board reset) closed");
        byte[] presets = Convert.FromHexString(Sys80Profile.DefaultSwitches);
        // Inputs below 4 and from 32 up are dropped, along with the known game's coin inputs and
        // bits already set, so input 5 is never reported twice. A non-null closedSwitches, even an
        // empty one, replaces the known game's list. Input 12 sets byte 1, bit 4 (0x10).
        int[] steady = [.. (closedSwitches ?? known?.ClosedSwitches ?? []).Where((int i) => i >= 4 && i < 32 && !(known?.Coins?.Any((c) => c.Input == i) ?? false)).Where((int i) => (presets[i >> 3] & (1 << (i & 7))) == 0)];
        foreach (int i in steady)
        {
            presets[i >> 3] |= (byte)(1 << (i & 7));
        }
        if (steady.Length != 0)
        {
            // Steady can be non-empty with closedSwitches null only when the known game supplied
            // the list, so known is set here.
            provenance.Add($"input{(steady.Length > 1 ? "s" : string.Empty)} {string.Join(", ", steady)} closed as the {(closedSwitches is null ? $"layout of {known!.Name}" : "layout")} saved {(steady.Length > 1 ? "them" : "it")}");
        }
        if (known is not null)
        {
            provenance.Add($"coins, payout triacs and autoplay map of {known.Name} (docs\\hardware\\sys80.md)");
        }

        var profile = new Sys80Profile
        {
            ProgramRomSha1 = sha,
            Outputs = outputsHex,
            Reels = reels,
            ReelOptos = optoList,
            ReelPositions = positions.Count == 0 ? null : [.. Enumerable.Range(0, reels).Select((int i) => positions.GetValueOrDefault(i))],
            Switches = Convert.ToHexString(presets),
            Coins = known?.Coins,
            PayoutTriacs = known?.PayoutTriacs,
            StartInput = known?.Autoplay?.Start ?? -1,
            Autoplay = known?.Autoplay,
            SetPercent = percent,
            Provenance = string.Join("; ", provenance),
        };
        return profile;
    }
}
