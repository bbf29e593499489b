using System.Globalization;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.Igts2000;

/// <summary>
/// Works a profile out from a program set: the reel count and resting positions from the
/// .gam's REEL lines, the switches closed at power-on from the layout's controls, and a
/// quarter on the coin input. Where each value came from is kept in the provenance.
/// </summary>
public static class Igts2000ProfileGenerator
{
    /// <summary>A profile for these ROMs, from the <paramref name="gam">.gam</paramref> text
    /// (its "REEL n position" lines give the reel count and the resting positions) and the
    /// <paramref name="controls"></paramref> the layout saved: each one that is closed at
    /// power-on, and is not a coin, closes its input in the profile's switches.</summary>
    public static Igts2000Profile Generate(
        Igts2000Roms roms, string? gam, IEnumerable<ButtonElement>? controls)
    {
        // A null gam reads as a single empty line, so no reels are found and the three-reel
        // fallback applies.
        ArgumentNullException.ThrowIfNull(roms);
        var provenance = new List<string>();

        // Each reel as the game's own "REEL n position" lines have it: how many reels
        // there are, and where each last rested.
        int reels = 0;
        var positions = new SortedDictionary<int, int>();
        // Each line is trimmed before it is split, so Windows line endings and stray spaces do not
        // stop a REEL line from matching.
        foreach (var line in (gam ?? string.Empty).Split('\n'))
        {
            var words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Only reels 1 to 5 count; a REEL line with another number is ignored entirely.
            if (words.Length >= 2 && words[0] == "REEL"
                && int.TryParse(words[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var number)
                && number is >= 1 and <= 5)
            {
                // The reel count is the highest reel number seen, not how many lines there are: a
                // lone "REEL 4 10" gives four reels.
                reels = Math.Max(reels, number);
                if (words.Length >= 3 && int.TryParse(words[2], NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out var position)
                    && position >= 0)
                {
                    // The key is zero-based, and a later line for the same reel overwrites an
                    // earlier one.
                    positions[number - 1] = position;
                }
            }
        }

        if (reels == 0)
        {
            reels = 3;
            provenance.Add("no REEL lines for slots 1-5 in the .gam: three reels fitted");
        }
        else
        {
            provenance.Add($"{reels} reels from the .gam's REEL lines");
        }

        // Reels with no saved position get 0. For example, "REEL 1 5" and "REEL 3 9" give [5, 0,
        // 9].
        int[]? reelPositions = positions.Count == 0
            ? null
            : Enumerable.Range(0, reels).Select(i => positions.GetValueOrDefault(i)).ToArray();
        if (reelPositions is not null)
        {
            provenance.Add("saved reel positions "
                + string.Join(", ", reelPositions.Select(p => p.ToString(CultureInfo.InvariantCulture)))
                + " from the .gam, used with the saved battery RAM");
        }

        // 15 bytes hold 120 bits, which matches the input bound below. Input n is bit n&7 of byte
        // n>>3.
        var switches = new byte[15];
        var closed = new List<int>();
        foreach (var element in controls ?? [])
        {
            var closedIsOn = element.Toggle && element.ClosedAtPowerOn;
            // A control counts as closed when its toggle state differs from Inverted. A plain
            // button that is not inverted is skipped; an inverted one is closed.
            if (closedIsOn == element.Inverted)
            {
                continue;
            }

            // NumberStyles.None rejects signs and spaces. Input 112 is the coin input, so it is
            // never held closed.
            if (element.Coin is null && element.CoinPence is null
                && int.TryParse(element.Input, NumberStyles.None, CultureInfo.InvariantCulture, out var input)
                && input is >= 0 and < 120
                && input != 112)
            {
                // Input 70 sets bit 6 of byte 8.
                switches[input >> 3] |= (byte)(1 << (input & 7));
                closed.Add(input);
            }
        }

        if (closed.Count > 0)
        {
            // Several controls may share one input; setting its bit twice does no harm, and
            // Distinct keeps the list free of repeats.
            provenance.Add("switches "
                + string.Join(", ", closed.Distinct().Order().Select(i => i.ToString(CultureInfo.InvariantCulture)))
                + " closed at power-on, as the layout saves them");
        }

        provenance.Add("coin: a quarter on input 112 (MFME's coin sequence)");

        return new Igts2000Profile
        {
            BootRomSha1 = Igts2000Profile.Sha1(roms.Boot),
            GameRomSha1 = Igts2000Profile.Sha1(roms.Game),
            VsRomSha1 = roms.Vs is null ? null : Igts2000Profile.Sha1(roms.Vs),
            VfdRomSha1 = roms.Vfd is null ? null : Igts2000Profile.Sha1(roms.Vfd),
            VfdRomLength = roms.Vfd?.Length ?? 0,
            Reels = reels,
            ReelPositions = reelPositions,
            Switches = closed.Count == 0 ? null : string.Join(" ", switches.Select(b => b.ToString("X2", CultureInfo.InvariantCulture))),
            CoinPence = 25,
            Provenance = string.Join("; ", provenance)
        };
    }
}
