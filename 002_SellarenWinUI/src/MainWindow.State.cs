/*
 * Declares the main window's fields and nothing else, so the window's handlers and helpers in its
 * other partials all share this state across events. Readonly collections are created once with
 * the window, and after that only their contents change. Nullable fields stay null until something
 * assigns them. Several flags and counters start at values that match no real reading.
 */
using System.Diagnostics;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Sellaren.Cabinet;
using Sellaren.Core.Boards.Electrocoin;
using Sellaren.Layout;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Editing;
using Sellaren.Layout.Gallery;
using Sellaren.Layout.Import;
using Sellaren.Layout.Library;
using Sellaren.Layout.Library.Query;
using Sellaren.WinUI.Controls;
using Sellaren.WinUI.Library;
using Sellaren.WinUI.PacDrive;
using Sellaren.WinUI.Rendering;
using Sellaren.WinUI.Updates;
using Windows.Foundation;
using Windows.Graphics;


namespace Sellaren.WinUI;

/// <summary>The main window's own state: what it holds between events, grouped by the job it serves.</summary>
public sealed partial class MainWindow
{
    // The window, its settings and the editor.
    private readonly IntPtr _hwnd;
    /// <summary>
    /// The layout-editing work happens in the designer, and the Arrange handlers and the
    /// _snapToGuides property reach it through this field, so it must be set before any of them
    /// runs.
    /// </summary>
    private readonly LayoutDesigner _designer;
    /// <summary>
    /// Not readonly, so the whole settings object can be swapped, and a reference taken earlier may
    /// then point at the old one.
    /// </summary>
    private EditorSettings _settings = new();
    private readonly DialogQueue _dialogQueue = new();
    private readonly HostStatusLine _hostStatusLine = new();
    /// <summary>
    /// Given Stopwatch.Frequency, the number of Stopwatch ticks per second.
    /// </summary>
    private readonly AnimationPacer _animationPacer = new(Stopwatch.Frequency);
    /// <summary>
    /// Started when the window's fields are initialised and never reset here, so it measures time
    /// since the window was created.
    /// </summary>
    private readonly Stopwatch _readoutClock = Stopwatch.StartNew();
    private SubclassProc? _windowProc;
    private bool _renderingPaused;
    private bool _editMode;
    private bool _layoutOpen;
    private bool _kioskMode;
    /// <summary>
    /// Three states: null when no override is set, otherwise an explicit true or false.
    /// </summary>
    private bool? _kioskStatsOverride;
    private bool _arcadeChild;
    private bool _arcadeChromeless;
    private bool _arcadeToolbarShown;
    private bool _isFullscreen;
    private DispatcherTimer? _fullscreenHintTimer;
    private bool _relaunching;
    private bool _settingsImportPending;
    private bool _windowRestoreDone;
    private bool _saveOnExitPromptOpen;
    /// <summary>
    /// A property, not a field, despite the underscore: it stores nothing and reads and writes
    /// SnapToGuides on _designer, so the window and the designer can never disagree.
    /// </summary>
    private bool _snapToGuides { get => _designer.SnapToGuides; set => _designer.SnapToGuides = value; }
    private bool _simulateLowCash;
    private double _menuBarNaturalWidth;
    private double _titleGlyphNaturalWidth;
    private int _layoutLoads;
    private string? _activeMachineName;
    private UIElement? _listeningKeyCapture;
    private DispatcherQueueTimer? _autosaveTimer;
    private bool _autosaveDirty;

    // The nodes: the master, and in a club its stations, each with its own host, view and stats panel.
    private NodeContext _masterContext;
    private NodeContext _active;
    private CabinetView? _activeStation;
    private bool _isMultiNodeMaster;
    private bool _oneWindowClub;
    private IReadOnlyList<LayoutBundle>? _clubStationBundles;
    private string? _clubBatteryColdBootReason;
    /// <summary>
    /// The station number lists start as empty collections rather than null, so code can enumerate
    /// them before any club is set up.
    /// </summary>
    private IReadOnlyList<int> _clubStationNumbers = [];
    private int[] _lastLinkedStationNumbers = [];
    private readonly List<EmulatorHost> _stationHosts = new();
    private readonly List<CabinetView> _stationViews = new();
    private readonly List<NodeContext> _stationContexts = new();
    private readonly List<DiagnosticsPanel> _stationStatsPanels = new();
    /// <summary>
    /// Keyed by the CabinetView object itself, so each view maps to its own underbar element.
    /// </summary>
    private readonly Dictionary<CabinetView, FrameworkElement> _nodeUnderbars = new();
    private int _visibleStationStatsIndex;
    private Grid? _clubStatsDock;
    private TranslateTransform? _turntableTransform;
    private FrameworkElement? _turntableMasterFrame;
    private Grid? _turntableClubGrid;
    private int _turntableStationCols;
    private double _turntableFrameWidth;
    private double _turntableRowWidth;
    private int _turntableFrom;
    private int _turntableTo;
    private double _turntableProgress;

    // What the process started on, kept for relaunches, variants and heal fingerprints.
    private byte[]? _startupGameRom;
    private byte[]? _startupSoundRom;
    private byte[]? _startupGamePageBRom;
    private RomProfile? _startupProfile;
    private string? _startupProfileJson;
    private LayoutBundle? _startupBundle;
    private string? _startupBundlePath;
    private string? _startupBatteryPath;
    private byte? _startupDipSwitches;
    private int? _startupPercentLinkIndex;
    private bool? _startupReportSelectedPercentage;
    private string? _startupLoadError;
    private string? _startupRomVariantId;
    private bool _suppressRomVariantSelector;
    /// <summary>
    /// A nullable tuple: null when nothing is recorded, otherwise a name paired with its
    /// LayoutReadProblem.
    /// </summary>
    private (string Name, LayoutReadProblem Problem)? _startupNewerLayout;
    private string? _pendingProgramOpen;
    private string? _pendingLegacyConversion;
    private NewLayoutLaunch? _pendingNewLayout;
    private string? _starterImportNote;
    private string? _openNote;
    /// <summary>
    /// The heal count and the fingerprint list are separate fields, and the list is readonly, so it
    /// is cleared or added to rather than replaced.
    /// </summary>
    private int _currentBundleHealsApplied;
    private readonly List<string> _currentBundleHealFingerprints = new();
    private string? _sharedIdDismissedFor;
    /// <summary>
    /// Starts as the shared empty array, so it is never null before anything assigns it.
    /// </summary>
    private IReadOnlyList<string> _sharedIdWith = Array.Empty<string>();
    private int _sharedIdScan;
    private readonly LayoutIdIndex _layoutIds = new();
    /// <summary>
    /// Compared ordinal and ignoring case, so font names that differ only in letter case count as
    /// one entry.
    /// </summary>
    private readonly HashSet<string> _fontsOffered = new(StringComparer.OrdinalIgnoreCase);

    // Keys: the layout's chords, the cabinet's coin and panel keys, and what is held down now.
    private readonly Dictionary<(int Key, int Modifiers), ButtonElement> _coinKeyMap = new();
    private readonly Dictionary<(int Key, int Modifiers), ButtonElement> _buttonKeyMap = new();
    /// <summary>
    /// Maps one chord to another chord rather than to an element, so a lookup here yields a chord,
    /// not a button.
    /// </summary>
    private readonly Dictionary<(int Key, int Modifiers), (int Key, int Modifiers)> _coinKeyAliases = new();
    private readonly HashSet<ButtonElement> _panelKeyElements = new();
    private readonly HashSet<ButtonElement> _serviceKeyElements = new();
    private readonly HashSet<ButtonElement> _takenCoinKeyElements = new();
    private readonly List<KeyboardAccelerator> _layoutAccelerators = new();
    private readonly HashSet<(int Key, int Modifiers)> _fallbackKeyChords = new();
    /// <summary>
    /// Keyed by key code alone, so each held key has one entry, recording a host, an element and a
    /// press time.
    /// </summary>
    private readonly Dictionary<int, (EmulatorHost Host, ButtonElement Element, DateTime PressedAt)> _heldButtonKeys = new();
    private readonly HashSet<int> _heldCoinKeys = new();
    private bool _testSwitchKeyHeld;
    private DateTime _testSwitchKeyDownAt;
    /// <summary>
    /// Keyed by host and control name together, so the same control name on two hosts is timed
    /// separately.
    /// </summary>
    private readonly Dictionary<(EmulatorHost Host, string Control), DateTime> _pressStart = new();
    private readonly Dictionary<(EmulatorHost Host, string Control), DateTime> _pointerRecentAt = new();

    // Rendering: frame pacing, the probe log, the status strip and the engineer display.
    private Brush _borderLitBrush;
    private Brush _borderDimBrush;
    private double _spriteAssetScale;
    /// <summary>
    /// The three status brushes are built once and reused, and each colour has an alpha of 0xFF, so
    /// they draw fully opaque.
    /// </summary>
    private readonly Brush _stableOn = new SolidColorBrush(Windows.UI.Color.FromArgb(0xFF, 0x6C, 0xCB, 0x5F));
    private readonly Brush _stableOff = new SolidColorBrush(Windows.UI.Color.FromArgb(0xFF, 0x80, 0x80, 0x80));
    private readonly Brush _stableFault = new SolidColorBrush(Windows.UI.Color.FromArgb(0xFF, 0xE5, 0x58, 0x4F));
    private bool _stablePainted;
    private bool _lastIsStable;
    private string? _lastFault;
    private long _lastReadoutMs;
    private bool _bringupDismissed;
    /// <summary>What the last cabinet build could not draw, one line an element.</summary>
    internal IReadOnlyList<string> SkippedElements { get; private set; } = [];
    private string? _engineerTextThisFrame;
    private string? _lastEngineerText;
    private int _engineerBlankFrames;
    private int _engineerMissingFrames;
    private bool _engineerDisplayAvailable;
    private readonly GcEventProbe _gcProbe = new();
    private StreamWriter? _probeLog;
    private bool _probeLogFailed;
    private int _probeLinesWritten;
    private double _probeFrameEmaUs;
    private long _probeLastFrameUs;
    private long _probeLastPublishUs;
    private long _probeLastMotionUs;
    private long _probeParkStartUs;
    private long _probeHeartbeatDueUs;
    private int _probeHeartbeatFrames;
    private int _probeHeartbeatMovingFrames;
    /// <summary>
    /// A fixed buffer of 16 doubles made once with the window; its length never changes, so any
    /// index used must stay below 16.
    /// </summary>
    private readonly double[] _probeLastPositions = new double[16];

    // Seats of a multi-seat cabinet: their frames, the marker on the seat the keyboard plays.
    private readonly List<(int Board, Rectangle Frame)> _seatFrames = new();
    /// <summary>
    /// Starts as an empty dictionary, not null, so lookups work before any seat boxes are set.
    /// </summary>
    private IReadOnlyDictionary<int, SeatBounds> _seatBoxes = new Dictionary<int, SeatBounds>();
    private Rectangle? _seatMarker;
    private double _seatRenderedBottom;
    private double _seatFrameThickness;
    /// <summary>
    /// Nullable, so "no seat" and seat 0 stay distinct.
    /// </summary>
    private int? _serviceSeat;
    private Canvas? _seatPressCanvas;

    // The play view's panels: the stats panel, its resize grip, the diagnostics readouts.
    private DiagnosticsPanel? _diagnosticsPanel;
    private EditorElement? _statsPanelVm;
    private CursorHandle? _playGrip;
    private bool _playResizing;
    /// <summary>
    /// Point and Rect are value types, so these hold copies that later pointer moves cannot change.
    /// </summary>
    private Point _playResizeStartPointer;
    private Rect _playResizeStartRect;

    // The toolbar and its overflow drawer.
    private readonly List<UIElement> _toolbarCanonical = new();
    private readonly List<FrameworkElement> _toolbarCommands = new();
    /// <summary>
    /// Keyed by the command element itself, recording a visibility flag and a width for each
    /// element.
    /// </summary>
    private readonly Dictionary<FrameworkElement, bool> _toolbarModeVisible = new();
    private readonly Dictionary<FrameworkElement, double> _toolbarWidth = new();
    private bool _toolbarOverflowReady;
    private bool _toolbarOverflowSuppress;
    private bool _toolbarRefreshQueued;
    private string? _toolbarLayoutSignature;

    // Trackball cabinets: the drag on the video screen and the arrow keys.
    private readonly TrackballDrag _trackballDrag = new();
    private readonly HashSet<CabinetView> _trackballDragViews = new();
    private EmulatorHost? _trackballDragHost;
    private Canvas? _trackballDragCanvas;
    private int _trackballDragMoves;
    private int _trackballDragCounts;
    /// <summary>
    /// A set, so a key counts once however many key-down repeats arrive for it.
    /// </summary>
    private readonly HashSet<Windows.System.VirtualKey> _trackballKeysHeld = new();
    private DispatcherQueueTimer? _trackballKeyTimer;

    // The lamp matrix, the named-lamp list, lamp identify and learn mode.
    private bool _lampMatrixShown;
    private int _lampMatrixBoard;
    private readonly List<int> _lampMatrixSeats = new();
    private CabinetFrame? _lampMatrixFrame;
    private LampGrid? _lampGrid;
    /// <summary>
    /// Starts as an empty array, never null, so a length check works before any lamp data arrives.
    /// </summary>
    private byte[] _lampGridLit = [];
    private EmulatorHost? _lampGridHost;
    private HardwareCatalogue? _lampGridCatalogue;
    private int _lampGridBoard;
    private long _lampGridAskedAt;
    private bool _boardListsLamps;
    /// <summary>
    /// The two painted flags are bool? starting null, which equals neither true nor false, so the
    /// first comparison with a real state never matches.
    /// </summary>
    private bool? _lampListPainted;
    private bool? _lampChoicePainted;
    private bool _namedMatrixShown;
    private readonly List<NamedLampRow> _namedLampRows = new();
    private int _unnamedLampCount;
    private bool _gridMarked;
    private LayoutLampUsage? _gridMarkedWith;
    /// <summary>
    /// Starts at -1, which no non-negative count equals, so the first count compared against it
    /// always differs.
    /// </summary>
    private int _unusedLampCountShown = -1;
    private long _lampUsageReadAt;
    private DispatcherQueueTimer? _lampIdentifyTimer;
    private bool _lampIdentifyBright;
    private string? _lampIdentifyElementId;
    private readonly LearnMode _learnMode = new();
    private bool _learnModeActive;
    private long _learnFrameCounter;

    // Reel symbols and strips.
    private ReelSymbolArtworkWindow? _reelSymbolWindow;
    private (string GroupId, int Reel)? _openReelStrip;
    private int? _reelStripFocusSlot;

    // The machine library and the gallery.
    private LibraryService? _library;
    private string? _libraryError;
    /// <summary>
    /// Starts on LibraryShelves.All and, not being readonly, can be replaced by another shelf.
    /// </summary>
    private LibraryShelf _shelf = LibraryShelves.All;
    private readonly FacetSelection _facetSelection = new();
    private bool _showAllMakers;
    private readonly Dictionary<string, TextBlock> _shelfCounts = new();
    private readonly List<LibraryShelf> _userShelves = new();
    private bool _rebuildingShelves;
    private string? _renderedShelvesKey;
    private IReadOnlyList<LibraryCard>? _renderedLibraryCards;
    private IReadOnlyList<LibraryCard>? _wallCards;
    /// <summary>
    /// Keys are case-insensitive and values may be null, so a key present with a null value differs
    /// from a missing key.
    /// </summary>
    private readonly Dictionary<string, GalleryMachine?> _wallMachines = new(StringComparer.OrdinalIgnoreCase);
    private string? _selectedCardKey;
    private Grid? _selectedCardElement;
    private LibraryEditField? _libraryEditing;
    private bool _libraryChromeBuilt;
    private DispatcherQueueTimer? _librarySearchTimer;

    // The desktop machine: a frameless window that sits on the desktop.
    private bool _desktopMachine;
    private bool _dmWasMaximised;
    private bool _dmPrevAlwaysOnTop;
    private IntPtr _dmSavedStyle;
    private IntPtr _dmSavedExStyle;
    private SystemBackdrop? _dmSavedBackdrop;
    private Brush? _dmSavedBodyBackground;
    private bool _dmDragging;
    private uint _dmDragPointerId;
    private PointInt32 _dmDragStartCursor;
    private PointInt32 _dmDragStartWindow;
    private Windows.UI.Composition.Compositor? _dmSystemCompositor;
    private Windows.UI.Composition.ICompositionSupportsSystemBackdrop? _dmBackdropTarget;
    /// <summary>
    /// Static, so one value is shared by every MainWindow and outlives any single window; it is
    /// typed as object, so users must cast it.
    /// </summary>
    private static object? _dmSystemDispatcherQueueController;

    // Secondary windows, one of each.
    private HelpWindow? _helpWindow;
    private SettingsWindow? _settingsWindow;
    private DipSwitchesWindow? _dipWindow;
    private OperatorSwitchesWindow? _operatorWindow;
    private MachineInfoWindow? _machineInfoWindow;
    private RomProfileEditorWindow? _romProfileEditorWindow;
    private SnapshotsWindow? _snapshotsWindow;
    private SpoilersWindow? _spoilersWindow;
    private PuntersWindow? _puntersWindow;
    private bool _puntersOpening;
    private KeyMappingWindow? _keyMappingWindow;
    private ConfigurationWindow? _configurationWindow;
    private Window? _serviceSwitchesWindow;

    // Board tools: DIP overrides, DIP verification, the PacDrive and updates.
    private DipOverrideStore _dipStore;
    private CancellationTokenSource? _dipVerifyCts;
    private PacDriveController? _pacDrive;
    private DispatcherQueueTimer? _updateTimer;
    private UpdateManifest? _offeredUpdate;
    private bool _updateApplyInProgress;
}
