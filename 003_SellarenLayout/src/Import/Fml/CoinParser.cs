/*
 * Turns a button legend into pence. A pound amount such as "£2.50" is tried first, and only when
 * none parses does it look for a pence token such as "20p". A legend that names no positive amount
 * gives null.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace Sellaren.Layout.Import.Fml;

/// <summary>Reads the money a coin or note button's legend names: "£1", "£2.50", "20p", "50P".</summary>
public static partial class CoinParser
{
    /// <summary>The legend's amount in pence, or null when it names none.</summary>
    public static int? Pence(string? legend)
    {
        if (string.IsNullOrWhiteSpace(legend))
        {
            return null;
        }

        if (Pounds().Match(legend) is { Success: true } pounds
            && decimal.TryParse(pounds.Groups["n"].Value, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var amount)
            && amount is > 0 and <= 100_000)
        {
            // At most two decimals reach here, so "£2.50" gives exactly 250 and "£1" gives 100.
            return (int)Math.Round(amount * 100);
        }

        return PenceToken().Match(legend) is { Success: true } pence
            && int.TryParse(pence.Groups["n"].Value, NumberStyles.None, CultureInfo.InvariantCulture, out var value) && value > 0
            ? value
            : null;
    }

    [GeneratedRegex(@"£\s?(?<n>\d+(?:\.\d{1,2})?)", RegexOptions.CultureInvariant)]
    private static partial Regex Pounds();

    /// <summary>
    /// The lookbehind skips digits that follow a digit or a point, so the "50" in "2.50p" is not
    /// read as 50p.
    /// </summary>
    [GeneratedRegex(@"(?<![\d.])(?<n>\d{1,4})\s?p\b", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex PenceToken();
}
