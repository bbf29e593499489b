using System.Diagnostics;
using System.Text.Json;
using Microsoft.UI;
using Microsoft.UI.Content;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media.Imaging;
using Sellaren.Cabinet;
using Sellaren.Core.Storage;
using Sellaren.Layout;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Import;
using Sellaren.WinUI.Controls;
using Sellaren.WinUI.Interop;
using Sellaren.WinUI.Migration;
using Sellaren.WinUI.Rendering;
using Windows.Graphics;
using Windows.Storage;
using Windows.UI;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;
using Microsoft.UI.Xaml.Navigation;
using Windows.System;
using Sellaren.WinUI.PacDrive;

namespace Sellaren.WinUI;

public sealed partial class MainWindow
{
    /// <summary>
    /// The board that builds a starter layout for a program image: the remembered board choice first,
    /// then the open routing, then an unambiguous identification of the program.
    /// </summary>
    private static IProgramLayouts? StartupBoardFor(string programPath)
    {
        // A layout file is never treated as a program.
        if (ZippedLayouts.IsLayout(programPath))
        {
            return null;
        }

        // The remembered board choice wins over the open routing, and the routing wins over
        // identification.
        var choice = ProgramChoices.Board(programPath);
        var board = choice is null ? null : ProgramLayouts.For(choice);
        if (board is not null)
        {
            return board;
        }

        var deferred = OpenRouting.StarterBoardFor(programPath);
        // The list pattern matches only a single identification. None, or two or more, gives null.
        return deferred is not null ? deferred : ProgramIdentity.Identify(programPath) is [{ } one] ? one.Board : null;
    }

    /// <summary>
    /// Builds one starter layout for a program, gives it the program's starter id, and notes anything
    /// the imports made along the way skipped.
    /// </summary>
    private static (LayoutBundle Bundle, string? Skipped) BuildProgramStarter(
        IProgramLayouts layouts, string programPath, ProgramLayoutContext context)
    {
        using FmlImportCapture capture = FmlImportCapture.Begin();
        // The capture covers only the building of the starter. ImportNote reads it before it is
        // disposed.
        var (bundle, _) = layouts.StarterFor(programPath, context);
        // The id comes from the program path, not from whatever the board assigned.
        bundle.Manifest = bundle.Manifest with { Id = OpenRouting.StarterId(programPath) };
        return (bundle, ImportNote(capture));
    }

    /// <summary>The pending import note for the status line, taken once.</summary>
    private string TakeStarterImportNote()
    {
        // Cleared on read, so the note reaches only the first status line after loading. The
        // leading space lets it be appended to a message.
        var note = _starterImportNote;
        _starterImportNote = null;
        return note is not null ? " " + note : string.Empty;
    }

    /// <summary>
    /// The distinct skip summaries from any FML imports made while building a starter, or null when
    /// nothing was skipped.
    /// </summary>
    private static string? ImportNote(FmlImportCapture capture)
    {
        // Null summaries are dropped and repeats are collapsed. Two imports that skipped the same
        // items report them once.
        string[] summaries = capture.Imports.Select(i => i.Report.SkippedSummary())
            .OfType<string>().Distinct().ToArray();
        return summaries.Length != 0 ? string.Join(" ", summaries) : null;
    }

    /// <summary>
    /// Marks the open layout as a new, unsaved one built from a program.
    /// </summary>
    private void MarkOpenedFromProgram(string programPath)
    {
        _openedProgramPath = programPath;
        // Dirty because nothing of this layout is saved yet.
        _dirty = true;
        AddRecentFile(programPath, true);
        UpdateTitle();
        StatusText.Text = "Opened " + Path.GetFileName(programPath) + " as a new layout. Save to keep it."
                          + TakeStarterImportNote();
    }

    /// <summary>
    /// Saves a layout built from a program as a new file with a fresh identity. Saving it where the
    /// source program lives, or in the legacy layouts folder, is refused.
    /// </summary>
    private async Task SaveProgramStarterAsAsync()
    {
        var source = _openedProgramPath;
        // The folders a starter may not be saved into are the program's own folder and the legacy
        // application's layout folder.
        string[] sourceFolders =
        [
            Path.GetDirectoryName(Path.GetFullPath(source)),
            LegacyLayoutFolders.ForThisMachine().Resolve(LegacyApp.Mfme)
        ];
        var path = FileDialog.PickSaveFile(_hwnd, LayoutsFolder(),
            SafeFileName(_baselineManifest?.Name ?? "Layout") + ".sellaren", [("SELLAREN layout", "*.sellaren")],
            "sellaren", "Save layout");
        if (path is null)
        {
            return;
        }

        // The target is checked after picking, so any folder can be browsed but these are refused.
        if (OpenRouting.IsProtectedSaveTarget(path, sourceFolders))
        {
            await ShowErrorDialogAsync("Choose another folder",
                "A layout built straight from a ROM is not saved among the files it came from. " +
                "Save it in SELLAREN's layouts folder or a folder of your own.");
            return;
        }

        // A fresh 32-digit hex id without hyphens, so the saved file never shares the program's
        // starter id.
        WriteBundle(BuildCurrentManifest() with { Id = Guid.NewGuid().ToString("N") }, path);
    }

    /// <summary>
    /// The first existing command-line argument a board can build a layout from.
    /// </summary>
    internal static string? StartupProgramPath()
    {
        string[] args = Environment.GetCommandLineArgs();
        // Index 0 is the executable itself.
        for (int i = 1; i < args.Length; i++)
        {
            // A program image is a file, never a folder.
            if (File.Exists(args[i]) && StartupBoardFor(args[i]) is not null)
            {
                return args[i];
            }
        }

        return null;
    }

    /// <summary>The first existing argument that is a program this release does not support.</summary>
    internal static string? StartupUnsupportedGamPath()
    {
        string[] args = Environment.GetCommandLineArgs();
        for (int i = 1; i < args.Length; i++)
        {
            if (File.Exists(args[i]) && ProgramLayouts.UnsupportedReason(args[i]) is not null)
            {
                return args[i];
            }
        }

        return null;
    }

    /// <summary>
    /// The first program argument that no board identifies; <c>null</c> when every program argument
    /// resolved to a board.
    /// </summary>
    internal static string? StartupUnidentifiedProgramPath()
        => OpenRouting.UnidentifiedProgramArgument(Environment.GetCommandLineArgs().Skip(1), StartupBoardFor);

    /// <summary>
    /// Builds and loads the starter layout for a recognised program image through its board. A program
    /// image never reaches the layout-bundle loader.
    /// </summary>
    private LayoutDocument LoadProgramDocument(string programPath)
    {
        // Callers must pass a path that StartupBoardFor accepts; otherwise this throws.
        IProgramLayouts layouts = StartupBoardFor(programPath)
                                  ?? throw new InvalidOperationException(
                                      "No board builds a layout from " + Path.GetFileName(programPath) + ".");
        StartupTimeline.Process.Mark("import " + Path.GetFileName(programPath));
        var (bundle, skipped) = BuildProgramStarter(layouts, programPath, ProgramContext(programPath) with { ResolveProfile = RememberedProfile(programPath) });
        // Stored before loading, so the status line written afterwards can include it.
        _starterImportNote = skipped;
        var document = LoadBundleDocument(bundle);
        // Set only after loading succeeds. A throwing load leaves the previous value.
        _openedProgramPath = programPath;
        return document;
    }

    /// <summary>
    /// Starts the PacDrive lamp output when the host offers a lamp source.
    /// </summary>
    private void StartPacDrive()
    {
        // Repeated calls keep the existing controller. A host without a lamp source leaves the
        // output off.
        if (_host is not null && _pacDrive is null)
        {
            if (_host.CreatePacDriveSource() is { } source)
            {
                _pacDrive = new PacDriveController(source, _settings.PacDrive);
            }
        }
    }

    private void ApplyPacDriveSettings() => _pacDrive?.Apply(_settings.PacDrive);

    private void StopPacDrive()
    {
        _pacDrive?.Dispose();
        // Cleared after disposal, so StartPacDrive can create a new controller.
        _pacDrive = null;
    }

    /// <summary>
    /// Shows or hides menu entries by the views the open platform exposes.
    /// </summary>
    private void ApplyPlatformViews()
    {
        if (_host is null) return;
        var p = _host.Platform;
        ApplyLampMatrixMenus();
        MenuViewButtonMatrix.Visibility = p.Views.Contains("button-matrix") ? Visibility.Visible : Visibility.Collapsed;
        MenuViewSidePanel.Visibility = p.Views.Contains("side-panel") ? Visibility.Visible : Visibility.Collapsed;
        // The platform may rename the entry; otherwise the default caption is used.
        MenuCabinetPlugsAndSwitches.Text = p.ViewCaption("plugs-and-switches") ?? PlugsAndSwitchesCaption;
        Gate(p, "dip-switches", MenuCabinetDipSwitches, MenuDevVerifyDips);
        Gate(p, "operator-switches", MenuCabinetDoorsKeys);
        Gate(p, "plugs-and-switches", MenuCabinetPlugsAndSwitches);
        Gate(p, "reel-alignment", MenuCabinetReelAlignment);
        Gate(p, "circuit-editor", MenuCabinetCircuitEditor);
        Gate(p, "engineer-display", MenuEngineerDisplay);
        Gate(p, "program-variants", MenuRomVariant, RomVariantSelector);
        Gate(p, "sound-rom", MenuCabinetAddSoundRom);
        Gate(p, "autoplay", MenuGeorge, GeorgeToggle);
        Gate(p, "soak-test", MenuDevSoakTest);
        Gate(p, "machine-info", MenuCabinetMachineInfo);
        Gate(p, "rom-profile-editor", MenuDevRomProfileEditor);
        Gate(p, "save-sounds", MenuMachineSaveSounds);
        Gate(p, "hopper-top-up", MenuMachineTopUpHopper);
        // Shown only with a layout open and a host that has set RAM.
        MenuMachineRestoreSetRam.Visibility = _layoutOpen && _host.HasSetRam
            ? Visibility.Visible : Visibility.Collapsed;
        UpdateStationMenuState();
        UpdateProgramMenuState();
    }

    /// <summary>
    /// Hides <i>items</i> unless the platform exposes <i>viewId</i>.
    /// </summary>
    private static void Gate(ICabinetPlatform platform, string viewId, params UIElement[] items)
    {
        // Only ever collapses. When the view is present, the item keeps whatever visibility it
        // already had.
        if (!platform.Views.Contains(viewId))
        {
            foreach (var item in items)
            {
                item.Visibility = Visibility.Collapsed;
            }
        }
    }

    /// <summary>
    /// Creates the grip that resizes the stats panel in Play Mode, hidden until a panel is found.
    /// </summary>
    private void CreatePlayGrip()
    {
        SolidColorBrush fill = new(Color.FromArgb(192, 240, 160, 41));
        SolidColorBrush stroke = new(Color.FromArgb(255, 21, 17, 11));
        _playGrip = new CursorHandle
        {
            Width = 16, Height = 16,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch,
            Visibility = Visibility.Collapsed,
            Content = new Microsoft.UI.Xaml.Shapes.Rectangle
            {
                Fill = fill, Stroke = stroke, StrokeThickness = 1, RadiusX = 3, RadiusY = 3,
            }
        };
        ToolTipService.SetToolTip(_playGrip, "Drag to resize the diagnostics panel");
        _playGrip.SetCursor(InputSystemCursorShape.SizeNorthwestSoutheast);
        _playGrip.PointerPressed += OnPlayGripPressed;
        _playGrip.PointerMoved += OnPlayGripMoved;
        _playGrip.PointerReleased += OnPlayGripReleased;
        // A lost capture ends the drag like a release, so the resize is still recorded for undo.
        _playGrip.PointerCaptureLost += OnPlayGripReleased;
        PlayResizeOverlay.Children.Add(_playGrip);
    }

    private void ResetPlayResizeOverlay()
    {
        _statsPanelVm = null;
        _playResizing = false;
        PlayResizeOverlay.Children.Clear();
        if (_playGrip is not null)
        {
            _playGrip.Visibility = Visibility.Collapsed;
            (_playGrip.Parent as Canvas)?.Children.Remove(_playGrip);
            PlayResizeOverlay.Children.Add(_playGrip);
        }

        PlayResizeOverlay.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Pins the grip overlay to the cabinet and finds the resizable panel: the FIRST element
    /// that is a Stats Panel. No stats panel, no overlay.
    /// </summary>
    private void ConfigurePlayResizeGrip()
    {
        // The overlay matches the canvas, so grip positions are in the same units as panel
        // geometry.
        PlayResizeOverlay.Width = CabinetCanvas.Width;
        PlayResizeOverlay.Height = CabinetCanvas.Height;
        // Only the first stats panel gets a grip.
        _statsPanelVm = _editorElements.FirstOrDefault(
            vm => vm.Source is StatsPanelElement { Kind: StatsPanelKind.StatsPanel });
        UpdatePlayResizeGrip();
    }

    private void UpdatePlayResizeGrip()
    {
        if (_playGrip is null)
        {
            return;
        }

        if (_statsPanelVm is null || _editMode)
        {
            _playGrip.Visibility = Visibility.Collapsed;
            PlayResizeOverlay.Visibility = Visibility.Collapsed;
            return;
        }

        // Offset by half of the 16-pixel grip, so it centres on the panel's bottom-right corner. A
        // panel at X 100 with width 200 puts the grip at 292.
        Canvas.SetLeft(_playGrip, _statsPanelVm.X + _statsPanelVm.Width - 8);
        Canvas.SetTop(_playGrip, _statsPanelVm.Y + _statsPanelVm.Height - 8);
        _playGrip.Visibility = Visibility.Visible;
        PlayResizeOverlay.Visibility = Visibility.Visible;
    }

    private void OnPlayGripPressed(object sender, PointerRoutedEventArgs e)
    {
        if (_editMode || _statsPanelVm is null || _playGrip is null)
        {
            return;
        }

        _playResizing = true;
        // Moves are measured from the press, not accumulated. This keeps the drag free of rounding
        // drift.
        _playResizeStartPointer = e.GetCurrentPoint(PlayResizeOverlay).Position;
        _playResizeStartRect =
            new Windows.Foundation.Rect(_statsPanelVm.X, _statsPanelVm.Y, _statsPanelVm.Width, _statsPanelVm.Height);
        _playGrip.CapturePointer(e.Pointer);
        e.Handled = true;
    }

    private void OnPlayGripMoved(object sender, PointerRoutedEventArgs e)
    {
        if (!_playResizing || _statsPanelVm is null)
        {
            return;
        }

        Windows.Foundation.Point point = e.GetCurrentPoint(PlayResizeOverlay).Position;
        double dx = point.X - _playResizeStartPointer.X;
        double dy = point.Y - _playResizeStartPointer.Y;
        // Math.Clamp throws when the minimum exceeds the maximum. Math.Max keeps the maximum at
        // least the minimum, even for a panel near the canvas edge.
        double maxWidth = Math.Max(PlayPanelMinSize, CabinetCanvas.Width - _statsPanelVm.X);
        double maxHeight = Math.Max(PlayPanelMinSize, CabinetCanvas.Height - _statsPanelVm.Y);
        double width = Math.Clamp(_playResizeStartRect.Width + dx, PlayPanelMinSize, maxWidth);
        double height = Math.Clamp(_playResizeStartRect.Height + dy, PlayPanelMinSize, maxHeight);
        _statsPanelVm.Width = width;
        _statsPanelVm.Height = height;
        UpdatePlayResizeGrip();
        e.Handled = true;
    }

    private void OnPlayGripReleased(object sender, PointerRoutedEventArgs e)
    {
        if (!_playResizing)
        {
            return;
        }

        _playResizing = false;
        _playGrip?.ReleasePointerCapture(e.Pointer);
        if (_statsPanelVm is not null)
        {
            // The geometry at the press is the "before" state, so one drag makes one undo step.
            Geom before = new(_playResizeStartRect.X, _playResizeStartRect.Y,
                _playResizeStartRect.Width, _playResizeStartRect.Height, _statsPanelVm.Name);
            PushGeometryChange([(_statsPanelVm, before)]);
        }

        e.Handled = true;
    }

    internal SettingsWindowHooks CreateSettingsHooks() =>
        new(ApplyArtworkDetail, ApplyGridSnapSetting, ApplyStationChrome, UpdateStatsPanelVisibility,
            ApplyAutoplayDriver, ApplyBoardSettings,
            () => _host?.PlayerStations ?? [],
            () =>
            {
                StatusText.Text = "The Desktop Machine position was forgotten.";
            })
        {
            Library = _library, ApplyLibraryArchive = RefreshWall,
            ApplyFrameRate = ApplyFrameRateSetting, SetAlwaysOnTop = SetAlwaysOnTop,
            CabinetDisplayRateHz = () => _animationPacer.DisplayRateHz
        };

    /// <summary>Applies the frame rate choice together with its limit divider.</summary>
    private void ApplyFrameRateSetting() =>
        _animationPacer.SetMode(FrameRateChoice.Parse(_settings.FrameRate), _settings.FrameRateLimitDivider);

    /// <summary>
    /// Sets the artwork decode limit from the largest connected display and the chosen artwork detail.
    /// </summary>
    private static void ApplyArtworkDecodeLimit(EditorSettings settings)
        => LayoutDocument.DecodeLimit = ArtworkDecodePlan.Limit(
            LargestDisplayLongestSide(), ArtworkDecodePlan.Normalise(settings.ArtworkDetail));

    /// <summary>
    /// Takes effect for the next layout opened; a layout already open is not re-decoded.
    /// </summary>
    private void ApplyArtworkDetail()
    {
        // The stored value is normalised before it is used and saved.
        _settings.ArtworkDetail = ArtworkDecodePlan.Normalise(_settings.ArtworkDetail);
        ApplyArtworkDecodeLimit(_settings);
        StatusText.Text = "Artwork detail applies the next time a layout is opened.";
    }

    /// <summary>
    /// The longest side of any display in device pixels; zero when no display could be asked.
    /// </summary>
    private static int LargestDisplayLongestSide()
    {
        int max = 0;
        try
        {
            var areas = DisplayArea.FindAll();
            for (int i = 0; i < areas.Count; i++)
            {
                var bounds = areas[i].OuterBounds;
                // With a 2560×1440 display and a 1920×1080 display, the result is 2560.
                max = Math.Max(max, Math.Max(bounds.Width, bounds.Height));
            }
        }
        catch (Exception)
        {
            // No display could be asked: zero is returned.
        }

        return max;
    }

    private void ApplyGridSnapSetting()
    {
        GridSnapCheck.IsChecked = _settings.SnapToGrid;
        _designer.SetGridSnap(_settings.SnapToGrid);
    }

    private void ApplyStationChrome()
    {
        UpdateStationMenuState();
        UpdateSeatOverlay();
        ApplyBoardSettings();
    }

    /// <summary>
    /// Applies the autoplay driver's settings, then the board settings and the station checks.
    /// </summary>
    private void ApplyAutoplayDriver()
    {
        ApplyGeorgePlayStyle();
        ApplyGeorgeCollectPolicy();
        ApplyGeorgeYieldToPeerFeature();
        ApplyGeorgeKeepsHopperFilled();
        ApplyGeorgeDriftStop();
        ApplyGeorgeSpinStop();
        ApplyBoardSettings();
        RefreshAutoplayStationChecks();
    }

    private void RestoreDesktopMachinePlacement()
    {
        // Any non-positive size or negative coordinate counts as nothing saved. Arcade child
        // windows never restore a placement.
        if (_arcadeChild
            || _settings.DesktopMachineWidth <= 0 || _settings.DesktopMachineHeight <= 0
            || _settings.DesktopMachineX < 0       || _settings.DesktopMachineY  < 0)
        {
            return;
        }

        try
        {
            AppWindow.MoveAndResize(new RectInt32(
                _settings.DesktopMachineX, _settings.DesktopMachineY,
                _settings.DesktopMachineWidth, _settings.DesktopMachineHeight));
            // Pulls the window back into view when the saved position no longer falls on a
            // display.
            WindowPlacement.EnsureOnScreen(AppWindow);
        }
        catch
        {
            // Keep the current placement when the saved one cannot be applied.
        }
    }

    private void CaptureDesktopMachinePlacement()
    {
        if (_arcadeChild)
        {
            return;
        }

        try
        {
            // The position is saved as soon as it is captured.
            _settings.DesktopMachineX = AppWindow.Position.X;
            _settings.DesktopMachineY = AppWindow.Position.Y;
            _settings.DesktopMachineWidth = AppWindow.Size.Width;
            _settings.DesktopMachineHeight = AppWindow.Size.Height;
            SaveSettings();
        }
        catch { /* the position is best-effort chrome state */ }
    }
}
