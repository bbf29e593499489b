using Sellaren.Layout.Library.Facts;

namespace Sellaren.Layout.Library;

/// <summary>
/// The catalogue as the player sees it: one card per work, with every file that is really the same work
/// underneath it.
///
/// The cards are keyed by NOTHING but a pair of name facts - the title and the maker.
/// </summary>
public static class LibraryCards
{
    /// <summary>The card's identity, and the one place it is spelled: the title and the jackpot, joined by a
    ///   separator.</summary>
    public static string KeyFor(LibraryEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        // A file that has no readable name keys on the name it has.
        var title = NameTokens.TitleKey(entry.Title);
        // The file-name fallback keeps untitled files from all sharing one empty key.
        if (title.Length == 0) title = NameTokens.Normalise(entry.FileName);
        // A null jackpot leaves the key ending in "|". The invariant culture keeps the key the
        // same under every locale.
        return title + "|" + entry.JackpotPence?.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>The cards, built from what was asked: the entries and what is known about them.
    ///
    /// A card is a work: one line, however many layouts and versions are behind it. Its fields come from the file
    ///   that ranks first among the card's own files, not from just any file.
    /// Hence two phases: resolve every file down to subject + fields, THEN elect a card's fields among ITS OWN
    ///   members.</summary>
    public static IReadOnlyList<LibraryCard> Build(
        IEnumerable<LibraryEntry> entries,
        IReadOnlySet<string> favourites,
        IReadOnlyDictionary<string, LibraryHistory> history)
        => Build(entries, new LibraryCardInputs { Favourites = favourites, History = history });

    public static IReadOnlyList<LibraryCard> Build(IEnumerable<LibraryEntry> entries, LibraryCardInputs inputs)
    {
        ArgumentNullException.ThrowIfNull(entries);
        ArgumentNullException.ThrowIfNull(inputs);

        var decisions = inputs.Decisions.ToLookup(d => d.Subject, StringComparer.OrdinalIgnoreCase);
        var edits = new Dictionary<string, Dictionary<LibraryEditField, string>>(StringComparer.OrdinalIgnoreCase);
        foreach (var e in inputs.Edits)
        {
            // A later edit to the same subject and field replaces the earlier one.
            if (!edits.TryGetValue(e.Subject, out var byField)) edits[e.Subject] = byField = [];
            byField[e.Field] = e.Value;
        }

        // The entries are walked twice, so a non-list is copied once rather than re-enumerated.
        var entryList = entries as List<LibraryEntry> ?? entries.ToList();

        // A root's earliest sighting is its baseline: a card counts as newly added only when its first file was
        //   seen after it.
        var baselines = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        foreach (var e in entryList)
        {
            // Missing files count here too, so a root's baseline can come from a file that gets no
            // card.
            if (!baselines.TryGetValue(e.RootPath, out var seen) || e.FirstSeenUtc < seen) baselines[e.RootPath] = e.FirstSeenUtc;
        }

        var noEdits = new Dictionary<LibraryEditField, string>();
        // Missing files are dropped only after the baselines are taken, so they shape "newly
        // added" without ever appearing.
        var resolved = entryList.Where(e => e.MissingSinceUtc is null).Select(Resolve).ToList();
        var context = new CardContext(baselines,
            inputs.Tags.ToLookup(t => t.Subject, t => t.Tag, StringComparer.OrdinalIgnoreCase),
            ShelvesByPath(inputs.ShelfMembers, resolved));
        // Only files with a maker of their own vote. For example, title "x" with makers {a} lets a
        // makerless "x" join "x|a", but {a, b} leaves it at "x|".
        var makersByTitle = resolved
            .Where(r => r.MakerKey.Length > 0)
            .GroupBy(r => r.TitleKey)
            .ToDictionary(g => g.Key, g => g.Select(r => r.MakerKey).ToHashSet(StringComparer.Ordinal));

        var cards = new List<LibraryCard>();
        foreach (var group in resolved.GroupBy(ContentKey, StringComparer.Ordinal))
        {
            cards.Add(BuildCard(group.Key, group, inputs, context));
        }

        cards.Sort((a, b) =>
        {
            // Titles compare case-insensitively, and the ordinal key comparison makes equal titles
            // sort the same way every run.
            var byTitle = string.Compare(a.Title, b.Title, StringComparison.OrdinalIgnoreCase);
            return byTitle != 0 ? byTitle : string.CompareOrdinal(a.Key, b.Key);
        });
        return cards;

        LibraryCards.Resolved Resolve(LibraryEntry e)
        {
            var subject = LibrarySubject.For(e);
            var fields = LibraryFields.Resolve(e, inputs.Matches.GetValueOrDefault(subject), decisions[subject],
                edits.GetValueOrDefault(subject) ?? noEdits, inputs.Catalogue);
            return new LibraryCards.Resolved(e, subject, fields, TitleKey(fields.Title, e), NameTokens.Normalise(fields.CatalogueMaker ?? string.Empty),
                inputs.PlayChecks.GetValueOrDefault(e.Path));
        }

        // A file with no maker of its own takes its title's maker when exactly one is known for that title. Two files
        //   of one title by different makers stay apart; one by a maker nothing else names still says so.
        string ContentKey(LibraryCards.Resolved r)
        {
            string maker;
            // A file's own maker always wins over the title's.
            if (r.MakerKey.Length > 0) maker = r.MakerKey;
            else if (!makersByTitle.TryGetValue(r.TitleKey, out var makers) || makers.Count != 1) maker = string.Empty;
            else maker = makers.First();
            return r.TitleKey + "|" + maker;
        }
    }

    private static LibraryCard BuildCard(string key, IEnumerable<LibraryCards.Resolved> group, LibraryCardInputs inputs, LibraryCards.CardContext context)
    {
        // This order elects the card's fields, because files[0] supplies them: local files before
        // cloud, lower status value first, files that open, DX files, most recently opened, then
        // path as a stable tie-break.
        var files = group.OrderBy(r => r.Entry.InCloud).ThenBy(r => r.Status).ThenByDescending(r => r.Opens).ThenByDescending(r => r.Entry.IsDx)
            .ThenByDescending(r => inputs.History.TryGetValue(r.Subject, out var h) ? h.LastOpenedUtc : DateTime.MinValue)
            .ThenBy(r => r.Entry.Path, StringComparer.OrdinalIgnoreCase).ToList();

        LibraryHistory? Hist(string s) => inputs.History.GetValueOrDefault(s);

        var layouts = files.Select(r => r.Entry).ToList();
        // Files with no fingerprint form versions by title and jackpot. A version's fields come
        // from its first file in the elected order.
        var versions = files.GroupBy(r => r.Entry.Fingerprint is { } f ? LibrarySubject.ForFingerprint(f) : "title:" + KeyFor(r.Entry), StringComparer.Ordinal)
            .Select(g => new LibraryVersion { Key = g.Key, Fingerprint = g.First().Entry.Fingerprint, Layouts = g.Select(r => r.Entry).ToList(), Fields = g.First().Fields })
            .ToList();

        var titleFields = files[0].Fields;
        // Subjects are made distinct so a history shared by several files is summed once.
        var subjects = files.Select(r => r.Subject).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var histories = subjects.Select(Hist).OfType<LibraryHistory>().ToList();
        // A lookup returns an empty sequence for an unknown subject, so files with no tags need no
        // guard.
        var tagSet = new HashSet<string>(files.SelectMany(r => context.TagsBySubject[r.Subject]), StringComparer.OrdinalIgnoreCase);
        var shelfIds = new HashSet<long>(layouts.SelectMany(e => context.ShelvesByPath[e.Path]));
        var firstSighting = layouts.MinBy(e => e.FirstSeenUtc);
        // Strictly later than the root's earliest sighting, so every file from a root's first
        // sighting never counts as added. The group is never empty, so MinBy always finds a file.
        var inBaseline = firstSighting.FirstSeenUtc > context.Baselines.GetValueOrDefault(firstSighting.RootPath, DateTime.MinValue);
        DateTime? added = inBaseline ? firstSighting.FirstSeenUtc : null;
        // The total stays null when no file has a count, rather than reading as zero runs.
        var mfmeRuns = layouts.Where(e => e.MfmePlayed is not null).Select(e => e.MfmePlayed!.Value).ToList();
        var tags = tagSet.Order(StringComparer.OrdinalIgnoreCase).ToList();
        // This gathers every file's folders, titles, catalogue name, maker and file name, plus the
        // tags. Empty strings and case-insensitive duplicates are dropped, and the result is
        // joined by newlines and lowercased.
        var searchText = string.Join('\n', files.SelectMany(r => r.Entry.Folders.Prepend(r.Entry.Title).Append(r.Fields.Title ?? string.Empty).Append(r.Fields.CatalogueName ?? string.Empty).Append(r.Fields.Maker ?? string.Empty).Append(r.Entry.FileName)).Concat(tags).Where(s => s.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase)).ToLowerInvariant();

        return new LibraryCard
        {
            Key = key,
            Layouts = layouts,
            Versions = versions,
            Fields = titleFields,
            Makers = files.Select(r => r.Fields.Maker).OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
            FiledUnder = files.Select(r => r.Fields.FiledUnder).OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
            FieldsByPath = files.ToDictionary(r => r.Entry.Path, r => r.Fields, StringComparer.OrdinalIgnoreCase),
            Sources = layouts.Select(e => e.Extension).Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase).ToList(),
            TechLabels = layouts.Select(LibraryPlayability.TechLabel).OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
            Opens = files.Any(r => r.Opens),
            PlayStatus = files.Max(r => r.Status),
            PlayChecks = files.Where(r => r.Check is not null).ToDictionary(r => r.Entry.Path, r => r.Check!, StringComparer.OrdinalIgnoreCase),
            Linked = files.Select(r => r.Check?.Linked ?? LinkedUnit.None).FirstOrDefault(l => l != LinkedUnit.None),
            InCloud = layouts.All(e => e.InCloud),
            IsArchive = layouts.All(e => e.IsArchive),
            IsDx = layouts.Any(e => e.IsDx),
            IsClassic = layouts.Any(e => e.IsClassic),
            IsClub = files.Any(r => r.Fields.IsClub),
            JackpotPence = titleFields.JackpotPence,
            JackpotLabel = titleFields.JackpotLabel ?? files.Select(r => r.Fields.JackpotLabel).FirstOrDefault(l => l is not null),
            Jackpots = files.Select(r => r.Fields.JackpotPence).OfType<int>().Distinct().Order().ToList(),
            StakePence = layouts.Select(e => e.StakePence).FirstOrDefault(s => s is not null),
            HasDuplicates = versions.Any(v => v.IsDuplicate()),
            HasDuplicatesWithArchive = versions.Any(v => v.IsDuplicate(countZips: true)),
            LastOpenedUtc = histories.Count == 0 ? null : histories.Max(h => h.LastOpenedUtc),
            TimesOpened = histories.Sum(h => h.TimesOpened),
            MfmePlayed = mfmeRuns.Count == 0 ? null : mfmeRuns.Sum(),
            MfmeSavedUtc = layouts.Select(e => e.MfmeSavedUtc).Max(),
            SecondsPlayed = histories.Sum(h => h.SecondsPlayed),
            Subjects = subjects,
            Tags = tags,
            ShelfIds = shelfIds,
            AddedUtc = added,
            IsFavourite = files.Any(r => inputs.Favourites.Contains(r.Subject)),
            HasArchive = layouts.Any(e => e.IsArchive),
            SearchText = searchText,
        };
    }

    /// <summary>
    /// A shelf's members as paths, so they can be matched the way a card's files are.
    /// </summary>
    private static ILookup<string, long> ShelvesByPath(IReadOnlyList<LibraryShelfMember> members, IReadOnlyList<LibraryCards.Resolved> present)
    {
        // With no members, an empty lookup with the same comparer is returned and the path index
        // is never built.
        if (members.Count == 0) return Array.Empty<(string, long)>().ToLookup(x => x.Item1, x => x.Item2, StringComparer.OrdinalIgnoreCase);
        var subjectByPath = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // If two files share a path up to case, the first subject is kept.
        foreach (var r in present) subjectByPath.TryAdd(r.Entry.Path, r.Subject);
        // Paths are sorted with the same case-insensitive comparer the dictionary uses.
        var paths = subjectByPath.Keys.Order(StringComparer.OrdinalIgnoreCase).ToList();
        return members.GroupBy(m => m.ShelfId)
            .SelectMany(g => LibraryShelfMembers.Resolve(g, subjectByPath, paths).Select(r => (r.Path, g.Key)))
            .ToLookup(x => x.Path, x => x.Key, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// What the card builder reads besides the entries and the per-file facts: the first sighting per root, the shelf
    /// membership, and the tags of the WORK a file belongs to - the work, so a label reaches every copy but no other.
    /// </summary>
    private sealed record CardContext(
        IReadOnlyDictionary<string, DateTime> Baselines,
        ILookup<string, string> TagsBySubject,
        ILookup<string, long> ShelvesByPath);

    /// <summary>One file, resolved far enough to be grouped: what it is, what its card calls it, and what it costs to play.</summary>
    private sealed record Resolved(
        LibraryEntry Entry,
        string Subject,
        ResolvedFields Fields,
        string TitleKey,
        string MakerKey,
        LibraryPlayCheck? Check)
    {
        /// <summary>
        /// These are computed once per file, so sorting and aggregating do not re-run the
        /// playability checks.
        /// </summary>
        public bool Opens { get; } = LibraryPlayability.Opens(Entry);
        public LibraryPlayStatus Status { get; } = LibraryPlayability.Status(Entry, Check);
    }

    /// <summary>
    /// The card's reading of the title: the title stripped down to its name, else the whole title, else the file name.
    /// </summary>
    private static string TitleKey(string title, LibraryEntry entry)
    {
        // Falls back from the stripped title to the whole title, then to the file name, so the key
        // is never empty while a file name normalises to something.
        var key = NameTokens.TitleKey(NameTokens.StripToTitle(title));
        if (key.Length == 0) key = NameTokens.TitleKey(title);
        return key.Length > 0 ? key : NameTokens.Normalise(entry.FileName);
    }
}
