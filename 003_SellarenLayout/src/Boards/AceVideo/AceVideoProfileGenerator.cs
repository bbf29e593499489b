using System.Runtime.CompilerServices;
using System.Security.Cryptography;

namespace Sellaren.Layout.Boards.AceVideo;

/// <summary>
/// Builds a configuration profile for an ACE Video board.
/// </summary>
public static class AceVideoProfileGenerator
{
    /// <summary>
    /// The switch presets a profile gets when no known set supplies its own.
    /// </summary>
    public const string DefaultSwitches = "00 08 08 08 0A 00 00 02";

    /// <summary>
    /// Assembles a 16 KB image from the program ROM chips and the graphics ROM
    /// chips, 8 KB of each.
    /// </summary>
    public static byte[] Image(IReadOnlyList<byte[]> program, IReadOnlyList<byte[]> graphics)
    {
        ArgumentNullException.ThrowIfNull(program);
        ArgumentNullException.ThrowIfNull(graphics);

        // Chips are joined in list order, so that order fixes the byte layout. Each side may be
        // split over any number of chips if it totals exactly 8192 bytes.
        var p = program.SelectMany(x => x).ToArray();
        var g = graphics.SelectMany(x => x).ToArray();
        const int half = 8192;
        if (p.Length != half || g.Length != half)
        {
            throw new InvalidDataException(
                $"An ACE Video set has 8 KB of program ROM and 8 KB of graphics ROM; this one has {p.Length} and {g.Length} bytes.");
        }

        // Program bytes come first; SplitImage and the profile hash depend on this order.
        return [.. p, .. g];
    }

    /// <summary>
    /// Splits a 16 KB image back into the program and graphics ROM bytes,
    /// the inverse of <see cref="Image"/>.
    /// </summary>
    public static (byte[] Program, byte[] Graphics) SplitImage(byte[] image)
    {
        ArgumentNullException.ThrowIfNull(image);
        if (image.Length != 16384)
        {
            throw new InvalidDataException(
                $"An ACE Video ROM image is 16 KB (8 KB program, 8 KB graphics), not {image.Length} bytes.");
        }

        return (image[..8192], image[8192..]);
    }

    /// <summary>
    /// Generates what can be generated without knowing the game, and says so
    /// about the rest.
    /// </summary>
    public static AceVideoProfile Generate(byte[] image, string? gam)
    {
        ArgumentNullException.ThrowIfNull(image);

        // The result is discarded; the call is only there to throw on a wrong size before hashing.
        SplitImage(image); // validates the ROM size

        var notes = new List<string>
        {
            "switch presets are MAME's Sidewinder DIP defaults (74%, clear credits on reset)",
        };

        int? setPercent = null;
        string? dipNote = null;
        if (gam is not null)
        {
            // Splitting on '\n' leaves a trailing '\r' on CRLF lines; the Trim below removes it.
            foreach (var line in gam.Split('\n'))
            {
                // Fields are split on spaces only, so a tab between them yields one token and the
                // line is skipped.
                var tokens = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (tokens.Length < 2)
                {
                    continue;
                }

                // Keys are case-sensitive. A later SetPercent line overrides an earlier one, and
                // an unparseable value keeps the previous one.
                if (tokens[0] == "SetPercent" &&
                    int.TryParse(tokens[1], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var pct))
                {
                    setPercent = pct;
                }
                else if (tokens[0] == "DIP" && tokens.Length >= 3)
                {
                    // DIP lines are kept in file order, joined as "DIP a b, DIP c d"; tokens after
                    // the third are ignored.
                    dipNote = (dipNote is null ? "" : dipNote + ", ") + $"DIP {tokens[1]} {tokens[2]}";
                }
            }
        }

        if (dipNote is not null)
        {
            // Recorded in the notes only; the switch presets are not changed by the .gam.
            notes.Add($"the .gam's {dipNote} not applied: MFME's mapping of its DIL banks onto this board's inputs is not known");
        }

        var gameSha1 = AceVideoProfile.Sha1(image);
        var known = AceVideoKnownRamMaps.Find(gameSha1);
        notes.Add(known is null
            ? "no autoplay map known for this ROM"
            : $"autoplay map: {known.Name} (acevideo.md, Autoplay)");

        // A known set's own switches win, else DefaultSwitches. All notes end up in Provenance,
        // separated by "; ".
        return new AceVideoProfile
        {
            ProgramRomSha1 = gameSha1,
            Switches = known?.Switches ?? DefaultSwitches,
            StartInput = known?.Autoplay.Start ?? AceVideoKnownRamMaps.StartInput,
            Autoplay = known?.Autoplay,
            SetPercent = setPercent,
            Provenance = string.Join("; ", notes),
        };
    }
}
