namespace Sellaren.Layout.Import;

using System.Globalization;
using Sellaren.Core.Reels;

/// <summary>Naming and phasing of a layout's own reel strip pictures.</summary>
public static class ReelStripTheme
{
    /// <summary>Half-step positions per turn of a reel.</summary>
    public const int HalfStepsPerTurn = 96;

    /// <summary>The first stop code.</summary>
    public const int KeyBase = 10000;

    /// <summary>Stop codes reserved for each reel.</summary>
    public const int KeysPerReel = 100;

    /// <summary>The <c>ThemeImages</c> key of one own stop of one reel.</summary>
    public static int ThemeKey(int reel, int stop) => KeyBase + (reel * KeysPerReel) + stop;

    /// <summary>
    /// The file name of one own stop picture.
    /// </summary>
    /// <returns>
    /// <c>reel1-stop00.png</c> and so on, stops zero-padded to two digits.
    /// Reel numbers in the name are one-based.
    /// </returns>
    public static string StopFileName(int reel, int stop)
        => string.Create(
            CultureInfo.InvariantCulture,
            $"reel{reel + 1}-stop{stop:D2}.png");

    /// <summary>How many stops a reel was given, counted up from its own first.</summary>
    /// <returns>The first shortfall: a theme that skips a stop has nothing above it.</returns>
    public static int StopsFor(IReadOnlyDictionary<int, string> theme, int reel)
    {
        ArgumentNullException.ThrowIfNull(theme);

        var stop = 0;

        // Capped at KeysPerReel because ThemeKey(reel, 100) equals ThemeKey(reel + 1, 0). Counting
        // stops at the first gap, so keys for stops 0, 1 and 3 give 2.
        while (stop < KeysPerReel && theme.ContainsKey(ThemeKey(reel, stop)))
        {
            stop++;
        }

        return stop;
    }

    /// <summary>The reel's own band codes, in firing order.</summary>
    /// <remarks>
    /// Position <c>i</c> carries the code of stop <c>(stops - i) % stops</c>.
    /// </remarks>
    public static int[] BandCodes(int reel, int stops)
    {
        var codes = new int[stops];

        for (var i = 0; i < stops; i++)
        {
            // For 4 stops this gives stops 0, 3, 2, 1: stop 0 fires first, then the rest descend.
            // With 0 stops the loop never runs, so the modulo never divides by zero.
            codes[i] = ThemeKey(reel, (stops - i) % stops);
        }

        return codes;
    }

    /// <summary>Reel bands for one reel on its own, every other one blank.</summary>
    public static ReelBands? BandsFor(
        IReadOnlyDictionary<int, string> theme,
        int reelCount,
        int reel)
        => BandsFor(theme, reelCount, reel, stepsPerTurn: HalfStepsPerTurn);

    /// <summary>
    /// <see cref="BandsFor(IReadOnlyDictionary{int,string},int,int)"/> at its
    /// general form, on any number of steps per turn.
    /// </summary>
    public static ReelBands? BandsFor(
        IReadOnlyDictionary<int, string> theme,
        int reelCount,
        int reel,
        int stepsPerTurn)
        => Band(BandCodes(reel, StopsFor(theme, reel)), reelCount, reel, stepsPerTurn);

    /// <summary>Reel bands for a reel, given the stops it should land on, in firing order.</summary>
    /// <returns>
    /// Null when there are no stops, or more stops than steps per turn.
    /// </returns>
    public static ReelBands? Band(IReadOnlyList<int> own, int reelCount, int reel, int stepsPerTurn)
    {
        ArgumentNullException.ThrowIfNull(own);

        var stops = own.Count;

        // Zero stops have nothing to band. More stops than steps would leave a pitch under one
        // step. Because stops is at least 1 past this check, stepsPerTurn is positive and
        // StepsPerStop cannot throw below.
        if (stops == 0 || stepsPerTurn < stops)
        {
            return null;
        }

        // At least three reels, and always enough to include this reel. For reelCount 2 and reel 4
        // that is 5 lists.
        var codes = new List<IReadOnlyList<int>>(Math.Max(3, Math.Max(reelCount, reel + 1)));

        for (var other = 0; other < Math.Max(3, Math.Max(reelCount, reel + 1)); other++)
        {
            // Every other reel gets as many zero codes as this one has stops.
            codes.Add(other == reel ? own : new int[stops]);
        }

        // A stop count that does not divide the turn falls back to the
        // rounded pitch on the given number of steps.
        if (StepsPerStop(stops, stepsPerTurn) <= 0)
        {
            // For 7 stops on 96 steps the pitch is 13.71, which rounds to 14. Math.Round rounds a
            // midpoint to even, so 12.5 gives 12.
            return ReelBands.FromCodes(
                codes,
                (int)Math.Round(Pitch(stops, stepsPerTurn)),
                stepsPerTurn);
        }

        return ReelBands.FromCodes(codes, StepsPerStop(stops, stepsPerTurn));
    }

    /// <summary>The half-step pitch a stop count needs on the <see cref="HalfStepsPerTurn"/> grid.</summary>
    /// <returns>
    /// Zero when the count does not divide the grid evenly.
    /// </returns>
    public static int StepsPerStop(int stops) => StepsPerStop(stops, HalfStepsPerTurn);

    /// <summary>
    /// <see cref="StepsPerStop(int)"/> on any settlement grid.
    /// </summary>
    /// <returns>
    /// Zero when the count does not tile the grid evenly, or when the stop
    /// count is not positive at all.
    /// </returns>
    public static int StepsPerStop(int stops, int stepsPerTurn)
    {
        // A non-positive turn throws here, while Pitch returns zero for it.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(stepsPerTurn);

        // Stops are checked first so that the modulo never divides by zero. For 96 steps, 7 stops
        // give 0 and 8 stops give 12.
        if (stops <= 0 || stepsPerTurn % stops != 0)
        {
            return 0;
        }

        return stepsPerTurn / stops;
    }

    /// <summary>
    /// The real pitch of a stop count: steps per turn over stops.
    /// Zero when either is not positive.
    /// </summary>
    public static double Pitch(int stops, int stepsPerTurn)
    {
        if (stops <= 0 || stepsPerTurn <= 0)
        {
            return 0;
        }

        return (double)stepsPerTurn / stops;
    }

    /// <summary>
    /// The code of a reel's own stop, or null when the reel or stop is negative
    /// or the stop lies beyond <see cref="KeysPerReel"/>.
    /// </summary>
    public static int? StopKey(int reel, int stop)
    {
        // A stop of 100 or more would alias the next reel's keys.
        if (reel < 0 || stop < 0 || stop >= KeysPerReel)
        {
            return null;
        }

        return ThemeKey(reel, stop);
    }
}
