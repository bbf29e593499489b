namespace Sellaren.Layout.ReelSymbols;

/// <summary>Reel numbers, spelled as people would speak them.</summary>
internal static class ReelRanges
{
    /// <summary>The zero-based reels written the way one says them, as one-based numbers with consecutive reels joined into ranges.
    /// <paramref name="zeroBasedReels"/> are zero-based reel indices; duplicates are ignored.</summary>
    public static string Describe(IReadOnlyCollection<int> zeroBasedReels)
    {
        ArgumentNullException.ThrowIfNull(zeroBasedReels);

        var reels = zeroBasedReels.Distinct().Order().Select(reel => reel + 1).ToArray();
        if (reels.Length == 0) return "no reels";

        // Zero-based {0,1,2,4,6,7} gives the runs "1-3", "5", "7-8" and reads "reels 1-3, 5, 7-8".
        var runs = new List<string>();
        var start = 0;
        for (var index = 0; index < reels.Length; index++)
        {
            // A run grows while the next number is one higher; the last element always closes its
            // run.
            if (index + 1 < reels.Length && reels[index + 1] == reels[index] + 1) continue;
            runs.Add(reels[start] == reels[index] ? $"{reels[index]}" : $"{reels[start]}-{reels[index]}");
            start = index + 1;
        }

        // A single reel reads in the singular; a range or a list in the plural.
        return runs is [{ } single] && !single.Contains('-') ? $"reel {single}" : "reels " + string.Join(", ", runs);
    }
}
