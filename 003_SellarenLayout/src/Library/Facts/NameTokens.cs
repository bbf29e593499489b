using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Sellaren.Layout.Library.Facts;

/// <summary>
/// Tokens that recur in game names. These are prizes after a pound sign, stakes
/// in pence, percentages, variant words and bracketed markings. The title is
/// what is left once they are stripped.
/// </summary>
static partial class NameTokens
{
    /// <summary>
    /// The highest pound figure in a name, as pence and as text. Figures marked
    /// as drift, and figures that do not come to a value, are skipped.
    /// </summary>
    public static (int Pence, string Label, bool Token)? Jackpot(string text)
    {
        (int Pence, string Label, bool Token)? best = null;

        foreach (Match m in Pound().Matches(text))
        {
            // A drift figure is never a candidate, even when it is the largest; a figure that
            // comes to zero pence is skipped too.
            if (m.Groups["drift"].Success || !TryPence(m, out int pence))
                continue;

            // Strictly greater, so of two equal figures the first one seen is kept.
            if (best is not { } b || pence > b.Pence)
            {
                bool token = m.Groups["t"].Success;

                // Commas are dropped from the text, so "£1,000 token" comes back as "£1000 token".
                string digits = m.Groups["n"].Value.Replace(",", "", StringComparison.Ordinal);
                string cents = m.Groups["d"].Success ? "." + m.Groups["d"].Value : "";

                best = (pence, $"£{digits}{cents}{(token ? " token" : "")}", token);
            }
        }

        return best;
    }

    /// <summary>
    /// The first stake in pence, from 1 to 200, that a name advertises.
    /// </summary>
    public static int? Stake(string text)
    {
        // A stake out of range is passed over, not stopped on, so "500p 20p" gives 20.
        foreach (Match m in StakeToken().Matches(text))
            if (int.TryParse(m.Groups["n"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out int p) && p is >= 1 and <= 200)
                return p;

        return default;
    }

    /// <summary>Name carries a Deluxe word (dx, wdx, pdx or deluxe).</summary>
    public static bool IsDx(string text) => DxWord().IsMatch(text);

    /// <summary>Name carries the word Classic.</summary>
    public static bool IsClassic(string text) => ClassicWord().IsMatch(text);

    /// <summary>Name carries the word Club.</summary>
    public static bool IsClub(string text) => ClubWord().IsMatch(text);

    /// <summary>
    /// A name pared down to its title. Brackets, pound figures, stakes,
    /// percentages, Deluxe words and resolutions are removed.
    /// </summary>
    public static string StripToTitle(string text)
    {
        // Brackets go first, so a figure inside them goes with them and never reaches the later
        // patterns.
        string t = Bracketed().Replace(text, " ");
        t = Pound().Replace(t, " ");
        // Same range as Stake, so a figure such as "500p" stays in the title.
        t = StakeToken().Replace(t, m =>
            int.TryParse(m.Groups["n"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out int p) && p is >= 1 and <= 200
                ? " "
                : m.Value);
        t = Percent().Replace(t, " ");
        t = DxWord().Replace(t, " ");
        t = Resolution().Replace(t, " ");

        return Tidy(t);
    }

    /// <summary>Collapses whitespace and dash runs, and trims separators and brackets from the ends.</summary>
    public static string Tidy(string text)
    {
        string t = Spaces().Replace(text, " ");
        // Only runs of two or more dashes are joined; a single dash stays as it is. "a -- b"
        // becomes "a - b".
        t = SeparatorRun().Replace(t, " - ");

        return t.Trim([' ', '-', '/', ',', '.', ':', ';', '&', '+', '_', '(', ')', '[', ']']);
    }

    /// <summary>The key a name is looked up under: its ASCII letters and digits, lower-cased.</summary>
    public static string Normalise(string text)
    {
        // Everything else, accented letters and £ included, is dropped: "Cash-Ex £5" gives
        // "cashex5". Empty text gives an empty key.
        var b = new StringBuilder(text.Length);

        foreach (char c in text)
            if (char.IsAsciiLetterOrDigit(c))
                b.Append(char.ToLowerInvariant(c));

        return b.ToString();
    }

    /// <summary>The key a title is looked up under, with variant words folded together.</summary>
    public static string TitleKey(string title) => Normalise(VariantWord().Replace(title, " "));

    /// <summary>
    /// A £ figure as whole pence. Returns false where the figure does not parse,
    /// exceeds 1,000,000 or comes to nothing.
    /// </summary>
    static bool TryPence(Match m, out int pence)
    {
        pence = 0;

        // NumberStyles.None admits digits only; a figure too long for a long fails here instead of
        // throwing.
        if (!long.TryParse(
                m.Groups["n"].Value.Replace(",", "", StringComparison.Ordinal),
                NumberStyles.None,
                CultureInfo.InvariantCulture,
                out long whole)
            || whole > 1_000_000)
            return false;

        int cents = m.Groups["d"].Success
            ? int.Parse(m.Groups["d"].Value, CultureInfo.InvariantCulture)
            : 0;

        // The 1,000,000 cap holds the result to at most 100,000,099 pence, inside int.
        pence = checked((int)(whole * 100) + cents);
        // "£0" and "£0.00" come to nothing and count as a failure.
        return pence > 0;
    }

    /// <summary>
    /// n takes comma-grouped thousands or a plain digit run; d is exactly two digits. A jp suffix
    /// is consumed but does not mark a token.
    /// </summary>
    [GeneratedRegex(@"£\s?(?<n>\d{1,3}(?:,\d{3})+|\d+)(?:\.(?<d>\d{2}))?(?:\s?(?<t>tk|token|t)\b|\s?jp\b)?(?<drift>\s?drift\b)?", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex Pound();

    /// <summary>
    /// The lookbehind stops the pence of a pound figure, as in "£1.50p", and the digits of a longer
    /// number from matching; a following "play" goes with the stake.
    /// </summary>
    [GeneratedRegex(@"(?<![\d.,£])(?<n>\d{1,3})\s?p\b(?:\s+play\b)?", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex StakeToken();

    /// <summary>
    /// Two digits, or a range such as "78/82%".
    /// </summary>
    [GeneratedRegex(@"\b\d{2}(?:/\d{2})?\s?%", RegexOptions.CultureInvariant)]
    private static partial Regex Percent();

    [GeneratedRegex(@"\b(dx|wdx|pdx|deluxe)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex DxWord();

    [GeneratedRegex(@"\b(dx|wdx|pdx|deluxe|classic|club)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex VariantWord();

    [GeneratedRegex(@"\bclassic\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex ClassicWord();

    [GeneratedRegex(@"\bclub\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex ClubWord();

    [GeneratedRegex(@"\b(1280|1440p?|1080p|4k)\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex Resolution();

    /// <summary>
    /// No nesting: a bracket ends at its first closing mark.
    /// </summary>
    [GeneratedRegex(@"\([^)]*\)|\[[^\]]*\]", RegexOptions.CultureInvariant)]
    private static partial Regex Bracketed();

    [GeneratedRegex(@"\s+")]
    private static partial Regex Spaces();

    [GeneratedRegex(@"\s*-\s*(?:-\s*)+")]
    private static partial Regex SeparatorRun();
}
