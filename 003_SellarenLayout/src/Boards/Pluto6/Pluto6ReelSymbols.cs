using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Sellaren.Core.Boards.Pluto6.Devices;
using Sellaren.Core.Boards.Pluto6.Memory;
using Sellaren.Core.Boards.Pluto6.Programs;
using Sellaren.Core.Boards.Pluto6.Reels;
using Sellaren.Core.Boards.Pluto6.Storage;
using Sellaren.Layout.Boards.Pluto6.Editing;
using Sellaren.Layout.Boards.Pluto6.Format;
using Sellaren.Layout.ReelSymbols;

namespace Sellaren.Layout.Boards.Pluto6;

/// <summary>
/// Names the artwork a Pluto 6 reel band prints and places the cabinet's own
/// pictures back over that artwork.
///
/// <para>The artwork under a band is not drawn — it ships as a picture, with
/// reel 1 through 15 cut out of one strip of stops, so a die codes a symbol
/// rather than the picture that shows it and the metadata file that names the
/// cut is printed almost nowhere. The catalogue lives elsewhere as well: a box
/// that booted from the network from somebody else's card runs that game's own
/// record, so the editor reads and writes the record of the ROM it loaded.
/// Everything here is a view of that, worked out when it is asked for.</para>
/// </summary>
public sealed class Pluto6ReelSymbols : IReelSymbolCatalogue
{
    /// <summary>
    /// Both the library and the store load on first use. _appliedProfile and _hasApplied record the
    /// profile last laid over the store, and are only touched under _gate.
    /// </summary>
    private readonly Lazy<ReelStripLibrary?> _library;
    private readonly Lazy<ProgramRecordStore> _store;
    private readonly object _gate = new();
    private string? _appliedProfile;
    private bool _hasApplied;

    /// <summary>See <see cref="Instance"/>.</summary>
    public Pluto6ReelSymbols(ReelStripLibrary? library, ProgramRecordStore? store)
        : this(() => library, () => store!)
    {
        // The chained constructor only stores the factories, so this check runs before anything
        // reads the store. The library may be null: Groups then returns nothing, ArtworkPath
        // returns null, and the editing methods throw.
        ArgumentNullException.ThrowIfNull(store);
    }

    /// <summary>
    /// The catalogue the reels are achieved from. Read once, the first time the
    /// manifest is asked about.
    /// </summary>
    public static Pluto6ReelSymbols Instance => Shipped.Value;

    /// <summary>
    /// Factories, not values, so the shipped instance defers its catalogue load until first use.
    /// </summary>
    private Pluto6ReelSymbols(
        Func<ReelStripLibrary?> library, Func<ProgramRecordStore> store)
    {
        _library = new Lazy<ReelStripLibrary?>(library);
        _store = new Lazy<ProgramRecordStore>(store);
    }

    /// <inheritdoc/>
    public IReadOnlyList<ReelSymbolGroup> Groups(ReelSymbolState state)
    {
        ArgumentNullException.ThrowIfNull(state);

        var library = _library.Value;
        if (library is null)
            return [];

        // The store is shared and ApplyLayer swaps the record laid over it, so laying the layer
        // and every read after it happen under one lock. Otherwise another call could swap the
        // layer halfway through.
        lock (_gate)
        {
            var store = _store.Value;
            var layer = ApplyLayer(store, state.ProfileJson);
            // A manifest without the section reads as an empty one, with no ROM bindings.
            var manifest = (Pluto6BundleSection.Read(state.Manifest) ?? new())
                .ToManifest(state.Manifest.Name);
            var boardDigests = BoardDigests(state, manifest, layer, store);
            // Boards running the same image share one group; the comparison ignores case.
            var digests = boardDigests.Values.Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            var ownDigest = OwnDigest(manifest, boardDigests, layer);

            var groups = new List<ReelSymbolGroup>();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            foreach (var digest in digests)
            {
                // A record is kept if it passes any one of three tests: it is in the catalogue, it
                // is this machine's own program, or it already has cut bands.
                var catalogued = library.IsCatalogued(digest, store);
                var onTheMachine = string.Equals(ownDigest, digest, StringComparison.OrdinalIgnoreCase);
                // A record only joins the list when something distinguishes it —
                // SELLAREN's own catalogue, the board the switch stack is booted for, or
                // artwork already cut for it. Otherwise the spare records a card
                // carries for other programs would sit above the one that booted,
                // somebody else's artwork badged as this machine's, and a click
                // adding to the wrong game.
                if (!catalogued && !onTheMachine && !library.HasOwnBands(digest, store))
                    continue;
                // The digests are already distinct ignoring case, so this ordinal set only guards
                // the order groups are added in.
                if (!seen.Add(digest))
                    continue;

                var catalogue = library.ForDisplay(digest, store);
                store.TryGet(digest, out var record);
                // Keep the whole user-editable catalogue. A bictron ship_t4
                // program asset has no MANIFEST for the loose stop files to
                // match, but those files are exactly what the cabinet paints
                // and what the Symbols tab overwrites.
                var rows = RowsOf(
                    catalogue,
                    reel => catalogued || ProgramReelStripEdit.IsHandEntered(record, reel),
                    record?.Strips?.ManualSymbols);
                // A program with no rows is still listed when it is this machine's own, so the
                // booted game always has a group to edit.
                if (rows.Length == 0 && !onTheMachine)
                    continue;

                // The title falls back from the record's title to the catalogue's program name,
                // then to a digest prefix. For a 64-character hex digest, the prefix is the first
                // 16 characters.
                var programTitle = record?.Title is { Length: > 0 } titled
                    ? titled
                    : catalogued ? catalogue.Program : digest[..Math.Min(16, digest.Length)];

                groups.Add(new ReelSymbolGroup(
                    Title: programTitle,
                    Symbols: rows,
                    Id: digest,
                    Heading: BoardHeading(manifest, boardDigests, digest, programTitle, digests.Length),
                    CanRename: onTheMachine,
                    // The boards running this program, in switch order, so a shared program
                    // renamed from one of them is renamed in every one. A catalogued library
                    // the switches never booted has none — no drive, no device to write to.
                    Boards: boardDigests
                        .Where(pair => string.Equals(pair.Value, digest, StringComparison.OrdinalIgnoreCase))
                        .Select(pair => pair.Key)
                        .OrderBy(board => board)
                        .ToArray()));
            }
            return groups;
        }
    }

    /// <summary>
    /// The heading for one program among several: the boards running it, and its title.
    /// None when the cabinet runs a single program or no board runs this one.
    /// </summary>
    internal static string? BoardHeading(
        Format.LayoutManifest manifest, IReadOnlyDictionary<int, string> boardDigests,
        string digest, string title, int programCount)
    {
        // A cabinet running one program needs no per-board heading.
        if (programCount < 2)
            return null;

        var boards = boardDigests
            .Where(pair => string.Equals(pair.Value, digest, StringComparison.OrdinalIgnoreCase))
            .Select(pair => pair.Key)
            .OrderBy(board => board)
            .ToArray();
        if (boards.Length == 0)
            return null;

        var roles = manifest.Roms
            .Where(binding => boards.Contains(binding.Board))
            .Select(binding => binding.Role)
            .Distinct()
            .ToArray();
        // Example: boards 2, 3 and 4 all bound as Station give "Stations (boards 2-4)". The range
        // shows only the first and last board, so boards 1 and 3 read "Boards 1-3". Mixed roles
        // fall back to the plain board wording.
        var who = roles is { Length: 1 } ? roles[0] switch
        {
            RomRole.Master => "Top box",
            RomRole.Station when boards.Length == 1 => $"Station (board {boards[0]})",
            RomRole.Station => $"Stations (boards {boards[0]}-{boards[^1]})",
            _ => boards.Length == 1 ? $"Board {boards[0]}" : $"Boards {boards[0]}-{boards[^1]}",
        } : boards.Length == 1 ? $"Board {boards[0]}" : $"Boards {boards[0]}-{boards[^1]}";
        return $"{who}: {title}";
    }

    /// <summary>
    /// Which digest each of the cabinet's program boards is running now.
    ///
    /// <para>A program record is keyed to the image the bank switch watches, so two
    /// boards of one Pluto 6 machine that run different software are actually two
    /// programs and get a record of their own. Each bound ROM is resolved from the
    /// manifest's recorded path and hash; the layout's carried record fills in the
    /// host board when no image was found for it.</para>
    /// </summary>
    private static IReadOnlyDictionary<int, string> BoardDigests(ReelSymbolState state,
        Format.LayoutManifest bindings, ProgramRecord? carried, ProgramRecordStore store)
    {
        var digests = new Dictionary<int, string>();
        foreach (var binding in bindings.Roms)
        {
            var file = RomResolver.ResolveFile(
                binding.Path, state.BundlePath, binding.Sha256);
            var digest = RecordDigest(
                file, ImageDigest(file), store);
            // A board whose image is missing or unreadable gives an empty digest and is left out
            // of the map.
            if (digest.Length > 0)
                digests[binding.Board] = digest;
        }

        if (carried is not null)
        {
            // Without a host binding the carried record is filed under board 0. TryAdd keeps a
            // digest already resolved from an image.
            var host = bindings.HostBoard()?.Board ?? 0;
            digests.TryAdd(host, carried.Sha256);
        }
        return digests;
    }

    /// <summary>
    /// Which record a board's image belongs to.
    ///
    /// <para>A portable keeps the image it last loaded beside its record —
    /// CARD_PROGRAM.S19 — because a network boot runs a program the card has no file for.
    /// When that card program differs from the bound file and the store holds a record for
    /// it, that record is the one; otherwise the bound image's own digest stands.</para>
    /// </summary>
    private static string RecordDigest(
        string romPath, string bootedDigest, ProgramRecordStore store)
    {
        if (bootedDigest.Length == 0 || string.IsNullOrWhiteSpace(romPath))
            return bootedDigest;
        var booted = BootImageResolver.CardProgram(romPath);
        // When the card program is the bound file itself, its digest is already known.
        if (string.Equals(booted, Path.GetFullPath(romPath), StringComparison.OrdinalIgnoreCase))
            return bootedDigest;

        var digest = ImageDigest(booted);
        // The card program's digest is used only when the store holds a record for it. Otherwise
        // the bound image's digest stands.
        return digest.Length > 0 && store.TryGet(digest, out _) ? digest : bootedDigest;
    }

    /// <summary>
    /// The image whose record a layout's own changes live under.
    ///
    /// <para>Those changes are carried whole, so while the record they were carried with is still
    /// there the answer is that record's image. Otherwise the host board's image decides, and
    /// without one the carried record is all that is left.</para>
    /// </summary>
    private static string? OwnDigest(Format.LayoutManifest bindings,
        IReadOnlyDictionary<int, string> boardDigests, ProgramRecord? carried)
    {
        // The carried record wins whenever some board is running it, whichever board that is.
        if (carried is not null
            && boardDigests.Values.Contains(carried.Sha256, StringComparer.OrdinalIgnoreCase))
            return carried.Sha256;

        var host = bindings.HostBoard();
        return host is not null && boardDigests.TryGetValue(host.Board, out var digest)
            ? digest
            : carried?.Sha256;
    }

    /// <inheritdoc/>
    public string? ArtworkPath(ReelSymbolState state, IReadOnlyCollection<string> bundleAssets,
        int reelIndex, string symbolName)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(bundleAssets);

        if (string.IsNullOrWhiteSpace(symbolName))
            return null;

        var library = _library.Value;
        if (library is null)
            return null;

        lock (_gate)
        {
            var store = _store.Value;
            var layer = ApplyLayer(store, state.ProfileJson);
            var section = Pluto6BundleSection.Read(state.Manifest);
            var manifest = (section ?? new Pluto6BundleSection())
                .ToManifest(state.Manifest.Name);
            // Each program the boards run, this box's own first: the file behind the symbol is
            // placed through whichever of them actually holds the reel and the symbol.
            var boardDigests = BoardDigests(state, manifest, layer, store);
            var ownDigest = OwnDigest(manifest, boardDigests, layer);

            // This box's own program is tried first. OrderBy is stable, so the other programs keep
            // their switch order behind it.
            foreach (var digest in boardDigests.Values.Distinct(StringComparer.OrdinalIgnoreCase)
                         .OrderBy(d => string.Equals(d, ownDigest, StringComparison.OrdinalIgnoreCase) ? 0 : 1))
            {
                if (!library.HasOwnBands(digest, store))
                    continue;
                var catalogue = library.ForDisplay(digest, store);
                if (!catalogue.TryGetReel(reelIndex, out var reel))
                    continue;
                if (!reel.Symbols.Contains(symbolName, StringComparer.Ordinal))
                    continue;

                var key = catalogue.SymbolKey(reelIndex, symbolName);
                // A mapping in the reel theme wins over the asset the symbol was cut for. Keys are
                // compared ignoring case.
                if (section?.ReelTheme is { } theme)
                {
                    foreach (var (mapped, file) in theme)
                    {
                        if (string.Equals(mapped, key, StringComparison.OrdinalIgnoreCase))
                            return file;
                    }
                }

                // The asset the symbol was cut for, looked for by file name among the
                // pictures the bundle carries under assets/ (any case).
                var asset = catalogue.GetSymbol(reelIndex, symbolName).Asset;
                // The first program holding both the reel and the symbol decides. When no bundle
                // asset matches, the answer is null and later programs are not tried.
                return bundleAssets.FirstOrDefault(path =>
                    path.StartsWith("assets/", StringComparison.OrdinalIgnoreCase)
                    && string.Equals(Path.GetFileName(path), asset, StringComparison.OrdinalIgnoreCase));
            }
            return null;
        }
    }

    /// <inheritdoc/>
    public string? ReplacementPath(ReelSymbolState state, ReelSymbolRow row)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(row);

        var theme = Pluto6BundleSection.Read(state.Manifest)?.ReelTheme;
        if (theme is null)
            return null;

        // Keys are tried in the row's order, and the first one with a mapping gives the file.
        foreach (var key in row.Keys)
        {
            foreach (var (mapped, file) in theme)
            {
                // A reel showing several symbols that share one picture — the
                // modern game's cherries and bells are all ship_1_stop_18 — is a single
                // row, so the mapping is found under any one of its identifiers.
                if (string.Equals(mapped, key, StringComparison.OrdinalIgnoreCase))
                    return file;
            }
        }
        return null;
    }

    /// <inheritdoc/>
    public ReelSymbolState SetReplacement(
        ReelSymbolState state, ReelSymbolRow row, string assetPath)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(row);

        var section = Pluto6BundleSection.Read(state.Manifest) ?? new Pluto6BundleSection();
        var theme = new Dictionary<string, string>(
            section.ReelTheme ?? new Dictionary<string, string>(),
            StringComparer.OrdinalIgnoreCase);

        var changed = false;
        foreach (var key in row.Keys)
        {
            theme.TryGetValue(key, out var previous);
            // A blank path clears the mapping under every key of the row.
            if (string.IsNullOrWhiteSpace(assetPath))
                changed |= theme.Remove(key);
            else if (!string.Equals(previous, assetPath, StringComparison.OrdinalIgnoreCase))
            {
                theme[key] = assetPath;
                changed = true;
            }
        }
        // Nothing changed, so the same state comes back with its manifest untouched.
        if (!changed)
            return state;

        // An emptied theme is stored as null rather than as an empty map.
        var updated = section with { ReelTheme = theme.Count > 0 ? theme : null };
        return state with { Manifest = updated.WriteTo(state.Manifest) };
    }

    /// <inheritdoc/>
    public ReelSymbolState Rename(
        ReelSymbolState state, ReelSymbolGroup group, ReelSymbolRow row, string newName)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(group);
        ArgumentNullException.ThrowIfNull(row);
        ArgumentNullException.ThrowIfNull(newName);

        // The name is trimmed, so a whitespace-only name is rejected. The comparison is ordinal,
        // so a change of case alone still counts as a rename.
        var name = newName.Trim();
        if (name.Length == 0)
            throw new InvalidOperationException("A symbol needs a name.");
        if (string.Equals(name, row.Name, StringComparison.Ordinal))
            return state;
        if (!group.CanRename)
            throw new InvalidOperationException(
                $"This layout keeps the program record of its own board only, so the symbols of "
                + $"{group.Title} cannot be renamed from here.");

        var library = _library.Value
            ?? throw new InvalidOperationException("This build has no reel catalogue to rename symbols in.");

        lock (_gate)
        {
            var store = _store.Value;
            // Work from the same base the diagram is drawn from, or a rename would
            // be built on a record the file was never laid over.
            ApplyLayer(store, state.ProfileJson);

            // Unlike EditStrip and CutBand, a rename needs a record already in the store; it does
            // not create one.
            if (!store.TryGet(group.Id, out var record) || record is null)
                throw new InvalidOperationException(
                    "SELLAREN holds no record for the program that prints this symbol.");

            // Rename the symbol in every bank the row stands for.
            var programs = library.ForImage(group.Id, store).Program;
            foreach (var bank in row.Banks)
                record = ProgramReelSymbolEdit.Rename(record, bank, row.Name, name);

            var renamedState = state with { ProfileJson = ProgramRecordJson.Serialize(record) };

            // Move the picture behind the symbol with its name, so the image keeps
            // painting under what the reel is now called rather than going blank.
            var section = Pluto6BundleSection.Read(renamedState.Manifest);
            if (section?.ReelTheme is { Count: > 0 } theme)
            {
                var remapped = new Dictionary<string, string>(theme, StringComparer.OrdinalIgnoreCase);
                foreach (var bank in row.Banks)
                {
                    var oldKey = ReelSymbolKey.For(programs, bank, row.Name);
                    // Only keys that already have a picture move. A picture already mapped under
                    // the new key is overwritten.
                    if (remapped.Remove(oldKey, out var file))
                        remapped[ReelSymbolKey.For(programs, bank, name)] = file;
                }
                renamedState = renamedState with { Manifest = (section with { ReelTheme = remapped }).WriteTo(renamedState.Manifest) };
            }
            return renamedState;
        }
    }

    /// <inheritdoc/>
    public IReadOnlyList<ReelStripCard> Strips(ReelSymbolState state, ReelSymbolGroup group)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(group);
        if (!group.CanRename)
            return [];

        lock (_gate)
        {
            var store = _store.Value;
            ApplyLayer(store, state.ProfileJson);
            store.TryGet(group.Id, out var record);
            var counts = CabinetReelCatalog.ForImage(group.Id, store);

            // Symbols already placed among them, so a reel can only be offered the rest.
            var used = new HashSet<(string Bank, string Name)>();
            // Names are gathered from every reel, paired with their bank, so the reusable list
            // below only offers bank symbols that no reel shows yet.
            for (var index = 0; index < counts.Count; index++)
            {
                var bankOf = ProgramReelStripEdit.BankOf(record, index);
                foreach (var symbol in ProgramReelStripEdit.EffectiveSymbols(record, index))
                    used.Add((bankOf, symbol));
            }

            var cards = new List<ReelStripCard>(counts.Count);
            for (var reel = 0; reel < counts.Count; reel++)
            {
                var stored = ProgramReelStripEdit.IsHandEntered(record, reel);
                var detected = ProgramReelStripEdit.IsDetected(record, reel);
                var bank = ProgramReelStripEdit.BankOf(record, reel);
                var stops = ProgramReelStripEdit.EffectiveSymbols(record, reel);

                // One menu for every reel that belongs to a bank, whichever of those
                // have stops of their own already: ADD SYMBOL TO program puts a
                // symbol in every reel at once, and offering each reel its own
                // subset laid choosing that set out twenty-three times over.
                // Invented names first, then the rest of the artwork.
                var offer = ProgramReelStripEdit.SymbolsIn(record, bank).Select(symbol => symbol.Name)
                    .Concat(stops)
                    .Distinct(StringComparer.Ordinal)
                    .ToArray();
                var reusable = (record?.Strips?.ManualSymbols ?? [])
                    .Where(symbol => string.Equals(symbol.Bank, bank, StringComparison.Ordinal)
                        && !used.Contains((symbol.Bank, symbol.Name)))
                    .Select(symbol => symbol.Name)
                    .ToArray();

                // CanReset is set when a hand-entered strip exists alongside a detected
                // one.
                cards.Add(new ReelStripCard(
                    Reel: reel,
                    Origin: stored ? ReelStripOrigin.HandEntered : detected ? ReelStripOrigin.Detected : ReelStripOrigin.NotDetected,
                    Slots: stops,
                    MachineStops: counts[reel],
                    Choices: offer,
                    AddedUnused: reusable,
                    CanReset: stored && detected));
            }
            return cards;
        }
    }

    /// <inheritdoc/>
    public ReelSymbolState EditStrip(
        ReelSymbolState state, ReelSymbolGroup group, int reel, ReelStripChange change)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(group);
        ArgumentNullException.ThrowIfNull(change);
        if (!group.CanRename)
            throw new InvalidOperationException(
                $"This layout keeps the program record of its own board only, so the reels of "
                + $"{group.Title} cannot be entered from here.");

        lock (_gate)
        {
            var store = _store.Value;
            ApplyLayer(store, state.ProfileJson);
            store.TryGet(group.Id, out var record);

            // The role the record must say when one has to be created for it, so the
            // reels are taken from the same place the grid drew them from.
            var hosted = Pluto6BundleSection.Read(state.Manifest) ?? new Pluto6BundleSection();
            var binding = hosted.ToManifest(state.Manifest.Name).HostBoard();
            // The `var unset` arm catches a missing host binding and any other role, and maps them
            // to Unknown.
            var role = binding?.Role switch
            {
                RomRole.Master => ProgramRole.Master,
                RomRole.Station => ProgramRole.Station,
                var unset => ProgramRole.Unknown,
            };
            var current = ProgramReelStripEdit.EnsureRecord(record, group.Id, group.Title, role);

            // The reel, and the bank painting under it, before anything changes:
            // naming a stop ADD SYMBOL TO GAME meant was happening under the bank the
            // strip was already drawing from, and a change cut off from both the
            // record it is asked of and the width circuit it came from picked the
            // old one — adding the symbol to a bank no reel under it shows.
            var counts = CabinetReelCatalog.ForImage(group.Id, store);
            // A reel index outside the catalogue's counts is begun as 16 stops.
            var existing = reel >= 0 && reel < counts.Count ? counts[reel] : 16;
            // The bank is read from the record before the change, so AddSymbol and RemoveSymbol
            // act on the bank the reel already draws from.
            var bank = ProgramReelStripEdit.BankOf(current, reel);

            // A change that sizes the strip or adds a stop names what it made, so it
            // resolves as a stop — and a file behind it — as well as being recorded.
            var grows = change is ReelStripChange.SetCount or ReelStripChange.SetSlot or ReelStripChange.Move or ReelStripChange.Duplicate
                or ReelStripChange.Insert or ReelStripChange.Delete;
            var opened = grows || change is ReelStripChange.Start;
            // Only strip-shaping changes and Start open the reel from its existing stop count.
            // Symbol adds, removals and reset work on the record without a begun strip.
            var seeded = opened ? ProgramReelStripEdit.Begin(current, reel, existing) : current;

            record = change switch
            {
                ReelStripChange.Start => seeded,
                ReelStripChange.SetCount setCount => ProgramReelStripEdit.SetCount(seeded, reel, setCount.Count),
                ReelStripChange.SetSlot setSlot => ProgramReelStripEdit.SetSlot(seeded, reel, setSlot.Slot, setSlot.Name),
                ReelStripChange.Move move => ProgramReelStripEdit.Move(seeded, reel, move.From, move.To),
                ReelStripChange.Duplicate duplicate => ProgramReelStripEdit.Duplicate(seeded, reel, duplicate.Slot),
                ReelStripChange.Insert insert => ProgramReelStripEdit.Insert(seeded, reel, insert.Slot, insert.Name),
                ReelStripChange.Delete delete => ProgramReelStripEdit.Delete(seeded, reel, delete.Slot),
                ReelStripChange.AddSymbol addSymbol => ProgramReelStripEdit.AddSymbol(current,
                    addSymbol.EveryReel
                        ? Enumerable.Range(0, counts.Count).Select(index => ProgramReelStripEdit.BankOf(current, index)).Distinct()
                        : [bank],
                    addSymbol.Name),
                ReelStripChange.RemoveSymbol remove => ProgramReelStripEdit.RemoveSymbol(current, bank, remove.Name),
                ReelStripChange.ResetToDetected => ProgramReelStripEdit.ResetToDetected(current, reel),
                _ => throw new InvalidOperationException("That change to a reel band is not one this build knows."),
            };

            // Nothing is recorded when the edit handed back the record it was given. For
            // strip-shaping changes, handing back the just-begun strip also counts as unchanged.
            // Start returns the begun strip itself, so Start is recorded whenever Begin made
            // something new.
            if (ReferenceEquals(record, current) || (grows && ReferenceEquals(record, seeded)))
                return state;

            return state with { ProfileJson = ProgramRecordJson.Serialize(record) };
        }
    }

    /// <inheritdoc/>
    public ReelSymbolState CutBand(
        ReelSymbolState state, ReelSymbolGroup group, int reel, ReelBandCutRequest request)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(group);
        ArgumentNullException.ThrowIfNull(request);
        if (!group.CanRename)
            throw new InvalidOperationException(
                $"This layout keeps the program record of its own board only, so the reels of "
                + $"{group.Title} cannot be cut into symbols from here.");
        var library = _library.Value ?? throw new InvalidOperationException(
            "This build has no reel catalogue to fit pictures to.");

        lock (_gate)
        {
            var store = _store.Value;
            ApplyLayer(store, state.ProfileJson);
            store.TryGet(group.Id, out var record);
            var hosted = Pluto6BundleSection.Read(state.Manifest) ?? new Pluto6BundleSection();
            var theme = new Dictionary<string, string>(
                hosted.ReelTheme ?? new Dictionary<string, string>(),
                StringComparer.OrdinalIgnoreCase);
            var result = state;
            var targets = new List<(string Key, int Stop)>();
            int stops;

            if (request.Mode == ReelBandCutMode.FitToSymbols)
            {
                var names = ProgramReelStripEdit.EffectiveSymbols(record, reel);
                if (names.Count == 0)
                    throw new InvalidOperationException("This reel has no strip yet, so there are no symbols to fit pictures to. Make every stop a symbol of its own instead.");
                stops = names.Count;
                var catalogue = library.ForDisplay(group.Id, store);
                var seen = new HashSet<string>(StringComparer.Ordinal);
                for (var index = 0; index < names.Count; index++)
                {
                    // A name on several stops takes the picture at its first slot only.
                    if (!seen.Add(names[index])) continue;
                    var key = catalogue.SymbolKey(reel, names[index]);
                    // Keys already fitted are skipped unless ReplaceFitted is set.
                    if (!theme.ContainsKey(key) || request.ReplaceFitted)
                        targets.Add((key, ReelBandCut.StopAtSlot(index, request.BandStart, stops)));
                }
            }
            else
            {
                // The stop count is clamped to 1–48: 0 becomes 1, and 60 becomes 48.
                stops = Math.Clamp(request.Stops, 1, 48);
                var role = hosted.ToManifest(state.Manifest.Name).HostBoard()?.Role switch
                {
                    RomRole.Master => ProgramRole.Master,
                    RomRole.Station => ProgramRole.Station,
                    _ => ProgramRole.Unknown,
                };
                var counts = CabinetReelCatalog.ForImage(group.Id, store);
                var existing = reel >= 0 && reel < counts.Count ? counts[reel] : 16;
                var current = ProgramReelStripEdit.Begin(ProgramReelStripEdit.EnsureRecord(record, group.Id, group.Title, role), reel, existing);
                var bank = ProgramReelStripEdit.BankOf(current, reel);
                // Reuse the stop symbols the bank already has and add only the missing ones.
                var names = Enumerable.Range(1, stops).Select(stop => string.Create(
                    CultureInfo.InvariantCulture, $"Stop {stop}")).ToArray();
                foreach (var symbolName in names)
                {
                    if (ProgramReelStripEdit.Find(current, bank, symbolName) is null)
                        current = ProgramReelStripEdit.AddSymbol(current, new[] { bank }, symbolName);
                }
                current = ProgramReelStripEdit.SetCount(current, reel, stops);
                // Slot index takes the name StopAtSlot gives for the band's start, so the strip
                // lines up with where the band picture begins.
                for (var index = 0; index < stops; index++)
                    current = ProgramReelStripEdit.SetSlot(current, reel, index,
                        names[ReelBandCut.StopAtSlot(index, request.BandStart, stops)]);
                var profileJson = ProgramRecordJson.Serialize(current);
                result = state with { ProfileJson = profileJson };
                // This must come before ForDisplay below. The catalogue has to read the strip just
                // built, or the keys would name the symbols the reel had before the cut.
                ApplyLayer(store, profileJson);
                var catalogue = library.ForDisplay(group.Id, store);
                for (var stop = 0; stop < stops; stop++)
                    targets.Add((catalogue.SymbolKey(reel, names[stop]), stop));
            }

            // Nothing is left to fit, so the original state returns. In per-stop mode the target
            // list is never empty, because there is at least one stop.
            if (targets.Count == 0) return state;
            var cuts = ReelBandStops.Cut(request.Picture, stops, request.Horizontal)
                ?? throw new InvalidOperationException("The band picture could not be read, so it was not cut.");
            // Several keys can target one stop, and each stop's picture is added as an asset only
            // once.
            var written = new Dictionary<int, string>();
            foreach (var (key, stop) in targets)
            {
                if (!written.TryGetValue(stop, out var file))
                {
                    // The file number is one-based. Stop index 2 with stem "band" becomes
                    // "band-stop3.png".
                    file = request.AddAsset(cuts[stop], string.Create(
                        CultureInfo.InvariantCulture, $"{request.NameStem}-stop{stop + 1}.png"));
                    written[stop] = file;
                }
                theme[key] = file;
            }
            // The result carries the new ProfileJson in per-stop mode; in the other mode it is the
            // state passed in.
            return result with { Manifest = (hosted with { ReelTheme = theme }).WriteTo(result.Manifest) };
        }
    }

    /// <summary>
    /// Every designer name a group's editor should show, in catalogue order, each
    /// with the files that cover it and the reels that use it.
    /// </summary>
    private static ReelSymbolRow[] RowsOf(
        ReelStripCatalog catalogue, Func<int, bool> ownReel,
        IEnumerable<ProgramReelSymbolDefinition>? added)
        => ReelSymbolRows.Gather(catalogue, ownReel, added).Select(entry => new ReelSymbolRow(
            Key: entry.Keys[0],
            Bank: entry.Banks[0],
            Name: entry.Name,
            Asset: entry.Asset,
            Reels: entry.Reels.Count == 0
                ? "added, on no reel yet"
                : ReelRanges.Describe(entry.Reels.ToArray()),
            Keys: entry.Keys,
            Banks: entry.Banks)).ToArray();

    /// <summary>
    /// Lays the program record the layout carries over the store, once for each
    /// distinct profile, and returns that record.
    /// </summary>
    private ProgramRecord? ApplyLayer(ProgramRecordStore store, string? profileJson)
    {
        // A profile that fails to decode leaves carried as null, and the store is then laid with
        // no layout record.
        ProgramRecord? carried = null;
        if (!string.IsNullOrWhiteSpace(profileJson))
        {
            try { carried = ProgramRecordJson.Deserialize(profileJson); }
            catch (Exception e) when (e is System.Text.Json.JsonException or InvalidDataException
                                      or InvalidOperationException or ArgumentException
                                      or NotSupportedException)
            {
                // A layout is opened through here on the way to Edit from elsewhere, and that
                // path owes its caller exactly one failure shape — BundleLoader reports a record
                // that will not decode as the layout being damaged and sends whoever asked back to
                // File. A record that will not decode therefore reads as no record here too: the
                // strips are taken from the same place, and the layout's own choices fall away with
                // it just as they do there.
            }
        }

        // The store is only laid again when the profile text differs by ordinal comparison.
        // _hasApplied makes the first call always lay it, even when the profile is null and so
        // matches the unset _appliedProfile. A profile that will not decode still differs in text,
        // so the store is cleared of any earlier carried record.
        if (!_hasApplied || !string.Equals(_appliedProfile, profileJson, StringComparison.Ordinal))
        {
            store.UseLayoutRecords(carried is null ? [] : [carried]);
            _appliedProfile = profileJson;
            _hasApplied = true;
        }
        return carried;
    }

    /// <summary>
    /// Keyed by full path and last-write ticks, so rewriting a file gives it a fresh entry.
    /// </summary>
    private static readonly ConcurrentDictionary<(string Path, long Stamp), string> Digests = new();

    /// <summary>
    /// The boot image's content digest, read once per file revision.
    ///
    /// <para>Memoised because this runs on every UI refresh, and a boot image holds some of the project's largest records.</para>
    /// </summary>
    private static string ImageDigest(string romPath)
    {
        if (string.IsNullOrWhiteSpace(romPath) || !File.Exists(romPath))
            return string.Empty;
        try
        {
            var full = Path.GetFullPath(romPath);
            var key = (full, File.GetLastWriteTimeUtc(romPath).Ticks);
            // GetOrAdd may run the loader more than once when two threads ask together; only one
            // result is kept.
            return Digests.GetOrAdd(key, entry => S19Image.Load(entry.Path).Sha256);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException
                                  or FormatException or NotSupportedException or InvalidDataException)
        {
            // An empty digest means no usable image, and callers leave that board out.
            return string.Empty;
        }
    }

    /// <summary>
    /// The catalogue shipped with SELLAREN, read once when it is first asked for.
    ///
    /// <para>A GAME port asks Init at app start for exactly this, and reading the
    /// catalogue then would cost every game launch a multi-second scan of it —
    /// for a caller that only wants the interface. Loading waits for Groups.</para>
    /// </summary>
    private static readonly Lazy<Pluto6ReelSymbols> Shipped = new(
        () => new Pluto6ReelSymbols(() => Pluto6ReelLibrary.Shipped, () => new ProgramRecordStore()));
}
