using System.Diagnostics;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Sellaren.Cabinet;
using Sellaren.Core.Boards.Electrocoin;
using Sellaren.Layout;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Import;
using Sellaren.WinUI.Rendering;
using WinRT.Interop;

namespace Sellaren.WinUI;

/// <summary>
/// The start of the main window: the markup, the window's chrome and settings, the document the
/// command line asks for with the machine that runs it, then every part the window wires up once.
/// </summary>
public sealed partial class MainWindow
{
    public MainWindow()
    {
        Instance = this;
        StartupTimeline.Process.Mark("components");
        InitializeComponent();
        _hwnd = WindowNative.GetWindowHandle(this);
        _designer = new LayoutDesigner(this);
        ConfigureWindow();
        if (_arcadeChild) EnterArcadeChrome();
        InitialiseLogging();
        RegisterDipOverrides();

        StartupTimeline.Process.Mark("document");
        OpenStartupDocument();
        InitialiseClubHosts();

        StartupTimeline.Process.Mark("settings and editor");
        RegisterSettings();
        InitialiseEditor();
        WireLampMatrixGrid();
        GuardMenuBarFocus();
        RegisterLibrary();
        RegisterHealKeepPrompt();
        RegisterLegacyImportOffer();
        RegisterUpdateChecks();
        RegisterDumpAccelerator();
        AttachBoardHostEvents();
        ApplyScratchSessionMarker();
        ApplyMultiNodeMasterWindowPlacement();

        // Keys no accelerator took reach the machine through the fallbacks.
        RootGrid.KeyDown += OnLayoutKeyDownFallback;
        RootGrid.KeyUp += OnLayoutKeyUpFallback;
        RootGrid.Loaded += OnRootGridLoadedForStartupError;
        Closed += OnWindowClosed;

        StartupTimeline.Process.Mark("machine start");
        StartPacDrive();
        _host.Start();
        StartClubStations();
        if (IsArcadeGeorgeRequested()) SetGeorge(true);
        // An arcade child launched transparent sits on the desktop; it keeps its grid cell.
        if (IsArcadeTransparentRequested()) SetDesktopMachine(true);
        CompositionTarget.Rendering += OnCompositionRendering;
        if (IsKioskRequested())
        {
            EnterKiosk();
        }
    }

    /// <summary>
    /// Runs on every display refresh: the UI thread's heartbeat for the crash breadcrumb, the end
    /// of start-up at the first one, then a redraw of the cabinet on the refreshes the pacer picks.
    /// </summary>
    private void OnCompositionRendering(object? sender, object e)
    {
        CrashBreadcrumb.UiBeat();
        if (!StartupTimeline.Process.FirstFrameDrawn)
        {
            StartupTimeline.Process.MarkFirstFrame();
        }
        double behindMs = Math.Max(0, _reelSmoother.LastClockErrorUs / 1000.0);
        if (_animationPacer.OnRefresh(Stopwatch.GetTimestamp(), behindMs))
        {
            RenderSnapshot();
        }
    }

    /// <summary>
    /// Picks the document the command line asks for and starts the master node's machine on it.
    /// A layout file is read now; a zipped layout, a legacy layout to convert and a program no board
    /// names wait for the window, which can ask about them (they then start a fresh process on the
    /// result). Without a layout the window starts on a board's empty start or the inert seed,
    /// with the welcome screen up. A layout that will not read leaves its error for the window.
    /// </summary>
    private void OpenStartupDocument()
    {
        // The node exists before the document loads, because loading records the document's
        // file and program paths on the current node.
        _masterContext = new NodeContext { StatsPanel = StatsPanel };
        _active = _masterContext;
        LayoutDocument document;
        string? layoutPath = null;
        LayoutBundle? bundle = null;
        try
        {
            if (StartupBundlePath() is { } path)
            {
                if (ImportPlatforms.SelfContainsOnOpen(path))
                {
                    _pendingLegacyConversion = path;
                    document = StartupSeedDocument();
                }
                else
                {
                    bundle = ImportPlatforms.ReadFile(path);
                    layoutPath = path;
                    document = LoadBundleDocument(bundle);
                }
            }
            else if (StartupZippedLayoutPath() is { } zipped)
            {
                _pendingProgramOpen = zipped;
                document = StartupSeedDocument();
            }
            else if (StartupProgramPath() is { } program)
            {
                document = LoadProgramDocument(program);
            }
            else if (StartupUnsupportedGamPath() is { } unsupported)
            {
                _startupLoadError = ProgramLayouts.UnsupportedReason(unsupported);
                document = StartupSeedDocument();
            }
            else if (StartupUnidentifiedProgramPath() is { } unidentified)
            {
                _pendingProgramOpen = unidentified;
                document = StartupSeedDocument();
            }
            else
            {
                document = StartupSeedDocument();
            }
        }
        catch (Exception ex)
        {
            string failed = StartupBundlePath() ?? StartupProgramPath() ?? "the layout";
            LayoutReadProblem problem = LayoutReadFailure.Describe(failed, ex);
            OpenLog.Write($"start: \"{failed}\" would not open: {problem.Detail}");
            if (problem.NeedsNewerBuild) _startupNewerLayout = (failed, problem);
            else _startupLoadError = ReadFailureText(problem);
            bundle = null;
            layoutPath = null;
            document = StartupSeedDocument();
        }

        if (bundle is { IsMultiNode: true })
        {
            _isMultiNodeMaster = true;
            _oneWindowClub = true;
            _clubStationBundles = bundle.Nodes;
            _clubBatteryColdBootReason = AssessClubBatteries(
                bundle.Nodes.Select(StationBatteryPath).Prepend(_startupBatteryPath!).ToList());
        }

        _masterContext.Document = document;
        _masterContext.BaselineManifest = document.Manifest;
        _masterContext.WorkingManifest = document.Manifest;
        _masterContext.IsMasterBox = _isMultiNodeMaster;
        _masterContext.Host = CabinetHosts.Create(document.Manifest.Board, new CabinetHostRequest
        {
            GameRom = _startupGameRom,
            SoundRom = _startupSoundRom,
            BatteryPath = _startupBatteryPath,
            Profile = _startupProfile,
            ProfileJson = _startupProfileJson,
            Bundle = _startupBundle,
            BundlePath = _startupBundlePath,
            DipSwitches = _startupDipSwitches,
            GamePageBRom = _startupGamePageBRom,
            PercentLinkIndex = _startupPercentLinkIndex,
            ReportSelectedPercentage = _startupReportSelectedPercentage,
            LoadBattery = _clubBatteryColdBootReason == null,
        });
        CrashBreadcrumb.SetRom(_host.RomName);
        _masterContext.CabinetEffects = new CabinetEffects(() => _settings, () => GlowOverlay);

        if (bundle is not null)
        {
            LoadLayoutFromBundle(bundle, layoutPath, _currentBundleHealsApplied, _currentBundleHealFingerprints.FirstOrDefault());
        }
        else
        {
            // The seed, or a program's starter: shown, but no file stands behind it.
            _layoutOpen = _openedProgramPath is not null;
            InitialiseSkinState(_baselineManifest);
            BuildCabinetFrom(ActiveSkinManifest());
            UpdateTitle();
            if (!_layoutOpen) ShowWelcome();
        }
    }

    /// <summary>What an empty start shows: the first layout whose board seeds an empty start, else the inert seed.</summary>
    private LayoutDocument StartupSeedDocument()
    {
        if (FindStartupEngineBundle() is { } engine)
        {
            try
            {
                return LoadBundleDocument(LayoutBundleReader.ReadFile(engine));
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or InvalidOperationException)
            {
                OpenLog.Write($"start: empty-start layout \"{engine}\" would not read: {ex.Message}");
            }
        }
        return LoadInertSeedDocument();
    }

    /// <summary>
    /// Makes a bundle the start-up document: its program, sound ROM, profile, battery and operator
    /// settings are what the master host starts on, and the profile's heals are counted for the
    /// keep-fixes offer.
    /// </summary>
    private LayoutDocument LoadBundleDocument(LayoutBundle bundle)
    {
        byte[]? gameRom = bundle.GameRom();
        int heals = 0;
        _startupProfileJson = bundle.ProfileJsonFor();
        _startupProfile = gameRom != null && BoardSets.UsesRomProfile(bundle.Manifest.Board)
            ? BundleProfileLoader.LoadValidated(gameRom, _startupProfileJson, App.ProfileHeals, out heals)
            : null;
        _startupGameRom = gameRom;
        _startupSoundRom = bundle.SoundRom();
        _startupGamePageBRom = bundle.GamePageBRom();
        _startupBundle = bundle;
        _startupBundlePath = StartupBundlePath();
        _startupBatteryPath = VariantBattery.PathFor(bundle);
        _startupDipSwitches = bundle.Manifest.DipSwitches;
        _startupPercentLinkIndex = bundle.Manifest.PercentLinkIndex;
        _startupReportSelectedPercentage = bundle.Manifest.ReportSelectedPercentage;
        SetCurrentBundleHeals(heals, HealFingerprint(gameRom));
        string cacheDir = Path.Combine(SellarenStorage.DataDirectory, "layout-cache", bundle.Manifest.Id);
        return LayoutDocument.Load(bundle, LoadCatalogue(), cacheDir);
    }

    /// <summary>A club station's own battery file, as <see cref="BuildClubNode"/> gives it.</summary>
    private static string StationBatteryPath(LayoutBundle station) =>
        station.Manifest.UsesDefaultBatteryFile
            ? SellarenStorage.BatteryPath($"battery-{station.Manifest.Id}.nvram")
            : SellarenStorage.BatteryPath($"battery-{station.Manifest.Id}.nvram");
}
