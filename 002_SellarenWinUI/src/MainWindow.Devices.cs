/*
 * Connects the window to the layout designer and runs a "Desktop Machine" mode that turns the
 * playing cabinet into a borderless, transparent, always-on-top window on the desktop. The
 * explicit ILayoutDesignerHost members pass the window's own fields, named XAML controls and
 * private methods through to the designer. SetDesktopMachine is reached from a shortcut or the
 * menu. It checks preconditions, then calls EnterDesktopMachine or ExitDesktopMachine, which save
 * and restore the backdrop, body background, always-on-top flag, maximised state and Win32 styles
 * in the shared _dm fields. While the mode is on, the body pointer handlers drag the window by
 * screen cursor position and the wheel resizes it within the monitor work area. The Devices menu
 * entry opens the device page only when a cabinet is open.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Windowing;
using Windows.Graphics;
using Windows.System;
using Sellaren.Cabinet;
using Sellaren.Core.Reels;
using Sellaren.Layout;
using Sellaren.Layout.Editing;
using Sellaren.WinUI.Controls;
using Sellaren.WinUI.Rendering;
using UIElement = Microsoft.UI.Xaml.UIElement;

namespace Sellaren.WinUI;

/// <summary>
/// Layout designer host members, the <b>Desktop Machine</b> toggle (a borderless, transparent
/// cabinet on the desktop) and the <b>Devices</b> menu.
/// </summary>
public sealed partial class MainWindow : ILayoutDesignerHost
{
    private void LockSelection() => _designer.LockSelection();

    /// <summary>
    /// These explicit members give the designer the window's own objects without making them public
    /// on MainWindow. Each collection and dictionary is the same instance the window holds, so the
    /// designer's additions and removals change the window's state directly.
    /// </summary>
    EditHistory<IEditAction> ILayoutDesignerHost.History => _history;
    ObservableCollection<EditorElement> ILayoutDesignerHost.EditorElements => _editorElements;
    Dictionary<string, FrameworkElement> ILayoutDesignerHost.ControlById => _controlById;
    Dictionary<string, Microsoft.UI.Xaml.Shapes.Rectangle> ILayoutDesignerHost.AdornerById => _adornerById;
    Dictionary<string, List<Action<CabinetFrame>>> ILayoutDesignerHost.UpdatersById => _updatersById;
    Dictionary<string, (ReelView, int)> ILayoutDesignerHost.ReelViewById => _reelViewById;

    /// <summary>
    /// Settable members let the designer replace the backing field itself. For example, assigning a
    /// new list here means MainWindow's next read of _pendingUpdaters sees the designer's list.
    /// </summary>
    List<Action<CabinetFrame>> ILayoutDesignerHost.PendingUpdaters
    {
        get => _pendingUpdaters;
        set => _pendingUpdaters = value;
    }

    ReelView ILayoutDesignerHost.PendingReelView
    {
        get => _pendingReelView;
        set => _pendingReelView = value;
    }

    /// <summary>
    /// The document, both manifests and both dirty flags are read-write, so the designer can swap
    /// or reset them during loads, saves and edits.
    /// </summary>
    LayoutDocument ILayoutDesignerHost.Document
    {
        get => _document;
        set => _document = value;
    }

    bool ILayoutDesignerHost.AutosaveDirty
    {
        get => _autosaveDirty;
        set => _autosaveDirty = value;
    }

    Microsoft.UI.Dispatching.DispatcherQueueTimer ILayoutDesignerHost.AutosaveTimer
    {
        get => _autosaveTimer;
        set => _autosaveTimer = value;
    }

    string ILayoutDesignerHost.CurrentFilePath => _currentFilePath;

    LayoutManifest ILayoutDesignerHost.BaselineManifest
    {
        get => _baselineManifest;
        set => _baselineManifest = value;
    }

    bool ILayoutDesignerHost.Dirty
    {
        get => _dirty;
        set => _dirty = value;
    }

    /// <summary>
    /// Mode flags such as edit mode, the overlay state and learn mode are read-only here. The
    /// designer can observe them, but only MainWindow changes them.
    /// </summary>
    bool ILayoutDesignerHost.EditMode => _editMode;
    bool ILayoutDesignerHost.MachinesOverlayOpen => MachinesOverlayOpen;
    EditorSettings ILayoutDesignerHost.Settings => _settings;
    AppWindow ILayoutDesignerHost.AppWindow => AppWindow;
    Grid ILayoutDesignerHost.RootGrid => RootGrid;
    Canvas ILayoutDesignerHost.EditOverlay => EditOverlay;
    Canvas ILayoutDesignerHost.CabinetCanvas => CabinetCanvas;
    CabinetView ILayoutDesignerHost.ActiveView => ActiveView;
    CabinetView ILayoutDesignerHost.BodyView => BodyView;
    Border ILayoutDesignerHost.LeftDockPanel => LeftDockPanel;
    Border ILayoutDesignerHost.RightDockPanel => RightDockPanel;
    UIElement ILayoutDesignerHost.LeftDockSplitter => LeftDockSplitter;
    UIElement ILayoutDesignerHost.RightDockSplitter => RightDockSplitter;
    ItemsControl ILayoutDesignerHost.ToolboxItems => ToolboxItems;
    Slider ILayoutDesignerHost.ZoomSlider => ZoomSlider;
    NumberBox ILayoutDesignerHost.ZoomNumberBox => ZoomNumberBox;
    DropDownButton ILayoutDesignerHost.ZoomDropDown => ZoomDropDown;
    ListView ILayoutDesignerHost.LayersList => LayersList;
    StackPanel ILayoutDesignerHost.PropertyHost => PropertyHost;
    TextBlock ILayoutDesignerHost.StatusText => StatusText;
    ToggleMenuFlyoutItem ILayoutDesignerHost.MenuGeorge => MenuGeorge;
    /// <summary>
    /// The editing menu entries are exposed as the base Control type, so the designer sees only the
    /// general control surface of each item.
    /// </summary>
    Control ILayoutDesignerHost.MenuGroup => MenuGroup;
    Control ILayoutDesignerHost.MenuUngroup => MenuUngroup;
    Control ILayoutDesignerHost.MenuCut => MenuCut;
    Control ILayoutDesignerHost.MenuCopy => MenuCopy;
    Control ILayoutDesignerHost.MenuPaste => MenuPaste;
    Control ILayoutDesignerHost.MenuDuplicate => MenuDuplicate;
    Control ILayoutDesignerHost.MenuDelete => MenuDelete;
    Control ILayoutDesignerHost.MenuCopyFormat => MenuCopyFormat;
    Control ILayoutDesignerHost.MenuPasteFormat => MenuPasteFormat;
    Control ILayoutDesignerHost.MenuPasteGlow => MenuPasteGlow;
    Control ILayoutDesignerHost.MenuLock => MenuLock;
    Control ILayoutDesignerHost.MenuUnlockAll => MenuUnlockAll;
    Control ILayoutDesignerHost.MenuBringToFront => MenuBringToFront;
    Control ILayoutDesignerHost.MenuBringForward => MenuBringForward;
    Control ILayoutDesignerHost.MenuSendBackward => MenuSendBackward;
    Control ILayoutDesignerHost.MenuSendToBack => MenuSendToBack;
    Control ILayoutDesignerHost.MenuAlign => MenuAlign;
    Control ILayoutDesignerHost.MenuDistribute => MenuDistribute;
    Control ILayoutDesignerHost.MenuMergeLamps => MenuMergeLamps;
    Control ILayoutDesignerHost.MenuSplitLamp => MenuSplitLamp;
    Control ILayoutDesignerHost.MenuMakeChaser => MenuMakeChaser;
    Control ILayoutDesignerHost.MenuStopChasing => MenuStopChasing;
    bool ILayoutDesignerHost.LearnModeActive => _learnModeActive;
    double ILayoutDesignerHost.HiddenInPlayOpacity => HiddenInPlayOpacity;
    CabinetEffects ILayoutDesignerHost.CabinetEffects => _cabinetEffects;
    LinePreview ILayoutDesignerHost.LinePreview => _linePreview;
    /// <summary>
    /// Unlike its neighbours, ReelBands is read through _host rather than from a field of this
    /// window.
    /// </summary>
    ReelBands ILayoutDesignerHost.ReelBands => _host.ReelBands;

    LayoutManifest ILayoutDesignerHost.WorkingManifest
    {
        get => _workingManifest;
        set => _workingManifest = value;
    }

    string ILayoutDesignerHost.ActiveSkinId
    {
        get => _activeSkinId;
        set => _activeSkinId = value;
    }

    bool ILayoutDesignerHost.LayoutOpen => _layoutOpen;
    IntPtr ILayoutDesignerHost.Hwnd => _hwnd;
    MenuFlyoutSubItem ILayoutDesignerHost.MenuCabinetStyle => MenuCabinetStyle;
    MenuFlyoutItem ILayoutDesignerHost.MenuRenameSkin => MenuRenameSkin;
    MenuFlyoutItem ILayoutDesignerHost.MenuDeleteSkin => MenuDeleteSkin;
    MenuFlyoutItem ILayoutDesignerHost.MenuDuplicateSkin => MenuDuplicateSkin;
    MenuFlyoutItem ILayoutDesignerHost.MenuImportSkin => MenuImportSkin;
    MenuFlyoutItem ILayoutDesignerHost.MenuAddPhotoSkin => MenuAddPhotoSkin;
    MenuFlyoutItem ILayoutDesignerHost.MenuAddPhotoSkinFromImage => MenuAddPhotoSkinFromImage;
    MenuFlyoutItem ILayoutDesignerHost.MenuAddLampFromSprites => MenuAddLampFromSprites;
    MenuFlyoutItem ILayoutDesignerHost.MenuAddButtonFromSprites => MenuAddButtonFromSprites;
    ComboBox ILayoutDesignerHost.SkinSelector => SkinSelector;
    Microsoft.UI.Dispatching.DispatcherQueue ILayoutDesignerHost.DispatcherQueue => DispatcherQueue;

    /// <summary>
    /// From here on, each method member forwards its arguments unchanged to the window's private
    /// method of the same name. The window and the designer therefore share one implementation.
    /// </summary>
    void ILayoutDesignerHost.AddAppKey(VirtualKey key, VirtualKeyModifiers modifiers, Action action) =>
        AddAppKey(key, modifiers, action);

    void ILayoutDesignerHost.MarkDirty() => MarkDirty();

    EditorElement ILayoutDesignerHost.BuildElement(LayoutElement element) => BuildElement(element);

    void ILayoutDesignerHost.RebuildElementControl(EditorElement vm) => RebuildElementControl(vm);

    void ILayoutDesignerHost.SetGeorge(bool enabled) => SetGeorge(enabled);

    void ILayoutDesignerHost.SaveSettings() => SaveSettings();

    void ILayoutDesignerHost.CreatePlayGrip() => CreatePlayGrip();

    void ILayoutDesignerHost.RegisterFileAccelerators() => RegisterFileAccelerators();

    void ILayoutDesignerHost.UpdateLearnPanel() => UpdateLearnPanel();

    void ILayoutDesignerHost.AddKeyCaptureRow(EditorElement vm, KeyChord current, Action<KeyChord> commit) =>
        AddKeyCaptureRow(vm, current, commit);

    void ILayoutDesignerHost.AddLampPickerRow(EditorElement vm, LampElement current) =>
        AddLampPickerRow(vm, current);

    void ILayoutDesignerHost.AddButtonLampPickerRow(EditorElement vm, ButtonElement current) =>
        AddButtonLampPickerRow(vm, current);

    void ILayoutDesignerHost.AddLampBindingRow(EditorElement vm, string label, LampBinding current, Action<LampBinding> pick) =>
        AddLampBindingRow(vm, label, current, pick);

    void ILayoutDesignerHost.AddReelThemeEditor() => AddReelThemeEditor();

    void ILayoutDesignerHost.AddRow(string label, FrameworkElement control) => AddRow(label, control);

    string ILayoutDesignerHost.LayoutsFolder() => LayoutsFolder();

    void ILayoutDesignerHost.FocusKeySink() => FocusKeySink();

    void ILayoutDesignerHost.ParkKeyFocusWhileEditing() => ParkKeyFocusWhileEditing();

    LayoutManifest ILayoutDesignerHost.BuildCurrentManifest() => BuildCurrentManifest();

    void ILayoutDesignerHost.CloseKeyMappingWindow() => CloseKeyMappingWindow();

    void ILayoutDesignerHost.ResetCabinet() => ResetCabinet();

    void ILayoutDesignerHost.BuildCabinetFrom(LayoutManifest manifest, bool wireWindowChrome) =>
        BuildCabinetFrom(manifest, wireWindowChrome);

    void ILayoutDesignerHost.UpdateTitle() => UpdateTitle();

    void ILayoutDesignerHost.RebuildRomVariantMenu() => RebuildRomVariantMenu();

    bool ILayoutDesignerHost.IsKioskRequested() => IsKioskRequested();

    /// <summary>
    /// The async members return the window's own task as is, so a designer caller awaits the same
    /// dialog or load operation the window started.
    /// </summary>
    Task<bool> ILayoutDesignerHost.ConfirmDiscardAsync() => ConfirmDiscardAsync();

    Task ILayoutDesignerHost.ValidateAndOpenBundleAsync(string path) => ValidateAndOpenBundleAsync(path);

    Task ILayoutDesignerHost.NewFromRomAsync(string droppedRomPath) => NewFromRomAsync(droppedRomPath);

    Task ILayoutDesignerHost.ShowErrorDialogAsync(string title, string message) =>
        ShowErrorDialogAsync(title, message);

    Task<ContentDialogResult> ILayoutDesignerHost.ShowDialogAsync(ContentDialog dialog) => ShowDialogAsync(dialog);

    /// <summary>
    /// <b>Window ▸ Desktop Machine</b> (Ctrl+Shift+D). Arms pass-through first, then
    /// flips the window transparent. Toggle off restores every captured state.
    /// </summary>
    private void RegisterDesktopMachineAccelerator()
    {
        // Kiosk mode is checked when the key is pressed, not when it is registered, so the
        // shortcut stays registered but does nothing in kiosk mode. The toggle reads the
        // _desktopMachine field rather than the menu's check state.
        AddAppKey(VirtualKey.D, VirtualKeyModifiers.Control | VirtualKeyModifiers.Shift, () =>
        {
            if (!_kioskMode) SetDesktopMachine(!_desktopMachine);
        });
    }

    /// <summary>
    /// The toggle item has already flipped its check state by the time this runs. SetDesktopMachine
    /// sets it back to false if the request is refused.
    /// </summary>
    private void OnMenuViewDesktopMachine(object sender, RoutedEventArgs e) =>
        SetDesktopMachine(MenuDesktopMachine.IsChecked);

    /// <summary>
    /// Single entry point for the shortcut and the menu. Turning on is refused when fullscreen, in
    /// kiosk mode, in edit mode, or when no layout is open. Turning off has no preconditions, so
    /// the mode can always be left. The flag and menu check are set before any window work, and
    /// both are rolled back if entering fails.
    /// </summary>
    internal void SetDesktopMachine(bool on)
    {
        if (on && (_isFullscreen || _kioskMode || _editMode || !_layoutOpen))
        {
            // Only meaningful on a plain, playing cabinet window.
            MenuDesktopMachine.IsChecked = false;
            StatusText.Text = "Desktop Machine needs an ordinary, playing cabinet window.";
            return;
        }
        _desktopMachine = on;
        MenuDesktopMachine.IsChecked = on;

        // Native handle for the Win32 and DWM calls made inside the enter and exit helpers.
        var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(this);
        if (on)
        {
            // Full prep first. If the window refuses to host a transparent backdrop, abort
            // before changing any window style.
            if (!EnterDesktopMachine(hwnd))
            {
                _desktopMachine = false;
                MenuDesktopMachine.IsChecked = false;
                StatusText.Text = "Desktop Machine is unavailable: this window could not be made transparent.";
                FocusKeySink();
                return;
            }
            // Restore the learnt desktop-layer placement last.
            RestoreDesktopMachinePlacement();
        }
        else
        {
            // Learn where the cabinet sits on the desktop BEFORE anything moves the window.
            CaptureDesktopMachinePlacement();
            ExitDesktopMachine(hwnd);
        }
        // Both branches end by returning keyboard focus to the key sink, after menu and window
        // changes may have moved it.
        FocusKeySink();
    }

    /// <summary>
    /// The full pass-through prep: the system backdrop is swapped for a transparent one (rolled
    /// back if that fails), the title-bar row collapses, the body and canvas backgrounds go
    /// transparent, DWM blur-behind supplies per-pixel alpha, and the window becomes borderless,
    /// fixed-size and always on top.
    /// </summary>
    private bool EnterDesktopMachine(IntPtr hwnd)
    {
        // These three values are captured before anything changes. ExitDesktopMachine restores the
        // backdrop and body background from them and combines _dmPrevAlwaysOnTop with the
        // arcade-child check. They are overwritten on every entry, so entry and exit must
        // alternate.
        _dmSavedBackdrop = SystemBackdrop;
        _dmSavedBodyBackground = BodyRootGrid.Background;
        _dmPrevAlwaysOnTop = _settings.AlwaysOnTop;

        // Drop the system backdrop first; on failure it is put back.
        SystemBackdrop = null;
        // A failure here returns before any row, brush, presenter or style change. The caller then
        // only has to reset its flag and menu check.
        if (!ApplyTransparentBackdrop(true))
        {
            SystemBackdrop = _dmSavedBackdrop;
            return false;
        }

        // Row 0 of the root grid collapses to zero height. On exit it goes back to Auto, except
        // for the chromeless arcade case, where ApplyMenuBarVisibility decides.
        RootGrid.RowDefinitions[0].Height = new GridLength(0);
        ApplyToolbarVisibility();
        ApplyStatusBarVisibility();
        if (_arcadeChromeless) ArcadeCloseButton.Visibility = Visibility.Collapsed;
        // A new transparent brush replaces the body background. Exit puts back the saved brush
        // object itself rather than building a new one.
        BodyRootGrid.Background = new SolidColorBrush(Microsoft.UI.Colors.Transparent);
        ApplyCanvasBackgroundSuppression(true);
        // Blur-behind is turned on only after the body and canvas backgrounds are transparent, as
        // the last visual step before the window chrome changes.
        ApplyBlurBehindAlpha(hwnd, true);

        // Stop defining a title-bar drag region — with no title bar it's noise.
        ExtendsContentIntoTitleBar = false;

        // Borderless + chromeless windowing state.
        if (AppWindow.Presenter is OverlappedPresenter presenter)
        {
            // Example: a maximised window is restored and then moved and resized to the work-area
            // rectangle, so it keeps covering the same screen area as an ordinary frame. The saved
            // flag makes exit maximise it again.
            _dmWasMaximised = presenter.State == OverlappedPresenterState.Maximized;
            if (_dmWasMaximised)
            {
                // Reapply the maximised frame as an explicit frame over the work area.
                var work = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Nearest).WorkArea;
                presenter.Restore();
                AppWindow.MoveAndResize(work);
            }
            // The presenter first removes its own border and title bar. ApplyFrameless then strips
            // the remaining Win32 caption and frame bits, followed by the DWM border and corner
            // attributes.
            presenter.SetBorderAndTitleBar(false, false);
            presenter.IsResizable = false;
            presenter.IsAlwaysOnTop = !_arcadeChild;   // arcade child keeps its own stack
        }

        ApplyFrameless(hwnd, true);
        return true;
    }

    /// <summary>Reverse of <see cref="EnterDesktopMachine"/> — every captured state restored.</summary>
    private void ExitDesktopMachine(IntPtr hwnd)
    {
        // A drag in progress is ended first, so pointer capture is released before the window
        // regains its frame and becomes resizable again.
        EndBodyDrag();
        // Exit undoes the steps roughly in reverse order: Win32 frame, presenter, blur-behind,
        // transparent backdrop, canvas suppression, brushes, and finally the title bar and rows.
        ApplyFrameless(hwnd, false);
        if (AppWindow.Presenter is OverlappedPresenter presenter)
        {
            // An arcade child never gets its border and title bar back and is never set
            // always-on-top. Any other window returns to the always-on-top value saved at entry,
            // not to whatever _settings holds now.
            if (!_arcadeChild) presenter.SetBorderAndTitleBar(true, true);
            presenter.IsResizable = true;
            presenter.IsAlwaysOnTop = !_arcadeChild && _dmPrevAlwaysOnTop;
            if (_dmWasMaximised) presenter.Maximize();   // borders are back by now
            _dmWasMaximised = false;
        }
        ApplyBlurBehindAlpha(hwnd, false);
        ApplyTransparentBackdrop(false);
        ApplyCanvasBackgroundSuppression(false);
        // The saved backdrop goes back only after the transparent brush has been cleared and its
        // compositor disposed.
        SystemBackdrop = _dmSavedBackdrop;
        BodyRootGrid.Background = _dmSavedBodyBackground;
        // Title-bar extension, the drag region and the dark caption buttons are restored only for
        // windows that are not arcade children, matching the border rule above.
        if (!_arcadeChild)
        {
            ExtendsContentIntoTitleBar = true;
            if (TitleBarDragRegion != null) SetTitleBar(TitleBarDragRegion);
            SellarenWindowChrome.ApplyDarkCaptionButtons(this);
        }
        if (_arcadeChromeless)
        {
            ApplyMenuBarVisibility();
            ArcadeCloseButton.Visibility = Visibility.Visible;
        }
        else
        {
            RootGrid.RowDefinitions[0].Height = GridLength.Auto;
        }
        ApplyToolbarVisibility();
        ApplyStatusBarVisibility();
    }

    /// <summary>
    /// A drag starts only in desktop mode, only with the left button, and only if no child element
    /// already handled the press. GetCursorPos gives screen coordinates. Positions relative to the
    /// grid would shift as the window moves under the pointer.
    /// </summary>
    private void OnBodyPointerPressed(object sender, PointerRoutedEventArgs e)
    {
        if (!_desktopMachine || e.Handled) return;
        if (!e.GetCurrentPoint(BodyRootGrid).Properties.IsLeftButtonPressed) return;
        if (!GetCursorPos(out var p)) return;
        _dmDragStartCursor = p;
        _dmDragStartWindow = AppWindow.Position;
        _dmDragPointerId = e.Pointer.PointerId;
        // If capture fails, _dmDragging stays false and the event is left unhandled, so later
        // moves are ignored.
        _dmDragging = BodyRootGrid.CapturePointer(e.Pointer);
        e.Handled = _dmDragging;
    }

    private void OnBodyPointerMoved(object sender, PointerRoutedEventArgs e)
    {
        // Moves from any pointer other than the one that started the drag are ignored.
        if (!_dmDragging || e.Pointer.PointerId != _dmDragPointerId) return;
        if (!GetCursorPos(out var p)) return;
        // Movement keeps the window size; moving is how the cabinet gets placed.
        AppWindow.Move(new PointInt32(
            _dmDragStartWindow.X + (p.X - _dmDragStartCursor.X),
            _dmDragStartWindow.Y + (p.Y - _dmDragStartCursor.Y)));
        e.Handled = true;
    }

    private void OnBodyPointerReleased(object sender, PointerRoutedEventArgs e)
    {
        if (!_dmDragging || e.Pointer.PointerId != _dmDragPointerId) return;
        // Releases capture for the dragging pointer only. EndBodyDrag releases every capture on
        // the grid.
        BodyRootGrid.ReleasePointerCapture(e.Pointer);
        _dmDragging = false;
        e.Handled = true;
    }

    /// <summary>Called on toggle-off — ends any body drag in progress.</summary>
    private void EndBodyDrag()
    {
        // Does nothing when no drag is active, so it is cheap to call on every exit.
        if (!_dmDragging) return;
        BodyRootGrid.ReleasePointerCaptures();
        _dmDragging = false;
    }

    /// <summary>
    /// Strips the caption and thick frame (and the edge extended styles) from the window; on
    /// restore the saved styles come back with the current <c>WS_VISIBLE</c> bit kept. Also
    /// hides the DWM border and square-cornered the frame while on.
    /// </summary>
    private void ApplyFrameless(IntPtr hwnd, bool on)
    {
        // Any exception from the style or DWM calls is logged without rethrowing, so the toggle
        // carries on even if the frame could not be changed.
        try
        {
            const long styleMask = 0xC40000;     // WS_CAPTION | WS_THICKFRAME
            const long exStyleMask = 0x20301;    // WS_EX_DLGMODALFRAME | WS_EX_WINDOWEDGE | WS_EX_CLIENTEDGE | WS_EX_STATICEDGE
            if (on)
            {
                // Only one pair of styles is saved. The off branch runs only when a style was
                // saved, and it clears both fields, so a second off call leaves the styles alone.
                _dmSavedStyle = GetWindowLongPtr(hwnd, GwlStyle);
                _dmSavedExStyle = GetWindowLongPtr(hwnd, GwlExStyle);
                // AND with the inverted mask clears exactly the listed bits and keeps every other
                // style bit as it was.
                long style = _dmSavedStyle & ~styleMask;
                long exStyle = _dmSavedExStyle & ~exStyleMask;
                SetWindowLongPtr(hwnd, GwlStyle, (IntPtr)style);
                SetWindowLongPtr(hwnd, GwlExStyle, (IntPtr)exStyle);
            }
            else if (_dmSavedStyle != IntPtr.Zero)
            {
                long current = GetWindowLongPtr(hwnd, GwlStyle);
                // The visible bit comes from the current style and every other bit from the saved
                // copy, so restoring never shows or hides the window based on its state at entry.
                long restored = (_dmSavedStyle & ~WsVisible) | (current & WsVisible);
                SetWindowLongPtr(hwnd, GwlStyle, (IntPtr)restored);
                SetWindowLongPtr(hwnd, GwlExStyle, _dmSavedExStyle);
                _dmSavedStyle = IntPtr.Zero;
                _dmSavedExStyle = IntPtr.Zero;
            }

            // The DWM attributes are written in both branches. The off path therefore resets
            // border colour and corners to their defaults even when no styles were saved.
            uint border = on ? 0xFFFFFFFEu : 0xFFFFFFFFu;   // DWMWA_COLOR_NONE : DWMWA_COLOR_DEFAULT
            DwmSetWindowAttribute(hwnd, DwmwaBorderColor, ref border, sizeof(uint));
            uint corners = on ? 1u : 0u;   // DWMWCP_DONOTROUND : DWMWCP_DEFAULT
            // After this, the SetWindowPos call with the frame-changed flag makes Windows apply
            // the new styles without moving, resizing or reordering the window.
            DwmSetWindowAttribute(hwnd, DwmwaWindowCornerPreference, ref corners, sizeof(uint));
            // SWP_NOSIZE | SWP_NOMOVE | SWP_NOZORDER | SWP_NOACTIVATE | SWP_FRAMECHANGED
            SetWindowPos(hwnd, IntPtr.Zero, 0, 0, 0, 0, 55u);
        }
        catch (Exception ex)
        {
            CrashLog.AppendUnhandled("DesktopMachine.Frameless", ex, null, false, null);
        }
    }

    /// <summary>
    /// Installs (or removes) a fully transparent system backdrop brush from a dedicated
    /// <c>Windows.UI.Composition</c> compositor.
    /// </summary>
    /// <returns><c>true</c> on success; <c>false</c> gives the caller a reason to abort the
    /// whole toggle.</returns>
    private bool ApplyTransparentBackdrop(bool on)
    {
        try
        {
            // Each on call creates a fresh compositor and a brush whose alpha is 0. Both are kept
            // in fields so the off call can clear the backdrop and dispose the compositor.
            if (on)
            {
                // The system compositor needs a Windows.System dispatcher queue on this thread.
                EnsureSystemDispatcherQueue();
                var compositor = new Windows.UI.Composition.Compositor();
                // Any exception from the cast or the brush assignment is caught below and reported
                // as false, which makes EnterDesktopMachine abort the toggle.
                var target = WinRT.CastExtensions.As<Windows.UI.Composition.ICompositionSupportsSystemBackdrop>(this);
                target.SystemBackdrop = compositor.CreateColorBrush(
                    Windows.UI.Color.FromArgb(0, 0, 0, 0));
                _dmSystemCompositor = compositor;
                _dmBackdropTarget = target;
            }
            else
            {
                // The off path works even if the backdrop was never installed, because both fields
                // are checked for null before use.
                if (_dmBackdropTarget != null)
                {
                    _dmBackdropTarget.SystemBackdrop = null;
                    _dmBackdropTarget = null;
                }
                _dmSystemCompositor?.Dispose();
                _dmSystemCompositor = null;
            }
            return true;
        }
        catch (Exception ex)
        {
            CrashLog.AppendUnhandled("DesktopMachine.Backdrop", ex, null, false, null);
            return false;
        }
    }

    /// <summary>
    /// Creates a <c>Windows.System</c> <c>DispatcherQueue</c> on the current thread when it has
    /// none, as the system compositor needs one. Created once and kept.
    /// </summary>
    private static void EnsureSystemDispatcherQueue()
    {
        // Returns early when the thread already has a Windows.System queue or an earlier call
        // created one. If creation fails (a negative HRESULT), the field stays null and the next
        // call tries again. ApplyTransparentBackdrop still goes on to create its compositor.
        if (Windows.System.DispatcherQueue.GetForCurrentThread() != null
            || _dmSystemDispatcherQueueController != null) return;
        var options = new DispatcherQueueOptions
        {
            dwSize = Marshal.SizeOf<DispatcherQueueOptions>(),
            threadType = 2,       // DQTYPE_THREAD_CURRENT
            apartmentType = 2,    // DQTAT_COM_STA
        };
        object controller = null;
        if (CreateDispatcherQueueController(options, ref controller) >= 0)
            _dmSystemDispatcherQueueController = controller;
    }

    /// <summary>
    /// Background suppression on the Body view and every station view. Their growth query is
    /// wired to <see cref="DesktopMachineCanGrow"/> only for the toggle's duration.
    /// </summary>
    private void ApplyCanvasBackgroundSuppression(bool on)
    {
        // HostCanGrow is a method-group delegate while the mode is on and null otherwise, so the
        // views query the window size only in desktop mode.
        BodyView.SuppressCanvasBackground = on;
        BodyView.HostCanGrow = on ? DesktopMachineCanGrow : null;
        foreach (var view in _stationViews)
        {
            view.SuppressCanvasBackground = on;
            view.HostCanGrow = on ? DesktopMachineCanGrow : null;
        }
    }

    /// <summary>
    /// Wheel-resize: each click is ×1.1 or ×1/1.1, clamped so the window is never below 180px
    /// a side and never larger than the monitor's work area. Centred on the current centre;
    /// movement keeps size.
    /// </summary>
    private void OnBodyPointerWheel(object sender, PointerRoutedEventArgs e)
    {
        if (!_desktopMachine) return;
        // Example: one notch (delta 120) gives a step of 1.1, so 400×300 becomes 440×330 and moves
        // by (-20,-15) to keep the same centre. A delta of -120 gives about 0.909.
        int delta = e.GetCurrentPoint(BodyRootGrid).Properties.MouseWheelDelta;
        if (delta == 0) return;
        var size = AppWindow.Size;
        if (size.Width <= 0 || size.Height <= 0) return;
        double step = Math.Pow(1.1, delta / 120.0);
        // The smallest allowed factor keeps both sides at 180 px or more. For 400×300 it is
        // max(0.45, 0.6) = 0.6, so the height is what limits shrinking.
        double minScale = Math.Max(180.0 / size.Width, 180.0 / size.Height);
        double maxScale = DesktopMachineGrowthLimit(size);
        // Math.Max keeps the clamp bounds ordered, because Math.Clamp throws when min exceeds max.
        // If the work area is smaller than the 180 px minimum would allow, the minimum wins.
        step = Math.Clamp(step, minScale, Math.Max(minScale, maxScale));
        int width = (int)Math.Round(size.Width * step);
        int height = (int)Math.Round(size.Height * step);
        // When rounding leaves the size unchanged, for example at a limit, the wheel event is
        // still consumed but the window is not moved.
        if (width == size.Width && height == size.Height) { e.Handled = true; return; }
        var pos = AppWindow.Position;
        AppWindow.MoveAndResize(new RectInt32(
            pos.X + (size.Width - width) / 2,
            pos.Y + (size.Height - height) / 2,
            width, height));
        e.Handled = true;
    }

    private double DesktopMachineGrowthLimit(SizeInt32 size)
    {
        var work = DisplayArea.GetFromWindowId(AppWindow.Id, DisplayAreaFallback.Nearest).WorkArea;
        // Returns the largest uniform factor that keeps both sides inside the work area. Example:
        // a 1920×1040 work area and an 800×600 window give min(2.4, 1.733) = 1.733.
        return Math.Min((double)work.Width / size.Width, (double)work.Height / size.Height);
    }

    private bool DesktopMachineCanGrow()
    {
        var size = AppWindow.Size;
        if (size.Width <= 0 || size.Height <= 0) return false;
        // Mirrors one upward wheel notch. Returns true only if that notch would enlarge at least
        // one side after rounding. Once the window fills the work area the factor is at most 1, so
        // this returns false.
        double wheelStep = Math.Min(1.1, DesktopMachineGrowthLimit(size));
        return (int)Math.Round(size.Width * wheelStep) > size.Width
            || (int)Math.Round(size.Height * wheelStep) > size.Height;
    }

    /// <summary>
    /// DWM blur-behind with a 1×1-px <c>HRGN</c> just outside the window, which switches the
    /// window to per-pixel alpha without blurring anything; turning it off disables blur-behind.
    /// </summary>
    private void ApplyBlurBehindAlpha(IntPtr hwnd, bool on)
    {
        try
        {
            // Zero margins leave the frame unextended into the client area, in both the on and off
            // cases.
            var margins = new MARGINS { cxLeftWidth = 0, cxRightWidth = 0, cyTopHeight = 0, cyBottomHeight = 0 };
            DwmExtendFrameIntoClientArea(hwnd, ref margins);
            // The region is a 1×1 rectangle at negative coordinates, outside the client area. The
            // finally block deletes it whether or not the DWM call throws.
            var region = on ? CreateRectRgn(-2, -2, -1, -1) : IntPtr.Zero;
            try
            {
                var bb = new DWM_BLURBEHIND
                {
                    dwFlags = on ? 3u : 1u,   // DWM_BB_ENABLE | DWM_BB_BLURREGION : DWM_BB_ENABLE
                    fEnable = on,
                    hRgnBlur = region,
                    fTransitionOnMaximized = false,
                };
                DwmEnableBlurBehindWindow(hwnd, ref bb);
            }
            finally { if (region != IntPtr.Zero) DeleteObject(region); }
        }
        catch (Exception ex)
        {
            CrashLog.AppendUnhandled("DesktopMachine.BlurBehind", ex, null, false, null);
        }
    }

    /// <summary><b>Machines ▸ Devices...</b> — open the configuration page.</summary>
    private async void OnMenuCabinetDevices(object sender, RoutedEventArgs e)
    {
        // Device wiring is stored per cabinet, so without an open layout the handler only writes a
        // status message.
        if (!_layoutOpen)
        {
            StatusText.Text = "Open a cabinet first — device wiring and test buttons are per-cabinet.";
            return;
        }
        await ShowDevicesAsync();
    }

    /// <summary>
    /// Imports used by ApplyBlurBehindAlpha to extend the frame and turn blur-behind on or off.
    /// </summary>
    [DllImport("dwmapi.dll")]
    private static extern int DwmExtendFrameIntoClientArea(IntPtr hWnd, ref MARGINS margins);

    [DllImport("dwmapi.dll")]
    private static extern int DwmEnableBlurBehindWindow(IntPtr hWnd, ref DWM_BLURBEHIND blurBehind);

    /// <summary>
    /// Region functions used by ApplyBlurBehindAlpha to create the tiny off-window region and
    /// delete it afterwards.
    /// </summary>
    [DllImport("gdi32.dll")]
    private static extern IntPtr CreateRectRgn(int left, int top, int right, int bottom);

    [DllImport("gdi32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool DeleteObject(IntPtr handle);

    /// <summary>
    /// Takes the options struct by value and returns the controller as an IUnknown object. The int
    /// result is an HRESULT, which EnsureSystemDispatcherQueue tests with &gt;= 0.
    /// </summary>
    [DllImport("CoreMessaging.dll")]
    private static extern int CreateDispatcherQueueController(
        DispatcherQueueOptions options, [MarshalAs(UnmanagedType.IUnknown)] ref object dispatcherQueueController);
}
