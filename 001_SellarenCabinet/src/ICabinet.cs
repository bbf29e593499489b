using Sellaren.Core.Boards;
using Sellaren.Core.Chips.CcTalk;
using Sellaren.Layout;
using Sellaren.Layout.Bundles;

namespace Sellaren.Cabinet;

/// <summary>
/// Reads a cabinet's <see cref="CabinetFrame"/> into diagnostics readings.
/// </summary>
public interface IBoardReadouts
{
    /// <summary>Reads the frame the machine left or was handed.</summary>
    DiagnosticsReadings Read(CabinetFrame frame);

    /// <summary>The boards whose output the cabinet's readout has carried at
    /// least once, with what each one's was addressed. Empty by
    /// default.</summary>
    IReadOnlyList<KeyValuePair<int, string>> ReadoutBoards(CabinetFrame frame) => [];

    /// <summary>Reads one board's readout, where <c>null</c> is the machine's
    /// single board. By default the same as reading the whole frame.</summary>
    DiagnosticsReadings Read(CabinetFrame frame, int? board) => Read(frame);
}

/// <summary>
/// Steps a cabinet's machine one slice at a time.
/// </summary>
public interface ICabinetStepper
{
    /// <summary>
    /// Runs the machine's next slice.
    /// </summary>
    void RunSlice();

    /// <summary>Prepares the machine's next slice; does nothing by
    /// default.</summary>
    public void PrepareSlice() { }
}

/// <summary>
/// A machine's reel windows: who slides each image, and behind what.
/// </summary>
public interface IReelWindowSource
{
    /// <summary>The window one reel shows in this frame.</summary>
    ReelWindowView View(ReelElement reel, CabinetFrame frame);

    /// <summary>The manifest picture under <paramref name="key"/>.</summary>
    byte[] Picture(string key);

    /// <summary>The reel's disc view, or null where the source has
    /// none.</summary>
    public ReelDiscView Disc(ReelElement reel, CabinetFrame frame) => null;
}

/// <summary>
/// A cabinet's battery: its saved image, and the companion caches kept
/// beside it.
/// </summary>
public interface ICabinetBattery
{
    /// <summary>
    /// Takes the battery's current image.
    /// </summary>
    byte[] Capture();

    /// <summary>The image to set, or null where the cabinet keeps
    /// none.</summary>
    public byte[] SetImage => null;

    /// <summary>
    /// Loads an image back. Returns null, or one line for the diagnostics
    /// when the image is refused.
    /// </summary>
    string Restore(ReadOnlySpan<byte> image);

    /// <summary>The cabinet's ccTalk devices; none by default.</summary>
    public IReadOnlyList<CcTalkDevice> CcTalkDevices => [];

    /// <summary>Whether a write to <paramref name="path"/> is allowed, with
    /// the reason where it is refused. Allowed by default.</summary>
    public bool MayWrite(string path, out string refusal)
    {
        // By default every write is allowed and there is no refusal text.
        refusal = null;
        return true;
    }

    /// <summary>Clears the cabinet's own machine back to its post-preload
    /// state, and anything else keyed to the battery it carries.</summary>
    void ClearAndReset();

    /// <summary>Restores the companion caches kept beside the battery.
    /// Pairs with <see cref="WriteCompanions"/>.</summary>
    void LoadCompanions(string batteryPath);

    /// <summary>Snapshots the live companion caches so
    /// <see cref="WriteCompanions"/> can persist them after the cabinet
    /// instance has been replaced.</summary>
    object CaptureCompanions();

    /// <summary>Writes the companion caches for the cabinet as captured.</summary>
    void WriteCompanions(string batteryPath, object captured);
}

/// <summary>
/// What one manifest's cabinet is, and what belongs to that cabinet's
/// wiring.
/// </summary>
public interface ICabinetPlatform
{
    /// <summary>The name that selects this cabinet.</summary>
    string Board { get; }

    /// <summary>The views this cabinet offers.</summary>
    IReadOnlySet<string> Views { get; }

    /// <summary>
    /// The settings page's class name for the cabinet frames the caller is
    /// wiring.
    /// </summary>
    public string SettingsPage { get; }

    /// <summary>The caption a cabinet frame's view shows on the glass;
    /// <c>null</c> where there is none.</summary>
    public string ViewCaption(string viewId) => null;

    /// <summary>
    /// Keys the cabinet's glass answers with and that must be kept off the
    /// controls. None by default.
    /// </summary>
    public IReadOnlyCollection<Sellaren.Layout.Editing.KeyChordRules.Chord> ReservedKeys => [];

    /// <summary>
    /// What the cabinet's operator keys reach the port as. Empty by default.
    /// </summary>
    public IReadOnlyDictionary<Sellaren.Layout.Editing.KeyChordRules.Chord, string> ServiceKeyInputs => EmptyServiceKeys.Value;

    /// <summary>What a key on the cabinet's own panel reaches its port as.
    /// Empty by default.</summary>
    public IReadOnlyDictionary<Sellaren.Layout.Editing.KeyChordRules.Chord, string> PanelKeyInputs => EmptyServiceKeys.Value;

    /// <summary>Keys rebound to the ones the machine listens for. Empty by
    /// default.</summary>
    public IReadOnlyDictionary<Sellaren.Layout.Editing.KeyChordRules.Chord, Sellaren.Layout.Editing.KeyChordRules.Chord> CoinKeyAliases => EmptyCoinKeyAliases.Value;

    /// <summary>The frame a board reads from; the main frame by
    /// default.</summary>
    CabinetFrame FrameFor(CabinetFrame frame, int board) => frame;

    /// <summary>What one video plane shows this pass; none by
    /// default.</summary>
    VideoFrame VideoFor(CabinetFrame frame, int source) => null;

    /// <summary>This cabinet's reel windows, or null to keep the
    /// default.</summary>
    IReelWindowSource ReelWindows(CabinetWiring wiring, LayoutBundle bundle) => null;

    /// <summary>The width per height of every symbol picture one layout
    /// carries, where they all share it. Null where it is not known.</summary>
    double? ReelSymbolAspect => null;

    /// <summary>Offsets past this many symbol heights are set aside, not
    /// placed. Null is no limit.</summary>
    public double? ReelSymbolOffsetLimit => null;

    /// <summary>Whether this cabinet styles its reel windows. Default off.
    /// </summary>
    bool StylesReelWindows => false;

    /// <summary>
    /// Platforms that keep this default read their frames through CoinTallyReadouts.
    /// </summary>
    IBoardReadouts Readouts => CoinTallyReadouts.Instance;

    /// <summary>A port's boot. By default the cabinet runs on a host of its
    /// own and cannot be booted here.</summary>
    CabinetBoot Boot(IBoardSet set, byte[] battery, int sampleRate = 48_000) =>
        throw new NotSupportedException("The " + Board + " cabinet runs on a host of its own.");

    /// <summary>Wires a cabinet onto a port's emulation. By default the
    /// cabinet runs on a host of its own and cannot be wired here.</summary>
    CabinetWiring Wire(IBoardSet set, IBoard board) =>
        throw new NotSupportedException("The " + Board + " cabinet runs on a host of its own.");

    /// <summary>The cabinet's own players; none by default.</summary>
    Sellaren.Core.Punters.FloorSeat CreateFloorSeat(Punters.FloorSeatRequest request) => null;

    /// <summary>The cabinet's battery path; none by default.</summary>
    string BatteryPathFor(LayoutBundle bundle) => null;

    /// <summary>The battery a given cabinet file reads and writes. Default:
    /// the path above.</summary>
    string BatteryPathFor(LayoutBundle bundle, string bundlePath) => BatteryPathFor(bundle);

    /// <summary>Where the money word lives in guest memory.</summary>
    long MoneyRamBase => 0;

    /// <summary>Where the money word lands in one guest's image. Defaults to
    /// <see cref="MoneyRamBase"/>.</summary>
    long MoneyRamBaseFor(IBoard board) => MoneyRamBase;

    /// <summary>The frame's named lamp levels, or an empty map where the
    /// frame carries none.</summary>
    IReadOnlyDictionary<string, double> NamedLampsFor(CabinetFrame frame, int board) => frame.NamedLamps ?? EmptyNamedLamps.Value;

    /// <summary>The exact binding text for a lamp string, or null where the
    /// string has no binding.</summary>
    string BindableLamp(CabinetFrame frame, int board, string text) => null;

    /// <summary>The rows of a cabinet's own lamp matrix; null by
    /// default.</summary>
    IReadOnlyList<KeyValuePair<string, double>> LampMatrixRowsFor(CabinetFrame frame, int board) => null;

    /// <summary>The same rows as <c>LampMatrixRowsFor</c>, without the named
    /// ones; null by default.
    /// </summary>
    IReadOnlyList<KeyValuePair<string, double>> LampMatrixUnnamedRowsFor(CabinetFrame frame, int board) => null;

    /// <summary>One matrix row's own picture and binding, or null where no
    /// row is published under <paramref name="reference"/>.</summary>
    LampMatrixRowDetail LampMatrixDetailFor(CabinetFrame frame, int board, string reference) => null;

    /// <summary>The lamp grid a cabinet measures its readout against; by
    /// default a plain bank as long as the board's lamp bytes.</summary>
    LampGrid LampGridFor(CabinetFrame frame, int board) => LampGrid.ForLampBank(FrameFor(frame, board).Lamps.Length);

    /// <summary>Fills <paramref name="lit"/> with one cabinet's lamp-bank states:
    /// one bit per lamp, lamp n at bit n.</summary>
    /// <returns>True once the span has been filled.</returns>
    /// <remarks>
    /// <paramref name="lit"/> is the caller's, so what leaves here is in it.
    /// </remarks>
    bool LightLampGrid(CabinetFrame frame, int board, LampGrid grid, Span<byte> lit)
    {
        // Both checks run before FrameFor or NamedLampsFor is called. The span needs no check.
        ArgumentNullException.ThrowIfNull(frame);
        ArgumentNullException.ThrowIfNull(grid);

        // Both branches read bytes from the board's frame through FrameFor. Named levels are
        // looked up with the frame as passed in.
        byte[] port = FrameFor(frame, board).Lamps;
        // A plain bank maps byte for byte, so the port bytes are already the bit layout.
        if (grid.IsLampBank)
        {
            // Copies only what both sides hold. A 6-byte port into a 4-byte span drops the last 2
            // bytes.
            int copied = Math.Min(port.Length, lit.Length);
            port.AsSpan(0, copied).CopyTo(lit);
            // Zeroes the tail so bytes left in the caller's buffer do not read as lit. A 3-byte
            // port into a 5-byte span clears bytes 3 and 4.
            lit.Slice(copied).Clear();
            return true;
        }

        // Fetched on the first named cell only. A grid bound purely by port never calls
        // NamedLampsFor.
        IReadOnlyDictionary<string, double> named = null;
        // Cleared up front so any slot that no cell addresses reads as off.
        lit.Clear();
        for (int section = 0; section < grid.Sections.Count; section++)
        {
            IReadOnlyList<LampGridCell> cells = grid.Sections[section].Cells;
            for (int cell = 0; cell < cells.Count; cell++)
            {
                LampGridCell lamp = cells[cell];
                // A null cell is a gap in the grid, and its slot stays off.
                if (lamp is null) continue;

                bool on;
                // A name binding wins over any port and mask the cell also carries.
                if (lamp.Binding.Name is string bindingName)
                {
                    named ??= NamedLampsFor(frame, board);
                    // A missing name or a level of zero or below is off. Any positive level counts
                    // as lit, however dim.
                    on = named.TryGetValue(bindingName, out double level) && level > 0;
                }
                else
                {
                    // A port index outside the bank reads as off instead of throwing. A zero mask
                    // is always off.
                    on = lamp.Binding.Port >= 0 && lamp.Binding.Port < port.Length
                        && (port[lamp.Binding.Port] & lamp.Binding.Mask) != 0;
                }

                LampGrid.SetLit(lit, lamp.Slot, on);
            }
        }
        // This default fills the span on every path, so it always reports true.
        return true;
    }

    /// <summary>The order a platform paints its lamp picture in. Null is no
    /// opinion.</summary>
    IComparer<string> LampOrder => null;

    /// <summary>One board's named inputs. Deliberately an empty bag by
    /// default rather than defaulted values.</summary>
    IReadOnlyDictionary<string, bool> NamedInputsFor(CabinetFrame frame, int board) => new Dictionary<string, bool>(0);

    /// <summary>Each hopper's reading this slice; the frame's own by
    /// default.</summary>
    IReadOnlyList<HopperReading> PayoutsFor(CabinetFrame frame, int board) => frame.Payouts;
}

/// <summary>
/// One shared empty map is handed out by every default, so none of them allocates per call.
/// </summary>
internal static class EmptyNamedLamps
{
    public static readonly IReadOnlyDictionary<string, double> Value = new Dictionary<string, double>(0);
}

internal static class EmptyServiceKeys
{
    public static readonly IReadOnlyDictionary<Sellaren.Layout.Editing.KeyChordRules.Chord, string> Value =
        new Dictionary<Sellaren.Layout.Editing.KeyChordRules.Chord, string>(0);
}

internal static class EmptyCoinKeyAliases
{
    public static readonly IReadOnlyDictionary<Sellaren.Layout.Editing.KeyChordRules.Chord, Sellaren.Layout.Editing.KeyChordRules.Chord> Value =
        new Dictionary<Sellaren.Layout.Editing.KeyChordRules.Chord, Sellaren.Layout.Editing.KeyChordRules.Chord>(0);
}

/// <summary>
/// A text label's style: whether a host has to draw it, and its weight.
/// </summary>
public static class LabelStyle
{
    /// <summary>True when the label asks for something only a host can draw:
    /// an alignment other than the top, wrapping, a background fill, a border
    /// or rounded corners.</summary>
    public static bool NeedsHost(TextLabelElement label)
    {
        // Any one of these conditions is enough. Colours that are empty or whitespace count as
        // unset.
        ArgumentNullException.ThrowIfNull(label);

        return label.VerticalAlign != VerticalTextAlign.Top
            || label.Wrap
            || !string.IsNullOrWhiteSpace(label.BackgroundColour)
            || !string.IsNullOrWhiteSpace(label.BorderColour)
            || label.CornerRadius > 0;
    }

    public enum LabelWeight
    {
        Normal,
        SemiBold,
        Bold,
    }

    /// <summary>
    /// The label's weight, keyword first, and the bold flag where no keyword
    /// is recognised.
    /// </summary>
    public static LabelWeight WeightOf(TextLabelElement label)
    {
        ArgumentNullException.ThrowIfNull(label);

        // Trimmed and lower-cased, so " Bold " matches. The keyword outranks the flag: "regular"
        // stays Normal even when Bold is set. A null or unknown keyword such as "heavy" falls back
        // to the flag.
        return label.Weight?.Trim().ToLowerInvariant() switch
        {
            "bold" => LabelWeight.Bold,
            "semibold" => LabelWeight.SemiBold,
            "normal" or "regular" => LabelWeight.Normal,
            _ => label.Bold ? LabelWeight.Bold : LabelWeight.Normal,
        };
    }
}
