using System.Collections.Frozen;
using Sellaren.Cabinet.Boards.Pluto6.Engine;
using Sellaren.Core.Boards;
using Sellaren.Core.Boards.Pluto6;
using Sellaren.Core.Boards.Pluto6.CabinetControls;
using Sellaren.Core.Boards.Pluto6.Devices;
using Sellaren.Core.Boards.Pluto6.Soak;
using Sellaren.Core.Boards.Pluto6.Ui;
using Sellaren.Core.Money;
using Sellaren.Layout;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Boards.Pluto6;
using Sellaren.Layout.Boards.Pluto6.Format;
using LayoutBundle = Sellaren.Layout.LayoutBundle;
using Sellaren.Layout.Editing;

namespace Sellaren.Cabinet.Boards.Pluto6;

/// <summary>
/// The Pluto 6 cabinet's face — what a front-end reaches instead of naming
/// <see cref="Pluto6CabinetEngine"/>: its pages and keys, its headless boot and wiring, and the
/// per-station reads of lamps, inputs and payouts.
/// </summary>
public sealed class Pluto6CabinetPlatform : ICabinetPlatform
{
    /// <summary>The board's id, which is also the id of its settings page.</summary>
    public const string SettingsPageId = "pluto6";

    /// <summary>The master board's index.</summary>
    private const int MasterBoard = 0;

    /// <summary>Every page this cabinet opens.</summary>
    private static readonly FrozenSet<string> AllViews = new[]
    {
        "autoplay", "button-matrix", "lamp-matrix", "machine-info", "operator-switches",
        "plugs-and-switches", "reel-alignment", "save-sounds", "side-panel", "soak-test",
    }.ToFrozenSet(StringComparer.Ordinal);

    /// <remarks>The service keys and the inputs they press.</remarks>
    private static readonly IReadOnlyDictionary<KeyChordRules.Chord, string> ServiceKeyTable =
        new Dictionary<KeyChordRules.Chord, string>
        {
            [new(WindowsVirtualKeys.F3)] = "dump",
            [new(WindowsVirtualKeys.F4)] = "topup",
            [new(WindowsVirtualKeys.F5)] = "test",
            [new(WindowsVirtualKeys.F6)] = "refill",
            [new(WindowsVirtualKeys.F7)] = "cash-door",
            [new(WindowsVirtualKeys.F8)] = "serv-door",
            [new(WindowsVirtualKeys.F9)] = "hopp-door",
            [new(WindowsVirtualKeys.F12)] = "ram-clear",
        }.ToFrozenDictionary();

    /// <summary>
    /// Built from ServiceKeyTable, so it must stay declared below it. Static fields initialise in
    /// text order, and above the table this line would throw on a null table. The copy is taken
    /// once, so ReservedKeys always lists the same eight chords.
    /// </summary>
    private static readonly KeyChordRules.Chord[] ServiceKeys = ServiceKeyTable.Keys.ToArray();

    /// <remarks>
    /// The player panel's keys; the digit row and the numpad both hold the reels.
    /// </remarks>
    private static readonly IReadOnlyDictionary<KeyChordRules.Chord, string> PanelKeyTable =
        new Dictionary<KeyChordRules.Chord, string>
        {
            // Space is START.
            [new(WindowsVirtualKeys.Space)] = "start",
            [new(WindowsVirtualKeys.A)] = "autoplay",
            [new(WindowsVirtualKeys.Enter)] = "transfer",
            [new(WindowsVirtualKeys.Escape)] = "cancel",
            // CANCEL answers to the ` key too.
            [new(WindowsVirtualKeys.Oem3)] = "cancel",
            [new(WindowsVirtualKeys.VK_1)] = "hold-1",
            [new(WindowsVirtualKeys.VK_2)] = "hold-2",
            [new(WindowsVirtualKeys.VK_3)] = "hold-3",
            [new(WindowsVirtualKeys.NumPad1)] = "hold-1",
            [new(WindowsVirtualKeys.NumPad2)] = "hold-2",
            [new(WindowsVirtualKeys.NumPad3)] = "hold-3",
        }.ToFrozenDictionary();

    /// <summary>
    /// Must stay above CoinKeyAliasTable, because static fields initialise in text order. Declared
    /// below it, both aliases would map to PoundKey's default value.
    /// </summary>
    private static readonly KeyChordRules.Chord PoundKey = new(WindowsVirtualKeys.VK_0);
    /// <remarks>
    /// Numpad 0 and C answer as the 0 key, the pound coin.
    /// </remarks>
    private static readonly IReadOnlyDictionary<KeyChordRules.Chord, KeyChordRules.Chord> CoinKeyAliasTable =
        new Dictionary<KeyChordRules.Chord, KeyChordRules.Chord>
        {
            [new(WindowsVirtualKeys.NumPad0)] = PoundKey,
            [new(WindowsVirtualKeys.C)] = PoundKey,
        }.ToFrozenDictionary();

    public IReadOnlySet<string> Views => AllViews;

    public IReadOnlyCollection<KeyChordRules.Chord> ReservedKeys => ServiceKeys;

    public IReadOnlyDictionary<KeyChordRules.Chord, string> ServiceKeyInputs => ServiceKeyTable;

    public IReadOnlyDictionary<KeyChordRules.Chord, string> PanelKeyInputs => PanelKeyTable;

    public IReadOnlyDictionary<KeyChordRules.Chord, KeyChordRules.Chord> CoinKeyAliases => CoinKeyAliasTable;

    public string Board => SettingsPageId;

    public string? ViewCaption(string viewId) =>
        string.Equals(viewId, "plugs-and-switches", StringComparison.Ordinal) ? "Game Configuration..." : null;

    public string SettingsPage => SettingsPageId;

    /// <summary>The last station frame built per board, with the snapshot it was built from.</summary>
    private readonly Dictionary<int, (Pluto6CabinetSnapshot Snapshot, CabinetFrame Frame)> _stationFrames = new();

    /// <summary>The lamp grid built per board, with the lamp table it was built from.</summary>
    private readonly Dictionary<int, (object? Lamps, LampGrid Grid)> _lampGrids = new();

    public IBoardReadouts Readouts { get; } = new Pluto6Readouts();

    /// <summary>
    /// This cabinet's battery file, scoped by the layout and the card program its master board runs.
    /// </summary>
    public string? BatteryPathFor(LayoutBundle bundle) => BatteryPathFor(bundle, bundlePath: null);

    /// <summary>
    /// The same path, resolving the master card's ROM binding against the bundle's own path.
    /// Null where the bundle carries no Pluto 6 section.
    /// </summary>
    public string? BatteryPathFor(LayoutBundle bundle, string? bundlePath)
    {
        ArgumentNullException.ThrowIfNull(bundle);
        // Returns null when the manifest has no Pluto 6 section. When the card program cannot be
        // found, a path is still built, scoped with a null program.
        return Pluto6BundleSection.Read(bundle.Manifest) is { } section
            ? Engine.CabinetScope.BatteryPath(Engine.CabinetScope.ForLayout(bundle.Manifest.Id,
                CardProgramOf(bundle, section, bundlePath)))
            : null;
    }

    /// <summary>
    /// The sha of the card program the master board's linked boot ROM resolves to — the identity of
    /// the program that keeps this bundle's battery. Null where the linked ROM is not the boot
    /// sector, or does not resolve or cannot be read.
    /// </summary>
    private static string? CardProgramOf(LayoutBundle bundle, Pluto6BundleSection section, string? bundlePath)
    {
        // Only the last path segment is compared, after backslashes become slashes, and the
        // comparison ignores case. For example, "roms\Game\BOOT_SEC.MOT" matches.
        var linked = section.ToManifest(bundle.Manifest.Name).HostBoard();
        if (linked is null || !string.Equals(
                linked.Path.Replace('\\', '/').Split('/')[^1], "boot_sec.mot", StringComparison.OrdinalIgnoreCase))
            return null;
        // Only the exception types in the filter below turn into a null program. Any other
        // exception propagates out of BatteryPathFor.
        try
        {
            // Embedded cards first, then the ROM the manifest's path and sha resolve to.
            var embeddedRoot = EmbeddedCards.EnsureExtracted(bundle.OtherEntries, RomResolver.CardCacheRoot());
            // Embedded cards are extracted before the ROM is resolved, so the resolver is given
            // the extracted root.
            var resolved = CabinetProfileFactory.ResolveRom(linked.Path, bundlePath, linked.Sha256, embeddedRoot);
            return resolved is null ? null : CabinetProfileFactory.CardProgramSha256(resolved);
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException
                                       or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// Boots a muted headless engine from a Pluto 6 set read from a layout, seeded with the battery
    /// image when one is given.
    /// </summary>
    public CabinetBoot Boot(Sellaren.Layout.Bundles.IBoardSet set, byte[]? battery, int sampleRate)
    {
        ArgumentNullException.ThrowIfNull(set);
        // A set without a manifest is refused here as well, because the pattern requires Manifest
        // to be non-null.
        if (set is not Pluto6BoardSet { Manifest: { } manifest } platformSet)
            throw new NotSupportedException("Only a Pluto 6 set read from a layout boots headless.");
        var layout = Pluto6CabinetEngine.ReadLayout(manifest, platformSet.BundlePath, platformSet.ContentRoot);
        var files = new MemoryCabinetFileStore();
        // The battery image is written into the in-memory store, at the layout's battery path,
        // before the store is handed to Create.
        if (battery is not null)
            files.Write(layout.BatteryPath, battery);
        var engine = Pluto6CabinetEngine.Create(layout, files);
        // The engine is muted before a host is attached, so a headless boot never drives sound
        // output.
        engine.Muted = true;
        var host = new Pluto6HeadlessHost();
        engine.AttachHost(host);
        // The second argument records whether a battery image seeded this boot.
        return new CabinetBoot(new Pluto6EngineBoard(engine, host), battery is not null, null);
    }

    /// <summary>
    /// Wires a board this platform booted: presses take the seat of their element, and money goes
    /// in at the selected station.
    /// </summary>
    public CabinetWiring Wire(Sellaren.Layout.Bundles.IBoardSet set, IBoard board)
    {
        // Only a board booted by this platform carries a headless host. Wiring any other board
        // throws rather than producing a partly wired cabinet.
        if (board is not Pluto6EngineBoard { Headless: { } host } engineBoard)
            throw new NotSupportedException(
                "The Pluto 6 cabinet window wires its own engine; only a board this platform booted is wired here.");
        var engine = engineBoard.Engine;
        var wiring = Pluto6EngineWiring.Create(engine);

        // Reads a fresh snapshot on each call, so money lands at the station the seat names at the
        // moment of insertion. With no snapshot it falls back to the raw seat, and with no seat to
        // board 0.
        int SelectedBoard() =>
            engine.TryGetSnapshot(out var snapshot) && snapshot is not null
                ? SeatBoard(snapshot, host.Seat)
                : host.Seat.GetValueOrDefault();

        // The with-expression copies the record, and the lambdas below call the original wiring's
        // delegates, which the local still holds. So each override adds to the engine wiring's own
        // behaviour rather than replacing it.
        return wiring with
        {
            Stepper = new Pluto6HeadlessStepper(engine, host),
            PressControlInput = element =>
            {
                // The seat is set before the press is passed on. Later coins and notes then go to
                // the station whose control was last touched.
                host.Seat = element.BoardIndex;
                return wiring.PressControlInput(element);
            },
            InsertMoneyInput = element =>
            {
                host.Seat = element.BoardIndex;
                return wiring.InsertMoneyInput(element);
            },
            InsertCoin = pence =>
            {
                // Every insert answers true, so the money is never refused at this level.
                engine.InjectCoinWorth(pence, SelectedBoard());
                return true;
            },
            InsertCoinInput = coin =>
            {
                engine.InjectCoinWorth(CoinDenominations.Pence(coin), SelectedBoard());
                return true;
            },
            InsertNoteInput = note =>
            {
                engine.InjectNoteWorth(NoteDenominations.Pence(note), SelectedBoard());
                return true;
            },
            StillStarting = () => !engine.BootComplete || engine.StationsCommissioning,
            Money = () =>
            {
                // Both values stay null until the station's money words are known, so callers
                // cannot mistake unread books for zero.
                if (engine.TryGetSnapshot(out var snapshot) && snapshot is not null)
                    if (SeatStats(snapshot, SeatBoard(snapshot, host.Seat)) is { MoneyWordsKnown: true } stats)
                        return (stats.CreditPence, stats.BankPence);
                return (null, null);
            },
        };
    }

    /// <summary>
    /// The station whose books a read reports — the seat's own when the snapshot lists that
    /// station, else the first station listed, and the master where none is.
    /// </summary>
    internal static int SeatBoard(Pluto6CabinetSnapshot snapshot, int? seat)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // Example: with stations 2 and 3 listed, seat 3 gives 3, while seat 5 or no seat gives 2.
        // With no stations listed, the master, 0, is used.
        return snapshot.Boards.Count == 0
            ? MasterBoard
            : (seat is { } index && snapshot.Boards.Any(station => station.Board == index)
                ? index
                : snapshot.Boards[0].Board);
    }

    /// <summary>
    /// The accounting of a station: a board the snapshot lists answers for itself, any other
    /// reads the snapshot's own books.
    /// </summary>
    internal static CabinetAccountingSnapshot? SeatStats(Pluto6CabinetSnapshot snapshot, int board)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // A board the snapshot does not list, including any out-of-range index, reads the
        // snapshot's own books.
        return snapshot.Boards.FirstOrDefault(station => station.Board == board)?.Stats ?? snapshot.Stats;
    }

    /// <summary>
    /// The reel windows of a headless engine this platform wired; null for any other stepper.
    /// </summary>
    public IReelWindowSource? ReelWindows(CabinetWiring wiring, LayoutBundle bundle)
    {
        ArgumentNullException.ThrowIfNull(wiring);
        ArgumentNullException.ThrowIfNull(bundle);
        // Any stepper other than the headless one gets no reel windows.
        return wiring.Stepper is not Pluto6HeadlessStepper headless
            ? null
            : new Pluto6ReelWindowSource(headless.Engine, bundle);
    }

    /// <summary>The symbol aspect the engine draws a seated stop at.</summary>
    public double? ReelSymbolAspect => 10.0 / 7.0;

    /// <summary>where the two adjacent window rings meet, in shares of the symbol height.</summary>
    public double? ReelSymbolOffsetLimit => 0.5;

    /// <remarks>This platform styles its own reel windows.</remarks>
    public bool StylesReelWindows => true;

    /// <summary>
    /// The named lamps of a station, from the station the snapshot lists, else the frame's own.
    /// </summary>
    public IReadOnlyDictionary<string, double> NamedLampsFor(CabinetFrame frame, int board)
    {
        ArgumentNullException.ThrowIfNull(frame);
        // If the frame carries no named lamps either, the shared empty set is returned, never
        // null.
        return frame.BoardState is Pluto6CabinetSnapshot snapshot
            && snapshot.Boards.FirstOrDefault(station => station.Board == board) is { } station
                ? station.NamedLamps
                : frame.NamedLamps ?? EmptyNamedLamps.Value;
    }

    /// <summary>
    /// The frame that station shows. A board the snapshot does not list shows the frame as it is.
    /// </summary>
    public CabinetFrame FrameFor(CabinetFrame frame, int board)
    {
        ArgumentNullException.ThrowIfNull(frame);
        if (frame.BoardState is not Pluto6CabinetSnapshot snapshot
            || snapshot.Boards.FirstOrDefault(station => station.Board == board) is not { } station)
            return frame;
        // The lock covers both the lookup and the store, so two readers of one board cannot
        // interleave a stale frame into the cache.
        lock (_stationFrames)
        {
            // Reuse the frame only while it was built from this same snapshot.
            if (_stationFrames.TryGetValue(board, out var cached) && ReferenceEquals(cached.Snapshot, snapshot))
                return cached.Frame;
            var stationFrame = Pluto6Frames.BuildStation(snapshot, station);
            _stationFrames[board] = (snapshot, stationFrame);
            return stationFrame;
        }
    }

    // The lamp reads below go through the station's own named lamps, so each board's rows and
    // buttons take that station's slots.

    /// <inheritdoc/>
    public string? BindableLamp(CabinetFrame frame, int board, string text) =>
        NamedLampsFor(frame, board) is NamedLampLevels levels ? levels.Bindable(text) : null;

    /// <inheritdoc/>
    public IReadOnlyList<KeyValuePair<string, double>>? LampMatrixRowsFor(CabinetFrame frame, int board) =>
        NamedLampsFor(frame, board) is NamedLampLevels levels ? levels.ReferenceRows() : null;

    /// <inheritdoc/>
    public IReadOnlyList<KeyValuePair<string, double>>? LampMatrixUnnamedRowsFor(CabinetFrame frame, int board) =>
        NamedLampsFor(frame, board) is NamedLampLevels levels ? levels.UnnamedCellRows() : null;

    /// <inheritdoc/>
    public LampMatrixRowDetail? LampMatrixDetailFor(CabinetFrame frame, int board, string reference) =>
        NamedLampsFor(frame, board) is NamedLampLevels levels && levels.Detail(reference) is { } detail
            ? new LampMatrixRowDetail(detail.Item1, detail.Item2)
            : null;

    /// <summary>
    /// The board's lamp grid, cached per board for as long as its lamp table stays the same.
    /// </summary>
    public LampGrid LampGridFor(CabinetFrame frame, int board)
    {
        ArgumentNullException.ThrowIfNull(frame);
        var lamps = (NamedLampsFor(frame, board) as NamedLampLevels)?.Lamps;
        lock (_lampGrids)
        {
            // A null lamp table caches too, so a board without named levels builds its grid once
            // and then reuses it.
            if (_lampGrids.TryGetValue(board, out var cached) && ReferenceEquals(cached.Lamps, lamps))
                return cached.Grid;
            var grid = Pluto6LampGrid.Build(lamps);
            _lampGrids[board] = (lamps, grid);
            return grid;
        }
    }

    /// <inheritdoc/>
    /// <remarks>
    /// Clears the lit buffer and answers false unless the grid has a Pluto 6 board's 1088 slots and
    /// the station's lamps are named levels.
    /// </remarks>
    public bool LightLampGrid(CabinetFrame frame, int board, LampGrid grid, Span<byte> lit)
    {
        ArgumentNullException.ThrowIfNull(frame);
        ArgumentNullException.ThrowIfNull(grid);
        // The buffer is cleared on refusal so the caller never draws levels left over from an
        // earlier light.
        if (grid.SlotCount != 1088
            || NamedLampsFor(frame, board) is not NamedLampLevels levels)
        {
            lit.Clear();
            return false;
        }

        Pluto6LampGrid.Light(levels, lit);
        return true;
    }

    /// <inheritdoc/>
    public IComparer<string> LampOrder => LampReferenceOrder.Comparer;

    /// <summary>
    /// Every switch and hardware input the selected station reports, by its firmware reference;
    /// the snapshot's own inputs where the station is not listed, and none without a snapshot.
    /// </summary>
    public IReadOnlyDictionary<string, bool> NamedInputsFor(CabinetFrame frame, int board)
    {
        ArgumentNullException.ThrowIfNull(frame);
        // A frame without a snapshot gets a new empty dictionary on each call.
        return frame.BoardState is Pluto6CabinetSnapshot snapshot
            ? (snapshot.Boards.FirstOrDefault(station => station.Board == board)
                ?.InputStates ?? snapshot.InputStates)
            : new Dictionary<string, bool>(0);
    }

    /// <summary>
    /// The payouts of the selected station; the frame's own where the snapshot lists no stations.
    /// </summary>
    public IReadOnlyList<HopperReading>? PayoutsFor(CabinetFrame frame, int board)
    {
        ArgumentNullException.ThrowIfNull(frame);
        // When no stations are listed, the frame's own payouts are returned, which may be null.
        if (frame.BoardState is not Pluto6CabinetSnapshot snapshot || snapshot.Boards.Count == 0)
            return frame.Payouts;
        return PayoutsFor(snapshot, board);
    }

    /// <summary>
    /// The hopper reading each station's own books owe, from the coins it dispensed; the master
    /// reads the snapshot's own count, and any other unlisted board has none.
    /// </summary>
    public static IReadOnlyList<HopperReading>? PayoutsFor(Pluto6CabinetSnapshot snapshot, int board)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // A listed station always reports its own count, even for board 0. The snapshot's count
        // applies only when the master is not listed.
        if (snapshot.Boards.FirstOrDefault(station => station.Board == board) is { } station)
            return new HopperReading[] { new(station.CoinsDispensed, false, 100) };
        return board == MasterBoard
            ? new HopperReading[] { new(snapshot.CoinsDispensed, false, 100) }
            : null;
    }
}
