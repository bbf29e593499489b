namespace Sellaren.WinUI.Rendering;

using Sellaren.Cabinet;

/// <summary>The settings' frame-rate choice, as its stored word.</summary>
internal static class FrameRateChoice
{
    /// <summary>The slowest machine rate a limited choice is meant to leave.</summary>
    public const double MinimumLimitRateHz = 20d;

    /// <summary>The divider a limited frame rate starts from, since a divider of one is a full frame rate.</summary>
    public const int SmallestLimitDivider = 2;

    /// <summary>The name the settings store gives the mode.</summary>
    public const string AutomaticName = "automatic";

    /// <summary>The name the settings store gives the mode.</summary>
    public const string FullName = "full";

    /// <summary>The name the settings store gives the mode.</summary>
    public const string LimitName = "limit";

    /// <summary>How far below the minimum rate a choice may still fall and be offered.</summary>
    private const double RateTolerance = 0.5;

    /// <summary>The number of dividers offered while the display's rate is unknown.</summary>
    private const int UnmeasuredChoices = 3;

    /// <summary>Converts the word the settings store to its choice, falling back to automatic.</summary>
    /// <param name="name">The stored word, or anything else.</param>
    /// <returns>The choice it names, or <see cref="FrameRateMode.Automatic"/>.</returns>
    public static FrameRateMode Parse(string? name)
    {
        // Trimming and invariant lowercasing accept " FULL "; null, empty and unknown words,
        // "automatic" included, fall to the default arm.
        return name?.Trim().ToLowerInvariant() switch
        {
            FullName => FrameRateMode.Full,
            LimitName => FrameRateMode.Limit,
            _ => FrameRateMode.Automatic,
        };
    }

    /// <summary>Converts a choice to the word the settings store.</summary>
    /// <param name="mode">The choice.</param>
    /// <returns>The word, never empty.</returns>
    public static string Name(FrameRateMode mode)
    {
        // Undefined enum values also map to automatic, so Parse(Name(mode)) returns mode for the
        // three named modes.
        return mode switch
        {
            FrameRateMode.Full => FullName,
            FrameRateMode.Limit => LimitName,
            _ => AutomaticName,
        };
    }

    /// <summary>Holds a divider to at least the smallest limited divider.</summary>
    /// <param name="divider">The stored divider.</param>
    /// <returns>At least <see cref="SmallestLimitDivider"/>.</returns>
    public static int NormaliseDivider(int divider)
    {
        // Zero, negative and one all become 2.
        return Math.Max(SmallestLimitDivider, divider);
    }

    /// <summary>The largest divider a display can support and still play, given its refresh.</summary>
    /// <param name="displayRateHz">The display's measured rate, or <c>0</c> while unknown.</param>
    /// <returns>At least one.</returns>
    public static int LargestDivider(double displayRateHz)
    {
        // Dividing by 19.5 rather than 20 keeps near-multiples: 59.94 Hz gives floor(3.07) = 3,
        // about 19.98 per second, where 20 would give 2. A rate of 0 or below returns 1.
        return Math.Max(1, (int)Math.Floor(displayRateHz / (MinimumLimitRateHz - RateTolerance)));
    }

    /// <summary>Holds a divider to a normalised value that the display's rate still supports.</summary>
    /// <param name="divider">The stored divider.</param>
    /// <param name="displayRateHz">The display's measured rate, or <c>0</c> while unknown.</param>
    /// <returns>The normalised divider, capped at <see cref="LargestDivider"/> while the rate is known.</returns>
    public static int EffectiveDivider(int divider, double displayRateHz)
    {
        int normalised = NormaliseDivider(divider);
        if (displayRateHz <= 0)
        {
            return normalised;
        }

        // Below 39 Hz the largest divider is 1, so the result can fall under SmallestLimitDivider.
        return Math.Min(normalised, LargestDivider(displayRateHz));
    }

    /// <summary>The choices the menu offers limited mode, given a display's rate.</summary>
    /// <param name="displayRateHz">The display's measured rate, or <c>0</c> while unknown.</param>
    /// <returns>The dividers, with the resulting machine rate where the display's rate is known.</returns>
    public static IReadOnlyList<FrameRateLimitChoice> LimitChoices(double displayRateHz)
    {
        var choices = new List<FrameRateLimitChoice>();
        if (displayRateHz <= 0)
        {
            // With no rate to check against, the menu offers dividers 2, 3 and 4 without a
            // per-second figure.
            for (int n = SmallestLimitDivider; n < SmallestLimitDivider + UnmeasuredChoices; n++)
            {
                choices.Add(new FrameRateLimitChoice(n, "Every " + Ordinal(n) + " refresh"));
            }

            return choices;
        }

        int largest = LargestDivider(displayRateHz);
        // Under 39 Hz the largest divider is 1 and the list stays empty; at 144 Hz it runs 2
        // through 7, the last shown as 21 per second.
        for (int n = SmallestLimitDivider; n <= largest; n++)
        {
            // Math.Round sends halves to the even neighbour, so 165 Hz at divider 2 shows 82, not
            // 83; the invariant culture keeps the digits the same everywhere.
            string rate = Math.Round(displayRateHz / n)
                .ToString("F0", System.Globalization.CultureInfo.InvariantCulture);
            choices.Add(new FrameRateLimitChoice(n, rate + " per second (every " + Ordinal(n) + " refresh)"));
        }

        return choices;
    }

    /// <summary>The name a whole number takes as an ordinal, such as "3rd" and "12th".</summary>
    /// <param name="number">A positive number.</param>
    /// <returns>The number with its suffix.</returns>
    public static string Ordinal(int number)
    {
        // Last two digits 11, 12 and 13 take "th", giving "112th" while 2 gives "2nd".
        int tens = number % 100;
        string suffix;
        if (tens is 11 or 12 or 13)
        {
            suffix = "th";
        }
        else
        {
            suffix = (number % 10) switch
            {
                1 => "st",
                2 => "nd",
                3 => "rd",
                _ => "th",
            };
        }

        return number.ToString(System.Globalization.CultureInfo.InvariantCulture) + suffix;
    }
}

/// <summary>One choice the frame-rate menu offers, its divider and what it means.</summary>
/// <param name="Divider">The number of refreshes one machine frame waits for.</param>
/// <param name="Label">The choice as the menu shows it.</param>
internal readonly record struct FrameRateLimitChoice(int Divider, string Label);
