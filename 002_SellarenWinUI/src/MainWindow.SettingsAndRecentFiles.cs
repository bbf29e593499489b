/*
 * Loads and saves the editor's settings as JSON under the data directory and applies them to the
 * window at startup. It also opens a small tool window that drives the layout's service switches
 * through their rendered buttons, keeps the Open Recent menu and its list, and warns when other
 * layouts share this layout's id and therefore its battery. The shared _settings object is read
 * once by RegisterSettings, which pushes each value into the UI and hosts; later changes write it
 * back through SaveSettings, which first merges prompt ids already on disk. Window placement is
 * restored at most once, either during registration or when the root grid first loads, and it is
 * captured again at shutdown.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Windows.Graphics;
using Windows.Graphics.Printing;
using Windows.Storage;
using Windows.Storage.FileProperties;
using Microsoft.UI;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Path = System.IO.Path;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Automation.Peers;
using Microsoft.UI.Xaml.Automation.Provider;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Input;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Composition;
using Microsoft.UI.Composition.SystemBackdrops;
using Sellaren.Cabinet;
using Sellaren.Core.Storage;
using WinRT.Interop;
using Sellaren.Layout;
using Sellaren.Layout.Bundles;
using Sellaren.WinUI.Controls;

namespace Sellaren.WinUI;

public sealed partial class MainWindow : ILayoutDesignerHost
{
    private void OnMenuCabinetServiceSwitches(object sender, RoutedEventArgs e)
    {
        // Each row pairs the editor view, its button element and the live Button inside the
        // rendered control, so the tool window drives the same control the glass shows.
        var rows = new List<(EditorElement View, ButtonElement Element, Button Control)>();
        foreach (var view in _editorElements)
        {
            // Only button elements can be service switches, so every other editor element is
            // skipped.
            if (view.Source is not ButtonElement elem)
                continue;
            // The same rule the machine's own Service module uses, so this panel never offers a switch the
            // machine does not.
            if (!ServiceSwitchList.Lists(elem, view.HideInViewMode))
                continue;
            // A switch whose rendered control is missing, or contains no Button, cannot be driven
            // and gets no row.
            if (_controlById.TryGetValue(view.Id, out var control) && FindButton(control) is { } button)
                rows.Add((view, elem, button));
        }

        // Opening again closes any window still open, so at most one service switches window is
        // tracked at a time.
        _serviceSwitchesWindow?.Close();
        // Each row is logged by its Name, or by its Id when Name is blank, with its input, whether
        // it is latched or momentary, and whether it is hidden in view mode.
        KeyLog.Write($"service switches: {rows.Count} row(s): " +
            string.Join("; ", rows.Select(r => $"{(string.IsNullOrWhiteSpace(r.Element.Name) ? r.Element.Id : r.Element.Name)} (id {r.Element.Id}, input {r.Element.Input ?? "none"}, {(r.Element.Toggle ? "latched" : "momentary")}, {(r.View.HideInViewMode ? "hidden" : "on the glass")})")));
        // With no rows, no window opens and only the status bar reports it.
        if (rows.Count == 0)
        {
            StatusText.Text = "This layout has no service switches.";
            return;
        }

        // This one status line is shared by every toggle's handler and shows the last switch
        // turned.
        var status = new TextBlock { TextWrapping = TextWrapping.Wrap, Opacity = 0.75, FontSize = 12 };
        var panel = new StackPanel { Spacing = 8, Padding = new Thickness(20) };
        panel.Children.Add(new TextBlock { Text = "Move this window aside to watch the machine's display while you work the switches.", TextWrapping = TextWrapping.Wrap, Opacity = 0.75, FontSize = 12 });
        // The door and credit hint is added only when at least one momentary switch is listed.
        if (rows.Any(r => !r.Element.Toggle))
            panel.Children.Add(new TextBlock { Text = "A game usually ignores its test button while a door switch is on (closed) or credit is on the machine: switch the door off here first, and play or collect the credit.", TextWrapping = TextWrapping.Wrap, Opacity = 0.75, FontSize = 12 });
        foreach (var row in rows)
        {
            var name = string.IsNullOrWhiteSpace(row.Element.Name) ? row.Element.Id : row.Element.Name;
            // A momentary switch gets a Press button that invokes the machine's button once per
            // click, instead of a toggle.
            if (!row.Element.Toggle)
            {
                var press = new Button { Content = "Press" };
                press.Click += (_, _) => Invoke(row.Control);
                var stack = new StackPanel { Spacing = 4 };
                stack.Children.Add(new TextBlock { Text = name });
                stack.Children.Add(press);
                panel.Children.Add(stack);
                continue;
            }
            // A latched switch starts from the host's reported state; when ControlState gives
            // null, the element's ClosedAtPowerOn value is used instead.
            var current = _host.ControlState(row.Element) ?? row.Element.ClosedAtPowerOn;
            var toggle = new ToggleSwitch { Header = name, IsOn = current, OnContent = "On", OffContent = "Off" };
            toggle.Toggled += (_, _) =>
            {
                // current is captured by the queued status update, so it must hold the new state
                // before that message is built. The input itself is driven through
                // ToggleButtonInput with the element and its live control.
                current = toggle.IsOn;
                ToggleButtonInput(row.Element, row.Control);
                _serviceSwitchesWindow!.DispatcherQueue.TryEnqueue(
                    () => status.Text = $"{name}: turned {(current ? "on" : "off")}.");
            };
            panel.Children.Add(toggle);
        }
        panel.Children.Add(status);

        var window = new Window
        {
            Title = "Service switches",
            Content = new ScrollViewer { Content = panel },
        };
        SellarenWindowChrome.TryApplyMica(window);
        // The window opens at 380 by 520; it stays resizable but cannot be maximized.
        window.AppWindow.Resize(new Windows.Graphics.SizeInt32(380, 520));
        if (window.AppWindow.Presenter is OverlappedPresenter presenter)
        {
            presenter.IsResizable = true;
            presenter.IsMaximizable = false;
        }
        WindowPlacement.CenterOnOwner(window, this);
        // The field is set before activation and cleared on Closed, so a later open only tries to
        // close a window that still exists.
        _serviceSwitchesWindow = window;
        window.Closed += (_, _) => _serviceSwitchesWindow = null;
        SellarenWindowChrome.ActivateAndRaise(window);
    }

    // The machine's own input for the button itself, exactly as a mouse click drives it.
    private static void Invoke(Button control)
    {
        // Going through ButtonAutomationPeer runs the Button's own invoke path, so anything
        // attached to that Button reacts as it would to a click.
        var peer = new Microsoft.UI.Xaml.Automation.Peers.ButtonAutomationPeer(control);
        ((IInvokeProvider)peer.GetPattern(PatternInterface.Invoke)).Invoke();
    }

    // A control may be wrapped in a Grid (momentary buttons sit over their legend border): the switch's
    // own button is the first one found.
    private static Button? FindButton(FrameworkElement root)
    {
        // The search is depth-first: the root itself first, then each Panel child in order, then a
        // Border's single child. Any other element type ends its branch with null.
        if (root is Button button)
            return button;
        if (root is Panel panel)
            foreach (UIElement child in panel.Children)
                if (child is FrameworkElement fe && FindButton(fe) is { } found)
                    return found;
        if (root is Border { Child: FrameworkElement inner })
            return FindButton(inner);
        return null;
    }

    /// <summary>
    /// Settings live in a single JSON file under the app's data directory, and every window that
    /// loads or saves uses that same file.
    /// </summary>
    private static string SettingsFilePath =>
        Path.Combine(SellarenStorage.DataDirectory, "settings.json");

    /// <summary>
    /// Every failure gives a default EditorSettings, so callers always get an object. This covers a
    /// missing file, unreadable text, JSON that does not match, and a null result.
    /// </summary>
    internal static EditorSettings LoadSettings()
    {
        try
        {
            var path = SettingsFilePath;
            if (!File.Exists(path))
                return new EditorSettings();
            return System.Text.Json.JsonSerializer.Deserialize<EditorSettings>(File.ReadAllText(path), SettingsJsonOptions) ?? new EditorSettings();
        }
        catch { return new EditorSettings(); }
    }

    private void SaveSettings(bool keepDiskPrompts = true)
    {
        // An arcade child window and a pending settings import both skip the write entirely,
        // leaving the file untouched.
        if (_arcadeChild)
            return;
        if (_settingsImportPending)
            return;
        // Any exception during the write is swallowed, so a failed save is silent and the
        // in-memory settings keep their values.
        try
        {
            var path = SettingsFilePath;
            var dir = Path.GetDirectoryName(path);
            if (dir != null) Directory.CreateDirectory(dir);

            // Heal may add ids only; re-read so another window's addition survives the write (a
            // factory reset keeps none).
            var onDisk = keepDiskPrompts ? LoadSettings() : new EditorSettings();
            // The merge is case-insensitive, so an id already held in memory in any casing is not
            // added twice. For example, memory holding A and disk holding a and B gives A, B.
            var promptIds = _settings.HealKeepPromptShownLayoutIds ??= new List<string>();
            foreach (var id in onDisk.HealKeepPromptShownLayoutIds ?? new List<string>())
            {
                if (!promptIds.Contains(id, StringComparer.OrdinalIgnoreCase))
                    promptIds.Add(id);
            }

            var json = System.Text.Json.JsonSerializer.Serialize(_settings, SettingsJsonOptions);
            AtomicFile.WriteAllText(path, json);
        }
        catch { }
    }

    /// <summary>
    /// Logging defaults are filled in only until the user has configured logging. The result is
    /// saved back before LogManager starts with it. The developer profile is true for builds that
    /// are not public releases.
    /// </summary>
    internal void InitialiseLogging()
    {
        _settings = LoadSettings();
        var developerProfile = ShowDeveloperAffordances();
        _settings.Logging.ApplyDefaultsUntilConfigured(developerProfile);
        SaveSettings();
        LogManager.Initialise(_settings.Logging);
    }

    private static bool ShowDeveloperAffordances()
        => !AppVersionInfo.IsPublicRelease;

    /// <summary>
    /// Settings are reloaded from disk and applied in a fixed order: arcade overrides, sound, the
    /// George options, board, visual and developer settings, then the recent menu, panels,
    /// snapping, toolbar and window placement.
    /// </summary>
    internal void RegisterSettings()
    {
        _settings = LoadSettings();
        // An arcade stats override changes only the in-memory value, and any later SaveSettings
        // would write that value to disk as well.
        if (TryGetArcadeStatsOverride(out var arcadeStats))
            _settings.ShowStatsPanel = arcadeStats;
        ApplyStartupSoundState();
        ApplyGeorgeDriftStop();
        ApplyGeorgeSpinStop();
        ApplyGeorgePlayStyle();
        ApplyGeorgeCollectPolicy();
        ApplyGeorgeYieldToPeerFeature();
        ApplyGeorgeKeepsHopperFilled();
        ApplyEmulateHopperLevels();
        ApplyBoardSettings();
        ApplySaveGameStateOnFinish();
        ApplyVisualEffects();
        ApplyFrameRateSetting();
        ApplyGlassReflection();
        // The default must be filled before ApplyDeveloperToolsVisibility reads ShowDeveloperTools
        // on the next line.
        ApplyDeveloperToolsDefault();
        ApplyDeveloperToolsVisibility();
        ApplyTurboAvailability();
        ApplyPublicEditionRemovals();
        RebuildOpenRecentMenu();
        _diagnosticsPanel = StatsPanel;
        try
        {
            // Drift watermarks are optional seed data: a null result or any load error leaves the
            // panel unseeded.
            var watermarks = DriftWatermarkStore.Load(_host.BatteryPath);
            if (watermarks is not null)
                _diagnosticsPanel.SeedLifetimeDriftWatermarks(watermarks);
        }
        catch { }
        WireStatsPanelBoardActions();
        // The panel restarts its board session only when the host reports that the cash box was
        // collected.
        StatsPanel.EmptyCashboxRequested += () =>
        {
            if (ActiveHost.CollectCashBox())
                StatsPanel.RestartBoardSession();
        };
        WireClubStationStatsPanels();
        RegisterStatsPanelWidth();
        _snapToGuides = _settings.SnapToGuides;
        GuideSnapToggle.IsChecked = _snapToGuides;
        _gridSnap = _settings.SnapToGrid;
        GridSnapCheck.IsChecked = _gridSnap;
        MenuShowToolbar.IsChecked = _settings.ShowToolbar;
        ApplyToolbarVisibility();
        MenuAlwaysOnTop.IsChecked = _settings.AlwaysOnTop;
        ApplyAlwaysOnTop();
        InitEngineerDisplay();
        // Restore is tried now and again when RootGrid loads; TryRestoreWindowPlacementOnce lets
        // only the first attempt run.
        TryRestoreWindowPlacementOnce();
        RootGrid.Loaded += OnRootGridLoadedForSettings;
        UpdateStatsPanelVisibility();
        UpdateLoggingMenuIndicator();
    }

    private void ApplyDeveloperToolsDefault()
    {
        // An explicit user choice wins. Until one is recorded, developer tools default to on for
        // non-public builds and off for public releases.
        if (!_settings.ShowDeveloperToolsConfigured)
            _settings.ShowDeveloperTools = ShowDeveloperAffordances();
    }

    private void ApplyPublicEditionRemovals()
    {
        if (AppVersionInfo.IsPublicRelease)
            MenuDevDumpRam.Visibility = Visibility.Collapsed;
    }

    private void ApplyDeveloperToolsVisibility()
    {
        MenuDeveloper.Visibility = _settings.ShowDeveloperTools ? Visibility.Visible : Visibility.Collapsed;
        MenuDevRestoreShippedLayouts.Visibility = ShippedLayoutRestore.IsOffered
            ? Visibility.Visible : Visibility.Collapsed;
        ApplyTurboAvailability();
        ApplyLampMatrixMenus();
    }

    // The turbo toggle is a developer tool: shown outside edit mode while the developer tools are on.
    private void ApplyTurboAvailability()
    {
        // With developer tools on, the toggle is made visible only outside edit mode and is never
        // hidden here. With them off, it is collapsed and DropTurbo is called.
        if (_settings.ShowDeveloperTools)
        {
            if (!_editMode)
                TurboToggle.Visibility = Visibility.Visible;
        }
        else
        {
            TurboToggle.Visibility = Visibility.Collapsed;
            DropTurbo();
        }
    }

    /// <summary>
    /// Start every host from the saved preference, not from the previous process.
    /// </summary>
    private void ApplySaveGameStateOnFinish()
    {
        if (_host == null)
            return;
        // Resume-state saving needs four things: the preference on, a layout open, and the window
        // being neither a multi-node master nor a one-window club. Otherwise it is switched off on
        // the host.
        _host.SaveResumeStateOnFinish = _settings.SaveGameStateOnFinish && _layoutOpen && !_isMultiNodeMaster && !_oneWindowClub;
    }

    /// <summary>
    /// Start every host from the saved preference, not from the previous process.
    /// </summary>
    private void ApplyEmulateHopperLevels()
    {
        // Emulated hopper levels take effect through the board settings, so this re-runs
        // ApplyBoardSettings.
        ApplyBoardSettings();
    }

    private void RegisterStatsPanelWidth()
    {
        // Every stats panel listens for width changes. A saved width of zero or less means no
        // width was stored, so the panels keep their own.
        foreach (var panel in AllStatsPanels())
        {
            panel.UserWidthChanged += OnStatsPanelWidthChanged;
            panel.UserWidthCommitted += OnStatsPanelWidthCommitted;
        }
        if (_settings.StatsPanelWidth > 0)
            foreach (var panel in AllStatsPanels())
                panel.SetUserWidth(_settings.StatsPanelWidth);
    }

    private void OnStatsPanelWidthChanged(double width)
    {
        // Keep the open per-node board aligned while dragging; persist only on release.
        foreach (var panel in AllStatsPanels())
            panel.SetUserWidth(width);
    }

    private void OnStatsPanelWidthCommitted(double width)
    {
        // The width is rounded to whole pixels before comparing: 319.6 becomes 320, and a release
        // at an already stored 320 writes nothing.
        var committed = (int)Math.Round(width);
        if (committed == _settings.StatsPanelWidth)
            return;
        _settings.StatsPanelWidth = committed;
        SaveSettings();
    }

    /// <summary>
    /// Re-render the host-owned visual realism effects without reloading the skin or its
    /// otherwise unchanged dynamic pages.
    /// </summary>
    private void ApplyVisualEffects()
    {
        // With no layout open, effects are detached and nothing is rebuilt. Otherwise the current
        // edits are captured into the working manifest before the cabinet is reset, so the rebuild
        // keeps them.
        if (!_layoutOpen)
        {
            _cabinetEffects.DetachAll();
            return;
        }

        _workingManifest = BuildCurrentManifest();
        ClearSelection();
        ResetCabinet();
        BuildCabinetFrom(ActiveSkinManifest(), wireWindowChrome: true);
        UpdatePropertyPanel();
    }

private void ApplyGlassReflection()
{
    // Without an open layout the overlay is only collapsed; it is not removed.
    if (!_layoutOpen)
    {
        if (_glassOverlay is not null) _glassOverlay.Visibility = Visibility.Collapsed;
        return;
    }

    var manifest = ActiveSkinManifest();
    AddGlassOverlay(manifest);
}

    private void ApplyStartupSoundState()
    {
        // An arcade sound override takes precedence over the saved DefaultSoundOn.
        var effective = TryGetArcadeSoundOverride(out var arcadeSound)
            ? arcadeSound : _settings.DefaultSoundOn;
        SetSound(effective);
        ApplyMachineSoundState();
    }

    private void ApplyMachineSoundState()
    {
        if (_host == null)
            return;
        // The stored volume is divided by 100 before it is passed on, so 75 reaches each node host
        // as 0.75. Every host gets the same enabled flag and kinds.
        var kinds = _settings.MachineSoundKinds;
        foreach (var host in AllNodeHosts())
            host.ApplyMachineSoundSettings(_settings.MachineSounds, _settings.MachineSoundVolume / 100f, kinds);
        Sellaren.Cabinet.Sound.MachineSoundProbe.Log(
            $"mixer: Enabled={_settings.MachineSounds} volume={_settings.MachineSoundVolume} kinds={kinds}");
    }

    private void OnRootGridLoadedForSettings(object sender, RoutedEventArgs e)
    {
        // The handler removes itself, so later Loaded events do not attempt another restore.
        RootGrid.Loaded -= OnRootGridLoadedForSettings;
        TryRestoreWindowPlacementOnce();
    }

    private void TryRestoreWindowPlacementOnce()
    {
        // The flag is set before restoring, so a restore that returns early or throws still counts
        // as done.
        if (_windowRestoreDone)
            return;
        _windowRestoreDone = true;
        RestoreWindowPlacement();
    }

    private void RestoreWindowPlacement()
    {
        try
        {
            // Because && binds tighter than ||, arcade children and multi-node masters are
            // skipped, except a master in a one-window club, which does restore.
            if (_arcadeChild || _isMultiNodeMaster && !_oneWindowClub)
                return;

            var s = _settings;
            // A zero size or a negative origin is treated as nothing saved, so the window keeps
            // its default place. This also skips any saved position to the left of or above the
            // origin.
            if (s.WindowWidth <= 0 || s.WindowHeight <= 0 || s.WindowX < 0 || s.WindowY < 0)
                return;

            var rect = new RectInt32(s.WindowX, s.WindowY, s.WindowWidth, s.WindowHeight);
            AppWindow.MoveAndResize(rect);
            WindowPlacement.EnsureOnScreen(AppWindow);
            // Maximize after MoveAndResize: the normal rect is still the screen we saved.
            if (s.WindowMaximized && AppWindow.Presenter is OverlappedPresenter presenter)
                presenter.Maximize();
        }
        catch (Exception ex)
        {
            // Failures are reported on the status bar rather than thrown.
            StatusText.Text = "Window placement not restored: " + ex.Message;
        }
    }

    /// <summary>
    /// Persist position + normal size at shutdown (editor, arcade host, per node).
    /// Reads the HWND's restore bounds first and falls back to <c>AppWindow</c>.
    /// </summary>
    internal void CaptureAndSaveWindowPlacement()
    {
        try
        {
            // Multi-node masters outside a one-window club, and kiosk mode, save no placement.
            if (_isMultiNodeMaster && !_oneWindowClub)
                return;
            if (_kioskMode)
                return;
            // A desktop machine keeps the place its station saved.
            if (_desktopMachine)
            {
                CaptureDesktopMachinePlacement();
                return;
            }

            // Restore bounds give the normal rect even while the window is maximized, together
            // with the maximized flag. Restoring can then place the window and maximize it on the
            // right screen.
            if (WindowRestoreBounds.Read(_hwnd) is (var x, var y, var w, var h, var maximized))
            {
                _settings.WindowX = x;
                _settings.WindowY = y;
                _settings.WindowWidth = w;
                _settings.WindowHeight = h;
                _settings.WindowMaximized = maximized;
            }
            else
            {
                // Fallback only: Win32 failed.
                _settings.WindowX = AppWindow.Position.X;
                _settings.WindowY = AppWindow.Position.Y;
                _settings.WindowWidth = AppWindow.Size.Width;
                _settings.WindowHeight = AppWindow.Size.Height;
                _settings.WindowMaximized =
                    AppWindow.Presenter is OverlappedPresenter p && p.State == OverlappedPresenterState.Maximized;
            }
            SaveSettings();
        }
        catch { /* never block shutdown on settings persistence */ }
    }

    /// <summary>Last saved normal size for a child window key (e.g. profile:0).</summary>
    internal SavedWindowSize? GetSecondaryWindowSize(string key)
    {
        // Returns null when no map exists yet or the key was never saved.
        return _settings.SecondaryWindowSizes is { } m && m.TryGetValue(key, out var size) ? size : null;
    }

    internal void SaveSecondaryWindowSize(string key, int width, int height)
    {
        try
        {
            // Non-positive sizes are ignored. The map is created on first use, and an existing
            // entry for the key is overwritten.
            if (width <= 0 || height <= 0) return;
            (_settings.SecondaryWindowSizes ??= new Dictionary<string, SavedWindowSize>())[key] =
                new SavedWindowSize { Width = width, Height = height };
            SaveSettings();
        }
        catch { }
    }

    internal void AddRecentFile(string path, bool recordPlay = true)
    {
        // Blank paths are ignored. The path moves to the front after any earlier entry is removed
        // case-insensitively, so reopening C:\A.sellaren after c:\a.sellaren leaves one entry in
        // the new casing.
        if (string.IsNullOrWhiteSpace(path)) return;

        _settings.RecentFiles.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
        _settings.RecentFiles.Insert(0, path);
        // With recordPlay set, the opening is recorded in the library, and a library session
        // begins only while a layout is open.
        if (recordPlay)
        {
            _library?.RecordOpened(path);
            if (_layoutOpen)
                _library?.BeginSession(path);
        }
        // After the insert, the list is cut to MaxRecentFiles, dropping the oldest entries from
        // the end.
        if (_settings.RecentFiles.Count > MaxRecentFiles)
            _settings.RecentFiles.RemoveRange(MaxRecentFiles, _settings.RecentFiles.Count - MaxRecentFiles);
        SaveSettings();
        RebuildOpenRecentMenu();
    }

    private void RebuildOpenRecentMenu()
    {
        // The menu is rebuilt from scratch each time. An empty list disables it, so it never shows
        // Clear Recent on its own.
        MenuOpenRecent.Items.Clear();

        if (_settings.RecentFiles.Count == 0)
        {
            MenuOpenRecent.IsEnabled = false;
            return;
        }

        MenuOpenRecent.IsEnabled = true;

        foreach (var path in _settings.RecentFiles)
        {
            // The text shows only the file name, while Tag carries the full path that the click
            // handler reads back. The tooltip also shows the full path.
            var item = new MenuFlyoutItem
            {
                Text = Path.GetFileName(path),
                Tag = path,
            };
            ToolTipService.SetToolTip(item, path);
            item.Click += OnRecentFileClick;
            MenuOpenRecent.Items.Add(item);
        }

        MenuOpenRecent.Items.Add(new MenuFlyoutSeparator());
        var clearItem = new MenuFlyoutItem { Text = "Clear Recent" };
        clearItem.Click += OnClearRecentClick;
        MenuOpenRecent.Items.Add(clearItem);
    }

    private void OnClearRecentClick(object sender, RoutedEventArgs e)
    {
        _settings.RecentFiles.Clear();
        SaveSettings();
        RebuildOpenRecentMenu();
        StatusText.Text = "Recent files cleared.";
    }

    private async void OnRecentFileClick(object sender, RoutedEventArgs e)
    {
        if (sender is not MenuFlyoutItem item || item.Tag is not string path) return;

        // A path that no longer exists is dropped from the list and the menu instead of being
        // opened.
        if (!File.Exists(path))
        {
            _settings.RecentFiles.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
            SaveSettings();
            RebuildOpenRecentMenu();
            StatusText.Text = "Removed missing file: " + Path.GetFileName(path);
            return;
        }

        await OpenRecentPathAsync(path);
    }

    private async Task OpenRecentPathAsync(string path)
    {
        // Unsaved changes must be confirmed as discarded before the bundle is validated and
        // opened.
        if (_dirty && !await ConfirmDiscardAsync()) return;
        await ValidateAndOpenBundleAsync(path);
    }

    private async void RefreshSharedLayoutId()
    {
        // A scan is reference info: whatever stops it, the result is thrown away, and a scan that a
        // newer one has overtaken is ignored.
        var scan = ++_sharedIdScan;
        var id = _workingManifest.Id;
        var own = _currentFilePath;
        // With no open layout, a club or a blank id, the shared list and the bar are cleared
        // straight away without scanning.
        if (!_layoutOpen || IsClub || string.IsNullOrWhiteSpace(id))
        {
            _sharedIdWith = Array.Empty<string>();
            UpdateSharedIdBar();
            return;
        }
        var folder = LayoutsFolder();
        // Only recent files ending in .sellaren join the layouts folder in the scan.
        var recent = _settings.RecentFiles.Where(path => path.EndsWith(".sellaren", StringComparison.OrdinalIgnoreCase)).ToArray();
        IReadOnlyList<string> sharing;
        try
        {
            // The scan runs off the UI thread over the layouts folder plus those recent files. It
            // passes this layout's own path, and each candidate's battery file for this id.
            sharing = await Task.Run(
                () => _layoutIds.Sharing(id, own, LayoutIdIndex.LayoutsIn(folder).Concat(recent),
                    path => LayoutBatteryFile.Of(path, id)));
        }
        catch (Exception exception)
        {
            // A failed scan is logged and leaves the previous result and the bar unchanged.
            OpenLog.Write($"layout id scan skipped: {exception.GetType().Name}: {exception.Message}");
            return;
        }
        if (scan != _sharedIdScan)
            return;
        _sharedIdWith = sharing;
        if (_sharedIdWith.Count > 0)
            OpenLog.Write($"layout id {id} is shared with {_sharedIdWith.Count} other layout(s): " +
                string.Join(", ", _sharedIdWith.Select(path => $"\"{path}\"")));
        UpdateSharedIdBar();
    }

    private void UpdateSharedIdBar()
    {
        // The bar shows only in edit mode outside kiosk mode, when something shares the id, and
        // when the user has not dismissed it for this exact id. A different id brings it back.
        var show = _editMode && !_kioskMode && _sharedIdWith.Count > 0
                   && !string.Equals(_sharedIdDismissedFor, _workingManifest.Id, StringComparison.Ordinal);
        if (show)
            SharedIdBar.Message = SharedIdText(_sharedIdWith);
        SharedIdBar.IsOpen = show;
    }

    /// <summary>The layout id share card text.</summary>
    internal static string SharedIdText(IReadOnlyList<string> sharing)
    {
        // At most three file names are listed and the rest are counted, so five paths read as a,
        // b, c and 2 more. One path uses has and both; several use have and they all.
        var names = sharing.Take(3).Select(path => Path.GetFileName(path)).ToArray();
        var listed = string.Join(", ", names) + (sharing.Count > names.Length ? $" and {sharing.Count - names.Length} more" : string.Empty);
        var one = sharing.Count == 1;
        return $"{listed} {(one ? "has" : "have")} the same layout id as this one, so {(one ? "both" : "they all")} load and save one battery: the same credit, meters and settings. " +
            "That is allowed. Give this copy its own id if it should keep a battery of its own.";
    }

    private void OnSharedIdBarClosed(InfoBar sender, InfoBarClosedEventArgs args)
    {
        // Only the close button counts as a dismissal; any other close reason leaves the bar free
        // to reappear.
        if (args.Reason == InfoBarCloseReason.CloseButton)
            _sharedIdDismissedFor = _workingManifest.Id;
    }

    private void OnGiveOwnLayoutIdClick(object sender, RoutedEventArgs e)
    {
        if (!_layoutOpen || IsClub) return;
        var previous = _workingManifest.Id;
        // A fresh GUID in N format (32 hex digits, no hyphens) replaces the id in memory only. The
        // layout is marked dirty, so a save writes the new id.
        _workingManifest = _workingManifest with { Id = Guid.NewGuid().ToString("N") };
        MarkDirty();
        // The share list is cleared straight away rather than rescanned.
        _sharedIdWith = Array.Empty<string>();
        UpdateSharedIdBar();
        OpenLog.Write($"layout id {previous} replaced by {_workingManifest.Id} for \"{_currentFilePath ?? "untitled"}\" (not yet saved)");
        StatusText.Text = "This layout now has its own id. Save it to keep the change: from its next opening it keeps a battery of its own, starting fresh, and the other layouts keep the one they shared.";
    }

    /// <summary>
    /// Skin state is held by the designer, and this call only forwards the manifest to it.
    /// </summary>
    private void InitialiseSkinState(LayoutManifest manifest) => _designer.InitialiseSkinState(manifest);

    internal static string? StartupSkinArgument()
    {
        return LayoutDesigner.StartupSkinArgument();
    }
}
