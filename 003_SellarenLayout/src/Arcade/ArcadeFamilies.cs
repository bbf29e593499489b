/*
 * Reduces a machine's display name to a lower-case family key, so that machines differing only in
 * price, bracketed notes or leading personality words share one key. Classify is the only entry
 * point and runs four generated regular expressions and a prefix-stripping loop in a fixed order.
 */
using System.Text.RegularExpressions;

namespace Sellaren.Layout.Arcade;

/// <summary>Groups machines into families by their display names.</summary>
public static partial class ArcadeFamilies
{
    private static readonly string[] PersonalityPrefixes = ["Casino", "Super"];

    /// <summary>
    /// The family key of a display name: without parentheticals, prices and leading personality words, lower case.
    /// </summary>
    public static string Classify(string? displayName)
    {
        if (string.IsNullOrWhiteSpace(displayName))
        {
            return "";
        }

        var name = displayName;
        name = ParentheticalRegex().Replace(name, " ");
        name = PriceRegex().Replace(name, " ");
        name = WhitespaceRegex().Replace(name, " ").Trim();

        // The loop repeats until a pass strips nothing, so stacked words such as "Super Casino Bar
        // X" lose both, and the length check keeps a bare "Super" from becoming empty.
        var stripped = true;
        while (stripped)
        {
            stripped = false;
            foreach (var prefix in PersonalityPrefixes)
            {
                if (name.Length > prefix.Length + 1
                    && name.StartsWith(prefix + " ", StringComparison.OrdinalIgnoreCase))
                {
                    name = name.Substring(prefix.Length + 1);
                    stripped = true;
                }
            }
        }

        // Joins the two words with a hyphen, so "Bar X" and "bar x" both become "bar-x".
        name = NameSpacingRegex().Replace(name, "$1-$2");
        return name.Trim().ToLowerInvariant();
    }

    [GeneratedRegex(@"\([^)]*\)")]
    private static partial Regex ParentheticalRegex();

    [GeneratedRegex(@"£\s*\d+(?:\.\d+)?|\b\d+\s*p\b", RegexOptions.IgnoreCase)]
    private static partial Regex PriceRegex();

    [GeneratedRegex(@"\s+")]
    private static partial Regex WhitespaceRegex();

    [GeneratedRegex(@"\b(Bar)\s+(X)\b", RegexOptions.IgnoreCase)]
    private static partial Regex NameSpacingRegex();
}
