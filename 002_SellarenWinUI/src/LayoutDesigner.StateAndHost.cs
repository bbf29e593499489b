/*
 * Holds the designer's own editing state and bridges to the host that owns everything else. The
 * fields hold the designer's own state: the clipboard, the selection, groups, guides, hit masks,
 * lamp adorners and the tool list. A block of properties and one-line methods forwards each
 * host-owned value and action to the ILayoutDesignerHost given at construction, reading or writing
 * through the host on every access, so the designer never keeps its own copy of them. The
 * remaining methods add property-pane rows for displays, reel discs and live segment digits; each
 * edit commits a changed copy of the element's record.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Sellaren.WinUI.Rendering;
using System.Text.Json;
using System.Threading.Tasks;
using Sellaren.WinUI.Controls;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Sellaren.Cabinet;
using Sellaren.Layout;
using Sellaren.Layout.Editing;
using Sellaren.Layout.Linked;

namespace Sellaren.WinUI;

/// <summary>The editing machinery, separate from the play host it edits.</summary>
/// <remarks>
/// Tools, selection, snaps and handles, the inspectors that grew with each kind of element,
/// copy, and the arranging actions and their undo history.
///
/// The host remains the cabinet: the floors, digit planes and handle grip the designer places
/// elements against, the manifest and its file, and the chrome and dialogs the host owns. The
/// designer keeps its surface in XAML and names it through the host, and the per-element XAML
/// trees the inspectors build move with the code that builds them.
/// </remarks>
internal sealed partial class LayoutDesigner {
	int _lastChaserSteps = 4;
	double _lastChaserStepMilliseconds = 150;
	readonly List<LayoutElement> _clipboard = [];
	readonly List<EditorElement> _selected = [];
	/// <summary>
	/// Fully opaque accent colour, ARGB 255, 240, 180, 41.
	/// </summary>
	readonly SolidColorBrush _adornerSelected = new(global::Windows.UI.Color.FromArgb(255, 240, 180, 41));
	readonly Dictionary<(int, int), Action> _keyDownChords = [];
	double _appliedChromeScale = 1;
	readonly Dictionary<ExtractedKind, Button> _extractToolVisuals = [];
	readonly OutlineGesture _outline = new();
	/// <summary>
	/// The same colour as the selection adorner at alpha 153 of 255, so about 60 percent opaque.
	/// </summary>
	readonly SolidColorBrush _outlineSnapFill = new(global::Windows.UI.Color.FromArgb(153, 240, 180, 41));
	/// <summary>
	/// Starts at long.MinValue, below any value it can later be given.
	/// </summary>
	long _outlineClosedAt = long.MinValue;
	readonly List<Microsoft.UI.Xaml.Shapes.Path> _gridLines = [];
	readonly List<HashSet<string>> _groups = [];
	readonly List<Line> _guideLines = [];
	/// <summary>
	/// Weakly keyed by the artwork's byte array instance, so an entry does not keep the array
	/// alive, and a mask goes when its array is collected.
	/// </summary>
	readonly ConditionalWeakTable<byte[], ArtworkHitMask> _hitMasks = new();
	/// <summary>
	/// Compares the arrays by reference, matching the weak table's identity keys, so two arrays
	/// with equal bytes are tracked as separate entries.
	/// </summary>
	readonly HashSet<byte[]> _hitMasksLoading = new(ReferenceEqualityComparer.Instance);
	string _lastKeyColour = string.Empty;
	readonly List<Border> _lampLineFrames = [];
	readonly List<TextBox> _lampLineSpotBoxes = [];
	readonly List<FrameworkElement> _lampLineWarnings = [];
	/// <summary>
	/// Ordinal keys match by exact characters, case-sensitive and independent of culture.
	/// </summary>
	readonly Dictionary<string, int> _lampDigitShown = new(StringComparer.Ordinal);
	readonly List<LampSpotAdorner> _spotAdorners = [];
	/// <summary>
	/// Starts as an empty array rather than null, so readers can enumerate it without a null check.
	/// </summary>
	IReadOnlyList<LinkedSeat> _focusSeats = Array.Empty<LinkedSeat>();
	readonly Dictionary<MainWindow.Handle, CursorHandle> _handles = [];
	(EditorElement Element, ElementBounds, MainWindow.Geom)[] _resizeMembers = [];
	/// <summary>
	/// Pairs of a label and a factory that makes a new element each time it is called.
	/// </summary>
	readonly List<(string, Func<LayoutElement>)> _tools = [];

	/// <summary>
	/// The host given here backs every forwarding member below; beyond the field initialisers,
	/// nothing else is set up at construction.
	/// </summary>
	internal LayoutDesigner(ILayoutDesignerHost host) => _host = host;

	//
	// The host's state and col-designer members, seamed here so the move needs no edits to the logic.

	EditHistory<MainWindow.IEditAction> _history => _host.History;
	ObservableCollection<EditorElement> _editorElements => _host.EditorElements;
	Dictionary<string, FrameworkElement> _controlById => _host.ControlById;
	Dictionary<string, Rectangle> _adornerById => _host.AdornerById;
	Dictionary<string, List<Action<CabinetFrame>>> _updatersById => _host.UpdatersById;
	Dictionary<string, (ReelView View, int Index)> _reelViewById => _host.ReelViewById;
	/// <summary>
	/// The setter hands the value straight to the host; the `!` only silences a nullable warning
	/// and does no check at run time.
	/// </summary>
	List<Action<CabinetFrame>> _pendingUpdaters { get => _host.PendingUpdaters; set => _host.PendingUpdaters = value!; }
	/// <summary>
	/// Nullable on this side; assigning null forwards null to the host, because the `!` in the
	/// setter has no effect at run time.
	/// </summary>
	ReelView? _pendingReelView { get => _host.PendingReelView; set => _host.PendingReelView = value!; }
	/// <summary>
	/// Assigning replaces the host's document itself, not a copy held by the designer.
	/// </summary>
	LayoutDocument _document { get => _host.Document; set => _host.Document = value; }
	bool _autosaveDirty { get => _host.AutosaveDirty; set => _host.AutosaveDirty = value; }
	/// <summary>
	/// Same pass-through as the other setters: a null timer reaches the host unchanged.
	/// </summary>
	DispatcherQueueTimer? _autosaveTimer { get => _host.AutosaveTimer; set => _host.AutosaveTimer = value!; }
	string? _currentFilePath => _host.CurrentFilePath;
	/// <summary>
	/// A null baseline assigned here is stored on the host as null.
	/// </summary>
	LayoutManifest? _baselineManifest { get => _host.BaselineManifest; set => _host.BaselineManifest = value!; }
	bool _dirty { get => _host.Dirty; set => _host.Dirty = value; }
	/// <summary>
	/// Read-only here: edit mode can only be changed on the host side.
	/// </summary>
	bool _editMode => _host.EditMode;
	EditorSettings _settings => _host.Settings;
	AppWindow AppWindow => _host.AppWindow;
	Grid RootGrid => _host.RootGrid;
	Canvas EditOverlay => _host.EditOverlay;
	Canvas CabinetCanvas => _host.CabinetCanvas;
	/// <summary>
	/// The active view and the body view are separate host members; either may be asked for, and
	/// this code does not assume they are the same view.
	/// </summary>
	CabinetView ActiveView => _host.ActiveView;
	CabinetView BodyView => _host.BodyView;
	Border LeftDockPanel => _host.LeftDockPanel;
	Border RightDockPanel => _host.RightDockPanel;
	UIElement LeftDockSplitter => _host.LeftDockSplitter;
	UIElement RightDockSplitter => _host.RightDockSplitter;
	ItemsControl ToolboxItems => _host.ToolboxItems;
	Slider ZoomSlider => _host.ZoomSlider;
	NumberBox ZoomNumberBox => _host.ZoomNumberBox;
	DropDownButton ZoomDropDown => _host.ZoomDropDown;
	ListView LayersList => _host.LayersList;
	StackPanel PropertyHost => _host.PropertyHost;
	TextBlock StatusText => _host.StatusText;

	/// <summary>
	/// The only menu entry typed as a toggle; the ones after it are plain Controls.
	/// </summary>
	ToggleMenuFlyoutItem MenuGeorge => _host.MenuGeorge;
	Control MenuGroup => _host.MenuGroup;
	Control MenuUngroup => _host.MenuUngroup;
	Control MenuCut => _host.MenuCut;
	Control MenuCopy => _host.MenuCopy;
	Control MenuPaste => _host.MenuPaste;
	Control MenuDuplicate => _host.MenuDuplicate;
	Control MenuDelete => _host.MenuDelete;
	Control MenuCopyFormat => _host.MenuCopyFormat;
	Control MenuPasteFormat => _host.MenuPasteFormat;
	Control MenuPasteGlow => _host.MenuPasteGlow;
	Control MenuLock => _host.MenuLock;
	Control MenuUnlockAll => _host.MenuUnlockAll;
	Control MenuBringToFront => _host.MenuBringToFront;
	Control MenuBringForward => _host.MenuBringForward;
	Control MenuSendBackward => _host.MenuSendBackward;
	Control MenuSendToBack => _host.MenuSendToBack;
	Control MenuAlign => _host.MenuAlign;
	Control MenuDistribute => _host.MenuDistribute;

	bool _learnModeActive => _host.LearnModeActive;
	double HiddenInPlayOpacity => _host.HiddenInPlayOpacity;
	CabinetEffects _cabinetEffects => _host.CabinetEffects;
	LayoutManifest _workingManifest { get => _host.WorkingManifest; set => _host.WorkingManifest = value!; }
	string _activeSkinId { get => _host.ActiveSkinId; set => _host.ActiveSkinId = value!; }
	bool _layoutOpen => _host.LayoutOpen;
	nint _hwnd => _host.Hwnd;

	MenuFlyoutSubItem MenuCabinetStyle => _host.MenuCabinetStyle;
	MenuFlyoutItem MenuRenameSkin => _host.MenuRenameSkin;
	MenuFlyoutItem MenuDeleteSkin => _host.MenuDeleteSkin;
	MenuFlyoutItem MenuDuplicateSkin => _host.MenuDuplicateSkin;
	MenuFlyoutItem MenuImportSkin => _host.MenuImportSkin;
	MenuFlyoutItem MenuAddPhotoSkin => _host.MenuAddPhotoSkin;
	MenuFlyoutItem MenuAddPhotoSkinFromImage => _host.MenuAddPhotoSkinFromImage;
	MenuFlyoutItem MenuAddLampFromSprites => _host.MenuAddLampFromSprites;
	MenuFlyoutItem MenuAddButtonFromSprites => _host.MenuAddButtonFromSprites;
	ComboBox SkinSelector => _host.SkinSelector;
	/// <summary>
	/// The same queue the digit-stream row uses to create its timer.
	/// </summary>
	DispatcherQueue DispatcherQueue => _host.DispatcherQueue;

	void AddAppKey(global::Windows.System.VirtualKey key, global::Windows.System.VirtualKeyModifiers modifiers, Action action)
		=> _host.AddAppKey(key, modifiers, action);

	void MarkDirty() => _host.MarkDirty();
	EditorElement BuildElement(LayoutElement element) => _host.BuildElement(element);

	/// <summary>
	/// Rebuilds an element's glass in place and refills its tooltip.
	/// </summary>
	void RebuildElementControl(EditorElement vm)
	{
		// Runs first, so the tooltip refill below sees the control as the host has just rebuilt
		// it.
		_host.RebuildElementControl(vm);
		UpdateLampToolTip(vm);
	}
	void SetGeorge(bool enabled) => _host.SetGeorge(enabled);
	void SaveSettings() => _host.SaveSettings();
	void CreatePlayGrip() => _host.CreatePlayGrip();
	void RegisterFileAccelerators() => _host.RegisterFileAccelerators();
	void UpdateLearnPanel() => _host.UpdateLearnPanel();
	void AddKeyCaptureRow(EditorElement vm, KeyChord? current, Action<KeyChord?> commit)
		=> _host.AddKeyCaptureRow(vm, current, commit);
	void AddLampPickerRow(EditorElement vm, LampElement current) => _host.AddLampPickerRow(vm, current);
	void AddButtonLampPickerRow(EditorElement vm, ButtonElement current) => _host.AddButtonLampPickerRow(vm, current);
	void AddReelThemeEditor() => _host.AddReelThemeEditor();
	void AddRow(string label, FrameworkElement control) => _host.AddRow(label, control);
	string LayoutsFolder() => _host.LayoutsFolder();
	void FocusKeySink() => _host.FocusKeySink();
	LayoutManifest BuildCurrentManifest() => _host.BuildCurrentManifest();
	void CloseKeyMappingWindow() => _host.CloseKeyMappingWindow();
	void ResetCabinet() => _host.ResetCabinet();
	/// <summary>
	/// The default of true is passed on explicitly, so callers that omit the flag get the host's
	/// window-chrome wiring.
	/// </summary>
	void BuildCabinetFrom(LayoutManifest manifest, bool wireWindowChrome = true) => _host.BuildCabinetFrom(manifest, wireWindowChrome);
	void UpdateTitle() => _host.UpdateTitle();
	void RebuildRomVariantMenu() => _host.RebuildRomVariantMenu();
	bool IsKioskRequested() => _host.IsKioskRequested();
	Task<bool> ConfirmDiscardAsync() => _host.ConfirmDiscardAsync();
	Task ValidateAndOpenBundleAsync(string path) => _host.ValidateAndOpenBundleAsync(path);
	/// <summary>
	/// With no argument, null is passed on for the dropped ROM path.
	/// </summary>
	Task NewFromRomAsync(string? droppedRomPath = null) => _host.NewFromRomAsync(droppedRomPath);
	Task ShowErrorDialogAsync(string title, string message) => _host.ShowErrorDialogAsync(title, message);
	Task<ContentDialogResult> ShowDialogAsync(ContentDialog dialog) => _host.ShowDialogAsync(dialog);

	void AddSegmentDigitStreamRow(EditorElement vm)
	{
		// Shows the placeholder until a tick finds both a segment display and a host digit source;
		// until then the text is never replaced.
		var stream = new TextBlock
		{
			FontFamily = new FontFamily("Cascadia Mono"),
			TextWrapping = TextWrapping.Wrap,
			Text = "(waiting for the machine)",
		};
		ToolTipService.SetToolTip(stream, "The board's own digits on this glass's channel, live and numbered from 0.");
		// Each call makes its own timer, so every pane built with this row owns a separate one.
		var timer = _host.DispatcherQueue.CreateTimer();
		timer.Interval = DigitStreamInterval;
		timer.IsRepeating = true;
		// Re-reads vm.Source on every tick, so edits committed after the row was built, such as a
		// new byte offset or digit count, show on the next tick.
		timer.Tick += (_, _) =>
		{
			// Returns without touching the text when the element is no longer a segment display or
			// the host offers no digit source. The last text shown then stays on screen.
			if (vm.Source is not LampSegmentDisplayElement given || _host.SegmentDigitStreamFor is not { } source)
				return;
			// The source gives the current channel and a function from a channel to its digit
			// count; that function is called only for the current channel.
			var (channel, digits) = source();
			stream.Text = DigitStreamText(channel, given.ByteOffset, givenDigits: given.Digits.Count,
				digitsPerChannel: digits(channel));
		};
		// The timer runs only while the text block is in the visual tree: rebuilding the pane
		// unloads the old block and stops its timer.
		stream.Loaded += (_, _) => timer.Start();
		stream.Unloaded += (_, _) => timer.Stop();
		// The hint is added before the stream, so it sits above the live text in the pane.
		AddHint("The board's digits on this channel, live:");
		PropertyHost.Children.Add(stream);
	}

	/// <summary>The pane's rows for a reel's disc.</summary>
	/// <remarks>
	/// The picture, the one number that places its symbols against the correct strip, and the two things
	/// that decide how the reel turns it: where symbol 0 lies and which way round the legend runs.
	/// </remarks>
	void AddReelDiscRows(EditorElement vm, ReelElement reel)
	{
		// allowClear lets the picture be removed; each commit makes a copy of the reel record with
		// only the one property changed.
		AddImagePickerRow(vm, "Disc picture", reel.DiscImage, allowClear: true, path =>
			CommitIf<ReelElement>(vm, source => source with { DiscImage = path }));
		AddHint("A photograph or scan of the printed disc, square and centred on its hub, turned about its centre by the reel's position. With no picture the disc shows a numbered face: each number is where that symbol of the strip must be printed, so it is also the guide for drawing the picture.");
		// The number box steps by 15 degrees, and the typed angle goes through
		// DiscGeometry.Normalise before it is stored.
		AddDoubleEditor("Win line angle (degrees clockwise from the top)", reel.DiscPointerDegrees, 15, v =>
			CommitIf<ReelElement>(vm, source => source with { DiscPointerDegrees = DiscGeometry.Normalise(v) }));
		AddCheckEditor("Symbols run anticlockwise", reel.DiscAnticlockwise, v =>
			CommitIf<ReelElement>(vm, source => source with { DiscAnticlockwise = v }));
		AddHint("Anticlockwise describes the artwork; Reversed describes the motor, and turns the same disc the other way without changing the picture.");
	}

	/// <summary>The property rows for the display kinds.</summary>
	void BuildDisplayEditors(EditorElement vm)
	{
		// Only the six kinds below get rows; any other source type falls through and adds nothing.
		// Each callback names the same record type as its case in CommitIf and changes one
		// property with a `with` expression.
		switch (vm.Source)
		{
			case AlphaDisplayElement alpha:
				// Cells goes through ClampCells; a negative first cell is raised to 0, so typing
				// -3 stores 0.
				AddIntEditor("Cells", alpha.Cells, v => CommitIf<AlphaDisplayElement>(vm, source => source with { Cells = ClampCells(v) }));
				AddIntEditor("First cell shown", alpha.CellOffset, v => CommitIf<AlphaDisplayElement>(vm, source => source with { CellOffset = Math.Max(0, v) }));
				// Font size runs from 8 to 96 in steps of 1; other sliders here use the same
				// pattern with their own ranges.
				AddSliderEditor("Font size", alpha.FontSize, 8, 96, 1, v => CommitIf<AlphaDisplayElement>(vm, source => source with { FontSize = v }));
				AddFontFamilyEditor(alpha.FontFamily, v => CommitIf<AlphaDisplayElement>(vm, source => source with { FontFamily = v }));
				AddIntEditor("Character spacing (1/1000 em)", alpha.CharacterSpacing, v => CommitIf<AlphaDisplayElement>(vm, source => source with { CharacterSpacing = v }));
				AddColourEditor("Glass colour (#AARRGGBB)", alpha.GlassColour, v => CommitIf<AlphaDisplayElement>(vm, source => source with { GlassColour = v }));
				AddColourEditor("Border colour (#AARRGGBB)", alpha.BorderColour, v => CommitIf<AlphaDisplayElement>(vm, source => source with { BorderColour = v }));
				AddColourEditor("Glow colour (#AARRGGBB)", alpha.GlowColour, v => CommitIf<AlphaDisplayElement>(vm, source => source with { GlowColour = v }));
				AddSliderEditor("Corner radius", alpha.CornerRadius, 0, 24, 1, v => CommitIf<AlphaDisplayElement>(vm, source => source with { CornerRadius = v }));
				break;
			case LampSegmentDisplayElement segmented:
				// The count goes through ResizeDigits, so existing digits keep their segment
				// bindings and only the tail is cut or added.
				AddIntEditor("Digits", segmented.Digits.Count, v => CommitIf<LampSegmentDisplayElement>(vm, source => source with
				{
					Digits = ResizeDigits(source.Digits, v),
				}));
				AddHint("Each digit's eight segments (a to g, then the point) bind to lamps, so what it shows is whatever the machine lights. Pick a digit, then bind its segments.");
				AddLampSegmentDigitRows(vm, segmented);
				AddColourEditor("Glass colour (#AARRGGBB)", segmented.GlassColour, v => CommitIf<LampSegmentDisplayElement>(vm, source => source with { GlassColour = v }));
				AddColourEditor("Border colour (#AARRGGBB)", segmented.BorderColour, v => CommitIf<LampSegmentDisplayElement>(vm, source => source with { BorderColour = v }));
				AddColourEditor("Glow colour (#AARRGGBB)", segmented.GlowColour, v => CommitIf<LampSegmentDisplayElement>(vm, source => source with { GlowColour = v }));
				AddSliderEditor("Corner radius", segmented.CornerRadius, 0, 24, 1, v => CommitIf<LampSegmentDisplayElement>(vm, source => source with { CornerRadius = v }));
				break;
			case MoneyReadoutElement money:
				// Lists every value of the enum, so a value added to MoneyReadoutSource appears in
				// the combo without further edits.
				AddCombo("Shows", Enum.GetValues<MoneyReadoutSource>(), money.Source, v => CommitIf<MoneyReadoutElement>(vm, value => value with { Source = v }));
				// Placed right after the source combo, so a notice about the chosen figure appears
				// next to it.
				AddMoneyUnknownNotice(vm, money);
				AddSliderEditor("Font size", money.FontSize, 8, 96, 1, v => CommitIf<MoneyReadoutElement>(vm, value => value with { FontSize = v }));
				AddFontFamilyEditor(money.FontFamily, v => CommitIf<MoneyReadoutElement>(vm, value => value with { FontFamily = v }));
				AddColourEditor("Text colour (#AARRGGBB)", money.Colour, v => CommitIf<MoneyReadoutElement>(vm, value => value with { Colour = v }));
				AddCombo("Align", Enum.GetValues<TextAlign>(), money.Align, v => CommitIf<MoneyReadoutElement>(vm, value => value with { Align = v }));
				AddColourEditor("Background (#AARRGGBB)", money.BackgroundColour, v => CommitIf<MoneyReadoutElement>(vm, value => value with { BackgroundColour = v }));
				AddColourEditor("Border colour (#AARRGGBB)", money.BorderColour, v => CommitIf<MoneyReadoutElement>(vm, value => value with { BorderColour = v }));
				AddSliderEditor("Border thickness", money.BorderThickness, 0, 8, 1, v => CommitIf<MoneyReadoutElement>(vm, value => value with { BorderThickness = v }));
				AddSliderEditor("Corner radius", money.CornerRadius, 0, 24, 1, v => CommitIf<MoneyReadoutElement>(vm, value => value with { CornerRadius = v }));
				break;
			case MeterElement meter:
				// Shown one-based but stored zero-based: a stored 0 shows as 1, and typing 3
				// stores ClampMeter(2).
				AddIntEditor("Meter (1 is the first)", meter.Meter + 1, v => CommitIf<MeterElement>(vm, value => value with { Meter = ClampMeter(v - 1) }));
				// The wheel count is clamped by ClampMeterDigits before it is stored.
				AddIntEditor("Digit wheels", meter.Digits, v => CommitIf<MeterElement>(vm, value => value with { Digits = ClampMeterDigits(v) }));
				AddTextEditor("Legend", meter.Label, v => CommitIf<MeterElement>(vm, value => value with { Label = v }));
				AddSliderEditor("Font size", meter.FontSize, 8, 96, 1, v => CommitIf<MeterElement>(vm, value => value with { FontSize = v }));
				AddColourEditor("Digit colour (#AARRGGBB)", meter.Colour, v => CommitIf<MeterElement>(vm, value => value with { Colour = v }));
				AddColourEditor("Wheel background (#AARRGGBB)", meter.BackgroundColour, v => CommitIf<MeterElement>(vm, value => value with { BackgroundColour = v }));
				AddColourEditor("Border colour (#AARRGGBB)", meter.BorderColour, v => CommitIf<MeterElement>(vm, value => value with { BorderColour = v }));
				AddSliderEditor("Corner radius", meter.CornerRadius, 0, 24, 1, v => CommitIf<MeterElement>(vm, value => value with { CornerRadius = v }));
				break;
			case PrizeCardElement card:
				// Stored exactly as typed; nothing here clamps the band index.
				AddIntEditor("Reel band (symbol artwork)", card.ReelIndex, v => CommitIf<PrizeCardElement>(vm, value => value with { ReelIndex = v }));
				AddTextEditor("Reel device (id)", card.Reel, v => CommitIf<PrizeCardElement>(vm, value => value with { Reel = v }));
				AddCheckEditor("Live (follow the win plan)", card.Live, v => CommitIf<PrizeCardElement>(vm, value => value with { Live = v }));
				AddHint("Live takes the rows from the board's win plan where it supplies one, so the card shows what the settings pay now. The rows below are the fallback.");
				AddTextEditor("Caption", card.Caption, v => CommitIf<PrizeCardElement>(vm, value => value with { Caption = v }));
				AddCheckEditor("Show caption", card.ShowCaption, v => CommitIf<PrizeCardElement>(vm, value => value with { ShowCaption = v }));
				AddPrizeRowsEditor(vm, card);
				AddColourEditor("Card colour (#AARRGGBB)", card.PanelColour, v => CommitIf<PrizeCardElement>(vm, value => value with { PanelColour = v }));
				AddColourEditor("Award colour (#AARRGGBB)", card.AwardColour, v => CommitIf<PrizeCardElement>(vm, value => value with { AwardColour = v }));
				AddColourEditor("Caption colour (#AARRGGBB)", card.CaptionColour, v => CommitIf<PrizeCardElement>(vm, value => value with { CaptionColour = v }));
				AddColourEditor("Border colour (#AARRGGBB)", card.BorderColour, v => CommitIf<PrizeCardElement>(vm, value => value with { BorderColour = v }));
				AddSliderEditor("Corner radius", card.CornerRadius, 0, 32, 1, v => CommitIf<PrizeCardElement>(vm, value => value with { CornerRadius = v }));
				break;
			case VideoScreenElement screen:
				// The source number is stored as typed, with no clamping.
				AddIntEditor("Video source", screen.Source, v => CommitIf<VideoScreenElement>(vm, value => value with { Source = v }));
				AddCombo("Fit", Enum.GetValues<ImageFit>(), screen.Fit, v => CommitIf<VideoScreenElement>(vm, value => value with { Fit = v }));
				// Rotation gets its own row builder rather than a generic editor.
				AddVideoRotationRow(vm, screen);
				AddColourEditor("Screen colour (#AARRGGBB)", screen.ScreenColour, v => CommitIf<VideoScreenElement>(vm, value => value with { ScreenColour = v }));
				AddColourEditor("Bezel colour (#AARRGGBB)", screen.BezelColour, v => CommitIf<VideoScreenElement>(vm, value => value with { BezelColour = v }));
				AddSliderEditor("Bezel thickness", screen.BezelThickness, 0, 24, 1, v => CommitIf<VideoScreenElement>(vm, value => value with { BezelThickness = v }));
				AddSliderEditor("Corner radius", screen.CornerRadius, 0, 24, 1, v => CommitIf<VideoScreenElement>(vm, value => value with { CornerRadius = v }));
				break;
		}
	}

	/// <summary>
	/// Tells the designer why the money reads blank: the running machine has not located where
	/// this program keeps the figure the readout shows.
	/// </summary>
	void AddMoneyUnknownNotice(EditorElement vm, MoneyReadoutElement money)
	{
		// No frame for the element's board means there is nothing to judge, so no notice is added.
		var frame = _host.BoardFrame(vm.Source.BoardIndex);
		if (frame is null)
		{
			return;
		}
		// Bank reads BankPence, and any other source reads CreditPence.
		var pence = money.Source is MoneyReadoutSource.Bank ? frame.BankPence : frame.CreditPence;
		// A located figure, including zero pence, is non-null and needs no notice; only a frame
		// whose chosen figure is still null reaches the hint.
		if (pence is not null)
		{
			return;
		}
		// Picks the word from the same test as the figure above, so the hint names the figure that
		// was checked.
		var which = money.Source is MoneyReadoutSource.Bank ? "bank" : "credit";
		AddHint($"The running machine has not located this program's {which}, so the readout stays blank rather than show another machine's figure as money.");
	}

	/// <summary>A window of the given length over the digits, cut or filled out, each keeping what it had.</summary>
	static IReadOnlyList<LampSegmentDigit> ResizeDigits(IReadOnlyList<LampSegmentDigit> digits, int count)
	{
		// The count is clamped to 1 to MaxLampDigits, so 0 or a negative count keeps one digit.
		var kept = Math.Clamp(count, 1, MaxLampDigits);
		// Builds a new list and leaves the input untouched. With three digits and a count of 5
		// (within the maximum), it keeps digits 0 to 2 and appends two new LampSegmentDigits. With
		// a count of 2, the third digit is dropped.
		return [.. Enumerable.Range(0, kept).Select(i => i < digits.Count ? digits[i] : new LampSegmentDigit())];
	}
}
