using System.Text.RegularExpressions;

namespace Sellaren.Layout.Library.Facts;

/// <summary>
/// The game name carries the unit metadata as plain prose, inside brackets, or as a trailing word
/// - and a bare name is often the ONLY place the joined game has a handle in the catalogue
/// ("Pot o Gold" against a unit the catalogue holds as "Pot O' Gold  IIS"). This lifts what is
/// said from the line itself to the shape /api/produced/lookup needs as its query: a possessive
/// prefixed by a maker we know (NOT a general name's apostrophe, which is how "Pot o' Gold XXXX"
/// loses its name to this read), a maker in brackets anywhere in the name, the credit that follows
/// it, and the link-unit words for a diagram that says so. Which catalogue row the words then name
/// is the lookup's to decide.
/// </summary>
public sealed partial record GameLineFacts(
    string? Title, string? Maker, int? JackpotPence, string? JackpotLabel,
    int? StakePence, bool IsDx, bool IsClassic, bool IsClub, bool IsLinkUnit, string? Credit)
{
    /// <summary>One parse, or null if there's nothing on it worth reading.</summary>
    public static GameLineFacts? Parse(string line, IReadOnlyCollection<string> knownMakers)
    {
        ArgumentNullException.ThrowIfNull(knownMakers);
        var text = (line ?? string.Empty).Trim();
        if (text.Length == 0) return null;

        // Keys are normalised names. TryAdd keeps the first maker that normalises to a given key,
        // and a maker that normalises to nothing is dropped, so it can never match.
        var makers = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var maker in knownMakers)
        {
            var key = NameTokens.Normalise(maker);
            if (key.Length > 0) makers.TryAdd(key, maker);
        }

        // A bare name reads OK where "Slave 7L 3 MEDALS MACHINE" or "3 TIERS FUN SLOT SECTOR 5"
        // read as a game: the whole of them is pointing somewhere in the unit, never at one named
        // game - so the match is the error (and a claim would then "confirm" it as the layout's).
        bool unitOnly = UnitOnly().IsMatch(text);
        // The cut is taken on the whole line, so the possessive, prefix and title reads below see
        // only the name half. The credit is kept apart.
        var (cut, credit) = CutAndCredit(text);
        var body = text[..cut];

        string? owner = null;

        // A make-good named BEFORE the game: "Maker's Fun Slot 6 1994 (dated 1995)".
        var possessive = Possessive().Match(body);
        // Only a known maker counts as the possessor. Any other "'s" leaves the body whole, so a
        // title's own possessive stays in the title.
        if (possessive.Success && makers.TryGetValue(NameTokens.Normalise(possessive.Groups["m"].Value), out var possessor))
        {
            owner = possessor;
            body = body[possessive.Length..];
        }

        // A maker in brackets anywhere in the name (not the stake's brackets - a number isn't a maker).
        if (owner is null)
        {
            // Brackets are searched across the whole line, credit included, and the first one
            // naming a known maker wins.
            foreach (Match bracket in Parenthesis().Matches(text))
            {
                if (makers.TryGetValue(NameTokens.Normalise(bracket.Groups["m"].Value), out var parenthetic))
                {
                    owner = parenthetic;
                    break;
                }
            }
        }

        // A make-good that trades the name for a prefix: "Barcrest - Dumpers 03/09/15" is
        // Barcrest's Dumpers, and Superclubs "The Big Picture" need not be the house product.
        // A hyphen inside the name ("Horror - Haunted House Pi-lotus Edition") is not a prefix.
        var prefix = DashPrefix().Match(body);
        if (prefix.Success && makers.TryGetValue(NameTokens.Normalise(prefix.Groups["m"].Value), out var prefixed))
        {
            // A possessive or bracketed maker outranks the prefix, but the prefix is still cut
            // from the body so it never reaches the title.
            owner ??= prefixed;
            body = body[prefix.Length..];
        }

        var title = NameTokens.StripToTitle(body);
        // Jackpot, stake and the edition flags read the whole line, so a value written after the
        // credit still counts.
        var jackpot = NameTokens.Jackpot(text);
        return new GameLineFacts(
            Title: unitOnly || title.Length == 0 ? null : title,
            Maker: owner,
            JackpotPence: jackpot?.Pence,
            JackpotLabel: jackpot?.Label,
            StakePence: NameTokens.Stake(text),
            IsDx: NameTokens.IsDx(text),
            IsClassic: NameTokens.IsClassic(text),
            IsClub: NameTokens.IsClub(text),
            IsLinkUnit: unitOnly || LinkUnit().IsMatch(text),
            Credit: credit);
    }

    /// <summary>
    /// Where the game name stops and its credit begins, and what the credit says: first the clearly
    /// sentence-shaped starts (by, dates, thanks, a url), then the separators if nothing else
    /// appeared - a run of three spaces after a name, or a dash by a plain word (never inside a
    /// card code's, a Superclubs diagram's main IS, so short game names still survive). A games
    /// list puts its credits in columns too, and rarely writes "by" at all.
    /// </summary>
    private static (int Cut, string? Credit) CutAndCredit(string s)
    {
        var cut = s.Length;
        string? credit = null;
        var by = ByWord().Match(s);
        var dash = TrailingDashName().Match(s);
        var gap = s.IndexOf("   ", StringComparison.Ordinal);
        if (by.Success && by.Index > 0)
        {
            cut = by.Index;
            credit = CreditAfter(s[(by.Index + by.Length)..]);
        }
        else if (dash.Success && !IsTokenWord(dash.Groups["name"].Value))
        {
            cut = dash.Index;
            credit = dash.Groups["name"].Value;
        }
        else if (gap > 0)
        {
            // No "by" and no dash, but a clear gap: what follows it is the credit, unless it
            // starts as a url.
            var rest = s[gap..].Trim();
            credit = rest.Length == 0 || Url().IsMatch(rest[..Math.Min(rest.Length, 8)]) ? null : CreditAfter(rest);
        }

        // The name stops at the first of a dash name, a gap or a credit lead-in.
        if (dash.Success && !IsTokenWord(dash.Groups["name"].Value)) cut = Math.Min(cut, dash.Index);
        if (gap > 0) cut = Math.Min(cut, gap);
        foreach (var sentence in new[] { Thanks(), Url(), NumericDate(), MonthYear() })
        {
            var hit = sentence.Match(s);
            // A marker at index 0 is ignored, so a line that opens with a date or url keeps its
            // text as the name.
            if (hit.Success && hit.Index > 0) cut = Math.Min(cut, hit.Index);
        }
        return (cut, credit);
    }

    /// <summary>The join of the credit part: by-words, dates and thanks stripped, if anything is left.</summary>
    private static string? CreditAfter(string text)
    {
        // Dated after the name: "Polo Terminal Series 13  WITH BARCREST LOGO   08/04/15",
        // "UK Chin World Cup No Date 12/10/2012" - the name half cuts at the first start marker.
        var cut = text.Length;
        foreach (var sentence in new[] { NumericDate(), MonthYear(), Thanks(), Url() })
        {
            var hit = sentence.Match(text);
            if (hit.Success) cut = Math.Min(cut, hit.Index);
        }
        // A dash or double space after the credit starts another column, which is dropped.
        foreach (var gap in new[] { " - ", "  " })
        {
            var index = text.IndexOf(gap, StringComparison.Ordinal);
            if (index >= 0) cut = Math.Min(cut, index);
        }
        // A trailing year is removed, so "Smith 1994" leaves "Smith".
        var tail = TrailingYear().Replace(text[..cut], string.Empty);
        tail = NameTokens.Tidy(tail);
        return tail.Length == 0 ? null : tail;
    }

    private static bool IsTokenWord(string word) =>
        NameTokens.IsDx(word) || NameTokens.IsClub(word) || NameTokens.IsClassic(word)
        || word.Equals("play", StringComparison.OrdinalIgnoreCase) || word.Equals("token", StringComparison.OrdinalIgnoreCase);

    [GeneratedRegex(@"^((slave|unit)\s*\d+|top\s*box)$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex UnitOnly();

    [GeneratedRegex(@"\b(slave|unit)\s*\d+\b|\btop\s*box\b|\(\s*\d+\s*of\s*\d+\s*\)|\(\s*\d+\s*/\s*\d+\s*\)", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex LinkUnit();

    [GeneratedRegex(@"\s+by(?:\s+|$)", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex ByWord();

    /// <summary>
    /// The dash word must be a letter followed by at least two letters or digits, and must end the
    /// line or sit before a three-space gap.
    /// </summary>
    [GeneratedRegex(@"\s-\s*(?<name>[A-Za-z][A-Za-z0-9]{2,})\s*(?=\s{3}|$)", RegexOptions.CultureInvariant)]
    private static partial Regex TrailingDashName();

    /// <summary>
    /// The possessor must start the line and hold no apostrophe. The lazy match stops at the first
    /// "'s".
    /// </summary>
    [GeneratedRegex(@"^(?<m>[^'\s][^']*?)'s\s+", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex Possessive();

    [GeneratedRegex(@"\((?<m>[^()]+)\)", RegexOptions.CultureInvariant)]
    private static partial Regex Parenthesis();

    /// <summary>
    /// Spaces are needed on both sides of the hyphen, so "Pi-lotus" stays whole. The lazy match
    /// splits at the first " - " only.
    /// </summary>
    [GeneratedRegex(@"^(?<m>.+?)\s+-\s+", RegexOptions.CultureInvariant)]
    private static partial Regex DashPrefix();

    [GeneratedRegex(@"\b(thanks|cheers)\b", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex Thanks();

    [GeneratedRegex(@"(www\.|https?://)", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex Url();

    [GeneratedRegex(@"\b\d{1,2}/\d{1,2}/\d{2,4}\b", RegexOptions.CultureInvariant)]
    private static partial Regex NumericDate();

    [GeneratedRegex(@"\b(jan|feb|mar|apr|may|jun|jul|aug|sep|oct|nov|dec)[a-z]*\.?\s+(19|20)\d{2}\b", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex MonthYear();

    [GeneratedRegex(@"\s+(19|20)\d{2}\s*$", RegexOptions.CultureInvariant)]
    private static partial Regex TrailingYear();
}
