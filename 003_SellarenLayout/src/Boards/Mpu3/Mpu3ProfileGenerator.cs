using Sellaren.Core.Boards.Mpu3;

namespace Sellaren.Layout.Boards.Mpu3;

/// <summary>
/// Builds a <see cref="Mpu3Profile"/> from a set's program ROMs and, when the set has one, its <c>.gam</c> text. The layout's own settings (aux port,
/// characteriser address, meter sense input) are taken where they are given.
/// </summary>
/// <remarks>
/// Where no aux port is given, IC4's port A drives LED digits, MFME's default <c>MPU3_AUX</c> 0.
/// </remarks>
public static class Mpu3ProfileGenerator
{
    /// <summary>
    /// The generated <see cref="Mpu3Profile"/>, with a note of how each part of it was worked out.
    /// </summary>
    /// <param name="gam">The set's <c>.gam</c> text, or <see langword="null"/> where the set travels without one.</param>
    /// <param name="characteriserAddress">
    /// The layout's characteriser address, or <see langword="null"/> to look it up from the known ROM maps.
    /// </param>
    public static Mpu3Profile Generate(
        IReadOnlyList<byte[]> programRoms,
        string? gam,
        int? auxPort = null,
        int? characteriserAddress = null,
        int? meterSenseInput = null)
    {
        ArgumentNullException.ThrowIfNull(programRoms);
        List<string> notes = [];

        int maxReel = 0;
        int dip1 = 0, dip2 = 0;
        int? setPercent = null;
        if (gam is not null)
        {
            foreach (var line in gam.Split('\n'))
            {
                var parts = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // Blank lines and lines holding only a key are skipped.
                if (parts.Length < 2) continue;
                switch (parts[0])
                {
                    // Later DIP lines overwrite earlier ones, but REEL keeps the highest number
                    // seen. Trimming each line also drops the '\r' of CRLF text.
                    case "REEL" when int.TryParse(parts[1], System.Globalization.CultureInfo.InvariantCulture, out int r):
                        maxReel = Math.Max(maxReel, r); break;
                    case "DIP" when parts.Length >= 3 && parts[1] == "1": dip1 = ParseDip(parts[2]); break;
                    case "DIP" when parts.Length >= 3 && parts[1] == "2": dip2 = ParseDip(parts[2]); break;
                    case "SetPercent" when int.TryParse(parts[1], System.Globalization.CultureInfo.InvariantCulture, out int s):
                        setPercent = s; break;
                }
            }
        }

        int reels;
        // This stays 0 when no REEL line has a positive number, including a set whose only line is
        // "REEL 0".
        if (maxReel == 0)
        {
            reels = 4;
            notes.Add("no REEL lines in the .gam: all four reel drives fitted");
        }
        else
        {
            // A REEL number above 4 is capped, so "REEL 6" still gives four reels.
            reels = Math.Min(maxReel, 4);
            notes.Add($"{reels} reels from the .gam's REEL lines");
        }

        if (gam is not null)
            notes.Add("DIL switches from the .gam's DIP 1 and DIP 2 (MFME encoding, switch 1 first), read on strobes 4 to 7 as MFME folds them");

        var port = Mpu3AuxPort.None;
        // A port value outside the enum is treated as not given, so it falls back to None.
        if (auxPort is int p && Enum.IsDefined(typeof(Mpu3AuxPort), p))
        {
            port = (Mpu3AuxPort)p;
            notes.Add(FormattableString.Invariant($"IC4 port A drives {Describe(port)}, from the layout's MPU3_AUX ({p})"));
        }
        else
            notes.Add("IC4 port A drives LED digits (MFME's default MPU3_AUX 0; no layout read)");

        // The meter sense input is kept only with the meters port, here and in the profile.
        if (port == Mpu3AuxPort.Meters && meterSenseInput is int ms)
            notes.Add(FormattableString.Invariant($"the meters' current sense closes input {ms}, from the layout's MeterSense"));

        var sha = Mpu3Profile.Sha1(programRoms);
        string? char6809 = null;
        // An address of zero or less counts as not given. A given one is written as four hex
        // digits, so 14336 becomes "3800".
        if (characteriserAddress is int at && at > 0)
        {
            char6809 = at.ToString("X4", System.Globalization.CultureInfo.InvariantCulture);
            notes.Add($"characteriser at ${char6809}, from the layout's CharAddr");
        }
        else if (Mpu3KnownRamMaps.FindCharacteriser(sha, out string? map) is string known)
        {
            char6809 = known;
            notes.Add($"characteriser at ${char6809}, as MAME fits it to {map}");
        }
        else
        {
            notes.Add("no characteriser (none in the layout, none in MAME for this ROM)");
        }

        var entry = Mpu3KnownRamMaps.Find(sha);
        notes.Add(entry is null
            ? "no autoplay map known for this ROM"
            : "autoplay map: " + entry.Name + " (mpu3.md, Autoplay)");

        // File lengths are recorded only for sets split over more than one file.
        return new Mpu3Profile
        {
            ProgramRomSha1 = sha,
            ProgramFileLengths = programRoms.Count > 1 ? [.. programRoms.Select(f => f.Length)] : null,
            Reels = reels,
            AuxPort = port,
            CharacteriserAddress = char6809,
            Dip1 = dip1,
            Dip2 = dip2,
            Switches = entry?.Switches ?? "00 00 00 00 00 00",
            CoinInputs = entry?.CoinInputs,
            MeterSenseInput = port == Mpu3AuxPort.Meters ? meterSenseInput : null,
            StartInput = entry?.Autoplay.Start ?? -1,
            Autoplay = entry?.Autoplay,
            SetPercent = setPercent,
            Provenance = string.Join("; ", notes),
        };
    }

    private static string Describe(Mpu3AuxPort aux) => aux switch
    {
        Mpu3AuxPort.Meters => "six meters",
        Mpu3AuxPort.Lamps => "LED digits in BWB's segment order",
        _ => "LED digits",
    };

    private static int ParseDip(string bits)
    {
        int v = 0;
        // The first character is switch 1, in bit 0, and only the first eight characters count.
        // Anything other than '1' leaves its bit clear, so "10000001" gives 129 and "1100" gives
        // 3.
        for (int b = 0; b < bits.Length && b < 8; b++)
            if (bits[b] == '1') v |= 1 << b;
        return v;
    }
}
