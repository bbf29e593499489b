using System;
using System.Globalization;

namespace Sellaren.Layout.Boards.Pyramid;

/// <summary>Builds a profile for a PHOENIX game set, from the program ROM and the set catalogue.</summary>
public static class PyramidProfileGenerator
{
    /// <summary>Generates the profile for <paramref name="program"/>, reading the reels from the set's catalogue text.</summary>
    public static PyramidProfile Generate(byte[] program, string? gamText)
    {
        ArgumentNullException.ThrowIfNull(program);

        var reels = 0;
        // A null catalogue is read as empty, so it has no REEL lines and takes the default below.
        foreach (var raw in (gamText ?? string.Empty).Split('\n'))
        {
            var tokens = raw.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Only lines shaped like "REEL 3" count; a line whose number does not parse is
            // skipped.
            if (tokens.Length >= 2 && tokens[0] == "REEL" && int.TryParse(tokens[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var number))
            {
                // The highest reel number wins, so REEL 1, REEL 2 and REEL 3 give 3.
                reels = Math.Max(reels, number);
            }
        }

        // No usable REEL line gives 4, and anything above 4 is cut to 4.
        reels = reels == 0 ? 4 : Math.Min(reels, 4);
        return new PyramidProfile
        {
            ProgramRomSha1 = PyramidProfile.Sha1(program),
            Reels = reels,
            Provenance = string.Create(CultureInfo.InvariantCulture, $"{reels} reels from the .gam's REEL lines; wiring from MAME's ecoinf3.cpp, the 10 ms interrupt on INT1 inferred"),
        };
    }
}
