using System.Globalization;
using System.Text;
using Microsoft.UI.Dispatching;
using Sellaren.Layout.Arcade;
using Sellaren.Layout.Library;
using Sellaren.Layout.Library.Catalogue;
using Sellaren.Layout.Library.Identity;
using Sellaren.Layout.Library.Query;
using Sellaren.Layout.Library.Scan;
using Sellaren.Layout.Library.Store;
using Sellaren.Layout.Library.Transfer;

namespace Sellaren.WinUI.Library;

/// <summary>
/// The app's owner of the layout library: the single place that decides when to scan, what to
/// update as the scan reports, and which pages must redraw afterwards.
/// </summary>
/// <remarks>
/// <para>
/// Work runs on one background thread, one job at a time: a newer job waits for the one ahead
/// of it, and a rescan cancels the one that is running. A catalogue import is never pre-empted by
/// the scan the watcher starts, so the two can only queue behind one another.
/// </para>
/// <para>
/// Reads are snapshot-swapped: <see cref="Cards"/> and friends give whatever the last
/// completed reload built, so a page can never see a half-updated library. <see cref="Updated"/>
/// fires on the window's own thread after each reload.
/// </para>
/// </remarks>
public sealed class LibraryService : IDisposable
{
    /// <summary>
    /// A single immutable picture of the library: everything a page reads, published together so
    /// two that ask at once see the same library.
    /// </summary>
    private sealed record Snapshot(
        IReadOnlyList<LibraryCard> Cards,
        LibraryVocabulary Vocabulary,
        int Layouts,
        LibraryScanSummary? LastScan,
        DatCatalogueInfo? Catalogue,
        IReadOnlyCollection<string> CatalogueMakers,
        (int Overrides, int GenericPresent) Folders,
        int Identified,
        long CloudRomBytes,
        IReadOnlyList<LibraryUserShelf> Shelves,
        IReadOnlyList<LibraryShelfMember> Members,
        IReadOnlyList<string> Tags,
        IReadOnlyDictionary<string, string> SubjectByPath)
    {
        /// <summary>
        /// This is what every reader sees until the first reload completes.
        /// </summary>
        public static Snapshot Empty { get; } = new(
            Array.Empty<LibraryCard>(), LibraryVocabulary.Empty, 0, null, null,
            Array.Empty<string>(), (0, 0), 0, 0, Array.Empty<LibraryUserShelf>(),
            Array.Empty<LibraryShelfMember>(), Array.Empty<string>(),
            new Dictionary<string, string>());
    }

    private readonly LibraryStore _store;
    private readonly DispatcherQueue _dispatcher;
    private readonly Func<string?> _defaultFolder;
    private readonly object _scanGate = new();
    /// <summary>
    /// Starts set, meaning not paused. Reset pauses; Set releases.
    /// </summary>
    private readonly ManualResetEventSlim _pause = new(initialState: true);
    private readonly LibraryPlaySession _session = new();
    private readonly object _watchGate = new();

    private CancellationTokenSource _scanCancel = new();
    private Task _scan = Task.CompletedTask;
    /// <summary>
    /// Volatile so a reader on another thread sees a newly swapped snapshot whole.
    /// </summary>
    private volatile Snapshot _snapshot = Snapshot.Empty;
    private LibraryWatcher? _watcher;
    private bool _disposed;
    private volatile IdentifyReport? _lastIdentify;
    private volatile bool _identifying;
    private string _progress = string.Empty;

    private const string ReadOnlySentence =
        "This catalogue was made by a newer SELLAREN, so it is not changed.";

    /// <summary>Where the catalogue lives; shown under the import buttons.</summary>
    public string DatabasePath { get; private init; } = string.Empty;

    private LibraryService(
        LibraryStore store,
        DispatcherQueue dispatcher,
        Func<string?> defaultFolder)
    {
        _store = store;
        _dispatcher = dispatcher;
        _defaultFolder = defaultFolder;
    }

    /// <summary>Raised on the window's own thread after each reload, and on progress changes.</summary>
    public event EventHandler? Updated;

    /// <summary>Every catalogued layout, grouped the way the library wall shows them.</summary>
    public IReadOnlyList<LibraryCard> Cards => _snapshot.Cards;

    /// <summary>Everything the filter bar offers as a fact to pick, and how often.</summary>
    public LibraryVocabulary Vocabulary => _snapshot.Vocabulary;

    /// <summary>How many layouts the library knows that are still on disk.</summary>
    public int LayoutCount => _snapshot.Layouts;

    /// <summary>True when a newer SELLAREN wrote this file, so nothing here is changed.</summary>
    public bool IsReadOnly => _store.IsReadOnly;

    /// <summary>True while a scan is running or waiting its turn.</summary>
    public bool IsScanning => !_scan.IsCompleted;

    /// <summary>True while the automatic identification pass is working through layouts.</summary>
    public bool IsIdentifying => _identifying;

    /// <summary>True after the person has paused scanning until they press Resume.</summary>
    public bool IsPaused => !_pause.IsSet;

    /// <summary>A one-line account of what the running scan is doing; empty when it is idle.</summary>
    public string Progress => _progress;

    /// <summary>The last scanner report, or <c>null</c> before any scan has finished.</summary>
    public LibraryScanSummary? LastScan => _snapshot.LastScan;

    /// <summary>The last identification report, or <c>null</c> before any pass has finished.</summary>
    public IdentifyReport? LastIdentify => _lastIdentify;

    /// <summary>How many layouts on disk carry a fingerprint.</summary>
    public int IdentifiedCount => _snapshot.Identified;

    /// <summary>What is loaded, or <c>null</c> when no catalogue has been imported.</summary>
    public DatCatalogueInfo? Catalogue => _snapshot.Catalogue;

    /// <summary>How each catalogued maker's own folder fared (overrides, generic match).</summary>
    public (int Overrides, int GenericPresent) CatalogueFolders => _snapshot.Folders;

    /// <summary>How many bytes the cloud copies of identified layouts occupy, counted once per folder.</summary>
    public long CloudRomBytes => _snapshot.CloudRomBytes;

    /// <summary>The strongest of the app's well-known library folders that actually exists, if any.</summary>
    public string? DefaultFolder => _defaultFolder();

    /// <summary>The folders the person has added.</summary>
    public IReadOnlyList<LibraryRoot> UserRoots => _store.LoadRoots();

    /// <summary>
    /// Opens the library at <see cref="LibraryDatabasePath.Resolve"/>, or reports why not.
    /// </summary>
    /// <remarks>
    /// A null result means the catalogue could not be used at all (a protected file, a permissions
    /// problem, a locked disk); <paramref name="error"/> carries what is shown to the person.
    /// Opening never scans: the library simply starts empty.
    /// </remarks>
    public static LibraryService? TryOpen(
        DispatcherQueue dispatcher, Func<string?> defaultFolder, out string? error)
    {
        // Only the three caught exception kinds become a message for the person; any other
        // exception escapes to the caller.
        ArgumentNullException.ThrowIfNull(dispatcher);
        ArgumentNullException.ThrowIfNull(defaultFolder);
        var path = LibraryDatabasePath.Resolve();
        try
        {
            var store = LibraryStore.Open(path);
            error = null;
            return new LibraryService(store, dispatcher, defaultFolder) { DatabasePath = path };
        }
        catch (Exception exception)
            when (exception is IOException or UnauthorizedAccessException or Microsoft.Data.Sqlite.SqliteException)
        {
            error = exception.Message;
            return null;
        }
    }

    /// <summary>Loads the catalogue, scans every folder once, then starts watching them.</summary>
    public void Start() => Task.Run(() =>
    {
        // What is already known is on the wall before the walk finishes.
        Reload();
        Rescan();
        Watch();
    });

    /// <summary>Walks every root once, adding new layouts and fixing moves. Cancels a running scan first.</summary>
    public void Rescan()
    {
        // A read-only catalogue is never walked; the wall is only rebuilt from what is stored.
        if (IsReadOnly)
        {
            Reload();
            return;
        }

        Enqueue(cancelRunning: true, work: cancel =>
        {
            RunScan(cancel);
            RunIdentify(IdentifyOptions.Background, cancel);
        });
    }

    /// <summary>Stops the scan before its next folder until <see cref="Resume"/> is pressed.</summary>
    public void Pause()
    {
        _pause.Reset();
        Raise();
    }

    /// <summary>Lets a paused scan continue from where it stopped.</summary>
    public void Resume()
    {
        _pause.Set();
        Raise();
    }

    /// <summary>
    /// Reads <paramref name="path"/> and stores it as the catalogue, replacing whatever was
    /// imported before, then re-identifies the library against the new list.
    /// </summary>
    /// <remarks>
    /// Returns the sentence to show the person when the file could not be read, or <c>null</c>
    /// when it is in: either way the wall has redrawn. The read is the slow part, so it runs
    /// here rather than on the window's thread.
    /// </remarks>
    public Task<string?> ImportCatalogue(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // Continuations run asynchronously so the caller's await does not resume on the worker
        // thread in the middle of this job.
        var done = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        if (IsReadOnly)
        {
            done.SetResult(ReadOnlySentence);
            return done.Task;
        }

        Enqueue(cancelRunning: false, work: cancel =>
        {
            try
            {
                _progress = "Reading the ROM catalogue";
                Raise();
                var catalogue = DatParser.ReadFile(path, DateTime.UtcNow);
                _store.ReplaceCatalogue(catalogue.Info, catalogue.Sets);
                Reload();
                // On success the result is set after Reload and before identifying, so the caller
                // resumes while the re-identify pass still runs.
                done.TrySetResult(null);
            }
            catch (Exception exception)
                when (exception is IOException or InvalidDataException or UnauthorizedAccessException or Microsoft.Data.Sqlite.SqliteException)
            {
                done.TrySetResult(exception.Message);
                _progress = string.Empty;
                Reload();
                // When the read or store step fails, the job ends without a re-identify pass.
                return;
            }

            RunIdentify(IdentifyOptions.Background, cancel);
        });
        // A job skipped by a later rescan never runs, so the caller is answered once the queue passes it.
        _scan.ContinueWith(_ => done.TrySetResult("The catalogue import was stopped before it started."), TaskScheduler.Default);
        return done.Task;
    }

    /// <summary>Forgets the catalogue.</summary>
    public void RemoveCatalogue()
    {
        if (IsReadOnly)
        {
            return;
        }

        Enqueue(cancelRunning: false, work: _ =>
        {
            _store.RemoveCatalogue();
            Reload();
        });
    }

    /// <summary>
    /// Identifies the given layouts now, waiting its turn behind any running identify or scan.
    /// </summary>
    public void IdentifyOne(IEnumerable<string> paths)
    {
        ArgumentNullException.ThrowIfNull(paths);
        // Paths are deduplicated case-insensitively. An empty set queues nothing.
        var only = new HashSet<string>(paths, StringComparer.OrdinalIgnoreCase);
        if (IsReadOnly || only.Count == 0)
        {
            return;
        }

        Enqueue(cancelRunning: false, work: cancel => RunIdentify(
            new IdentifyOptions { AllowHydration = true, OnlyPaths = only }, cancel));
    }

    /// <summary>
    /// Brings a version's game ROMs down from the sync client that keeps them online only; null
    /// where the library is read-only.
    /// </summary>
    public Task<Sellaren.Layout.Library.Cloud.AssetSync.FetchResult?> DownloadGameRomsAsync(LibraryVersion version) =>
        IsReadOnly
            ? Task.FromResult<Sellaren.Layout.Library.Cloud.AssetSync.FetchResult?>(null)
            : Task.Run<Sellaren.Layout.Library.Cloud.AssetSync.FetchResult?>(() => Sellaren.Layout.Library.Cloud.AssetSync.Fetch(
                version.Layouts.SelectMany(layout => (layout.GameRomFiles ?? []).Select(name =>
                    Path.Combine(Path.GetDirectoryName(layout.Path) ?? layout.RootPath, name)))));

    /// <summary>
    /// Identifies a version's layouts again now their ROMs are here; the match they carry until
    /// that identify lands and the library redraws.
    /// </summary>
    public DatMatch? IdentifyAfterDownload(LibraryVersion version)
    {
        IdentifyOne(version.Layouts.Select(layout => layout.Path));
        return version.Fields.Match;
    }

    /// <summary>Reads a layout's fields afresh, and redraws.</summary>
    public void RefreshFields(LibraryEntry layout)
    {
        ArgumentNullException.ThrowIfNull(layout);
        Task.Run(Reload);
    }

    /// <summary>Identifies every layout, now.</summary>
    public void IdentifyEverything()
    {
        if (IsReadOnly)
        {
            return;
        }

        Enqueue(cancelRunning: false, work: cancel => RunIdentify(
            new IdentifyOptions { AllowHydration = true }, cancel));
    }

    /// <summary>
    /// Records, or with a null/blank <paramref name="value"/> clears, the edit on the subject
    /// behind <paramref name="layout"/>, and redraws.
    /// </summary>
    public void SetEdit(LibraryEntry layout, LibraryEditField field, string? value)
    {
        ArgumentNullException.ThrowIfNull(layout);
        _store.SetEdit(LibrarySubject.For(layout), field, value, DateTime.UtcNow);
        Task.Run(Reload);
    }

    /// <summary>
    /// Records that <paramref name="setName"/> is the right identification of this layout, so it
    /// stops being treated as a guess.
    /// </summary>
    public void ConfirmMatch(LibraryEntry layout, string setName)
        => Decide(layout, setName, MatchDecisionState.Confirmed);

    /// <summary>
    /// Records that <paramref name="setName"/> is not the right identification of this layout.
    /// </summary>
    public void RejectMatch(LibraryEntry layout, string setName)
        => Decide(layout, setName, MatchDecisionState.Rejected);

    /// <summary>
    /// Records that <paramref name="setName"/> is the intended match for this layout.
    /// </summary>
    public void PickCandidate(LibraryEntry layout, string setName)
        => Decide(layout, setName, MatchDecisionState.Confirmed);

    /// <summary>
    /// Remembers <paramref name="folder"/>, works out what is already there, and then keeps on
    /// watching it.
    /// </summary>
    /// <exception cref="ArgumentException"><paramref name="folder"/> is null, empty or blank.</exception>
    public void AddRoot(string folder)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(folder);
        // The folder is trimmed and made absolute before it is stored.
        _store.AddRoot(Path.GetFullPath(folder.Trim()), DateTime.UtcNow);
        // Scan before watching: if the watcher cannot start, the walk has still done its job.
        Rescan();
        Watch();
    }

    /// <summary>
    /// Stops watching <paramref name="folder"/>.
    /// </summary>
    public void RemoveRoot(string folder)
    {
        ArgumentNullException.ThrowIfNull(folder);
        _store.RemoveRoot(folder);
        Task.Run(Reload);
        // Watch rebuilds the watcher from the current roots, which drops the removed folder.
        Watch();
    }

    /// <summary>Stamps a layout's last-played time. A missing row does nothing.</summary>
    public void RecordOpened(string path)
    {
        ArgumentNullException.ThrowIfNull(path);
        _store.RecordOpened(path, DateTime.UtcNow);
        Task.Run(Reload);
    }

    /// <summary>Marks or unmarks a layout as a favourite.</summary>
    public void SetFavourite(string path, bool favourite)
    {
        ArgumentNullException.ThrowIfNull(path);
        _store.SetFavourite(path, favourite, DateTime.UtcNow);
        Task.Run(Reload);
    }

    // The shelf page reads these; the whole snapshot is published together.

    /// <summary>The app's own shelves in wall order. Empty until the first reload completes.</summary>
    public IReadOnlyList<LibraryUserShelf> Shelves => _snapshot.Shelves;

    /// <summary>Every tag any subject carries, in one display order: the filter bar's set.</summary>
    public IReadOnlyList<string> AllTags => _snapshot.Tags;

    // ----- Shelf mutations (optimistic: the snapshot publishes the new state at once) ------

    /// <summary>Adds a search shelf preloaded with a live search snapshot.</summary>
    public string? CreateSearchShelf(
        string name, string query, IReadOnlyList<FacetSelection> facets)
    {
        ArgumentNullException.ThrowIfNull(facets);
        var rejected = CheckName(name);
        if (rejected is not null)
        {
            return rejected;
        }

        var id = _store.CreateShelf(
            new LibraryUserShelf
            {
                Id = 0,
                Name = name.Trim(),
                Kind = LibraryShelfKind.Search,
                Query = query?.Trim() ?? string.Empty,
                Facets = Snapshots(facets),
            },
            DateTime.UtcNow);
        ShelvesChanged();
        // The shelves redraw even when the store refused, so the page shows the store's actual
        // state.
        return id is null ? NameTakenOrReadOnly(name) : null;
    }

    /// <summary>Adds an empty list shelf. Returns the new id, or the reason it could not be made.</summary>
    public (string? Reason, long Id) CreateListShelf(string name)
    {
        var rejected = CheckName(name);
        if (rejected is not null)
        {
            return (rejected, 0);
        }

        var id = _store.CreateShelf(
            new LibraryUserShelf { Id = 0, Name = name.Trim(), Kind = LibraryShelfKind.List },
            DateTime.UtcNow);
        ShelvesChanged();
        return id is { } value ? (null, value) : (NameTakenOrReadOnly(name), 0);
    }

    public string? RenameShelf(long id, string name)
    {
        var shelf = FindShelf(id);
        if (shelf is null)
        {
            return "That shelf has gone.";
        }

        var rejected = CheckName(name, except: id);
        if (rejected is not null)
        {
            return rejected;
        }

        var renamed = _store.UpdateShelf(shelf with { Name = name.Trim() });
        ShelvesChanged();
        return renamed ? null : NameTakenOrReadOnly(name);
    }

    /// <summary>Replaces a smart shelf's search with what is on screen now.</summary>
    public void ReplaceShelfSearch(long id, string query, IReadOnlyList<FacetSelection> facets)
    {
        ArgumentNullException.ThrowIfNull(facets);
        var shelf = FindShelf(id);
        if (shelf is null || shelf.Kind != LibraryShelfKind.Search)
        {
            return;
        }

        _store.UpdateShelf(shelf with { Query = query?.Trim() ?? string.Empty, Facets = Snapshots(facets) });
        ShelvesChanged();
    }

    public void DeleteShelf(long id)
    {
        _store.DeleteShelf(id);
        ShelvesChanged();
    }

    public void AddToShelf(long id, LibraryCard card)
    {
        ArgumentNullException.ThrowIfNull(card);
        _store.AddShelfMember(id, card.Default.Path, DateTime.UtcNow);
        ShelvesChanged();
    }

    /// <summary>Removes the resolved row(s) of a list shelf; nothing else on disk is affected.</summary>
    public void RemoveFromShelf(long id, LibraryCard card)
    {
        ArgumentNullException.ThrowIfNull(card);
        var snapshot = _snapshot;
        var cardPaths = new HashSet<string>(card.Layouts.Select(layout => layout.Path), StringComparer.OrdinalIgnoreCase);
        // These are the keys of the present-layout map in a fixed case-insensitive order, which is
        // what Resolve receives as the stored paths.
        var storedPaths = snapshot.SubjectByPath.Keys
            .Order(StringComparer.OrdinalIgnoreCase)
            .ToList();
        // Each resolved row pairs a stored member (Item1) with the path it maps to now (Item2). A
        // member saved under an older path is removed when it now maps to one of the card's
        // layouts. The card's own paths are added as well, in case they were stored directly.
        var removePaths = LibraryShelfMembers.Resolve(
                snapshot.Members.Where(member => member.ShelfId == id),
                snapshot.SubjectByPath,
                storedPaths)
            .Where(row => cardPaths.Contains(row.Item2))
            .Select(row => row.Item1.Path)
            .Concat(cardPaths)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();
        _store.RemoveShelfMembers(id, Array.Empty<string>(), removePaths);
        ShelvesChanged();
    }

    /// <summary>Saves a list shelf under <paramref name="name"/> with these paths and launch settings, replacing a list shelf of that name.</summary>
    public string? SaveArcadeShelf(
        string name,
        IReadOnlyList<string> paths,
        LibraryShelfLaunch launch,
        out bool replaced)
    {
        ArgumentNullException.ThrowIfNull(paths);
        ArgumentNullException.ThrowIfNull(launch);
        replaced = false;
        if (IsReadOnly)
        {
            return ReadOnlySentence;
        }

        var trimmed = name?.Trim() ?? string.Empty;
        // The name is matched case-insensitively after trimming, against search and list shelves
        // alike.
        var existing = _store.LoadShelves().FirstOrDefault(candidate =>
            string.Equals(candidate.Name, trimmed, StringComparison.OrdinalIgnoreCase));

        var now = DateTime.UtcNow;
        long shelfId;
        if (existing is not null)
        {
            if (existing.Kind != LibraryShelfKind.List)
            {
                return $"\"{existing.Name}\" is a saved search on the Machines wall. Choose another name.";
            }

            // Reusing an existing list shelf skips CheckName, because the name is already its own.
            // Its members are replaced wholesale below.
            _store.UpdateShelf(existing with { Launch = launch });
            shelfId = existing.Id;
            replaced = true;
        }
        else
        {
            var rejected = CheckName(trimmed);
            if (rejected is not null)
            {
                return rejected;
            }

            var created = _store.CreateShelf(
                new LibraryUserShelf
                {
                    Id = 0, Name = trimmed, Kind = LibraryShelfKind.List, Launch = launch,
                },
                now);
            if (created is not { } newId)
            {
                return NameTakenOrReadOnly(trimmed);
            }

            shelfId = newId;
        }

        _store.ReplaceShelfMembers(shelfId, paths, now);
        ShelvesChanged();
        return null;
    }

    public IReadOnlyList<string> ShelfPaths(long id, IReadOnlyCollection<string> candidates)
    {
        ArgumentNullException.ThrowIfNull(candidates);
        var snapshot = _snapshot;
        return LibraryShelfMembers.PathsFor(
            snapshot.Members.Where(member => member.ShelfId == id),
            snapshot.SubjectByPath,
            candidates);
    }

    public IReadOnlyList<LibraryShelfMember> ShelfMembers(long id) =>
        _snapshot.Members.Where(member => member.ShelfId == id).OrderBy(member => member.Position).ToList();

    /// <summary>
    /// Writes or removes one tag, on every subject the card covers.
    /// </summary>
    public string? SetTag(LibraryCard card, string text, bool on)
    {
        ArgumentNullException.ThrowIfNull(card);
        if (IsReadOnly)
        {
            return ReadOnlySentence;
        }
        if (!LibraryTags.TryNormalise(text, out var norm))
        {
            return $"A tag is 1 to {40} characters.";
        }

        var now = DateTime.UtcNow;
        foreach (var subject in card.Subjects)
        {
            _store.SetTag(subject, norm, on, now);
        }
        Task.Run(Reload);
        return null;
    }

    /// <summary>One-time-per-store Arcade-library migration from the service seam.</summary>
    public (int Created, int AlreadyPresent) MoveArcadeLibraries(
        IReadOnlyList<ArcadeLibrary> libraries)
    {
        ArgumentNullException.ThrowIfNull(libraries);
        (int Created, int AlreadyPresent) result = _store.MigrateArcadeLibraries(
            libraries.Select(LibraryShelfSeed.From).ToList(), DateTime.UtcNow);
        // Shelves are refreshed only when the migration created something.
        if (result.Created > 0)
        {
            ShelvesChanged();
        }

        return result;
    }

    /// <summary>The session anchor. The shell knows when a run is starting; this is the hook.</summary>
    public void BeginSession(string path)
    {
        ArgumentNullException.ThrowIfNull(path);
        Store(_session.Begin(path, DateTime.UtcNow));
    }

    /// <summary>The shell knows the run ended; credit what accumulated.</summary>
    public void EndSession() => Store(_session.End(DateTime.UtcNow));

    /// <summary>
    /// Begin can hand back a finished span as well as End can. Null means there is nothing to
    /// credit.
    /// </summary>
    private void Store((string Path, TimeSpan Delta)? finished)
    {
        if (finished is not { } value)
        {
            return;
        }

        _store.AddPlayTime(value.Path, value.Delta, DateTime.UtcNow);
        Task.Run(Reload);
    }

    /// <summary>
    /// Shelves and members are published straight into the current snapshot, so the page sees the
    /// change before the background reload rebuilds everything else.
    /// </summary>
    private void ShelvesChanged()
    {
        _snapshot = _snapshot with
        {
            Shelves = _store.LoadShelves(),
            Members = _store.LoadShelfMembers(),
        };
        Task.Run(Reload);
    }

    private LibraryUserShelf? FindShelf(long id) =>
        _store.LoadShelves().FirstOrDefault(s => s.Id == id);

    /// <summary>
    /// Validation runs against every other shelf's name. Passing the shelf's own id as except lets
    /// a rename keep the same name.
    /// </summary>
    private string? CheckName(string? name, long? except = null)
    {
        if (IsReadOnly)
        {
            return ReadOnlySentence;
        }
        // Rename-to-self is fine (its id is excepted).
        var taken = _store.LoadShelves()
            .Where(s => s.Id != except)
            .Select(s => s.Name);
        return LibraryShelfNames.Validate(name, taken);
    }

    /// <summary>
    /// Called after the store refused a create or update. The refusal is reported as read-only when
    /// the store is read-only, and as a name clash otherwise.
    /// </summary>
    private string NameTakenOrReadOnly(string? name) =>
        IsReadOnly ? ReadOnlySentence : $"You already have a shelf called \"{name?.Trim()}\".";

    /// <summary>
    /// Selections with nothing picked are dropped, so a shelf never stores an empty facet.
    /// </summary>
    private static IReadOnlyList<IReadOnlyDictionary<LibraryFacet, IReadOnlyList<string>>> Snapshots(
        IReadOnlyList<FacetSelection> facets) =>
        facets.Where(f => !f.IsEmpty).Select(f => f.Snapshot()).ToList();

    /// <summary>Writes the library's own work (not the catalogue or the scan) to a SELLAREN export file.</summary>
    /// <remarks>
    /// <paramref name="path"/> is replaced whole: a crash mid-write leaves the previous export,
    /// not a half-written one.
    /// </remarks>
    public Task<string?> ExportAsync(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        return Task.Run<string?>(() =>
        {
            try
            {
                var export = _store.Export(DateTime.UtcNow);
                WriteFile(path, stream => LibraryExportFile.Write(stream, export));
                return $"Saved {export.Summary()} to {Path.GetFileName(path)}.";
            }
            catch (Exception exception)
                when (exception is IOException or UnauthorizedAccessException or Microsoft.Data.Sqlite.SqliteException)
            {
                return "The export could not be saved: " + exception.Message;
            }
        });
    }

    /// <summary>Merges a SELLAREN export file into the library, then starts watching the folders it names.</summary>
    /// <remarks>
    /// Folders that do not exist on this PC are skipped and named, never added as dead roots.
    /// A refused file (not a SELLAREN export) is reported and changes nothing.
    /// </remarks>
    public Task<string?> ImportAsync(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var done = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
        if (IsReadOnly)
        {
            done.SetResult(ReadOnlySentence);
            return done.Task;
        }

        // The job does not cancel a running scan; it waits its turn.
        Enqueue(cancelRunning: false, work: _ =>
        {
            var updated = false;
            try
            {
                LibraryExport export;
                using (var stream = File.OpenRead(path))
                {
                    export = LibraryExportFile.Read(stream);
                }

                var result = _store.Import(export, DateTime.UtcNow);
                var (added, missing) = AddImportedRoots(export.Roots ?? Array.Empty<string>());
                // Watch and Rescan follow only when new folders were added. A merge that adds no
                // folders needs just the reload below.
                updated = added.Count > 0;
                done.TrySetResult(result.Summary() + FoldersSentence(added, missing));
            }
            catch (InvalidDataException refused)
            {
                done.TrySetResult(refused.Message);
            }
            catch (Exception exception)
                when (exception is IOException or UnauthorizedAccessException or Microsoft.Data.Sqlite.SqliteException)
            {
                done.TrySetResult("That file could not be imported: " + exception.Message);
            }
            catch (Exception exception)
            {
                done.TrySetResult("That file could not be imported: " + exception.Message);
            }

            Reload();
            if (updated)
            {
                Watch();
                // Called from inside this job, the rescan chains behind it, so it starts only
                // after this job returns. It also cancels any job queued after this one that has
                // not started.
                Rescan();
            }
        });
        // A job skipped by a later rescan never runs, so the caller is answered once the queue passes it.
        _scan.ContinueWith(_ => done.TrySetResult("The import was stopped before it started."), TaskScheduler.Default);
        return done.Task;
    }

    /// <summary>
    /// Writes the corrections report to <paramref name="path"/>.
    /// </summary>
    public Task<string?> ExportCorrectionsAsync(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        return Task.Run<string?>(() =>
        {
            try
            {
                var report = LibraryCorrections.Build(_store, new DiskFileSystem());
                WriteFile(path, stream =>
                {
                    // No byte-order mark is written. leaveOpen lets WriteFile's own using close
                    // the stream after the writer flushes.
                    using var writer = new StreamWriter(stream, new UTF8Encoding(false), leaveOpen: true);
                    // The report is stamped in local time, unlike the stored UTC stamps.
                    LibraryCorrections.WriteText(writer, report, DateTime.Now);
                });

                // For example, 1 gives "1 machine" and 3 gives "3 machines". Unidentified 1 gives
                // "1 corrected layout is", and 2 gives "2 corrected layouts are".
                var subjects = $"{report.Machines.Count:N0} machine{(report.Machines.Count == 1 ? string.Empty : "s")}";
                var skipped = report.Unidentified == 0
                    ? string.Empty
                    : $" {report.Unidentified:N0} corrected layout{(report.Unidentified == 1 ? " is" : "s are")}" +
                      " not identified yet, so left out.";
                return $"Saved corrections for {subjects} to {Path.GetFileName(path)}.{skipped}";
            }
            catch (Exception exception)
                when (exception is IOException or UnauthorizedAccessException or Microsoft.Data.Sqlite.SqliteException)
            {
                return "The corrections could not be saved: " + exception.Message;
            }
        });
    }

    /// <summary>
    /// The default folder is looked up again on every call. It is put first, non-recursive, and
    /// only while the folder exists.
    /// </summary>
    private List<LibraryRoot> CurrentRoots()
    {
        var roots = _store.LoadRoots().ToList();
        var the = _defaultFolder();
        if (the is not null && Directory.Exists(the))
        {
            roots.Insert(0, new LibraryRoot(the, Recursive: false, IsDefault: true));
        }
        return roots;
    }

    private void Watch()
    {
        if (IsReadOnly)
        {
            return;
        }

        // The new watcher is built outside the lock. It is swapped in under the lock, and the old
        // one is disposed outside it, so a folder callback never waits on the gate.
        var fresh = new LibraryWatcher(CurrentRoots(), OnFoldersChanged);
        LibraryWatcher? old;
        lock (_watchGate)
        {
            // Once disposed, the new watcher is thrown away, so a late Watch call cannot leave one
            // running after Dispose.
            if (_disposed)
            {
                fresh.Dispose();
                return;
            }

            old = _watcher;
            _watcher = fresh;
        }
        old?.Dispose();
    }

    private void OnFoldersChanged(IReadOnlyList<LibraryRescanTarget> targets)
    {
        Enqueue(cancelRunning: false, work: cancel =>
        {
            // The roots and the catalogue makers are read once per job. A change that lands during
            // the job applies from the next job on.
            var roots = CurrentRoots();
            var scanner = new LibraryScanner(new DiskFileSystem(), _snapshot.CatalogueMakers);
            try
            {
                foreach (var target in targets)
                {
                    // Returning here still runs the finally, so the wall reloads, but the
                    // re-identify step below is skipped.
                    if (cancel.IsCancellationRequested)
                    {
                        return;
                    }

                    // Separators are trimmed first because GetFileName of a path ending in a
                    // separator is empty. For example, a folder ending in "Games\" shows as
                    // "Updating: Games".
                    _progress = "Updating: " + Path.GetFileName(target.Folder.TrimEnd(
                        Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar));
                    Raise();
                    scanner.ScanFolder(target, _store, TimeProvider.System, roots, cancel, _pause);
                }
            }
            catch (Exception exception)
                when (exception is IOException or UnauthorizedAccessException or Microsoft.Data.Sqlite.SqliteException)
            {
                _progress = "The library could not update a folder: " + exception.Message;
            }
            finally
            {
                // Only this job's own "Updating: " line is cleared. An error line written by the
                // catch stays up, and a cancelled job leaves the line for the job that replaced
                // it.
                if (!cancel.IsCancellationRequested && _progress.StartsWith("Updating: ", StringComparison.Ordinal))
                {
                    _progress = string.Empty;
                }
                Reload();
            }

            // Only the layouts in the changed folders are identified again.
            var reach = targets.Select(t => new LibraryRoot(t.Folder, t.Root.Recursive, IsDefault: false)).ToList();
            var changed = new HashSet<string>(
                _store.LoadEntries()
                    .Where(e => e.MissingSinceUtc is null && reach.Any(r => r.Covers(e.Path)))
                    .Select(e => e.Path),
                StringComparer.OrdinalIgnoreCase);
            if (changed.Count > 0)
            {
                // No AllowHydration here, unlike the identifying the person asks for, so a
                // watcher-triggered pass runs with the default options.
                RunIdentify(new IdentifyOptions { OnlyPaths = changed }, cancel);
            }
        });
    }

    /// <summary>Adds any exported <paramref name="roots"/> this PC lacks and has a folder for.</summary>
    private (List<string> Added, List<string> Missing) AddImportedRoots(IReadOnlyList<string> roots)
    {
        // The list includes the default folder, so an exported copy of it is treated as already
        // watched.
        var watched = CurrentRoots();
        var added = new List<string>();
        var missing = new List<string>();
        // Blank entries are dropped and duplicates differing only in case count once.
        foreach (var root in roots.Where(r => !string.IsNullOrWhiteSpace(r)).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            if (watched.Any(w => LibraryPaths.SamePath(w.Path, root)))
            {
                continue;
            }

            if (Directory.Exists(root))
            {
                // The full path is stored, while the sentence names the folder as it appeared in
                // the export.
                _store.AddRoot(Path.GetFullPath(root), DateTime.UtcNow);
                added.Add(root);
            }
            else
            {
                missing.Add(root);
            }
        }
        return (added, missing);
    }

    private static string FoldersSentence(List<string> added, List<string> missing)
    {
        // For example, two added and one missing give " Added 2 watched folders; they are being
        // scanned." followed by the not-found sentence naming the missing folder.
        var sentence = added.Count switch
        {
            0 => string.Empty,
            1 => " Added 1 watched folder; it is being scanned.",
            _ => string.Create(CultureInfo.CurrentCulture, $" Added {added.Count:N0} watched folders; they are being scanned.")
        };
        if (missing.Count > 0)
        {
            sentence += " Not found on this PC, so not added: " + string.Join("; ", missing) + ".";
        }
        return sentence;
    }

    /// <summary>Writes through a sibling temporary file so a crash never leaves a half-written export.</summary>
    private static void WriteFile(string path, Action<Stream> write)
    {
        var full = Path.GetFullPath(path);
        if (Path.GetDirectoryName(full) is { } folder)
        {
            Directory.CreateDirectory(folder);
        }

        // The temporary file sits beside the target, for example "library.sellaren" becomes
        // "library.sellaren.tmp", so the final move stays within one folder.
        var temp = full + ".tmp";
        using (var stream = File.Create(temp))
        {
            write(stream);
        }
        File.Move(temp, full, overwrite: true);
    }

    public void Dispose()
    {
        LibraryWatcher? watcher;
        // The watcher goes first, so folder changes stop queueing new jobs. _disposed is set under
        // the same lock Watch uses, so Watch cannot install another watcher afterwards.
        lock (_watchGate)
        {
            _disposed = true;
            watcher = _watcher;
            _watcher = null;
        }
        watcher?.Dispose();

        // The cancel happens under the gate so it cannot interleave with Enqueue swapping in a new
        // source.
        lock (_scanGate)
        {
            _scanCancel.Cancel();
        }
        // Released last so a paused scan wakes up, sees the cancellation, and stops.
        _pause.Set();

        try
        {
            // Waiting is what stops the database handle being closed under a running scan.
            _scan.Wait(TimeSpan.FromSeconds(3));
        }
        catch (AggregateException)
        {
            // A scan that was cancelled is exactly what is wanted here.
        }

        // The store is disposed even when the three-second wait ran out.
        _store.Dispose();
    }

    private void Decide(LibraryEntry layout, string setName, MatchDecisionState state)
    {
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentException.ThrowIfNullOrWhiteSpace(setName);
        _store.SetDecision(LibrarySubject.For(layout), setName, state, DateTime.UtcNow);
        Task.Run(Reload);
    }

    /// <summary>
    /// Every job chains behind the one queued before it, so jobs run one at a time in the order
    /// they were queued. The token is taken when the job is queued, not when it starts. A
    /// cancelling call swaps in a new source, so every job already queued under the old token is
    /// skipped if it has not started yet.
    /// </summary>
    private void Enqueue(bool cancelRunning, Action<CancellationToken> work)
    {
        Task previous;
        CancellationToken cancel;
        lock (_scanGate)
        {
            if (cancelRunning)
            {
                _scanCancel.Cancel();
                _scanCancel = new CancellationTokenSource();
                // Let a paused scan notice the cancellation instead of waiting out the pause.
                _pause.Set();
            }
            cancel = _scanCancel.Token;
            previous = _scan;
            _scan = Task.Run(async () =>
            {
                try
                {
                    // A fault or cancellation in the earlier job is swallowed here, so one failed
                    // job never blocks the chain.
                    await previous.ConfigureAwait(false);
                }
                catch (Exception)
                {
                    // A failure in the earlier job must not stop this one.
                }

                // This check covers jobs that were cancelled while waiting their turn; work that
                // has already started must watch the token itself.
                if (!cancel.IsCancellationRequested)
                {
                    work(cancel);
                }
            });
        }
        // Raised at once so IsScanning, which reads the new _scan, redraws before the job starts.
        Raise();
    }

    private void RunScan(CancellationToken cancel)
    {
        try
        {
            var roots = CurrentRoots();
            // The list passed here includes the default folder when it exists, so that root is
            // kept as well.
            _store.ForgetRootsExcept(roots.Select(r => r.Path));
            var progress = new ScanProgress(this);
            new LibraryScanner(new DiskFileSystem(), _snapshot.CatalogueMakers)
                .Scan(roots, _store, TimeProvider.System, progress, cancel, _pause);
        }
        catch (Exception exception)
            when (exception is IOException or UnauthorizedAccessException or Microsoft.Data.Sqlite.SqliteException)
        {
            _progress = "The library scan stopped: " + exception.Message;
        }
        finally
        {
            // The line is cleared only when the job was not cancelled. A cancelled scan leaves its
            // line for the job that replaced it to overwrite.
            if (!cancel.IsCancellationRequested)
            {
                _progress = string.Empty;
            }
            Reload();
        }
    }

    private void RunIdentify(IdentifyOptions options, CancellationToken cancel)
    {
        // A job cancelled between the scan and this pass does no identifying and leaves the flag
        // alone.
        if (cancel.IsCancellationRequested)
        {
            return;
        }

        // Below normal priority while identifying, so the UI stays responsive.
        var worker = Thread.CurrentThread;
        var previous = worker.Priority;
        _identifying = true;
        try
        {
            // The job runs on a pool thread, so its priority must be put back in the finally, or
            // the lowered priority would carry over to unrelated work.
            worker.Priority = ThreadPriority.BelowNormal;
            _lastIdentify = new LibraryIdentifier(new DiskFileSystem())
                .Identify(_store, TimeProvider.System, options, new IdentifyProgressSink(this), _pause, cancel);
        }
        catch (Exception exception)
            when (exception is IOException or UnauthorizedAccessException or Microsoft.Data.Sqlite.SqliteException)
        {
            _progress = "Identifying stopped: " + exception.Message;
        }
        finally
        {
            worker.Priority = previous;
            _identifying = false;
            if (!cancel.IsCancellationRequested && _progress.StartsWith("Identifying ", StringComparison.Ordinal))
            {
                _progress = string.Empty;
            }
            Reload();
        }
    }

    /// <summary>
    /// Each report does a full Reload, so the wall fills in as the scan goes. Identification
    /// progress below only raises, because it does not change the rows the cards are built from.
    /// </summary>
    private sealed class ScanProgress(LibraryService owner) : IProgress<LibraryScanProgress>
    {
        public void Report(LibraryScanProgress value)
        {
            // Any phase other than "Headers" is shown as plain scanning.
            var phase = value.Phase == "Headers" ? "Reading layout names" : "Scanning";
            owner._progress = string.Create(
                CultureInfo.CurrentCulture,
                $"{phase}: {value.Done:N0} of {value.Total:N0}");
            owner.Reload();
        }
    }

    private sealed class IdentifyProgressSink(LibraryService owner) : IProgress<IdentifyProgress>
    {
        public void Report(IdentifyProgress value)
        {
            owner._progress = string.Create(
                CultureInfo.CurrentCulture,
                $"Identifying {value.Done:N0} of {value.Total:N0}");
            owner.Raise();
        }
    }

    /// <summary>Builds a complete snapshot, then swaps it in one assignment.</summary>
    private void Reload()
    {
        try
        {
            var all = _store.LoadEntries();
            var inputs = LibraryCardInputs.From(_store);
            var cards = LibraryCards.Build(all, inputs);
            var makers = inputs.Catalogue?.Sets.Select(s => s.Maker).OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase).ToList() ?? new List<string>();
            var present = all.Where(e => e.MissingSinceUtc is null).ToList();
            // What cloud copies of identified layouts occupy, counted once per folder.
            var cloudBytes = present
                .Where(e => e.IdentityState == IdentityState.Identified)
                .GroupBy(e => Path.GetDirectoryName(e.Path) ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                .Sum(g => g.Max(e => e.CloudRomBytes));
            _snapshot = new Snapshot(
                cards,
                LibraryVocabulary.From(cards, makers),
                present.Count,
                _store.LastScan(),
                inputs.Catalogue?.Info,
                makers,
                inputs.Catalogue is null ? (0, 0) : LibraryMatchFigures.GamFolders(present, inputs.Matches),
                present.Count(e => e.Fingerprint is not null),
                cloudBytes,
                _store.LoadShelves(),
                inputs.ShelfMembers,
                inputs.Tags.Select(t => t.Tag).Distinct(StringComparer.OrdinalIgnoreCase).Order(StringComparer.OrdinalIgnoreCase).ToList(),
                present.ToDictionary(e => e.Path, LibrarySubject.For, StringComparer.OrdinalIgnoreCase));
        }
        catch (Exception exception)
            when (exception is IOException or Microsoft.Data.Sqlite.SqliteException or InvalidOperationException)
        {
            // The previous snapshot stays up.
            _progress = "The library could not be read: " + exception.Message;
        }
        Raise();
    }

    private void Raise() => _dispatcher.TryEnqueue(() => Updated?.Invoke(this, EventArgs.Empty));
}
