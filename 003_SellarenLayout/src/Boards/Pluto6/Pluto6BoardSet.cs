using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using Sellaren.Core.Boards;
using Sellaren.Core.Boards.Electrocoin;
using Sellaren.Core.Boards.Pluto6;
using Sellaren.Core.Boards.Pluto6.Devices;
using Sellaren.Core.Boards.Pluto6.Programs;
using Sellaren.Core.Boards.Pluto6.Storage;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Boards.Pluto6.Format;
using Sellaren.Layout.ReelSymbols;

namespace Sellaren.Layout.Boards.Pluto6;

/// <summary>A Pluto 6 board set, or a whole linked cabinet, lifted out of a layout that takes up a Pluto 6 machine.</summary>
public sealed class Pluto6BoardSet : IBoardSet
{
    /// <summary>The board side the set belongs to.</summary>
    public const string BoardKey = "pluto6";

    private Pluto6BoardSet(string name, string romPath, string compactFlashRoot,
        PlugFitmentOverride? fitment, int? hostSeat, ProgramRecord? record)
    {
        Name = name;
        RomPath = romPath;
        CompactFlashRoot = compactFlashRoot;
        Fitment = fitment;
        HostSeat = hostSeat;
        Record = record;
    }

    /// <summary>Reel-symbol metadata for the loaded layout.</summary>
    public static IReelSymbolCatalogue ReelSymbols => Pluto6ReelSymbols.Instance;
    /// <inheritdoc />
    public string Board => BoardKey;
    /// <inheritdoc />
    public string Name { get; }
    /// <summary>The ROM the host board is driven from.</summary>
    public string RomPath { get; }
    /// <summary>The root directory of the mounted compact-flash cards.</summary>
    public string CompactFlashRoot { get; }
    /// <summary>What is actually fitted to the cabinet, where it is not the stock rig.</summary>
    public PlugFitmentOverride? Fitment { get; }
    /// <summary>The machine the host ROM drives in a cabinet layout. Null for a stock Pluto 6 layout.</summary>
    public int? HostSeat { get; }
    /// <summary>A program record carried in the layout, to close the board over.</summary>
    public ProgramRecord? Record { get; }
    /// <summary>
    /// Which vintage of core runs the set: the production core, or the candidate one against which the
    /// production one is being measured.
    /// </summary>
    public ExecutionEngine Engine { get; init; }
    /// <summary>The cabinet the host ROM is fitted into, where the layout says so.</summary>
    public Pluto6CabinetSpec? Linked { get; private init; }
    /// <summary>
    /// Whether the cabinet's machines run in parallel rather than one after another, where the linked
    /// board is the one having them run.
    /// </summary>
    public bool Parallel { get; init; }

    /// <summary>The manifest behind the board set. Null where the set was not built from one.</summary>
    public Format.LayoutManifest? Manifest { get; private init; }

    /// <summary>The bundle the set was read from. Null where it was not read from one.</summary>
    public string? BundlePath { get; private init; }

    /// <summary>An extracted copy of the manifest, where the ROMs have to be re-read rather than come out of the bundle. Null for an unextracted bundle.</summary>
    public string? ContentRoot { get; private init; }

    /// <param name="engine">Which core to run it under; null keeps the current choice.</param>
    /// <param name="parallel">How the cabinet's machines run; null keeps the current choice.</param>
    public Pluto6BoardSet With(ExecutionEngine? engine = null, bool? parallel = null) => new(Name, RomPath,
        CompactFlashRoot, Fitment, HostSeat, Record)
    {
        Engine = engine ?? Engine,
        Parallel = parallel ?? Parallel,
        Linked = Linked,
        Manifest = Manifest,
        BundlePath = BundlePath,
        ContentRoot = ContentRoot
    };

    /// <summary>Reads a Pluto 6 board set back out of a board layout bundle.</summary>
    /// <param name="variantId">Unused; kept so the call site matches the other board sets.</param>
    public static Pluto6BoardSet Load(LayoutBundle bundle, string? variantId = null)
    {
        ArgumentNullException.ThrowIfNull(bundle);

        var settings = Pluto6BundleSection.Read(bundle.Manifest);
        if (settings is null)
        {
            throw new InvalidDataException(
                $"The layout '{bundle.Manifest.Name}' is for Pluto 6 but carries no {BoardKey} section.");
        }

        ProgramRecord? carried = null;
        string? profile = bundle.ProfileJson;
        // An empty profile is treated like a missing one, so no record is carried.
        if (profile is not null && profile.Length > 0)
        {
            // Unlike CarriedRecords, a profile that fails to parse here is not caught and fails
            // the whole load.
            carried = ProgramRecordJson.Deserialize(CorrectedProfile(profile));
        }

        // The embedded cards are unpacked into the shared card cache. The directory this returns
        // is used as the content root, because no bundle path is passed on and ROMs have to be
        // found there.
        string manifestDirectory = Sellaren.Layout.Boards.Pluto6.Format.EmbeddedCards.EnsureExtracted(
            bundle.OtherEntries, RomResolver.CardCacheRoot());

        return FromManifest(settings.ToManifest(bundle.Manifest.Name), bundlePath: null, carried, manifestDirectory);
    }

    /// <summary>
    /// The records a bundle carries, the layout's own first and then the piggybacked ones alongside it.
    /// </summary>
    public static IReadOnlyList<ProgramRecord> CarriedRecords(LayoutBundle bundle)
    {
        ArgumentNullException.ThrowIfNull(bundle);

        var texts = new List<string>();
        string? profile = bundle.ProfileJson;
        if (profile is not null && profile.Length > 0)
        {
            texts.Add(profile);
        }

        // Only JSON files sitting directly under ROMs/programs/ count; the IndexOf check drops
        // anything in a deeper folder. Sorting the keys without regard to case fixes the order in
        // which piggybacked records are read, and that order decides which duplicate survives
        // below. A leading byte-order mark is stripped before parsing.
        texts.AddRange(bundle.OtherEntries
            .Where(entry => entry.Key.StartsWith("ROMs/programs/", StringComparison.OrdinalIgnoreCase)
                && entry.Key.EndsWith(".json", StringComparison.OrdinalIgnoreCase)
                && entry.Key.IndexOf('/', "ROMs/programs/".Length) < 0)
            .OrderBy(entry => entry.Key, StringComparer.OrdinalIgnoreCase)
            .Select(entry => Encoding.UTF8.GetString(entry.Value).TrimStart('\uFEFF')));

        var records = new List<ProgramRecord>();
        // Records are deduplicated on their SHA-256, ignoring case, and the first one seen wins.
        // The layout's own profile is added first, so it always beats a piggybacked copy of the
        // same program.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var text in texts)
        {
            try
            {
                // Published corrections are applied to the raw text before it is parsed, just as
                // Load does, so the same record reads the same by either route.
                ProgramRecord record = ProgramRecordJson.Deserialize(CorrectedProfile(text));
                if (seen.Add(record.Sha256))
                {
                    records.Add(record);
                }
            }
            catch (Exception error) when (error is JsonException
                or InvalidDataException or InvalidOperationException or ArgumentException or NotSupportedException)
            {
                // One record that cannot be read does not stop the others from being recalled.
            }
        }

        return records;
    }

    /// <summary>The Pluto 6 half of the reproduction corrections, or the record untouched.</summary>
    public static string CorrectedProfile(string profileJson)
        => PublishedCorrections.Heals is { } heals
            ? BoardProfileCorrections.Heal(profileJson, BoardKey, heals, out _, out _)
            : profileJson;

    /// <summary>Builds a board set from a manifest already read out of a bundle.</summary>
    public static Pluto6BoardSet FromManifest(Format.LayoutManifest manifest, string? bundlePath,
        ProgramRecord? record, string? contentRoot = null)
    {
        ArgumentNullException.ThrowIfNull(manifest);

        Format.RomBinding host = manifest.HostBoard()
            ?? throw new InvalidDataException($"The layout '{manifest.Name}' declares no game ROM.");
        // The ROM is looked up by its path and checked against the manifest's hash. A ROM that
        // cannot be found stops the load instead of yielding a board with nothing to run.
        string romPath = RomResolver.ResolveFile(host.Path, bundlePath, host.Sha256, contentRoot)
            ?? throw new FileNotFoundException(
                $"The layout '{manifest.Name}' references a ROM that is not here.", host.Path);
        // The compact flash is looked for in this order: the host ROM's own card path, then the
        // manifest-wide one, then the folder the ROM sits in, and last the application's base
        // directory.
        string compactFlash = RomResolver.ResolveDirectory(host.CompactFlashPath ?? manifest.CompactFlashPath,
            bundlePath, contentRoot) ?? Path.GetDirectoryName(romPath) ?? AppContext.BaseDirectory;

        // A host running as a station takes its board number plus one as its seat. Any other role
        // leaves the seat null, which marks a stock layout.
        return new Pluto6BoardSet(manifest.Name, romPath, compactFlash, host.Fitment,
            host.Role == RomRole.Station ? host.Board + 1 : null, record)
        {
            // A layout that carries no station ROM is a single board.
            Linked = manifest.Roms.Any(rom => rom.Role == RomRole.Station)
                ? Pluto6CabinetSpec.Resolve(manifest, bundlePath, contentRoot)
                : null,
            Manifest = manifest,
            BundlePath = bundlePath,
            ContentRoot = contentRoot
        };
    }

    /// <summary>Wraps a raw dump and its compact flash so the board can be driven without a layout manifest.</summary>
    public static Pluto6BoardSet FromRom(string name, string romPath, string? compactFlashRoot = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(romPath);

        // The path is made absolute so that the fallback card directory, and any later reads, do
        // not depend on the current working directory.
        string fullPath = Path.GetFullPath(romPath);
        return new Pluto6BoardSet(name, fullPath,
            compactFlashRoot ?? Path.GetDirectoryName(fullPath) ?? AppContext.BaseDirectory, null, null, null);
    }

    /// <summary>Hands the carried record to the program records the board is built over.</summary>
    public void UseRecords(ProgramRecordStore store)
    {
        ArgumentNullException.ThrowIfNull(store);
        // With no carried record, an empty list is still handed to the store rather than skipping
        // the call.
        store.UseLayoutRecords(Record is null ? [] : [Record]);
    }

    /// <summary>Builds the board itself: the cabinet where there is a second ROM to run, otherwise the board on its own.</summary>
    public IBoard CreateBoard() => Linked is null ? CreateMachine() : CreateLinkedBoard();

    /// <summary>Assembles the linked cabinet the layout names, with the layout's roster turned on it and the layout's phases for the program.</summary>
    public Pluto6LinkedBoard CreateLinkedBoard()
    {
        // Calling this on a single-board set throws. CreateBoard only routes here when Linked is
        // set.
        Pluto6AssembledCabinet assembled = (Linked ?? throw new InvalidOperationException(
            $"'{Name}' is a single board."))
            .Assemble(Engine);
        return new Pluto6LinkedBoard(assembled.Cabinet, assembled.Master, assembled.Stations, assembled.StandIn,
            Parallel);
    }

    /// <summary>Builds a <see cref="Pluto6Machine"/> from the ROM and compact flash, recalling any fitted hardware.</summary>
    public Pluto6Machine CreateMachine()
    {
        var image = Sellaren.Core.Boards.Pluto6.Memory.S19Image.Load(RomPath);
        // The serial wiring comes from the ROM image itself, not from the layout, so a raw dump
        // built through FromRom gets it too.
        CabinetSerialWiring wiring = CommunityFitment.For(image).Wiring;
        // The seat from the layout's station role wins over the terminal named in the fitment.
        int? hostSeat = HostSeat ?? Fitment?.Terminal;

        var machine = new Pluto6Machine(image, CompactFlashRoot,
            FatFileSystemType.Fat16, true, false,
            null,
            PlugFitmentResolver.Plugs(Fitment, CabinetPlugs.RecordedForProgram(image.Sha256, null)),
            wiring.Uart1, PlugFitmentResolver.Dils(Fitment), wiring.Uart2,
            null,
            PlugFitmentResolver.Strap(Fitment),
            hostSeat,
            CabinetCoinAcceptorCatalog.ById(Fitment?.CoinAcceptor),
            CabinetNoteAcceptorCatalog.ById(Fitment?.NoteAcceptor),
            CabinetNoteAcceptorCatalog.FittedFromStored(Fitment?.NoteAcceptor),
            Fitment?.HeldLines,
            Fitment?.ReleasedLines)
        {
            Engine = Engine
        };

        // The FPGA's terminal-ID plug nibble is only set when a seat is known. Otherwise the
        // machine keeps the value it was built with.
        if (hostSeat is { } seat)
        {
            machine.Bus.Fpga.TerminalIdPlugNibble = PlutoFpga.PlugNibbleForTerminal(seat);
        }

        return machine;
    }
}

/// <summary>The Pluto 6 slice of a normalized board layout: the one game ROM a single board is built from.</summary>
/// <param name="Board">The cabinet machine the ROM runs in, for a layout that carries more.</param>
/// <param name="Role">Which machine that is.</param>
/// <param name="Image">The loaded, validated ROM.</param>
/// <param name="CompactFlashRoot">The root the mounted compact-flash cards are drawn from.</param>
/// <param name="RecordedPlugs">Where the layout is the program's own, the wiring the program was verified against; a stock Pluto 6 layout has none.</param>
/// <param name="Fitment">What is actually fitted to the cabinet; null where the record defines it.</param>
public sealed record Pluto6BoardSpec(
    int Board, RomRole Role, Sellaren.Core.Boards.Pluto6.Memory.S19Image Image, string CompactFlashRoot,
    CabinetPlugs? RecordedPlugs, PlugFitmentOverride? Fitment)
{
    /// <summary>The ROM image key the layout and machine are matched on (the executable's SHA-256).</summary>
    public string ImageSha256 => Image.Sha256;

    /// <summary>The plug wiring the board is built with.</summary>
    public CabinetPlugs? Plugs => PlugFitmentResolver.Plugs(Fitment, RecordedPlugs);

    /// <summary>The DIL switches the board is built with.</summary>
    public CabinetDilSwitches? Dils => PlugFitmentResolver.Dils(Fitment);

    /// <summary>The fitted controller's mode straps, where it does not spell the game's own.</summary>
    public CabinetStrapOverride Strap => PlugFitmentResolver.Strap(Fitment);

    /// <summary>The coin-style lines held LOW, where the cabinet's passives say so.</summary>
    public IReadOnlyList<string>? HeldLines => Fitment?.HeldLines;

    /// <summary>The coin-style lines released high, where the cabinet's stack says so.</summary>
    public IReadOnlyList<string>? ReleasedLines => Fitment?.ReleasedLines;
}
