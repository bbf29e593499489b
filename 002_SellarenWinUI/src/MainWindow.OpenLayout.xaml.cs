using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.System;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.Win32;
using Sellaren.Core.Money;
using Sellaren.Cabinet;
using Sellaren.Core.Boards;
using Sellaren.Core.Boards.Electrocoin;
using Sellaren.Core.Render;
using Sellaren.Layout;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Editing;
using Sellaren.Layout.Import;
using Sellaren.WinUI.Controls;
using Sellaren.WinUI.Interop;
using Sellaren.WinUI.Rendering;
using HardwareCatalogue = Sellaren.Layout.HardwareCatalogue;
using Path = System.IO.Path;

namespace Sellaren.WinUI;

public sealed partial class MainWindow : Window, ILayoutDesignerHost
{
    private EmulatorHost ActiveHost => _host;

    /// <summary>
    /// Each of these forwards to _active, so switching the active context swaps every piece of
    /// per-layout render and editing state together.
    /// </summary>
    private ReelMotionSmoother _reelSmoother => _active.ReelSmoother;
    private ReelInertia _reelInertia => _active.ReelInertia;
    private ReelRestDetent _reelRestDetent => _active.ReelRestDetent;
    private CabinetFrame _lastSmootherSample { get => _active.LastSmootherSample; set => _active.LastSmootherSample = value; }
    private CabinetFrame _currSnapshot { get => _active.CurrSnapshot; set => _active.CurrSnapshot = value; }
    private double[] _renderPositions => _active.RenderPositions;
    private double[] _renderVelocities => _active.RenderVelocities;
    private long _lastRenderWallUs { get => _active.LastRenderWallUs; set => _active.LastRenderWallUs = value; }
    private bool _hasLastRenderWallUs { get => _active.HasLastRenderWallUs; set => _active.HasLastRenderWallUs = value; }
    private Dictionary<string, (Sellaren.WinUI.Rendering.ReelView View, int Index)> _reelViewById => _active.ReelViewById;
    private Dictionary<string, List<Action<CabinetFrame>>> _updatersById => _active.UpdatersById;
    private Sellaren.WinUI.Controls.WinPlanPanel _winPlanPanel { get => _active.WinPlanPanel; set => _active.WinPlanPanel = value; }
    private Sellaren.WinUI.Controls.WinPlanArrangement _winPlanArrangement { get => _active.WinPlanArrangement; set => _active.WinPlanArrangement = value; }
    private byte _lastDipForWinPlan { get => _active.LastDipForWinPlan; set => _active.LastDipForWinPlan = value; }
    private IReadOnlyList<LampBinding> _winPlanRowLamps { get => _active.WinPlanRowLamps; set => _active.WinPlanRowLamps = value; }
    private IReadOnlyList<LampBinding> _winPlanValueLamps { get => _active.WinPlanValueLamps; set => _active.WinPlanValueLamps = value; }
    private UIElement _glassOverlay { get => _active.GlassOverlay; set => _active.GlassOverlay = value; }
    private LinearGradientBrush _glassGlossBrush { get => _active.GlassGlossBrush; set => _active.GlassGlossBrush = value; }
    private int _glassGen { get => _active.GlassGen; set => _active.GlassGen = value; }
    private List<Action<CabinetFrame>> _pendingUpdaters { get => _active.PendingUpdaters; set => _active.PendingUpdaters = value; }
    private Sellaren.WinUI.Rendering.ReelView _pendingReelView { get => _active.PendingReelView; set => _active.PendingReelView = value; }
    private Sellaren.WinUI.Rendering.ReelView _draggingReel { get => _active.DraggingReel; set => _active.DraggingReel = value; }
    private double _lastReelDragY { get => _active.LastReelDragY; set => _active.LastReelDragY = value; }
    private Sellaren.WinUI.Rendering.LayoutDocument _document { get => _active.Document; set => _active.Document = value; }
    private ObservableCollection<EditorElement> _editorElements => _active.EditorElements;
    private Dictionary<string, FrameworkElement> _controlById => _active.ControlById;
    private Dictionary<string, Rectangle> _adornerById => _active.AdornerById;
    private LayoutManifest _workingManifest { get => _active.WorkingManifest; set => _active.WorkingManifest = value; }
    private string _activeSkinId { get => _active.ActiveSkinId; set => _active.ActiveSkinId = value; }
    private LayoutManifest _baselineManifest { get => _active.BaselineManifest; set => _active.BaselineManifest = value; }
    private bool _dirty { get => _active.Dirty; set => _active.Dirty = value; }
    private EditHistory<IEditAction> _history => _active.History;
    private string _currentFilePath { get => _active.CurrentFilePath; set => _active.CurrentFilePath = value; }
    private string _openedProgramPath { get => _active.OpenedProgramPath; set => _active.OpenedProgramPath = value; }

    /// <summary>Every player: the master's, then any station's.</summary>
    private IEnumerable<EmulatorHost> AllNodeHosts()
    {
        // The master always comes first. Stations are listed only in one-window club mode.
        yield return _masterContext.Host;
        if (_oneWindowClub)
            foreach (var station in _stationContexts) yield return station.Host;
    }

    /// <summary>The hardware catalogue for the open layout's board, built off
    /// the start-up profile. Empty for boards without the Electrocoin RomProfile
    /// format.</summary>
    private HardwareCatalogue LoadCatalogue()
    {
        // A loaded profile object takes precedence over the raw start-up JSON.
        if (_startupProfile != null) return ResolveCatalogue(_startupProfile);
        return ResolveCatalogue(_startupProfileJson);
    }

    /// <summary>Decode a catalogue out of an electrocoin profile's JSON. Empty for
    /// a profile that names no hardware seam (the historic-format RomProfiles).</summary>
    private static HardwareCatalogue ResolveCatalogue(string profileJson)
    {
        if (string.IsNullOrWhiteSpace(profileJson)) return new HardwareCatalogue();
        // Only malformed JSON is absorbed here, returning an empty catalogue. Any other exception
        // reaches the caller.
        try
        {
            // A missing hardware section deserializes to null; the empty-check
            // below then returns an empty catalogue.
            var hw = System.Text.Json.JsonSerializer
                .Deserialize<ProfileJson>(profileJson, RomProfileJson.Options)?.Hardware;
            // With all five lists empty the profile has no hardware seam. Rom and LampPorts on
            // their own do not make a catalogue.
            if (hw is null || (hw.Lamps.Length == 0 && hw.Buttons.Length == 0 && hw.Coins.Length == 0
                                                   && hw.Reels.Length == 0 && hw.Displays.Length == 0))
                return new HardwareCatalogue();
            return ToCatalogue(hw);
        }
        catch (System.Text.Json.JsonException) { return new HardwareCatalogue(); }
    }

    /// <summary>Resolve a catalogue off a loaded profile. Empty when the profile
    /// names no hardware seam, which the historic-format RomProfiles do.</summary>
    private static HardwareCatalogue ResolveCatalogue(RomProfile profile)
    {
        // A null profile also yields an empty catalogue.
        var hw = profile?.Hardware;
        if (hw is null || (hw.Lamps.Length == 0 && hw.Buttons.Length == 0 && hw.Coins.Length == 0
                                                && hw.Reels.Length == 0 && hw.Displays.Length == 0))
            return new HardwareCatalogue();
        return ToCatalogue(hw);
    }

    /// <summary>Project a hardware DTO onto a catalogue. Coins whose denomination
    /// is not recognised are left out.</summary>
    private static HardwareCatalogue ToCatalogue(ProfileJson.HardwareDto hw)
    {
        var lamps = hw.Lamps.Select(l => new CatalogLamp(l.Port, l.Bit, l.Name, l.DefaultColour)).ToArray();
        var buttons = hw.Buttons.Select(b => new CatalogButton(b.Id, b.DisplayName)).ToArray();
        // A denomination matches in any letter case. Parse on the next line cannot throw, because
        // this filter already accepted the same text.
        var coins = hw.Coins.Where(c => Enum.TryParse<CoinDenomination>(c.Denomination, ignoreCase: true, out _))
                            .Select(c => new CatalogCoin(Enum.Parse<CoinDenomination>(c.Denomination, ignoreCase: true), c.DisplayName))
                            .ToArray();
        var reels = hw.Reels.Select(r => new CatalogReel(r.Index, r.DisplayName)).ToArray();
        var displays = hw.Displays.Select(d => new CatalogDisplay(d.Channel, d.Digits, d.Name)).ToArray();
        return new HardwareCatalogue
        {
            Rom = hw.Rom,
            Lamps = lamps,
            Buttons = buttons,
            Coins = coins,
            Reels = reels,
            Displays = displays,
            LampPorts = hw.LampPorts,
        };
    }

    private void LoadLayoutFromBundle(LayoutBundle bundle, string filePath, int healsApplied = 0, string healFingerprint = null)
    {
        _layoutLoads++;
        HardwareCatalogue catalogue = LoadCatalogue();
        // The cache directory is keyed by layout id, so repeated opens of the same layout share it.
        string cacheDir = Path.Combine(SellarenStorage.DataDirectory, "layout-cache", bundle.Manifest.Id);
        _document = LayoutDocument.Load(bundle, catalogue, cacheDir);
        _baselineManifest = bundle.Manifest;
        _currentFilePath = filePath;
        _openedProgramPath = null;
        _dirty = false;
        _autosaveDirty = false;
        _layoutOpen = true;
        SetCurrentBundleHeals(healsApplied, healFingerprint);
        InitialiseSkinState(_baselineManifest);
        OfferEmbeddedFonts(filePath, bundle);
        ClearSelection();
        ResetCabinet();
        BuildCabinetFrom(ActiveSkinManifest(), wireWindowChrome: true);
        // History is cleared after the cabinet is rebuilt, so undo cannot reach edits made to the
        // previous layout.
        _history.Clear();
        UpdatePropertyPanel();
        UpdateTitle();
        HideWelcome();
        _host.Paused = false;
        // The operator settings this window's board is served by. Asked about the
        // ROM the host is running rather than about the file having been opened.
        if (filePath != null && BoardHasDipPlan)
        {
            byte[] rom = bundle.GameRom();
            // Operator settings are applied only when the host is already running the bundle's
            // exact game ROM bytes. The hex comparison ignores case, and a bundle without a game
            // ROM skips this step.
            if (rom != null && string.Equals(_host.RomSha, AssetHash.Sha256Hex(rom),
                    StringComparison.OrdinalIgnoreCase))
            {
                ApplyBoardOperatorSettings(bundle.Manifest);
                UpdateTitle();
            }
        }
        // Low-cash simulation is switched off on every load.
        SetSimulateLowCash(false);
        StatusText.Text = filePath != null ? $"Opened {Path.GetFileName(filePath)}" : "New layout created.";
        AddRecentFile(filePath, recordPlay: true);
        // Clearing the dismissal before the refresh lets the shared id be offered again for this
        // layout.
        _sharedIdDismissedFor = null;
        RefreshSharedLayoutId();
    }

    // Hands the .sellaren to a fresh instance of this program and closes this
    // window, so the successor starts on the file the user opened.
    internal void RelaunchWith(string bundlePath)
    {
        // ProcessPath can be null. In that case nothing is handed off and this window stays open.
        string exe = Environment.ProcessPath;
        if (exe == null) return;

        OpenLog.Write(
            $"relaunch: handing the successor \"{bundlePath}\" (exists {File.Exists(bundlePath)})");
        // Battery ownership is released before the successor starts, so the new process can claim
        // it while this one is still closing.
        _host.ReleaseBatteryOwnership();

        var info = new System.Diagnostics.ProcessStartInfo { FileName = exe, UseShellExecute = false };
        // Kiosk mode carries over when this window runs in it or when it was requested.
        // TakeOpenNote consumes the pending note so that it travels with the successor and is not
        // shown here.
        foreach (string argument in RelaunchArguments.For(
                     bundlePath, _kioskMode || IsKioskRequested(), _pendingNewLayout,
                     TakeOpenNote()))
            info.ArgumentList.Add(argument);
        // So the window below stays quiet while the hand-off happens.
        _relaunching = true;
        // Disposing the Process object frees only the handle. The successor keeps running after
        // this window closes.
        using var process = System.Diagnostics.Process.Start(info);
        OpenLog.Write(
            $"relaunch: successor pid={process?.Id.ToString() ?? "none"}, arguments {string.Join(' ', info.ArgumentList)}; closing this window");

        // This lets the successor bring its window to the front. It runs only when a process was
        // actually started, but the window closes either way.
        if (process is not null) AllowSetForegroundWindow((uint)process.Id);
        Close();
    }


    // ── File I/O ────────────────────────────────────────────────────────────────────

    // Opening a layout the running machine cannot take replaces this whole process:
    // the path is handed to a new instance and this one closes.
    private async Task OpenAsync()
    {
        // Opening is ignored in kiosk mode, and unsaved edits are kept unless the user agrees to
        // discard them.
        if (_kioskMode) return;
        if (_dirty && !await ConfirmDiscardAsync()) return;

        var path = FileDialog.PickSingleFile(_hwnd, OpenDialogStartFolder(),
            OpenRouting.OpenDialogFilters(), "Open layout",
            OpenDialogShortcuts());
        if (path == null) return;
        await ValidateAndOpenBundleAsync(path);
    }

    /// <summary>The folder the Open dialog starts in: the layouts folder, not whatever folder the app was last run from.</summary>
    private static string OpenDialogStartFolder() => LayoutsLocation.BundleFolder();

    /// <summary>Read a layout from <paramref name="path"/> and put it on screen,
    /// first asking about what came with it.</summary>
    private async Task ValidateAndOpenBundleAsync(string path)
    {
        OpenLog.Write($"open: \"{path}\" (layout open {_layoutOpen})");
        // Any note left from an earlier open is dropped, so it cannot appear on this one.
        _openNote = null;
        // Zipped layouts are unpacked first, and every check below applies to the unpacked path. A
        // null result means the open was abandoned.
        if (ZippedLayouts.Classify(path) != ZippedLayoutKind.None)
        {
            string unpacked = await UnpackZippedLayoutAsync(path);
            if (unpacked == null) return;
            path = unpacked;
        }

        // A file that is not directly openable is either rejected with a reason or routed as a
        // program. If it is neither, it falls through to the normal read below.
        if (!ImportPlatforms.IsOpenable(path))
        {
            string unsupported = ProgramLayouts.UnsupportedReason(path);
            if (unsupported != null)
            {
                await ShowErrorDialogAsync("Could not open game set", unsupported);
                return;
            }
            if (OpenRouting.IsProgram(path))
            {
                await OpenProgramOrChooseAsync(path);
                return;
            }
        }

        // Legacy conversion happens before the read, and a null result abandons the open.
        if (ImportPlatforms.SelfContainsOnOpen(path))
        {
            string converted = await ConvertLegacyOnOpenAsync(path);
            if (converted == null) return;
            path = converted;
        }

        LayoutBundle bundle;
        try
        {
            bundle = ImportPlatforms.ReadFile(path);
        }
        catch (Exception ex)
        {
            await ShowReadFailureAsync("Could not open layout", path, ex);
            return;
        }

        // Legacy files skip the self-contain offer. A null result from the offer abandons the
        // open.
        if (!ImportPlatforms.IsLegacy(path))
        {
            var selfContained = await OfferSelfContainAsync(bundle, path);
            if (selfContained is null) return;
            bundle = selfContained;
        }

        await OpenBundleAsync(bundle, path, fromProgram: false);
    }

    /// <summary>Check a bundle can run, then either load it into this window or
    /// hand it to a fresh instance when it cannot open under the running machine.</summary>
    private async Task OpenBundleAsync(LayoutBundle bundle, string sourcePath, bool fromProgram)
    {
        if (!BoardSets.HasRunnableProgram(bundle))
        {
            await ShowErrorDialogAsync("No program in layout", BoardSets.MissingProgramText(bundle));
            return;
        }

        byte[] game = bundle.GameRom();
        int healsApplied = 0;
        // Only boards that use a RomProfile and carry a game ROM are validated. Any validation
        // failure stops the open before the machine is touched.
        bool validateProfile = BoardSets.UsesRomProfile(bundle.Manifest.Board) && game != null;
        try
        {
            if (validateProfile)
                BundleProfileLoader.LoadValidated(game, bundle.ProfileJsonFor(), App.ProfileHeals, out healsApplied);
        }
        catch (Exception ex)
        {
            await ShowErrorDialogAsync("Cannot open layout", ex.Message);
            return;
        }

        // A multi-node layout, the first layout of this window, and a layout the
        // running machine cannot take all start in a fresh process.
        if (bundle.IsMultiNode || !_layoutOpen
            || !OpenRouting.OpensUnderRunningMachine(_baselineManifest, bundle.Manifest, game))
        {
            // The recent-files entry is written here because this window closes during the
            // hand-off and never reaches the load that would record it.
            AddRecentFile(sourcePath, true);
            RelaunchWith(sourcePath);
            return;
        }

        // The fingerprint starts from the game ROM. When validation applied no heals, the board's
        // own heals supply both the count and the fingerprint.
        string fingerprint = HealFingerprint(game);
        if (healsApplied == 0)
            healsApplied = BoardProfileHeals(bundle, out fingerprint);
        // The program mark has to come after the load, because the load clears the opened-program
        // path; a from-program open also passes a null file path, so the layout is treated as new
        // and unsaved.
        LoadLayoutFromBundle(bundle, fromProgram ? null : sourcePath, healsApplied, fingerprint);
        if (fromProgram)
            MarkOpenedFromProgram(sourcePath);

        // An open note replaces the "Opened" status set during the load.
        string note = TakeOpenNote();
        if (note != null)
            StatusText.Text = note;
        await OfferHealKeepAsync();
    }

    /// <summary>Make a new layout for the running board: through the board's own
    /// layout builder where it has one, otherwise off a scaffold of its catalogue.</summary>
    private async Task BuildNewLayoutAsync(double canvasW, double canvasH, string startId)
    {
        IProgramLayouts boardLayouts = ProgramLayouts.For(_baselineManifest.Board);
        if (boardLayouts?.NewLayoutChoices != null)
        {
            // The "N" format gives 32 hex digits without hyphens.
            var request = new NewLayoutRequest(Guid.NewGuid().ToString("N"), "Untitled", canvasW, canvasH, startId);
            // Fresh dictionaries keep the builder from adding or removing entries in the open
            // document's maps. The byte arrays inside them are still shared.
            LayoutBundle running = LayoutBundle.Rebuild(_baselineManifest,
                new Dictionary<string, byte[]>(_document.Assets),
                new Dictionary<string, byte[]>(_document.Roms),
                _document.ProfileJson, _document.VariantProfiles, _document.OtherEntries, null);

            LayoutBundle built;
            try
            {
                // The builder runs off the UI thread. Only the listed exception types become a
                // dialog; anything else propagates.
                built = await Task.Run(() => boardLayouts.NewLayout(running, request));
            }
            catch (Exception ex) when (ex is ProgramLayoutException or IOException or InvalidDataException
                                           or UnauthorizedAccessException or InvalidOperationException)
            {
                await ShowErrorDialogAsync("New layout", ex.Message);
                return;
            }
            LoadLayoutFromBundle(built, null);
            return;
        }

        // The scaffold keeps the running board, its ROMs, variants and profiles, so the new layout
        // runs the same program. Its asset map starts empty.
        var manifest = LayoutScaffold.Build(LoadCatalogue(), canvasW, canvasH, Guid.NewGuid().ToString("N"),
                                            "Untitled", _baselineManifest.Roms) with
        {
            Board = _baselineManifest.Board,
            RomVariants = _baselineManifest.RomVariants,
            DefaultRomVariantId = _baselineManifest.DefaultRomVariantId,
        };
        LayoutBundle scaffold = LayoutBundle.Rebuild(manifest,
            new Dictionary<string, byte[]>(),
            new Dictionary<string, byte[]>(_document.Roms),
            _document.ProfileJson, _document.VariantProfiles, _document.OtherEntries, null);
        LoadLayoutFromBundle(scaffold, null);
    }

    private async Task<bool> ConfirmDiscardAsync()
    {
        // With Close as the default button, Enter cancels rather than discards.
        var dialog = new ContentDialog
        {
            Title = "Discard unsaved changes?",
            Content = "The current layout has unsaved edits. They will be lost.",
            PrimaryButtonText = "Discard",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
        };
        // In a desktop window, a ContentDialog needs a XamlRoot before it can be shown.
        dialog.XamlRoot = RootGrid.XamlRoot;
        return await ShowDialogAsync(dialog) == ContentDialogResult.Primary;
    }

    private async Task ShowErrorDialogAsync(string title, string message)
    {
        var dialog = new ContentDialog
        {
            Title = title,
            Content = message,
            CloseButtonText = "OK",
        };
        dialog.XamlRoot = RootGrid.XamlRoot;
        await ShowDialogAsync(dialog);
    }

    /// <summary>Ctrl+O opens a layout and Ctrl+N starts a new one.</summary>
    internal void RegisterOpenNewAccelerators()
    {
        // These handlers fire and forget; the returned tasks are discarded.
        AddAppKey(VirtualKey.O, VirtualKeyModifiers.Control, () => { _ = OpenAsync(); });
        AddAppKey(VirtualKey.N, VirtualKeyModifiers.Control, () => { _ = NewLayoutAsync(); });
    }

    /// <summary>
    /// The folders the Open dialog's sidebar offers: the layouts folder, then one entry per earlier layout app.
    /// None when the designer's settings switch them off.
    /// </summary>
    private IReadOnlyList<FolderShortcut> OpenDialogShortcuts()
    {
        // Returning null means the dialog shows no sidebar shortcuts at all.
        if (!_settings.OpenDialogFolderShortcuts) return null;

        var folders = Sellaren.WinUI.Migration.LegacyLayoutFolders.ForThisMachine();
        var shortcuts = new List<FolderShortcut>
        {
            new("SELLAREN", _ => OpenDialogStartFolder(), null),
        };
        foreach (var app in Sellaren.WinUI.Migration.LegacyLayoutFolders.Apps)
        {
            // Choosing the entry uses the remembered folder, or asks when there is none. The
            // second delegate always asks, which lets the user change the folder.
            shortcuts.Add(new FolderShortcut(
                Sellaren.WinUI.Migration.LegacyLayoutFolders.Label(app),
                owner => folders.Resolve(app) ?? AskForLegacyFolder(folders, app, owner),
                owner => AskForLegacyFolder(folders, app, owner)));
        }
        return shortcuts;
    }

    /// <summary>
    /// Asked for once and remembered. A user who picks no folder is asked again the next time they choose the entry.
    /// </summary>
    internal static string AskForLegacyFolder(Sellaren.WinUI.Migration.LegacyLayoutFolders folders,
                                              Sellaren.WinUI.Migration.LegacyApp app, nint owner)
    {
        var chosen = FileDialog.PickFolder(owner, folders.StartFolder(app),
            "Choose the " + Sellaren.WinUI.Migration.LegacyLayoutFolders.Label(app) + " layouts folder");
        // A cancelled picker leaves nothing remembered, so the user is asked again next time.
        if (chosen is null) return null;

        folders.Choose(app, chosen);
        return chosen;
    }

    /// <summary>
    /// Read a programmer's file and make it into what the designer edits.
    /// </summary>
    private async Task OpenProgramAsync(IProgramLayouts layouts, string programPath)
    {
        LayoutBundle starter;
        try
        {
            StatusText.Text = $"Building a starter layout for {Path.GetFileName(programPath)}...";
            var built = await BuildStarterLocatingAsync(programPath, context
                => BuildProgramStarter(layouts, programPath, context));
            // A null result means the user abandoned locating the files the starter needs.
            if (built is null) return;
            (starter, _starterImportNote) = built.Value;
        }
        catch (Exception ex)
        {
            // One line in the log too.
            string reason = StarterFailureText(programPath, ex);
            // The log line keeps the exception type, which the dialog text leaves out.
            OpenLog.Write($"open: starter for \"{programPath}\" failed: {ex.GetType().Name}: {ex.Message}");
            StatusText.Text = reason;
            await ShowErrorDialogAsync("A starter layout could not be built", reason);
            return;
        }

        await OpenBundleAsync(starter, programPath, fromProgram: true);
    }

    /// <summary>
    /// What goes in the message box when a programmer's file could not be opened: a layout failure's own message,
    /// otherwise the file name and the reason.
    /// </summary>
    private static string StarterFailureText(string programPath, Exception ex) =>
        ex is ProgramLayoutException
            ? ex.Message
            : $"{Path.GetFileName(programPath)} could not be opened: {ex.Message}";

    /// <summary>
    /// The file-open path for a programmer's file. A file identified for exactly one board opens on that board;
    /// otherwise the operator chooses the board, and the choice is remembered.
    /// </summary>
    private async Task OpenProgramOrChooseAsync(string programPath)
    {
        IReadOnlyList<ProgramCandidate> candidates;
        try
        {
            // Identification runs off the UI thread. Its failures are reported the same way
            // starter failures are.
            candidates = await Task.Run(() => ProgramIdentity.Identify(programPath));
        }
        catch (Exception ex)
        {
            string failure = StarterFailureText(programPath, ex);
            OpenLog.Write($"open: identifying \"{programPath}\" failed: {ex.GetType().Name}: {ex.Message}");
            StatusText.Text = failure;
            await ShowErrorDialogAsync("Could not open file", failure);
            return;
        }

        IProgramLayouts layouts;
        // Only exactly one candidate opens directly. Zero or several candidates go to the chooser.
        if (candidates.Count == 1)
        {
            layouts = candidates[0].Board;
        }
        else
        {
            StatusText.Text = $"Choose the board for {Path.GetFileName(programPath)}.";
            layouts = await ShowConfigurationForNewProgramAsync(programPath, candidates);
            if (layouts is null)
            {
                StatusText.Text = $"{Path.GetFileName(programPath)} was not opened.";
                return;
            }
        }

        // The board is remembered before the open, even when it was the only candidate, so the
        // choice persists if building the starter fails.
        ProgramChoices.RememberBoard(programPath, layouts.BoardKey);
        await OpenProgramAsync(layouts, programPath);
    }
}
