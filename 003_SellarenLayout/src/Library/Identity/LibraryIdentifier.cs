/*
 * Works out, for every present library layout, which machine its game ROMs make up, and queues
 * each result for scoring against the DAT catalogue. Identify walks the stored entries in path
 * order and hands each one to a per-pass IdentifyRun. It writes queued ROM hashes and identities
 * to the store whenever a batch fills and once at the end, then scores and folds subjects.
 * IdentifyRun finds folder layouts' ROMs through RomLocator and reads bundle layouts by opening
 * their zip. It hashes ROMs through a cache checked against size and mtime, and gives a layout a
 * fingerprint only when every wanted ROM hashed. A cancel stops the walk, but the pass still
 * flushes, scores and reports what it did.
 */
using System.Diagnostics;
using System.IO.Compression;
using System.Text.Json;
using Sellaren.Layout.Import;
using Sellaren.Layout.Library.Catalogue;
using Sellaren.Layout.Library.Scan;
using Sellaren.Layout.Library.Store;

namespace Sellaren.Layout.Library.Identity;

/// <summary>
/// Identifies what each library layout is (plan 8).
///
/// Cost is proportional to what actually changed: a ROM is re-hashed only when its
/// size or mtime changed. The ROM hashes are checkpointed with everything else so an
/// interrupted pass keeps the work it finished.
/// </summary>
public sealed class LibraryIdentifier
{
    /// <summary>
    /// Writes are flushed when queued identities plus new ROM hashes reach this count. It is
    /// checked after each layout, so the queue can exceed it by one layout's writes.
    /// </summary>
    private const int Batch = 200;

    private readonly ILibraryFileSystem _files;

    public LibraryIdentifier(ILibraryFileSystem files) =>
        _files = files ?? throw new ArgumentNullException(nameof(files));

    /// <param name="options">Null means a background pass.</param>
    /// <param name="pause">Hashing waits while it is unset. Null never waits.</param>
    public IdentifyReport Identify(
        LibraryStore store, TimeProvider clock, IdentifyOptions? options = null,
        IProgress<IdentifyProgress>? progress = null, ManualResetEventSlim? pause = null,
        CancellationToken cancel = default)
    {
        ArgumentNullException.ThrowIfNull(store);
        ArgumentNullException.ThrowIfNull(clock);

        // From here options is never null: OnlyPaths scopes the pass and AllowHydration decides
        // whether online-only files may be read.
        options ??= IdentifyOptions.Background;

        // A read-only library is never identified, scored or rewritten.
        if (store.IsReadOnly)
            return new IdentifyReport();

        var stopwatch = Stopwatch.StartNew();
        // The pass time is taken once, so every cache entry, identity and match saved by this run
        // carries the same timestamp.
        var run = new IdentifyRun(this, store, options, clock.GetUtcNow().UtcDateTime);

        // Entries marked missing are skipped, and with OnlyPaths set only those paths stay. The
        // case-insensitive path sort fixes the processing order and so what each batch holds.
        var layouts = store.LoadEntries()
            .Where(e => e.MissingSinceUtc == null
                && (options.OnlyPaths == null || options.OnlyPaths.Contains(e.Path)))
            .OrderBy(e => e.Path, StringComparer.OrdinalIgnoreCase)
            .ToList();

        var total = layouts.Count;

        var cancelled = false;
        try
        {
            for (var i = 0; i < total; i++)
            {
                // Waiting on pause takes the token, so a cancel while paused throws
                // OperationCanceledException and ends the loop through the catch below instead of
                // blocking.
                pause?.Wait(cancel);
                cancel.ThrowIfCancellationRequested();

                run.Identify(layouts[i]);

                if (run.PendingWrites >= Batch)
                    run.Flush();

                // Progress goes out every 25 layouts and once on the last, e.g. 60 layouts report
                // 25, 50 and 60; an empty list reports nothing.
                if ((i + 1) % 25 == 0 || i + 1 == total)
                    progress?.Report(new IdentifyProgress(i + 1, total));
            }
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested)
        {
            // Only a cancel from this token is swallowed; any other OperationCanceledException
            // propagates and skips the flush, scoring and folding below.
            cancelled = true;
        }

        // Writes whatever the last partial batch queued, after a cancel as well.
        run.Flush();

        // A scoped or interrupted pass has not seen the whole library, so it must not
        // make verdicts - "no dump" would be wrong for everything it left out.
        run.Score(replaceAll: options.OnlyPaths == null && !cancelled);

        // Only after the score marks are in place (plan 13): this is what splits a shared
        // machine into several games, so it must see the new matches.
        store.FoldSubjects();

        stopwatch.Stop();
        return run.Report(cancelled, stopwatch.Elapsed);
    }

    private sealed class IdentifyRun
    {
        private readonly LibraryIdentifier _owner;
        private readonly LibraryStore _store;
        private readonly IdentifyOptions _options;
        private readonly DateTime _now;
        private readonly Dictionary<string, RomCacheEntry> _cache;
        private readonly RomLocator _locator;
        private readonly DatCatalogue? _catalogue;
        private int _layouts;
        private int _hashed;
        private int _scored;
        private long _hashedBytes;
        private readonly List<RomCacheEntry> _newHashes = [];
        private readonly List<LayoutIdentity> _identities = [];
        private readonly HashSet<string> _opened = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<IdentityState, int> _states = [];
        private readonly HashSet<string> _machines = new(StringComparer.Ordinal);

        // One entry per subject, scored against the catalogue once the pass ends.
        private readonly Dictionary<string, (List<uint> Crcs, string Title)> _toScore =
            new(StringComparer.OrdinalIgnoreCase);

        public IdentifyRun(LibraryIdentifier owner, LibraryStore store, IdentifyOptions options, DateTime now)
        {
            _owner = owner;
            _store = store;
            _options = options;
            _now = now;
            // The ROM cache is loaded once per pass, with case-insensitive keys; Hash adds fresh
            // entries to it, so a ROM shared by several layouts is read once.
            _cache = new(store.LoadRomCache(), StringComparer.OrdinalIgnoreCase);
            _locator = new RomLocator(owner._files, _cache);
            // May be null; Score then saves no matches.
            _catalogue = store.LoadCatalogue();
        }

        /// <summary>
        /// Counts identities and hashes not yet saved; Identify compares it with Batch after each
        /// layout.
        /// </summary>
        public int PendingWrites => _identities.Count + _newHashes.Count;

        private ILibraryFileSystem Files => _owner._files;

        public void Identify(LibraryEntry entry)
        {
            _layouts++;

            // When false, online-only ROMs and bundles are counted as cloud bytes rather than
            // read.
            var hydrate = _options.AllowHydration
                && (_options.OnlyPaths == null || _options.OnlyPaths.Contains(entry.Path));

            List<uint> crcs = [];
            var identity = entry.Kind == LibraryEntryKind.Gam
                ? IdentifyGam(entry, hydrate, crcs)
                : IdentifyBundle(entry, hydrate, crcs);

            // A null identity means the layout was not scanned yet or its bundle vanished. Its
            // stored state and fingerprint are then counted unchanged, so the report still covers
            // every layout walked.
            var state = identity?.State ?? entry.IdentityState;
            _states[state] = _states.GetValueOrDefault(state) + 1;

            // A new identity whose fingerprint is null counts no machine, even if the entry had
            // one stored.
            var machine = identity?.Fingerprint ?? (identity is null ? entry.Fingerprint : null);
            if (machine is not null)
                _machines.Add(machine);

            if (identity is not null)
            {
                _identities.Add(identity);
                // One subject per machine: every layout running that set of ROMs shares it (plan 13).
                var subject = identity.Fingerprint is { } fingerprint
                    ? LibrarySubject.ForFingerprint(fingerprint)
                    : LibrarySubject.ForPath(entry.Path);
                _toScore.TryAdd(subject, (crcs, entry.Title));   // the first layout names it
                // Counts every new identity, including ones whose subject was already queued, so
                // it can exceed the number of subjects scored.
                _scored++;
            }
        }

        public void Score(bool replaceAll)
        {
            if (_catalogue is null)
            {
                // Without a catalogue nothing is matched, so the report shows zero scored and no
                // matches are saved or replaced.
                _scored = 0;
                return;
            }

            // Each subject is scored from the CRCs and title of the first layout that queued it.
            var scores = _toScore.ToDictionary(
                kv => kv.Key,
                kv => DatMatcher.Score(kv.Value.Crcs, kv.Value.Title, _catalogue),
                StringComparer.OrdinalIgnoreCase);

            // replaceAll is true only for a full, uncancelled pass.
            _store.SaveMatches(scores, replaceAll, _now);
        }

        public void Flush()
        {
            // Hashes are saved before identities. The lists are cleared only after both saves
            // return, so a save that throws leaves them uncleared.
            _store.SaveRomCache(_newHashes, _now);
            _store.SaveIdentities(_identities, _now);
            _newHashes.Clear();
            _identities.Clear();
        }

        public IdentifyReport Report(bool cancelled, TimeSpan elapsed)
        {
            // Online-only opens made by the locator and by Open are merged case-insensitively, so
            // a file opened both ways counts once.
            _opened.UnionWith(_locator.OpenedOnlineOnly);

            return new IdentifyReport
            {
                HashedFiles = _hashed,
                HashedBytes = _hashedBytes,
                Layouts = _layouts,
                Identified = _states.GetValueOrDefault(IdentityState.Identified),
                InCloud = _states.GetValueOrDefault(IdentityState.InCloud),
                RomsNotFound = _states.GetValueOrDefault(IdentityState.RomsNotFound),
                NoGameRoms = _states.GetValueOrDefault(IdentityState.NoGameRoms),
                Pending = _states.GetValueOrDefault(IdentityState.Pending),
                Machines = _machines.Count,
                Scored = _scored,
                OpenedOnlineOnly = _opened.Count,
                Cancelled = cancelled,
                Elapsed = elapsed,
            };
        }

        // ------------------------------------------------------------------ folder

        private LayoutIdentity? IdentifyGam(LibraryEntry entry, bool hydrate, List<uint> crcs)
        {
            // Null and empty differ: null means not scanned yet and leaves the entry untouched,
            // while an empty list means scanned with no game ROMs.
            var names = entry.GameRomFiles;
            if (names is null)
                return null;                      // not scanned yet

            if (names.Count == 0)
                return new LayoutIdentity(entry.Path, IdentityState.NoGameRoms, null, [], 0, []);

            // Pack output keeps the ROMs in a sibling folder: when the bundle's own folder
            // does not carry them, look in the mirrored set folder too (plan 17).
            var folder = Path.GetDirectoryName(entry.Path) ?? string.Empty;
            // This probe never hydrates. If any ROM is missing and a mirrored set folder exists,
            // every name is then looked up there, even the ones the own folder had.
            if (names.Any(n => _locator.Locate(folder, n, allowHydration: false).Kind == RomLocationKind.NotFound)
                && SetFolder.ProgramFolder(entry.Path) is { } alt)
            {
                folder = alt;
            }

            List<RomHash> hashes = new(names.Count);
            List<string> missing = [];
            long cloud = 0;

            foreach (var name in names)
            {
                var location = _locator.Locate(folder, name, hydrate);
                switch (location.Kind)
                {
                    // ROMs in a zip that is online-only add the locator's byte count and are
                    // neither hashed nor counted missing.
                    case RomLocationKind.InCloudZip:
                        cloud += location.CloudBytes;
                        continue;
                    case RomLocationKind.NotFound:
                        missing.Add(name);
                        continue;
                }

                // This may come from the cache without reading, even for an online-only file.
                var hash = Hash(location, hydrate);

                // The set CRCs follow what is truly in the folder: the zip's recorded CRC,
                // else the CRC of the file just hashed.
                if ((location.ZipCrc32 ?? hash?.Crc32) is { } crc)
                    crcs.Add(crc);

                if (hash is not null)
                    hashes.Add(hash);
                else if (location.File.IsOnlineOnly && !hydrate)
                    cloud += location.File.Size;
                else
                    missing.Add(name);                // read failed: the file is really not there
            }

            // e.g. three names, two hashed and one online-only without hydration: 2 is not 3 and
            // cloud is above 0, so the state is InCloud.
            return Result(entry.Path, hashes, names.Count, missing, cloud);
        }

        // ------------------------------------------------------------------ bundle

        private LayoutIdentity? IdentifyBundle(LibraryEntry entry, bool hydrate, List<uint> crcs)
        {
            var file = Files.Stat(entry.Path);
            if (file is null)
                return null;                      // the list changes between scans: next scan

            // The whole bundle's size is reported as cloud bytes, since its members cannot be
            // listed without reading it.
            if (file.IsOnlineOnly && !hydrate)
                return new LayoutIdentity(entry.Path, IdentityState.InCloud, null, [], file.Size, []);

            List<(string Id, List<string> Roms)> machines;
            Dictionary<string, uint> crcByName;
            try
            {
                using var stream = Open(file);
                using var zip = new ZipArchive(stream, ZipArchiveMode.Read);

                // Only top-level entries with ROM names count; anything inside a subfolder is
                // ignored.
                var roms = zip.Entries
                    .Where(e => !e.FullName.Contains('/') && BundleEntries.IsRomName(e.Name))
                    .ToList();

                // Names differing only in case collapse to one, keeping the last entry's CRC.
                crcByName = roms.GroupBy(e => e.FullName, StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.Last().Crc32, StringComparer.OrdinalIgnoreCase);

                // BundleMachines parses layout.json inside this try, so malformed JSON lands in
                // the catch as NoGameRoms.
                machines = BundleMachines(zip, roms.Select(e => e.FullName).ToList());
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException or JsonException)
            {
                return new LayoutIdentity(entry.Path, IdentityState.NoGameRoms, null, [], 0, []);
            }

            if (machines.Count == 0)
                return new LayoutIdentity(entry.Path, IdentityState.NoGameRoms, null, [], 0, []);

            List<LayoutMachine> all = [];
            LayoutIdentity? first = null;

            foreach (var (id, roms) in machines)
            {
                List<RomHash> hashes = [];
                List<string> missing = [];

                foreach (var name in roms)
                {
                    var found = crcByName.TryGetValue(name, out var crc);
                    // first is still null only during the first machine, so scoring uses the CRCs
                    // of the default variant's set.
                    if (found && first is null)
                        crcs.Add(crc);                // the first machine populates the set CRCs

                    // The location carries the bundle file plus the member name. The cache check
                    // in Hash therefore compares the bundle's size and mtime, and any change to
                    // the bundle re-hashes all its members.
                    var location = new RomLocation(RomLocationKind.InsideBundle, file, name, found ? crc : null, 0);
                    // Hydration is forced because an online-only bundle only gets this far when
                    // hydration was allowed. A name absent from the zip is counted missing without
                    // being read.
                    var fromCache = found ? Hash(location, hydrate: true) : null;
                    if (fromCache is not null)
                        hashes.Add(fromCache);
                    else
                        missing.Add(name);
                }

                // cloud is 0, so each machine comes out either Identified or RomsNotFound.
                var identity = Result(entry.Path, hashes, roms.Count, missing, 0);
                // Only machines with a fingerprint are listed; a failed later variant is dropped,
                // but a failed first machine still sets the top-level state.
                if (identity.Fingerprint is { } fingerprint)
                    all.Add(new LayoutMachine(id, fingerprint, hashes.Count));
                first ??= identity;
            }

            // machines is non-empty, so first is set on the first loop pass. Its one-machine list
            // from Result is replaced by every fingerprinted variant, whose first entry, when
            // present, has the empty id.
            return first! with { Machines = all };
        }

        /// <summary>The set's machines, in listing order within each variant (plan 6).</summary>
        private static List<(string Id, List<string> Roms)> BundleMachines(ZipArchive zip, List<string> roms)
        {
            List<(string Id, List<string> Roms)> variants = [];
            List<(string Id, string Rom)> listed = [];
            string? defaultId = null;

            // The manifest is looked up by its entry name, while the property names inside it
            // match case-insensitively through Property.
            if (zip.GetEntry("layout.json") is { } manifest)
            {
                using var stream = manifest.Open();
                using var document = JsonDocument.Parse(stream);

                if (document.RootElement.ValueKind == JsonValueKind.Object)
                {
                    defaultId = Property(document.RootElement, "defaultRomVariantId") is { ValueKind: JsonValueKind.String } d ? d.GetString() : null;

                    if (Property(document.RootElement, "romVariants") is { ValueKind: JsonValueKind.Array } array)
                    {
                        // Variants that are not objects, lack a string id or gameRom, or have an
                        // empty gameRom are skipped.
                        foreach (var variant in array.EnumerateArray())
                        {
                            if (variant.ValueKind != JsonValueKind.Object)
                                continue;
                            if (Property(variant, "id") is not { ValueKind: JsonValueKind.String } idProp)
                                continue;
                            if (Property(variant, "gameRom") is not { ValueKind: JsonValueKind.String } romProp)
                                continue;
                            var rom = romProp.GetString();
                            if (!string.IsNullOrEmpty(rom))
                                listed.Add((idProp.GetString() ?? string.Empty, rom));
                        }
                    }
                }
            }

            if (listed.Count > 0)
            {
                // The default variant's machine goes first (plan 8).
                var start = Math.Max(0, listed.FindIndex(v => v.Id == defaultId));

                foreach (var (id, rom) in listed.Skip(start).Concat(listed.Take(start)))
                {
                    List<string> pair = [rom];

                    // A paired variant's read page ships as "<rom stem>_pageb.rom" (plan 6).
                    var pageBName = Path.GetFileNameWithoutExtension(rom) + "_pageb.rom";
                    // e.g. a gameRom of "main.bin" looks for "main_pageb.rom" among the top-level
                    // ROMs, ignoring case.
                    if (roms.FirstOrDefault(r => r.Equals(pageBName, StringComparison.OrdinalIgnoreCase)) is { } pageB)
                        pair.Add(pageB);

                    // Machine 0's id is blanked to match the top-level identity. The listed
                    // gameRom is not checked against the zip, so one that is absent shows up as
                    // missing in IdentifyBundle.
                    variants.Add((variants.Count == 0 ? string.Empty : id, pair));
                }

                return variants;
            }

            // Bundles without a manifest block: identify the bundle's own game ROM (plan 9).
            var scan = RomScanner.Scan(roms);
            if (scan.GameFile is { } game)
            {
                List<string> pair = [game];
                var pageBName = scan.GamePageBFile;
                if (pageBName is not null)
                    pair.Add(pageBName);

                variants.Add((string.Empty, pair));
            }

            return variants;
        }

        private static JsonElement? Property(JsonElement element, string name)
        {
            // Returns the first property whose name matches ignoring case. Callers check first
            // that the element is an object, as EnumerateObject requires.
            foreach (var property in element.EnumerateObject())
                if (property.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
                    return property.Value;
            return null;
        }

        // ------------------------------------------------------------------ pieces

        private static LayoutIdentity Result(string path, List<RomHash> hashes, int wanted, List<string> missing, long cloud)
        {
            // The callers here never pass a wanted of 0, so MachineFingerprint.From always gets at
            // least one digest. E.g. two of two ROMs hashed gives an Identified identity with one
            // machine of count 2.
            if (hashes.Count == wanted)
            {
                var fingerprint = MachineFingerprint.From(hashes.Select(h => h.Sha256));
                return new LayoutIdentity(path, IdentityState.Identified, fingerprint, [], 0,
                    [new LayoutMachine(string.Empty, fingerprint, wanted)]);
            }

            // The rest of the set may simply be in the cloud. Filenames are never trusted:
            // a layout only becomes identified when every ROM has a real hash.
            var state = cloud > 0 ? IdentityState.InCloud : IdentityState.RomsNotFound;
            return new LayoutIdentity(path, state, null, missing, cloud, []);
        }

        /// <summary>
        /// The hash for this exact file - from the cache when the file has not
        /// changed since it was taken, otherwise by reading it.
        /// </summary>
        private RomHash? Hash(RomLocation location, bool hydrate)
        {
            var file = location.File;
            var key = location.CacheKey;

            // A cached hash is reused without reading when both size and mtime match, even for an
            // online-only file.
            if (_cache.TryGetValue(key, out var known)
                && known.Size == file.Size
                && known.ModifiedUtc == file.ModifiedUtc)
            {
                return known.Hash;
            }

            // Never read an online-only file unless hydration is allowed (plan 5).
            if (file.IsOnlineOnly && !hydrate)
                return null;

            try
            {
                RomHash hash;
                // A location without a member is a plain file, opened through Open so online-only
                // opens are recorded; members are opened by the locator.
                if (location.Member is null)
                {
                    using var stream = Open(file);
                    hash = RomHash.Compute(stream);
                }
                else
                {
                    using var stream = _locator.Open(location);
                    hash = RomHash.Compute(stream);
                }

                var fresh = new RomCacheEntry(key, file.Size, file.ModifiedUtc, hash);
                // The in-memory cache is updated at once so later layouts in this pass hit it, and
                // the entry is queued for the next Flush.
                _cache[key] = fresh;
                _newHashes.Add(fresh);

                _hashed++;
                // Only fresh reads add to these totals; cache hits add nothing.
                _hashedBytes += hash.Size;

                return hash;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                return null;                      // a file that cannot be read is simply not found
            }
        }

        private Stream Open(LibraryFileInfo file)
        {
            // Records online-only files opened here for the report's OpenedOnlineOnly count.
            if (file.IsOnlineOnly)
                _opened.Add(file.Path);
            return Files.OpenRead(file.Path);
        }
    }
}
