/*
 * Turns a typed search string into a list of card predicates plus two flags, then applies them to
 * library cards. Parse tokenises the text and sends each token through quoted handling, a keyword
 * switch, tag: and shelf: prefixes, and then money, stake, source-extension and vocabulary checks,
 * with plain text search last. Matches runs an optional duplicate check and then requires every
 * predicate to pass, while Filter also hides archive cards unless archives are shown or the query
 * asks for them. The parse-time "now" is captured into the date predicates, so "added" and "month"
 * are judged against the moment of parsing.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Sellaren.Layout.Library.Query;

/// <summary>
/// The typed search, in terms a library can be filtered on.
/// <para>
/// Unquoted words join with AND; <c>"…"</c> keeps spaces and is read as a maker,
/// a tech label or plain text. Keywords such as <c>dx</c>, <c>fav</c>,
/// <c>recent</c> or <c>dupes</c> pick flags, and <c>tag:</c>, <c>shelf:</c>,
/// pound amounts, stakes such as <c>10p</c> and source extensions narrow further.
/// </para>
/// </summary>
public sealed partial class LibraryQuery
{
    /// <summary>
    /// Each entry is one AND-ed condition, and a card must pass all of them.
    /// </summary>
    private readonly List<Func<LibraryCard, bool>> _terms;
    /// <summary>
    /// Set by "dupes" and checked in Matches before any term; which duplicate flag it reads depends
    /// on whether archives are in view.
    /// </summary>
    private readonly bool _duplicates;

    private LibraryQuery(List<Func<LibraryCard, bool>> terms, bool includesArchive, bool isEmpty,
        bool duplicates)
    {
        _terms = terms;
        IncludesArchive = includesArchive;
        IsEmpty = isEmpty;
        _duplicates = duplicates;
    }

    /// <summary>Thirty days — what "recently" means, named.</summary>
    public static readonly TimeSpan RecentWindow = TimeSpan.FromDays(30);

    public bool IncludesArchive { get; }
    public bool IsEmpty { get; }

    /// <summary>
    /// Passing nowUtc fixes the moment the date keywords measure from; null text parses as an empty
    /// query.
    /// </summary>
    public static LibraryQuery Parse(string text, LibraryVocabulary vocabulary, DateTime? nowUtc = null)
    {
        ArgumentNullException.ThrowIfNull(vocabulary);
        var now = nowUtc ?? DateTime.UtcNow;
        var terms = new List<Func<LibraryCard, bool>>();
        var includesArchive = false;
        var duplicates = false;
        var tokens = Tokenise(text ?? string.Empty);
        for (var i = 0; i < tokens.Count; i++)
        {
            var (token, quoted) = tokens[i];
            // Keywords, prefixes and patterns all test the lowercased form, while the original
            // token is kept for vocabulary lookups and tag text.
            var lower = token.ToLowerInvariant();
            // Quoted tokens skip keywords, prefixes and patterns, so a quoted "fav" is treated as
            // a maker, a tech label or text, in that order.
            if (quoted)
            {
                terms.Add(vocabulary.IsMaker(token) ? MakerTerm(token)
                    : vocabulary.IsTechLabel(token) ? TechTerm(token)
                    : TextTerm(lower));
                continue;
            }

            switch (lower)
            {
                case "dx": terms.Add(c => c.IsDx); continue;
                case "classic": terms.Add(c => c.IsClassic); continue;
                case "club": terms.Add(c => c.IsClub); continue;
                case "linked": terms.Add(c => c.Linked != default); continue;
                case "topbox": terms.Add(c => c.Linked == LinkedUnit.TopBox); continue;
                case "plays": terms.Add(c => c.Plays); continue;
                case "boots": terms.Add(c => c.PlayStatus == LibraryPlayStatus.BootsOnly); continue;
                case "broken": terms.Add(c => c.PlayStatus == LibraryPlayStatus.NotWorking); continue;
                case "untested": terms.Add(c => c.PlayStatus == LibraryPlayStatus.NotTested); continue;
                case "opens": terms.Add(c => c.Opens); continue;
                case "cloud": terms.Add(c => c.InCloud); continue;
                case "fav": terms.Add(c => c.IsFavourite); continue;
                case "recent": terms.Add(c => c.IsRecent); continue;
                case "played": terms.Add(c => c.TimesOpened > 0); continue;
                case "unplayed": terms.Add(c => c.TimesOpened == 0); continue;
                case "mfme-played": terms.Add(c => c.MfmePlayed > 0); continue;
                case "mfme-unplayed": terms.Add(c => c.MfmePlayed == 0); continue;
                // With now at noon on the 31st, a card passes if it was added at or after noon on
                // the 1st.
                case "added": terms.Add(c => c.AddedUtc >= now - RecentWindow); continue;
                case "month": terms.Add(c => c.LastOpenedUtc >= now - RecentWindow); continue;
                // "archive" only widens what is visible, while "archived" also requires the card
                // to have an archive.
                case "archive":
                    includesArchive = true;
                    continue;
                case "archived":
                    includesArchive = true;
                    terms.Add(c => c.HasArchive);
                    continue;
                case "dupes":
                    duplicates = true;
                    continue;
            }

            if (lower.StartsWith("tag:", StringComparison.Ordinal))
            {
                var tag = token.Substring(4);
                // Tokenise splits tag:"big wins" into "tag:" and a quoted "big wins", so an empty
                // tag consumes the next token when that token is quoted; an empty tag with nothing
                // quoted after it matches no card.
                if (tag.Length == 0 && i + 1 < tokens.Count && tokens[i + 1].Quoted)
                    tag = tokens[++i].Text;
                terms.Add(c => tag.Length > 0 && c.Tags.Contains(tag, StringComparer.OrdinalIgnoreCase));
            }
            else if (lower.StartsWith("shelf:", StringComparison.Ordinal))
            {
                // NumberStyles.None accepts digits only, so a value such as "-1" or "abc" adds a
                // term that is never true, and the query then returns nothing rather than ignoring
                // the term.
                if (long.TryParse(lower.Substring(6), NumberStyles.None, CultureInfo.InvariantCulture, out var id))
                    terms.Add(c => c.ShelfIds.Contains(id));
                else
                    terms.Add(_ => false);
            }
            else
            {
                // For example, "£1,000.50" gives n "1,000" and d "50", which ToPence turns into
                // 100050 pence.
                var pounds = Pounds().Match(lower);
                if (pounds.Success)
                {
                    var pence = ToPence(pounds.Groups["n"].Value, pounds.Groups["d"].Value);
                    terms.Add(c => HasJackpot(c, pence));
                    continue;
                }
                // A bare number of up to seven digits is read as whole pounds or as text, so "25"
                // matches a £25 jackpot (2500 pence) or search text containing "25".
                if (BareNumber().IsMatch(lower))
                {
                    var pence = ToPence(lower, string.Empty);
                    terms.Add(c => HasJackpot(c, pence) || c.SearchText.Contains(lower, StringComparison.Ordinal));
                    continue;
                }
                // "10p" means a stake of exactly 10 pence; if the token is not a stake, a dot with
                // two to five letters or digits filters on Sources, and after that come maker,
                // tech label and plain text.
                var stake = Stake().Match(lower);
                if (stake.Success)
                {
                    var pence = int.Parse(stake.Groups["n"].Value, CultureInfo.InvariantCulture);
                    terms.Add(c => c.StakePence == pence);
                }
                else if (Source().IsMatch(lower))
                    terms.Add(c => c.Sources.Contains(lower, StringComparer.OrdinalIgnoreCase));
                else if (vocabulary.IsMaker(token))
                    terms.Add(MakerTerm(token));
                else if (vocabulary.IsTechLabel(token))
                    terms.Add(TechTerm(token));
                else
                    terms.Add(TextTerm(lower));
            }
        }
        // IsEmpty depends only on the token count, so a query of just "archive" is not empty even
        // though it adds no terms.
        return new LibraryQuery(terms, includesArchive, tokens.Count == 0, duplicates);
    }

    public bool Matches(LibraryCard card, bool showArchive = false)
    {
        ArgumentNullException.ThrowIfNull(card);
        // The archive-inclusive duplicate flag is used when either the caller or the query brings
        // archives into view.
        if (_duplicates && !(showArchive || IncludesArchive ? card.HasDuplicatesWithArchive : card.HasDuplicates))
            return false;
        // The loop stops at the first failing term, and with no terms every card matches.
        foreach (var term in _terms)
            if (!term(card)) return false;
        return true;
    }

    /// <summary>
    /// The same filter, applied — archives hidden unless asked for.
    /// </summary>
    public IReadOnlyList<LibraryCard> Filter(IEnumerable<LibraryCard> cards, bool showArchive)
    {
        ArgumentNullException.ThrowIfNull(cards);
        var archive = showArchive || IncludesArchive;
        // The same archive decision both hides archive cards and is passed to Matches, so the
        // duplicate check sees the same view.
        return cards.Where(c => (archive || !c.IsArchive) && Matches(c, archive)).ToList();
    }

    /// <summary>
    /// Case-insensitive match against either the card's makers or what it is filed under.
    /// </summary>
    private static Func<LibraryCard, bool> MakerTerm(string maker) => card =>
        card.Makers.Contains(maker, StringComparer.OrdinalIgnoreCase)
        || card.FiledUnder.Contains(maker, StringComparer.OrdinalIgnoreCase);

    private static Func<LibraryCard, bool> TechTerm(string label) => card =>
        card.TechLabels.Contains(label, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A card matches if either its main jackpot or any of its listed jackpots equals the amount.
    /// </summary>
    private static bool HasJackpot(LibraryCard card, int pence)
        => card.JackpotPence == pence || card.Jackpots.Contains(pence);

    /// <summary>
    /// Compares the already-lowercased term ordinally against SearchText.
    /// </summary>
    private static Func<LibraryCard, bool> TextTerm(string lower) => card =>
        card.SearchText.Contains(lower, StringComparison.Ordinal);

    /// <summary>
    /// Commas are stripped and a fraction counts only when it has exactly two digits; the result is
    /// capped at int.MaxValue, so "£9,999,999,999" becomes int.MaxValue.
    /// </summary>
    private static int ToPence(string pounds, string fraction)
    {
        var whole = long.Parse(pounds.Replace(",", "", StringComparison.Ordinal),
            System.Globalization.CultureInfo.InvariantCulture);
        var frac = fraction.Length == 2 ? int.Parse(fraction,
            System.Globalization.CultureInfo.InvariantCulture) : 0;
        return (int)Math.Min(int.MaxValue, whole * 100 + frac);
    }

    /// <summary>
    /// Splits on unquoted spaces. Quotes are toggles (an odd trailing one simply
    /// leaves the rest quoted) and surround a whole term, phrases included.
    /// </summary>
    private static List<(string Text, bool Quoted)> Tokenise(string text)
    {
        var tokens = new List<(string Text, bool Quoted)>();
        var current = new StringBuilder();
        var quoted = false;
        // Trims the text gathered so far, keeps it only if something remains, and tags it with the
        // quote state of the run that just ended.
        void Flush(bool wasQuoted)
        {
            var t = current.ToString().Trim();
            if (t.Length > 0) tokens.Add((t, wasQuoted));
            current.Clear();
        }
        foreach (var c in text)
        {
            // A quote ends the current run under the old state before toggling, so an unclosed
            // quote leaves the remainder as one quoted token at the final flush.
            if (c == '"') { Flush(quoted); quoted = !quoted; continue; }
            // Whitespace inside quotes is kept, which lets phrases stay whole.
            if (char.IsWhiteSpace(c) && !quoted) { Flush(false); continue; }
            current.Append(c);
        }
        Flush(quoted);
        return tokens;
    }

    /// <summary>
    /// Pounds with either comma groups of three or plain digits, and optionally exactly two decimal
    /// places.
    /// </summary>
    [GeneratedRegex(@"^£(?<n>\d{1,3}(?:,\d{3})+|\d+)(?:\.(?<d>\d{2}))?$", RegexOptions.CultureInvariant)]
    private static partial Regex Pounds();

    [GeneratedRegex(@"^\d{1,7}$", RegexOptions.CultureInvariant)]
    private static partial Regex BareNumber();

    /// <summary>
    /// Up to three digits followed by "p".
    /// </summary>
    [GeneratedRegex(@"^(?<n>\d{1,3})p$", RegexOptions.CultureInvariant)]
    private static partial Regex Stake();

    /// <summary>
    /// A dot followed by two to five lowercase letters or digits, matched on the lowercased token.
    /// </summary>
    [GeneratedRegex(@"^\.[a-z0-9]{2,5}$", RegexOptions.CultureInvariant)]
    private static partial Regex Source();
}
