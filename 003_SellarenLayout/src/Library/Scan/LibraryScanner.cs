using System.Globalization;
using System.IO.Compression;
using System.Text.Json;
using Sellaren.Layout.Import;
using Sellaren.Layout.Gallery;
using Sellaren.Layout.Library.Facts;

namespace Sellaren.Layout.Library.Scan;

/// <summary>
/// The catalogue's one writer. Walks the configured roots, reads each change and records it through
/// <see cref="ILibraryEntryStore"/>. Files are only ever opened for reading.
///
/// "A file is read when it is changed" is the whole cost model: an entry whose path, size and
/// modified-time match, and that was already read from its content, is kept without opening the file.
/// </summary>
public sealed class LibraryScanner
{
    private const string GamExtension = ".gam";
    /// <summary>
    /// Upper bound on entries per store write, and the step at which progress is reported. With 450
    /// changed files the passes write 200, 200 and then 50, and report at 200, 400 and 450.
    /// </summary>
    private const int Batch = 200;

    private readonly ILibraryFileSystem _files;
    private readonly IReadOnlyCollection<string> _knownMakers;

    public LibraryScanner(ILibraryFileSystem files, IReadOnlyCollection<string>? knownMakers = null)
    {
        _files = files ?? throw new ArgumentNullException(nameof(files));
        // With no makers supplied, maker names come only from the folders this scan walks.
        _knownMakers = knownMakers ?? [];
    }

    /// <summary>
    /// What the library catalogues — a .gam and any layout the importers can open.
    /// </summary>
    public static bool IsCatalogued(string path)
    {
        ArgumentNullException.ThrowIfNull(path);
        var extension = Path.GetExtension(path);
        // Path.GetExtension keeps the leading dot, so the importers' extensions are compared in
        // the same form, case ignored.
        return extension.Equals(GamExtension, StringComparison.OrdinalIgnoreCase)
            || Sellaren.Layout.Import.ImportPlatforms.OpenableExtensions.Contains(extension, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>An entry missing for longer than this is purged by the next full scan.</summary>
    public static readonly TimeSpan PurgeAfter = TimeSpan.FromDays(30);

    /// <summary>
    /// Walk the roots and bring the catalogue up to date. A cancelled walk keeps every batch it already
    /// wrote and marks nothing missing; the next walk does not re-read what this one finished.
    /// </summary>
    /// <param name="pause">Reading waits while it is unset. Null never waits.</param>
    public LibraryScanReport Scan(
        IReadOnlyList<LibraryRoot> roots,
        ILibraryEntryStore store,
        TimeProvider clock,
        IProgress<LibraryScanProgress>? progress = null,
        CancellationToken cancel = default,
        ManualResetEventSlim? pause = null)
    {
        ArgumentNullException.ThrowIfNull(roots);
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(clock);

        var started = clock.GetUtcNow().UtcDateTime;
        // Checked before the catalogue is loaded, so a read-only store is never read or written by
        // a scan.
        if (store.IsReadOnly)
        {
            // One note, not a failure per file: the library is visibly empty and the reason is this
            // line. Not recorded — nothing ran.
            return new LibraryScanReport { StartedUtc = started, FinishedUtc = started, StoreReadOnly = true, Folder = string.Empty };
        }
        // A full scan walks every root, so it gathers maker folders from its own walk and needs no
        // seeding from the stored entries.
        var run = new ScanRun(this, store.LoadEntries(), started, seedMakers: false);
        var cancelled = false;
        try
        {
            // Each root is walked from its own path; a file reached by more than one walk is kept
            // once, under the first walk that reached it.
            var starts = new List<(LibraryRoot Root, string Start)>();
            starts.AddRange(roots.Select(r => (Root: r, Start: r.Path)));
            run.Enumerate(starts, cancel);
            run.ReadPass(store, progress, cancel, pause);
            run.HeaderPass(store, progress, cancel);
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested)
        {
            cancelled = true;
        }

        // Absence is only known once every root has been walked to the end, so a cancelled scan
        // neither marks nor purges.
        int marked = 0, purged = 0;
        if (!cancelled)
        {
            // The sweep is keyed on the root an entry was stored under. Entries under a root that
            // is no longer configured are never marked missing here.
            var scanned = new HashSet<string>(roots.Select(r => r.Path), StringComparer.OrdinalIgnoreCase);
            marked = run.MarkMissing(entry => scanned.Contains(entry.RootPath), store);
            // Entries marked in this same run carry the start time, which is later than the
            // cutoff, so they cannot be purged on the run that marks them. An entry marked missing
            // 31 days before this scan started is purged; one marked 29 days before is kept.
            purged = store.PurgeMissingBefore(started - PurgeAfter);
        }

        var report = run.Report(clock.GetUtcNow().UtcDateTime, marked, purged, cancelled);
        // Cancelled scans are recorded too, with Cancelled set.
        store.RecordScan(report);
        return report;
    }

    /// <summary>
    /// Rescan one folder — the window's explicit action. Each file found is attributed to the first of
    /// <paramref name="roots"/> that covers it, or to the target's root when none does. A rescan owns
    /// only its folder, so only its folder is swept for absences; a cancel therefore sweeps nothing.
    /// Nothing is purged and the run is not recorded.
    /// </summary>
    /// <param name="pause">Reading waits while it is unset. Null never waits.</param>
    public LibraryScanReport ScanFolder(
        LibraryRescanTarget target,
        ILibraryEntryStore store,
        TimeProvider clock,
        IReadOnlyList<LibraryRoot>? roots = null,
        CancellationToken cancel = default,
        ManualResetEventSlim? pause = null)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(clock);
        var root = target.Root;
        // A recursive root walks from the requested folder when it lies inside the root; otherwise the
        // whole root is walked.
        var folder = root.Recursive && LibraryPaths.IsAtOrUnder(target.Folder, root.Path) ? target.Folder : root.Path;

        var started = clock.GetUtcNow().UtcDateTime;
        if (store.IsReadOnly)
        {
            return new LibraryScanReport { StartedUtc = started, FinishedUtc = started, StoreReadOnly = true, Folder = folder };
        }
        // Without a root list, every found file belongs to the target's root.
        var order = roots is { Count: > 0 } ? roots : [root];
        var run = new ScanRun(this, store.LoadEntries(), started, seedMakers: true);
        var cancelled = false;
        try
        {
            // The owner function always yields a root, so no found file is dropped for lack of an
            // owner during a rescan.
            run.Enumerate([(root, folder)], cancel, path => order.FirstOrDefault(r => r.Covers(path)) ?? root);
            run.ReadPass(store, progress: null, cancel, pause);
            run.HeaderPass(store, progress: null, cancel);
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested)
        {
            cancelled = true;
        }

        // Only what lies within the walked folder can be found missing.
        var reach = new LibraryRoot(folder, root.Recursive);
        // Matched on the entry's own path rather than its stored root, because a rescan can
        // attribute files to a root other than the target's.
        var marked = cancelled ? 0 : run.MarkMissing(entry => reach.Covers(entry.Path), store);
        return run.Report(clock.GetUtcNow().UtcDateTime, marked, purged: 0, cancelled) with { Folder = folder };
    }

    /// <summary>
    /// The first folder under a recursive library root is the maker, unless it is _-prefixed or holds
    /// the file directly. A direct root has no maker folder.
    /// </summary>
    private static string? MakerFolder(LibraryRoot root, string path)
    {
        if (!root.Recursive)
        {
            return null;
        }
        // Segments of the file's folder relative to the root. Segments [Maker, Game] give "Maker";
        // a single segment [Maker] gives null, since that folder holds the file itself.
        var segments = LibraryPaths.Segments(root.Path, Path.GetDirectoryName(path) ?? root.Path);
        return segments.Count >= 2 && !segments[0].StartsWith('_') ? segments[0] : null;
    }

    /// <summary>One walk. Owns the catalogue's prior state so a refreshed entry keeps its identity.</summary>
    private sealed class ScanRun
    {
        private readonly LibraryScanner _owner;
        private readonly Dictionary<string, LibraryEntry> _existing;
        private readonly DateTime _now;
        private readonly List<(LibraryRoot Root, LibraryFileInfo File)> _found = new();
        private readonly Dictionary<string, long> _cloudBytesByFolder = new(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _onlineAtStart = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, LibraryEntry> _current = new(StringComparer.OrdinalIgnoreCase);
        private readonly List<string> _makers = new();
        private int _read, _unchanged, _headers;

        public ScanRun(LibraryScanner owner, IReadOnlyList<LibraryEntry> existing, DateTime now, bool seedMakers)
        {
            _owner = owner;
            _now = now;
            // Keys compare case-insensitively, so of two stored entries differing only in case,
            // the later one wins.
            _existing = new Dictionary<string, LibraryEntry>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in existing)
            {
                _existing[entry.Path] = entry;
            }
            if (seedMakers)
            {
                // A rescan walks only part of the library, so it starts from the maker folders of every
                // entry still present.
                _makers.AddRange(existing
                    .Where(e => e.MissingSinceUtc is null)
                    .Select(e => LibraryPaths.Segments(e.RootPath, Path.GetDirectoryName(e.Path) ?? e.RootPath))
                    .Where(s => s.Count >= 2 && !s[0].StartsWith('_'))
                    .Select(s => s[0])
                    .Distinct(StringComparer.OrdinalIgnoreCase));
            }
        }

        private ILibraryFileSystem Files => _owner._files;

        /// <summary>
        /// Collect the catalogued files under each start. <paramref name="ownerOf"/> picks the root a
        /// found path is attributed to; without it, the walk's own root. A path is yielded once, to the
        /// first walk that reaches it.
        /// </summary>
        public void Enumerate(
            IReadOnlyList<(LibraryRoot Root, string Start)> starts, CancellationToken cancel, Func<string, LibraryRoot>? ownerOf = null)
        {
            var yielded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Known makers and any seeded ones are merged with what this walk finds, sorted and
            // without case duplicates. The result lands back in _makers only after the walk,
            // before ReadPass parses game lines with it.
            var makers = new SortedSet<string>(_owner._knownMakers.Concat(_makers), StringComparer.OrdinalIgnoreCase);
            _makers.Clear();
            foreach (var (asignedRoot, start) in starts)
            {
                cancel.ThrowIfCancellationRequested();
                foreach (var file in Files.Enumerate(start, asignedRoot.Recursive))
                {
                    var owned = ownerOf is null ? asignedRoot : ownerOf(file.Path);
                    if (owned is null)
                        continue;
                    // A file can be found more than once when the walk roots themselves overlap or
                    // nest. One path is one entry: keeping both would insert the same key twice later.
                    cancel.ThrowIfCancellationRequested();
                    if (file.IsOnlineOnly)
                    {
                        var folder = Path.GetDirectoryName(file.Path) ?? string.Empty;
                        // Totalled before the catalogued-extension test, so a folder's cloud bytes
                        // include its ROMs and other files. A folder holding a 2 MB online-only
                        // .gam and a 6 MB online-only ROM totals 8 MB.
                        _cloudBytesByFolder[folder] = _cloudBytesByFolder.GetValueOrDefault(folder) + file.Size;
                    }
                    // The extension is tested before recording the path as yielded, so only
                    // catalogued paths take part in de-duplication.
                    if (!IsCatalogued(file.Path) || !yielded.Add(file.Path))
                        continue;
                    if (file.IsOnlineOnly)
                    {
                        _onlineAtStart.Add(file.Path);
                    }
                    _found.Add((owned, file));
                    var maker = MakerFolder(owned, file.Path);
                    if (maker is not null)
                    {
                        makers.Add(maker);
                    }
                }
            }
            _makers.AddRange(makers);
        }

        /// <summary>
        /// Read what changed, batch it, and report progress BETWEEN batches. A cancellation surfaces from
        /// inside the loop and the caller discards nothing already written, because every batch is
        /// stored on its own.
        /// </summary>
        public void ReadPass(ILibraryEntryStore store, IProgress<LibraryScanProgress>? progress, CancellationToken cancel,
                             ManualResetEventSlim? pause)
        {
            var batch = new List<LibraryEntry>(Batch);
            for (var i = 0; i < _found.Count; i++)
            {
                // A cancel while paused throws here, like any other cancel.
                pause?.Wait(cancel);
                cancel.ThrowIfCancellationRequested();
                var (root, file) = _found[i];
                var was = _existing.GetValueOrDefault(file.Path);
                LibraryEntry entry;
                // An online-only file with unchanged size and time is kept even if it was never
                // read from content, because reading it would bring it down.
                if (was is not null && was.Size == file.Size && was.ModifiedUtc == file.ModifiedUtc
                    && (file.IsOnlineOnly || WasReadFromContent(was)))
                {
                    // What is already read is trusted — but its cloud accounting still comes fresh,
                    // because it is a property of the file's present state, not of its past one.
                    entry = Refresh(was, file);
                    _unchanged++;
                    // Record equality: an entry whose cloud state did not change is not written
                    // again.
                    if (entry != was)
                    {
                        batch.Add(entry);
                    }
                }
                else
                {
                    // Changed, new, or never read from its content: read it again, keeping its identity.
                    entry = WithIdentity(Build(root, file, was?.FirstSeenUtc ?? _now, readHeader: false), was);
                    _read++;
                    batch.Add(entry);
                }
                // Every found path lands in _current, whether written or not. This is what keeps
                // it from being marked missing.
                _current[entry.Path] = entry;
                if (batch.Count >= Batch)
                {
                    store.Upsert(batch);
                    batch.Clear();
                    progress?.Report(new LibraryScanProgress("Reading", i + 1, _found.Count));
                }
            }
            if (batch.Count > 0)
            {
                store.Upsert(batch);
            }
            // Always reported at the end, even with nothing found, as 0 of 0.
            progress?.Report(new LibraryScanProgress("Reading", _found.Count, _found.Count));
        }

        /// <summary>
        /// Open the header of every .gam's local layout that has not been read yet. Separate from
        /// <see cref="ReadPass"/> because it is the one slow step and reports as its own stage.
        /// </summary>
        public void HeaderPass(ILibraryEntryStore store, IProgress<LibraryScanProgress>? progress, CancellationToken cancel)
        {
            // Only local .gams naming a layout whose header is still unread. Once HeaderRead is
            // true, an entry kept unchanged in later scans never comes back here.
            var work = _found.Where(f => _current.TryGetValue(f.File.Path, out var e)
                && e.Kind == LibraryEntryKind.Gam && !e.HeaderRead && e.LayoutFile is not null && !f.File.IsOnlineOnly).ToList();
            var batch = new List<LibraryEntry>(Batch);
            for (var i = 0; i < work.Count; i++)
            {
                cancel.ThrowIfCancellationRequested();
                var (root, file) = work[i];
                var current = _current[file.Path];
                // Rebuilds the entry from the .gam's bytes with the header requested, keeping the
                // identity fields.
                var built = WithIdentity(Build(root, file, current.FirstSeenUtc, readHeader: true), current);
                // HeaderRead stays false when the layout is online-only, so the entry is tried
                // again on a later scan.
                if (built.HeaderRead)
                {
                    _headers++;
                }
                _current[built.Path] = built;
                if (built != current)
                {
                    batch.Add(built);
                }
                if (batch.Count >= Batch)
                {
                    store.Upsert(batch);
                    batch.Clear();
                    progress?.Report(new LibraryScanProgress("Headers", i + 1, work.Count));
                }
            }
            if (batch.Count > 0)
            {
                store.Upsert(batch);
            }
            progress?.Report(new LibraryScanProgress("Headers", work.Count, work.Count));
        }

        /// <summary>
        /// Mark what this run no longer found — but only within what it actually looked at
        /// (<paramref name="covered"/>). Returns how many were marked.
        /// </summary>
        public int MarkMissing(Func<LibraryEntry, bool> covered, ILibraryEntryStore store)
        {
            // Only entries present at the start and not already missing can be marked. They are
            // stamped with the run's start time.
            var gone = _existing.Values
                .Where(e => e.MissingSinceUtc is null && covered(e) && !_current.ContainsKey(e.Path))
                .Select(e => e.Path)
                .ToList();
            if (gone.Count > 0)
            {
                store.MarkMissing(gone, _now);
            }
            return gone.Count;
        }

        /// <summary>The run's totals, counted from what it found and what the catalogue now holds.</summary>
        public LibraryScanReport Report(DateTime finished, int marked, int purged, bool cancelled)
        {
            // Online-only files the run touched that have since come down to local storage.
            var openedOnlineOnly = _onlineAtStart.Count(path => Files.Stat(path) is { IsOnlineOnly: false });
            return new LibraryScanReport
            {
                StartedUtc = _now,
                FinishedUtc = finished,
                LayoutsSeen = _found.Count,
                Bundles = _current.Values.Count(e => e.Kind == LibraryEntryKind.Bundle),
                Gams = _current.Values.Count(e => e.Kind == LibraryEntryKind.Gam),
                Archive = _current.Values.Count(e => e.IsArchive),
                Read = _read,
                Unchanged = _unchanged,
                InCloud = _current.Values.Count(e => e.InCloud),
                HeadersRead = _headers,
                OpenedOnlineOnly = openedOnlineOnly,
                MarkedMissing = marked,
                Purged = purged,
                Cancelled = cancelled,
                // A full scan covers every root and names no one folder; a rescan sets its own.
                Folder = string.Empty,
            };
        }

        /// <summary>
        /// Whether an entry holds what only its content gives: a .gam's saved time and ROM lines, or a
        /// bundle's own manifest name.
        /// </summary>
        private static bool WasReadFromContent(LibraryEntry entry) =>
            entry.Kind == LibraryEntryKind.Gam
                ? entry.MfmeSavedUtc is not null && entry.GameRomFiles is not null
                : entry.TitleSource == LibraryFieldSource.Manifest;

        /// <summary>
        /// Identity outlives a refresh. A changed file is a changed file, not a new one: the rebuilt entry
        /// keeps the fingerprint, identity state, missing ROMs and cloud ROM bytes of the one it replaces.
        /// </summary>
        private static LibraryEntry WithIdentity(LibraryEntry built, LibraryEntry? previous) =>
            previous is null ? built : built with { Fingerprint = previous.Fingerprint, IdentityState = previous.IdentityState, MissingRoms = previous.MissingRoms, CloudRomBytes = previous.CloudRomBytes };

        /// <summary>The names on the game text's own "ROM" lines, unquoted.</summary>
        private static List<string> GameRomNames(string text)
        {
            var names = new List<string>();
            foreach (var raw in text.Split('\n', '\r'))
            {
                var line = raw.Trim();
                var split = 0;
                while (split < line.Length && !char.IsWhiteSpace(line[split])) split++;
                // A first token of exactly three characters that starts with "ROM" is the token
                // "ROM", case-sensitive, with text after it. ROM "a.p1" gives a.p1; "ROMS a.p1",
                // "rom a.p1" and a bare "ROM" give nothing.
                if (split == 3 && split < line.Length && line.StartsWith("ROM", StringComparison.Ordinal))
                {
                    var yName = line[split..].Trim().Trim('"');
                    if (yName is { Length: > 0 })
                        names.Add(yName);
                }
            }
            return names;
        }

        /// <summary>Cloud accounting recomputed from the file's present state; nothing else is read.</summary>
        private LibraryEntry Refresh(LibraryEntry previous, LibraryFileInfo file)
        {
            // A local .gam counts the set it names; anything else counts by its own path.
            var (inCloud, bytes) = previous.Kind == LibraryEntryKind.Gam && !file.IsOnlineOnly
                ? NamedCloud(file, previous.RomFiles, previous.LayoutFile)
                : (file.IsOnlineOnly, file.IsOnlineOnly ? PathOnlyCloudBytes(file) : 0L);
            // A found entry is present again, so any earlier missing mark is cleared.
            return previous with { InCloud = inCloud, CloudBytes = bytes, MissingSinceUtc = null };
        }

        private LibraryEntry Build(LibraryRoot root, LibraryFileInfo file, DateTime firstSeen, bool readHeader)
        {
            var folder = Path.GetDirectoryName(file.Path) ?? root.Path;
            var path = LibraryPaths.Segments(root.Path, folder);
            // Folder facts see an index only where the root is a tree and the path is inside one.
            var indexed = root.Recursive && path.Count >= 2;
            var maker = MakerFolder(root, file.Path);
            var folderFacts = FolderFacts.Parse(path, LibraryPaths.MachineFolderIndex(path, indexed));

            var rawTitle = Path.GetFileNameWithoutExtension(file.Path);
            var rawTitleFacts = NameTokens.StripToTitle(rawTitle);
            // Falls back to the raw file name when stripping tokens leaves nothing.
            var title = rawTitleFacts is { Length: > 0 } ? rawTitleFacts : rawTitle;

            var entry = new LibraryEntry
            {
                Path = file.Path,
                RootPath = root.Path,
                Kind = Path.GetExtension(file.Path).Equals(GamExtension, StringComparison.OrdinalIgnoreCase)
                    ? LibraryEntryKind.Gam : LibraryEntryKind.Bundle,
                Extension = Path.GetExtension(file.Path).ToLowerInvariant(),
                Size = file.Size,
                ModifiedUtc = file.ModifiedUtc,
                FirstSeenUtc = firstSeen,
                IsArchive = LibraryPaths.IsArchive(path),
                InCloud = file.IsOnlineOnly,
                CloudBytes = file.IsOnlineOnly ? PathOnlyCloudBytes(file) : 0L,
                Title = folderFacts.Title ?? title,
                TitleSource = folderFacts.Title is not null ? LibraryFieldSource.Folder : LibraryFieldSource.Filename,
                Maker = maker,
                MakerSource = maker is null ? LibraryFieldSource.Unknown : LibraryFieldSource.Folder,
                JackpotPence = folderFacts.JackpotPence ?? NameTokens.Jackpot(rawTitle)?.Pence,
                JackpotLabel = folderFacts.JackpotLabel ?? NameTokens.Jackpot(rawTitle)?.Label,
                StakePence = folderFacts.StakePence ?? NameTokens.Stake(rawTitle),
                IsDx = folderFacts.IsDx || NameTokens.IsDx(rawTitle),
                IsClassic = folderFacts.IsClassic || NameTokens.IsClassic(rawTitle),
                IsClub = folderFacts.IsClub || NameTokens.IsClub(rawTitle),
            };

            return entry.Kind switch
            {
                LibraryEntryKind.Gam => BuildGam(entry, file, folderFacts, readHeader),
                _ => BuildBundle(entry, file, folderFacts),
            };
        }

        private LibraryEntry BuildGam(LibraryEntry entry, LibraryFileInfo file, FolderFacts folderFacts, bool readHeader)
        {
            var bytes = TryReadLocal(file);
            if (bytes is null)
            {
                // MfmeSavedUtc stays null here, so this entry fails WasReadFromContent and is read
                // again next scan.
                return entry;                 // path-only: the honest floor.
            }
            var game = GamFile.Parse(bytes);
            var folder = Path.GetDirectoryName(file.Path) ?? string.Empty;
            var system = game.System is { Length: > 0 } s ? s.Trim() : null;

            var inline = GameLineFacts.Parse(game.Game, _makers);
            var romNames = new List<string> { };
            romNames.AddRange(game.Values("ROM").Where(value => value.Length > 0));
            romNames.AddRange(game.Sounds.Where(value => value.Length > 0));
            var names = romNames;
            var gameRomNames = GameRomNames(game.Text);
            var layout = game.Layout is { Length: > 0 } l ? l : null;

            // The layout's header is read only when asked for, and never when the layout is offline,
            // because reading it would bring the whole file down. A layout that is not there counts as
            // read; an offline one is tried again later.
            var layoutCertificationSane = false;
            GameLineFacts? fromHeader = null;
            if (readHeader && layout is not null)
            {
                var layoutPath = Path.Combine(folder, layout);
                var sizeFacts = Files.Stat(layoutPath);
                if (sizeFacts is null)
                {
                    // A layout that does not exist counts as read, so it is not retried on every
                    // scan.
                    layoutCertificationSane = true;
                }
                else if (!sizeFacts.IsOnlineOnly)
                {
                    layoutCertificationSane = true;
                    var header = ReadHeader(layoutPath);
                    if (header is not null)
                    {
                        // The header's second name is used only when its first yields no facts.
                        fromHeader = GameLineFacts.Parse(header.Name, _makers) ?? GameLineFacts.Parse(header.SecondName, _makers);
                    }
                }
            }

            var namedCloud = NamedCloud(file, names, layout);

            // Title and stake favour the game line, then the header, then the folder or filename.
            // Jackpot and maker favour the folder first. Setting MfmeSavedUtc marks the entry as
            // read from content.
            return entry with
            {
                System = system,
                Title = inline?.Title ?? fromHeader?.Title ?? entry.Title,
                TitleSource = inline?.Title is not null ? LibraryFieldSource.GameLine
                    : fromHeader?.Title is not null ? LibraryFieldSource.Header : entry.TitleSource,
                Maker = entry.Maker ?? inline?.Maker ?? fromHeader?.Maker,
                MakerSource = entry.Maker is not null ? LibraryFieldSource.Folder
                    : inline?.Maker is not null ? LibraryFieldSource.GameLine
                    : fromHeader?.Maker is not null ? LibraryFieldSource.Header : LibraryFieldSource.Unknown,
                JackpotPence = folderFacts.JackpotPence ?? inline?.JackpotPence ?? fromHeader?.JackpotPence ?? entry.JackpotPence,
                JackpotLabel = folderFacts.JackpotLabel ?? inline?.JackpotLabel ?? fromHeader?.JackpotLabel ?? entry.JackpotLabel,
                StakePence = inline?.StakePence ?? fromHeader?.StakePence ?? entry.StakePence,
                IsDx = entry.IsDx || (inline?.IsDx ?? false),
                IsClassic = entry.IsClassic || (inline?.IsClassic ?? false),
                IsClub = entry.IsClub || (inline?.IsClub ?? false),
                Credit = fromHeader?.Credit ?? inline?.Credit,
                GamDxKey = game.Value("DX") switch
                {
                    "1" => true,
                    "0" => false,
                    _ => null,
                },
                MfmePlayed = int.TryParse(game.Value("Played"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var played) ? played : null,
                MfmeTotalIn = long.TryParse(game.Value("TotalIn"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var totalIn) ? totalIn : null,
                MfmeTotalOut = long.TryParse(game.Value("TotalOut"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var totalOut) ? totalOut : null,
                MfmeSavedUtc = file.ModifiedUtc,
                LayoutFile = layout,
                RomFiles = names,
                GameRomFiles = gameRomNames,
                HeaderRead = readHeader && layoutCertificationSane,
                InCloud = namedCloud.InCloud,
                CloudBytes = namedCloud.Bytes,
            };
        }

        private LibraryEntry BuildBundle(LibraryEntry entry, LibraryFileInfo file, FolderFacts folderFacts)
        {
            var importer = ImportPlatforms.ForPath(file.Path);
            var nestedArchive = BundleExtensions.IsBundlePath(file.Path);
            // The importer's board is kept even when the bundle cannot be opened.
            entry = entry with { BoardKey = importer?.Board };
            Stream? stream = null;
            if (!file.IsOnlineOnly)
            {
                stream = TryOpenLocal(file);
                // An archive that cannot be opened keeps what its path told; the title still displays.
                if (stream is null)
                {
                    return entry;
                }
            }
            else
            {
                // An online-only bundle keeps its path facts. It is still kept as unchanged later,
                // because the unchanged test accepts online-only files.
                return entry;
            }

            using (stream)
            {
                // A bundle knows its own board and headline machine.
                if (nestedArchive)
                {
                    var gallery = GalleryCatalogue.TryRead(stream, file.Path);
                    if (gallery is not null)
                    {
                        // The headline jackpot is held in pounds and converted to pence, so 25
                        // becomes 2500. Zero, negative or absent values fall through to the folder
                        // and name.
                        var headlineJackpotPounds = gallery.HeadlineConfig?.JackpotPounds is > 0 and var p ? p * 100 : (int?)null;
                        var headlineStakePence = Core.Boards.Electrocoin.MachineConfig.ParsePence(gallery.HeadlineConfig?.StakeLabel) is > 0 and var s ? s : (int?)null;
                        return entry with
                        {
                            BoardKey = gallery.Board,
                            Title = gallery.DisplayName,
                            TitleSource = LibraryFieldSource.Manifest,
                            JackpotPence = headlineJackpotPounds ?? folderFacts.JackpotPence ?? NameTokens.Jackpot(gallery.DisplayName)?.Pence ?? entry.JackpotPence,
                            JackpotLabel = headlineJackpotPounds is not null ? gallery.JackpotLabel
                                : folderFacts.JackpotLabel ?? NameTokens.Jackpot(gallery.DisplayName)?.Label ?? entry.JackpotLabel,
                            StakePence = headlineStakePence ?? entry.StakePence,
                            IsDx = gallery.DefaultSkinIsPhoto || entry.IsDx || NameTokens.IsDx(gallery.DisplayName),
                            IsClub = entry.IsClub || NameTokens.IsClub(gallery.DisplayName),
                        };
                    }
                }
                // A layout package's own name outranks its filename; a folder's jackpot stays ahead of it.
                var manifestName = ManifestName(stream);
                if (manifestName is not null)
                {
                    return entry with
                    {
                        Title = manifestName,
                        TitleSource = LibraryFieldSource.Manifest,
                        JackpotPence = folderFacts.JackpotPence ?? NameTokens.Jackpot(manifestName)?.Pence ?? entry.JackpotPence,
                        JackpotLabel = folderFacts.JackpotLabel ?? NameTokens.Jackpot(manifestName)?.Label ?? entry.JackpotLabel,
                        IsDx = entry.IsDx || NameTokens.IsDx(manifestName),
                        IsClub = entry.IsClub || NameTokens.IsClub(manifestName),
                    };
                }
            }
            return entry;
        }

        /// <summary>
        /// A layout package's own name, read from its `layout.json`. Opens one stored entry of a zip —
        /// never the whole package.
        /// </summary>
        private static string? ManifestName(Stream stream)
        {
            try
            {
                stream.Position = 0;
                // The stream is left open because the caller's using block disposes it.
                using var zip = new ZipArchive(stream, ZipArchiveMode.Read, leaveOpen: true);
                var entry = zip.GetEntry("layout.json");
                if (entry is null)
                {
                    return null;
                }
                using var json = entry.Open();
                using var document = JsonDocument.Parse(json);
                if (document.RootElement.ValueKind == JsonValueKind.Object
                    && document.RootElement.TryGetProperty("name", out var name)
                    && name.ValueKind == JsonValueKind.String)
                {
                    var value = name.GetString();
                    // An empty name, or exactly "Untitled" (compared ordinally), counts as no
                    // name, so the filename title stands.
                    return value is { Length: > 0 } && !value.Equals("Untitled", StringComparison.Ordinal) ? value : null;
                }
            }
            catch (Exception ex) when (ex is InvalidDataException or JsonException or IOException)
            {
                return null;
            }
            return null;
        }

        /// <summary>The layout's header facts, or null when it cannot be read.</summary>
        private LayoutHeaderFacts? ReadHeader(string layoutPath)
        {
            try
            {
                using var stream = Files.OpenRead(layoutPath);
                return LayoutHeaderFacts.TryRead(stream);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return null;
            }
        }

        /// <summary>Cloud state of a file together with the ROMs and layout it names beside it.</summary>
        private (bool InCloud, long Bytes) NamedCloud(LibraryFileInfo file, IReadOnlyList<string> roms, string? layoutFile)
        {
            var inCloud = file.IsOnlineOnly;
            var bytes = file.IsOnlineOnly ? file.Size : 0L;
            var folder = Path.GetDirectoryName(file.Path) ?? string.Empty;
            // The layout is checked together with the ROMs. A name listed twice, in any case, is
            // counted once.
            foreach (var name in roms.Append(layoutFile).Where(path => path is not null).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                string path;
                try { path = Path.Combine(folder, name!); }
                catch (ArgumentException) { continue; }   // malformed name — not a file here
                var facts = Files.Stat(path);
                if (facts is not null && facts.IsOnlineOnly)
                {
                    inCloud = true;
                    bytes += facts.Size;          // declared bytes
                    // Recorded so the report can count ROMs and layouts that came down during the
                    // run.
                    _onlineAtStart.Add(facts.Path);
                }
            }
            return (inCloud, bytes);
        }

        private long PathOnlyCloudBytes(LibraryFileInfo file) =>
            Math.Max(file.Size, _cloudBytesByFolder.GetValueOrDefault(Path.GetDirectoryName(file.Path) ?? string.Empty));

        /// <summary>A local file's bytes — or null when it is online-only or cannot be read.</summary>
        private byte[]? TryReadLocal(LibraryFileInfo file)
        {
            using var stream = TryOpenLocal(file);
            if (stream is null)
            {
                return null;
            }
            try
            {
                using var memory = new MemoryStream();
                stream.CopyTo(memory);
                return memory.ToArray();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return null;
            }
        }

        /// <summary>
        /// A read handle to a file that is local both as found and as it stands now — or null, so an
        /// online-only file is never brought down by the scan.
        /// </summary>
        private Stream? TryOpenLocal(LibraryFileInfo file)
        {
            if (file.IsOnlineOnly)
            {
                return null;
            }
            // The file is checked again now, because it may have gone online-only since the walk.
            // A file that has vanished is also skipped.
            var stat = Files.Stat(file.Path);
            if (stat is null || stat.IsOnlineOnly)
            {
                return null;
            }
            try
            {
                return Files.OpenRead(file.Path);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                return null;
            }
        }
    }
}
