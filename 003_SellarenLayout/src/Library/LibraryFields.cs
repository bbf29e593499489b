using Sellaren.Layout.Library.Catalogue;
using Sellaren.Layout.Library.Facts;

namespace Sellaren.Layout.Library;

/// <summary>What the operator currently reads for one entry, assembled from the four sources of truth.</summary>
///
/// <remarks>Precedence, and why each step is this way round:
/// <list type="number">
///   <item><b>What the operator typed for this entry.</b> An edit keyed to the entry wins every field it covers.</item>
///   <item><b>Else, what the file itself declares.</b> A mech that tells you its title knows it better than any folder name will,
///     so the maker's line outranks a loose filename even when the catalogue has an exact sha1 hit.</item>
///   <item><b>Else, the folder it was filed under.</b> Routing keeps every layout of one mech together, and a real folder is the
///     cheapest trustworthy source of a manufacturer.</item>
///   <item><b>Else, whatever the catalogue found</b>, which for a binary nobody ever declared is the only title it has.</item>
/// </list>
/// Placing a game in a folder is deliberately <i>not</i> part of resolving a match: it changes where a file is and what other files
/// are allowed to join it, so it happens once, at the point the operator confirms a set.</remarks>
public static class LibraryFields
{
    /// <summary>
    /// Title precedence: an edit wins. A GameLine or LayoutHeader title beats the catalogue. A
    /// Manifest title stays and is marked Confirmed. Only other sources give way to a Whole or
    /// Single catalogue hit. Maker precedence differs: a catalogue hit outranks the folder.
    /// </summary>
    public static ResolvedFields Resolve(
        LibraryEntry entry,
        DatMatch match,
        IEnumerable<LibraryMatchDecision> decisions,
        IReadOnlyDictionary<LibraryEditField, string> edits,
        DatCatalogue catalogue)
    {
        // match and catalogue may be null and only thin the result; the other three must be
        // non-null.
        ArgumentNullException.ThrowIfNull(entry);
        ArgumentNullException.ThrowIfNull(decisions);
        ArgumentNullException.ThrowIfNull(edits);

        var (verdict, confirmed) = DatMatcher.Apply(match, decisions);
        // No catalogue means no set, which turns off every catalogue-sourced field below.
        var set = catalogue?.Find(verdict);

        // Credit the catalogue only when it is actually speaking for this entry: a sha1 hit at Whole or Single edition is the binary
        // itself, and anything weaker may be a neighbouring build of the same mech and must not overwrite what the file declares. A
        // set the operator pinned is left to the fallbacks below. A null match means nothing has been hashed at all, so it falls
        // through on the same test rather than being a special case.
        bool fromDat = set is not null
            && !confirmed
            && match?.Verdict is DatVerdict.Whole or DatVerdict.Single;

        // fromDat already requires a non-null set, so the null-forgiving operator here and below
        // rests on that test.
        bool clubFromDat = fromDat && set!.IsClub;

        // Confidence lent to catalogue-sourced fields: Confirmed when pinned, Suggested for an
        // unpinned Whole hit, Found for anything else, Single included.
        var titleConfidence = confirmed ? FieldConfidence.Confirmed
            : match is { Verdict: DatVerdict.Whole } ? FieldConfidence.Suggested
            : FieldConfidence.Found;

        // Provenance follows what won, not what was available: a caption title is attributed to the caption even when the catalogue
        // was still around, because that is the source the operator should be told about.
        var (title, titleSource, titleConf) =
            edits.TryGetValue(LibraryEditField.Title, out string userTitle) ? (userTitle, LibraryFieldSource.User, FieldConfidence.Confirmed)
            : entry.TitleSource is not LibraryFieldSource.Manifest
                ? entry.TitleSource switch
                {
                    LibraryFieldSource.GameLine or LibraryFieldSource.LayoutHeader => (entry.Title, entry.TitleSource, FieldConfidence.Found),
                    _ when fromDat => (set!.Title, LibraryFieldSource.Catalogue, titleConfidence),
                    _ => (entry.Title, entry.TitleSource, FieldConfidence.Found)
                }
            : (entry.Title, entry.TitleSource, FieldConfidence.Confirmed);

        // A manufacturer the operator wrote for this entry wins all the routes below, for the same reason the title does above: a
        // record keyed by the file's own identity is about this file and is about nothing else.
        string folderMaker = entry.MakerSource is LibraryFieldSource.Folder ? entry.Maker : null;

        // After the folder and the entry's own maker, the set's maker is used even for weaker
        // verdicts or a pinned set, so a maker is still shown where the title fell back.
        var (maker, makerSource, makerConfidence) =
            edits.TryGetValue(LibraryEditField.Maker, out string userMaker) ? (userMaker, LibraryFieldSource.User, FieldConfidence.Confirmed)
            : fromDat && set!.Maker is not null ? (set.Maker, LibraryFieldSource.Catalogue, titleConfidence)
            : folderMaker is not null ? (folderMaker, LibraryFieldSource.Folder, FieldConfidence.Suggested)
            : entry.Maker is not null ? (entry.Maker, entry.MakerSource, FieldConfidence.Found)
            : set?.Maker is not null ? (set.Maker, LibraryFieldSource.Catalogue, titleConfidence)
            : (null, LibraryFieldSource.None, FieldConfidence.Found);

        // The catalogue can only switch club on. A non-club set leaves the entry's own flag, which
        // is reported as Folder-sourced when true.
        var (isClub, clubSource, clubConfidence) =
            edits.TryGetValue(LibraryEditField.Club, out string userClub) ? (IsYes(userClub), LibraryFieldSource.User, FieldConfidence.Confirmed)
            : clubFromDat ? (true, LibraryFieldSource.Catalogue, titleConfidence)
            : (entry.IsClub, entry.IsClub ? LibraryFieldSource.Folder : LibraryFieldSource.None, FieldConfidence.Found);

        // Jackpot has no catalogue or folder source: it comes from the file unless the operator typed one.
        int? jackpot = entry.JackpotPence;
        string jackpotLabel = entry.JackpotLabel;
        var jackpotSource = LibraryFieldSource.None;

        // Only an edit changes the jackpot or marks it as user-sourced. Otherwise the file's
        // values pass through with source None.
        if (edits.TryGetValue(LibraryEditField.Jackpot, out string userJackpot))
        {
            jackpotSource = LibraryFieldSource.User;
            // A bare "5" is read as "£5" so the same parser handles both. If it cannot be parsed,
            // pence is null and the label keeps the raw text.
            var read = NameTokens.Jackpot(userJackpot.StartsWith('£') ? userJackpot : "£" + userJackpot);
            jackpot = read?.Pence;
            jackpotLabel = read?.Label ?? userJackpot;
        }

        // CatalogueName appears only when it differs, ignoring case, from the winning title.
        // userMaker is null without a Maker edit, so CatalogueMaker then falls back to the set.
        return new ResolvedFields
        {
            Title = title,
            TitleSource = titleSource,
            TitleConfidence = titleConf,
            CatalogueName = set is not null && !set.Title.Equals(title, StringComparison.OrdinalIgnoreCase) ? set.Title : null,
            Maker = maker,
            MakerSource = makerSource,
            MakerConfidence = makerConfidence,
            FiledUnder = folderMaker,
            CatalogueMaker = userMaker ?? set?.Maker,
            IsClub = isClub,
            ClubSource = clubSource,
            ClubConfidence = clubConfidence,
            JackpotPence = jackpot,
            JackpotLabel = jackpotLabel,
            JackpotSource = jackpotSource,
            Match = match,
            SetName = set?.Name,
            SetConfirmed = confirmed && set is not null
        };
    }

    /// <summary>The same answer with no hashing and nothing pinned — what the scan wrote down before the catalogue was searched.</summary>
    public static ResolvedFields Resolve(LibraryEntry entry)
        => Resolve(entry, match: null, [], new Dictionary<LibraryEditField, string>(), catalogue: null);

    /// <summary>
    /// Trimmed and case-insensitive. Any text outside these five, including "no" or "", means not
    /// club.
    /// </summary>
    private static bool IsYes(string value)
        => value.Trim().ToLowerInvariant() is "yes" or "y" or "true" or "club" or "1";
}
