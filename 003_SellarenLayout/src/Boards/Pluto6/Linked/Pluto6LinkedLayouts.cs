using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Sellaren.Core.Boards.Pluto6;
using Sellaren.Core.Boards.Pluto6.Devices;
using Sellaren.Core.Boards.Pluto6.Programs;
using Sellaren.Layout.Boards.Pluto6.Editing;
using Sellaren.Layout.Boards.Pluto6.Format;
using Sellaren.Layout.Linked;

namespace Sellaren.Layout.Boards.Pluto6.Linked;

using RomBinding = Sellaren.Layout.Boards.Pluto6.Format.RomBinding;

/// <summary>
/// The linked cabinet, as an editor option. Two ordinary Pluto 6 layouts -
/// a master, and a station program - are composed into one layout that
/// seats a chain of stations.
///
/// <para>The composer takes the two layouts, renumbers the station into the
/// chain (see <see cref="Pluto6LinkComposer"/>), carries over the master's
/// artwork, and rebuilds the merged layout as an ordinary bundle.</para>
/// </summary>
public sealed class Pluto6LinkedLayouts : ILinkedLayouts
{
    private readonly Func<IReadOnlyList<LinkPair>?> _catalogue;

    /// <summary>Reads the measured master/station pairs out of the target
    /// catalogue. Null when there is no catalogue.</summary>
    private static IReadOnlyList<LinkPair>? CatalogueFromRepository()
    {
        // Only read, permission and JSON failures count as no catalogue. CheckPair then allows
        // every pair.
        try
        {
            var repo = Pluto6Repository.Root([]);
            if (repo is null) return null;
            var file = Path.Combine(Pluto6Repository.Roms(repo), "targets.json");
            if (!File.Exists(file)) return null;
            var manifest = System.Text.Json.JsonSerializer.Deserialize<BringupManifest>(File.ReadAllBytes(file),
                new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            return manifest is null ? null : LinkPairing.Pair(manifest.Targets);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Text.Json.JsonException) { return null; }
    }

    /// <summary>The cabinet chosen by passing a catalogue: the repository's
    /// published catalogue, or a test's.</summary>
    public Pluto6LinkedLayouts(Func<IReadOnlyList<LinkPair>?> catalogue) =>
        _catalogue = catalogue ?? throw new ArgumentNullException(nameof(catalogue));

    /// <summary>What the default build reads: the repository's target
    /// catalogue, read each time a pair is checked.</summary>
    public Pluto6LinkedLayouts() : this(CatalogueFromRepository) { }

    public string BoardKey => "pluto6";

    /// <summary>A linked cabinet is a master and at least one station.</summary>
    public int MinStations => 1;

    /// <summary>One terminal id per seat, one of which the master takes.</summary>
    public int MaxStations => PlutoFpga.TerminalIdPlugNibbles.Length - 1;

    /// <summary>A cabinet may be composed without a master layout.</summary>
    public bool AllowsNoMaster => true;

    // ---- who a layout is --------------------------------------------------

    public bool IsLinked(LayoutBundle bundle)
    {
        ArgumentNullException.ThrowIfNull(bundle);
        return StationBoards(bundle.Manifest).Count > 0;
    }

    public IReadOnlyList<LinkedSeat> Seats(LayoutBundle bundle)
    {
        ArgumentNullException.ThrowIfNull(bundle);
        if (!IsLinked(bundle)) return [];
        // IsLinked found a station ROM, so the section is known to read here.
        var roster = Pluto6BundleSection.Read(bundle.Manifest)!.Roms;
        var boards = new SortedSet<int>(roster.Select(rom => rom.Board));
        // Boards come from both the ROM roster and the elements. The sorted set drops duplicates
        // and puts seats in ascending board order, so seat numbers follow board numbers.
        foreach (var element in bundle.Manifest.Elements) boards.Add(element.BoardIndex);
        var seats = new List<LinkedSeat>();
        foreach (var board in boards)
        {
            var label = BoardRoster.Label(roster, board);
            // Only board 0's default label is renamed. A label the author set for board 0 is kept.
            if (board == 0 && label == "Board 0") label = "Top box (master)";
            seats.Add(new LinkedSeat(seats.Count + 1, label, board));
        }
        return seats;
    }

    public string? ValidateSource(LayoutBundle bundle)
    {
        ArgumentNullException.ThrowIfNull(bundle);
        return IsLinked(bundle) ? "That is already a linked cabinet; choose a single machine's layout for each end." : null;
    }

    /// <summary>Asks the catalogue whether this master and this station are
    /// the two programs of one measured machine; a pair the catalogue never
    /// measured is allowed with a warning.</summary>
    public LinkedPairCheck CheckPair(LayoutBundle? master, LayoutBundle station)
    {
        ArgumentNullException.ThrowIfNull(station);
        // A linked layout is refused on either end before the null-master shortcut, so a
        // station-only cabinet still gets this check.
        if (IsLinked(station) || (master is not null && IsLinked(master)))
            return LinkedPairCheck.Refuse("That is already a linked cabinet; choose a single machine's layout for each end.");
        if (master is null) return LinkedPairCheck.Allowed;
        var masterSha = HostRom(master)?.Sha256;
        var stationSha = HostRom(station)?.Sha256;
        // A missing hash on either end leaves nothing to look up, so the pair is allowed without a
        // warning.
        if (string.IsNullOrEmpty(masterSha) || string.IsNullOrEmpty(stationSha)) return LinkedPairCheck.Allowed;
        var catalogue = _catalogue();
        if (catalogue is null) return LinkedPairCheck.Allowed;
        // The match is directional: the master hash must match the pair's master and the station
        // hash its station. Hex case is ignored.
        if (catalogue.Any(pair =>
                string.Equals(pair.Master.Sha256, masterSha, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(pair.Station.Sha256, stationSha, StringComparison.OrdinalIgnoreCase)))
            return LinkedPairCheck.Allowed;
        return LinkedPairCheck.Warn(
            "The target catalogue does not record these two programs as the ends of one machine, so SELLAREN has " +
            "never measured them linking. The cabinet will still be built and will open, but the stations may " +
            "not answer this master.");
    }

    /// <summary>The station count the master's program file suggests, and
    /// where that number came from; three, and saying so, when the file
    /// cannot be found or the count is not derived. Bounded by what a
    /// cabinet may seat.</summary>
    public LinkedSeating SuggestSeating(LayoutBundle? master, string? masterPath)
    {
        var host = master is null ? null : HostRom(master);
        var root = host is null ? null : EmbeddedCards.EnsureExtracted(master!.OtherEntries, RomResolver.CardCacheRoot());
        var file = host is null ? null : RomResolver.ResolveFile(host.Path, masterPath, host.Sha256, root);
        // With no host ROM or no resolvable file, the count is 3 and not derived, so the note
        // names the house pattern.
        var seating = file is null ? new CommunitySeating(3, "", false) : CommunitySeating.ForProgramFile(file);
        // A file that suggests 12 stations is cut to MaxStations. One that suggests 0 is raised to
        // 1.
        return new LinkedSeating(Math.Clamp(seating.Stations, MinStations, MaxStations),
            seating.Derived ? seating.Authority : "the house pattern of three");
    }

    // ---- composing --------------------------------------------------------

    public LayoutBundle Compose(
        LayoutBundle? master, LayoutBundle station, int stations)
    {
        ArgumentNullException.ThrowIfNull(station);
        // An out-of-range count is clamped, not rejected.
        stations = Math.Clamp(stations, MinStations, MaxStations);
        RomBinding? masterHost = null;
        if (master is not null)
        {
            var masterSection = Pluto6BundleSection.Read(master.Manifest)
                ?? throw new InvalidDataException("The master layout is not a Pluto 6 layout.");
            // A ROM with the master role is preferred. Otherwise the first declared ROM seats the
            // master.
            masterHost = masterSection.Roms.FirstOrDefault(rom => rom.Role == RomRole.Master)
                ?? masterSection.Roms.FirstOrDefault()
                ?? throw new InvalidDataException("The master layout declares no ROM to seat.");
            // A CompactFlash path on the ROM itself wins. The section-wide path only fills a gap.
            if (masterHost.CompactFlashPath is null && masterSection.CompactFlashPath is { } mcf)
                masterHost = masterHost with { CompactFlashPath = mcf };
        }

        var merged = Pluto6LinkComposer.Compose(station.Manifest, master?.Manifest, masterHost,
            HostRom(station)?.Sha256, stations);

        // Artwork carrying writes master assets into this copy, so the station bundle's own
        // dictionary is left alone.
        var assets = new Dictionary<string, byte[]>(station.Assets, StringComparer.OrdinalIgnoreCase);
        if (master is not null) merged = Pluto6LinkComposer.CarryMasterArtwork(merged, master.Assets, assets);
        // Each compose gets a fresh id, so two cabinets built from the same pair never share one.
        merged = merged with { Id = Guid.NewGuid().ToString("N") };
        var result = LayoutBundle.Rebuild(merged, assets,
            new Dictionary<string, byte[]>(station.Roms, StringComparer.OrdinalIgnoreCase),
            (master ?? station).ProfileJson ?? station.ProfileJson,
            station.VariantProfiles, station.OtherEntries);

        // The master's other entries travel with the station's; a name both
        // carry with differing bytes is the author's to resolve, not the
        // composer's to guess.
        if (master is not null)
        {
            foreach (var (name, bytes) in master.OtherEntries)
            {
                // The same name with identical bytes is allowed; TryAdd then keeps the existing
                // entry.
                if (result.OtherEntries.TryGetValue(name, out var existing) &&
                    !existing.AsSpan().SequenceEqual(bytes)) {
                    throw new InvalidDataException(
                        $"The master and the station both carry '{name}', and the two files differ, so one " +
                        "cabinet cannot hold both. Rename one layout's card folder and try again.");
                }
                result.OtherEntries.TryAdd(name, bytes);
            }
            // This runs only when the master's profile took the bundle's profile slot. The
            // station's record would otherwise be lost.
            if (station.ProfileJson is { Length: > 0 } stationProfile &&
                    !string.Equals(stationProfile, result.ProfileJson, StringComparison.Ordinal)) {
                // The station's own program record is kept under its hash,
                // unless an entry of that name is already there.
                try
                {
                    var record = ProgramRecordJson.Deserialize(stationProfile);
                    // Up to the first 16 hash characters, upper-cased: a hash starting "ab12…"
                    // gives "ROMs/programs/AB12….json". A shorter hash is used whole.
                    var name = "ROMs/programs/" +
                        record.Sha256[..Math.Min(16, record.Sha256.Length)].ToUpperInvariant() + ".json";
                    // UTF-8 without a byte-order mark.
                    result.OtherEntries.TryAdd(name, new System.Text.UTF8Encoding(false).GetBytes(stationProfile));
                }
                catch (Exception ex) when (ex is System.Text.Json.JsonException or InvalidDataException or ArgumentException) { }
            }
        }
        return result;
    }

    // ---- seats ------------------------------------------------------------

    public bool CanAddStation(LayoutBundle bundle)
    {
        ArgumentNullException.ThrowIfNull(bundle);
        var current = StationBoards(bundle.Manifest).Count;
        // A layout with no stations is not a linked cabinet, so a station cannot be added to it.
        return current > 0 && current < MaxStations;
    }

    public bool CanRemoveStation(LayoutBundle bundle)
    {
        ArgumentNullException.ThrowIfNull(bundle);
        // At least one station must stay.
        return StationBoards(bundle.Manifest).Count > MinStations;
    }

    public LayoutBundle AddStation(LayoutBundle bundle)
    {
        ArgumentNullException.ThrowIfNull(bundle);
        if (StationBoards(bundle.Manifest).Count >= MaxStations)
            throw new InvalidOperationException($"A linked cabinet seats at most {MaxStations} stations.");
        return WithManifest(bundle, Pluto6LinkRoster.AddStation(bundle.Manifest));
    }

    public LayoutBundle RemoveStation(LayoutBundle bundle, int seat)
    {
        ArgumentNullException.ThrowIfNull(bundle);
        var seats = Seats(bundle);
        if (seat < 1 || seat > seats.Count) throw new ArgumentOutOfRangeException(nameof(seat));
        // Seat numbers are 1-based positions in the board order Seats gives. The master's board
        // shows up as a seat, so only a board whose ROM has the station role may be removed.
        if (seats[seat - 1].BoardIndex is not { } idx || !StationBoards(bundle.Manifest).Contains(idx))
            throw new ArgumentException("That seat is the master, which is not a player station.", nameof(seat));
        return WithManifest(bundle, Pluto6LinkRoster.RemoveStation(bundle.Manifest, idx));
    }

    // ---- save as ----------------------------------------------------------

    public LayoutBundle CloneForSaveAs(LayoutBundle bundle)
    {
        ArgumentNullException.ThrowIfNull(bundle);
        // Save-as changes only the id. Every entry is carried over as it is.
        return WithManifest(bundle, bundle.Manifest with { Id = Guid.NewGuid().ToString("N") });
    }

    /// <summary>Rebuilds the bundle around a new manifest; the assets, ROMs,
    /// profiles and other entries are carried over unchanged.</summary>
    private static LayoutBundle WithManifest(LayoutBundle bundle, LayoutManifest manifest) =>
        LayoutBundle.Rebuild(manifest,
            new Dictionary<string, byte[]>(bundle.Assets, StringComparer.OrdinalIgnoreCase),
            new Dictionary<string, byte[]>(bundle.Roms, StringComparer.OrdinalIgnoreCase),
            bundle.ProfileJson, bundle.VariantProfiles, bundle.OtherEntries);

    /// <summary>The boards seated as players: every board whose ROM has the
    /// station role.</summary>
    private static List<int> StationBoards(LayoutManifest manifest) =>
        Pluto6BundleSection.Read(manifest) is { } section
            ? section.Roms.Where(rom => rom.Role == RomRole.Station).Select(rom => rom.Board).ToList()
            : [];

    /// <summary>The first ROM the layout declares, if any.</summary>
    private static RomBinding? HostRom(LayoutBundle bundle) =>
        Pluto6BundleSection.Read(bundle.Manifest)?.Roms.FirstOrDefault();
}
