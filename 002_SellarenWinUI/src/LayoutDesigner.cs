using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.UI.Windowing;
using Sellaren.Core;
using Sellaren.Layout;
using Sellaren.Layout.Editing;
using Sellaren.WinUI.Controls;
using Sellaren.WinUI.Rendering;
using Windows.Foundation;
using Windows.Graphics;
using Path = System.IO.Path;
using VirtualKey = Windows.System.VirtualKey;

namespace Sellaren.WinUI;

/// <summary>
/// The layout designer: selection arrangement (stacking, align, distribute), aspect-locked window resizing,
/// autosave to a sidecar with recovery on reopen, and the lamp blend and chaser edits of a
/// <see cref="LayoutDocument"/>.
/// </summary>
internal sealed partial class LayoutDesigner
{
    private const int MinAlignSelection = 2;
    private const int MinDistributeSelection = 3;
    private List<EditorElement>? _layersDragBefore;
    private const uint WM_SIZING = 0x0214;
    private const uint WM_ENTERSIZEMOVE = 0x0231;
    private const int WMSZ_LEFT = 1;
    private const int WMSZ_RIGHT = 2;
    private const int WMSZ_TOP = 3;
    private const int WMSZ_TOPLEFT = 4;
    private const int WMSZ_TOPRIGHT = 5;
    private const int WMSZ_BOTTOM = 6;
    private const int WMSZ_BOTTOMLEFT = 7;
    private const int WMSZ_BOTTOMRIGHT = 8;
    private double _resizeAspect;
    private bool _recoveryCheckDone;
    private const double PasteOffset = 16;
    private readonly ILayoutDesignerHost _host;
    private const int MaxLampDigits = 16;
    private const double MinDockWidth = 140;
    private const double MaxDockWidth = 600;
    private Border? _draggingDock;
    private bool _dockDragIsLeft;
    private double _dockDragStartX;
    private double _dockDragStartWidth;
    private bool _gridSnap;
    private bool _maintainAspect;
    private const double AdornerStrokeThickness = 1.5;
    /// <summary>
    /// Elements take their list index as ZIndex, so these large values keep overlay furniture and
    /// handles above every element, and handles above furniture.
    /// </summary>
    private const int OverlayFurnitureZIndex = 500000;
    private const int OverlayHandleZIndex = 500001;
    private bool _dragging;
    private Point _dragLast;
    private bool _dragMoved;
    private List<(EditorElement, MainWindow.Geom)>? _dragBefore;
    private bool _marqueeActive;
    private bool _marqueeAddsToSelection;
    private Point _marqueeStart;
    private Rectangle? _marquee;
    private bool _suppressPropertyPanel;
    private const VirtualKey LeftBracketKey = (VirtualKey)219;
    private const VirtualKey RightBracketKey = (VirtualKey)221;
    private NumberBox? _xBox;
    private NumberBox? _yBox;
    private NumberBox? _wBox;
    private NumberBox? _hBox;
    private TextBox? _nameBox;
    private bool _extractModeActive;
    private ExtractedKind _extractKind;
    private PendingExtract _pendingExtract;
    private const double OutlineStrokePixels = 1.5;
    private const long OutlineDoubleTapHoldMilliseconds = 1000;
    private Polyline? _outlinePath;
    private Line? _outlineBand;
    private Ellipse? _outlineStart;
    private LayoutElement? _formatClipboard;
    private const string GlassWholeCabinet = "Whole cabinet (default)";
    private const int GridMajorEvery = 4;
    private const int MinGroupSize = 2;
    private const double GuideThreshold = 6;
    private int _activeGuideCount;
    private bool _snapToGuides;
    private bool _guideMetX;
    private bool _guideMetY;
    private (string, int)? _draggingLamp;
    private const int SpotPressZIndex = 499998;
    private const int SpotDrawnZIndex = 499999;
    private const int SpotHandleZIndex = 500002;
    private string? _spotAdornersLamp;
    private CursorHandle? _spotRadiusGrip;
    private CursorHandle? _spotFeatherGrip;
    private LinePreview _previewTarget;
    private string? _lampLineOwner;
    private int _selectedLampLine;
    private bool _previewAllLampLines;
    private bool _spotDragging;
    private bool _spotDragMoved;
    private EditorElement? _spotDragVm;
    private int _spotDragLine;
    private LampSpotPart _spotDragPart;
    private LampSpot _spotDragStart;
    private LampSpot _spotDragNow;
    private LampSpotShape _spotDragShape;
    private ElementBounds _spotDragBox;
    private Point _spotDragPress;
    private const double LitMaskPreviewSize = 200;
    private int? _focusBoard;
    private bool _suppressMachineFilter;
    private const int MaximumMixLines = 4;
    private TextBlock? _photoAnchorText;
    private const double HandleSize = 11;
    private const double HandleHitSize = 21;
    private const double MinElementSize = 8;
    private bool _resizing;
    private MainWindow.Handle _resizeHandle;
    private Point _resizeStartPointer;
    private ElementBounds _resizeStartBox;
    private const string DrawnSkinId = "drawn";
    private const string DrawnSkinName = "Classic";
    private bool _suppressSkinSelector;
    internal const string SkinArgument = "--skin";
    private Func<LayoutElement>? _draggingToolboxFactory;
    private bool _syncingZoom;

    #region Menu handlers

    /// <summary>Refresh which Arrange menu items are usable for the current selection and mode.</summary>
    internal void UpdateArrangeMenuState()
    {
        var n = _selected.Count;
        var hasSelection = _editMode && n >= 1;
        MenuBringToFront.IsEnabled = hasSelection;
        MenuBringForward.IsEnabled = hasSelection;
        MenuSendBackward.IsEnabled = hasSelection;
        MenuSendToBack.IsEnabled = hasSelection;

        // Align needs two elements to line up against each other. Distribute keeps the first and
        // last fixed, so fewer than three leaves nothing to place.
        MenuAlign.IsEnabled = _editMode && n >= MinAlignSelection;
        MenuDistribute.IsEnabled = _editMode && n >= MinDistributeSelection;
        _host.MenuMergeLamps.IsEnabled = _editMode && CanMergeSelection();
        _host.MenuSplitLamp.IsEnabled = _editMode && CanSplitSelection();
        _host.MenuMakeChaser.IsEnabled = _editMode && CanMakeChaserFromSelection();
        _host.MenuStopChasing.IsEnabled = _editMode && CanStopChasingSelection();
    }

    /// <summary>Merge the selected lamps into one, when the selection allows it.</summary>
    internal async void OnMenuArrangeMergeLamps(object sender, RoutedEventArgs e)
    {
        // The menu state is refreshed after the attempt whether or not the action ran.
        if (CanMergeSelection()) await MergeSelectedLampsAsync();
        RefreshClipboardMenuState();
    }

    /// <summary>Split the selected merged lamp back into separate lamps, when the selection allows it.</summary>
    internal async void OnMenuArrangeSplitLamp(object sender, RoutedEventArgs e)
    {
        if (CanSplitSelection()) await SplitSelectedLampAsync();
        RefreshClipboardMenuState();
    }

    /// <summary>Put the selected lamps on a chaser, <see cref="Sellaren.Layout.Editing.LampChase"/>.</summary>
    internal void OnMenuArrangeMakeChaser(object sender, RoutedEventArgs e)
    {
        if (CanMakeChaserFromSelection()) MakeChaserFromSelection();
        RefreshClipboardMenuState();
    }

    /// <summary>Take the selected lamps off their chaser.</summary>
    internal void OnMenuArrangeStopChasing(object sender, RoutedEventArgs e)
    {
        if (CanStopChasingSelection()) StopChasingSelection();
        RefreshClipboardMenuState();
    }

    // ------------------------------------------------------------------
    // Arrange: passes over the selection only.
    // ------------------------------------------------------------------

    internal void OnMenuArrangeBringToFront(object sender, RoutedEventArgs e) => RestackSelection(toFront: true);
    internal void OnMenuArrangeSendToBack(object sender, RoutedEventArgs e) => RestackSelection(toFront: false);
    internal void OnMenuArrangeBringForward(object sender, RoutedEventArgs e) => RestackSelectionByOne(forward: true);
    internal void OnMenuArrangeSendBackward(object sender, RoutedEventArgs e) => RestackSelectionByOne(forward: false);

    /// <summary>Move the whole selection to the top (<paramref name="toFront"/>) or the bottom of the stack,
    /// keeping the paint order within it; undoable as one step.</summary>
    internal void RestackSelection(bool toFront)
    {
        if (!_editMode || _selected.Count == 0) return;
        var before = _editorElements.ToList();
        var after = StackOrder.ToEnd<EditorElement>(before, _selected, toFront);
        // An order the move leaves unchanged (the selection already at that end) records no undo
        // step.
        if (after.SequenceEqual(before)) return;
        ReorderElements(after);
        PushAction(new ZOrderAction(this, before, after));
    }

    /// <summary>Move the selection one step up (<paramref name="forward"/>) or down the stack; undoable as
    /// one step.</summary>
    internal void RestackSelectionByOne(bool forward)
    {
        if (!_editMode || _selected.Count == 0) return;
        var before = _editorElements.ToList();
        // ByOne gets a set copy of the selection, while ToEnd gets the selection as it stands.
        var after = StackOrder.ByOne<EditorElement>(before, new HashSet<EditorElement>(_selected), forward);
        if (after.SequenceEqual(before)) return;
        ReorderElements(after);
        PushAction(new ZOrderAction(this, before, after));
    }

    /// <summary>Capture the element order a Layers drag starts from, so that the drag can be undone as one
    /// step with the same <see cref="ZOrderAction"/> the Arrange menu records.</summary>
    internal void OnLayersDragStarting(object sender, DragItemsStartingEventArgs e)
    {
        _layersDragBefore = _editorElements.ToList();
    }

    internal void OnLayersDragCompleted(ListViewBase sender, DragItemsCompletedEventArgs e)
    {
        // Taken and cleared first, so a completed event without a matching start does nothing, and
        // a later drag cannot reuse a stale order.
        var before = _layersDragBefore;
        _layersDragBefore = null;
        if (before is null) return;
        var after = _editorElements.ToList();
        if (after.SequenceEqual(before)) return;           // a drag that ends where it began is not a change
        ReorderElements(after);                            // the tiles are already in the right order; this
        PushAction(new ZOrderAction(this, before, after)); // just applies it to the canvas and the layer cache
    }

    /// <summary>
    /// Re-stack <see cref="_editorElements"/> into <paramref name="order"/> (back to front) and the matching
    /// canvas ZIndex of each control and selection adorner. Only the order of the existing elements changes.
    /// </summary>
    internal void ReorderElements(IReadOnlyList<EditorElement> order)
    {
        // Each element of order is moved into its target slot in turn. Slots before target are
        // already settled, so each Move only shifts unsettled elements. An element of order that
        // is not in the list is skipped.
        for (var target = 0; target < order.Count; target++)
        {
            var current = _editorElements.IndexOf(order[target]);
            if (current >= 0 && current != target) _editorElements.Move(current, target);
        }
        // ZIndex equals the list position, so index 0 paints at the back. A selection adorner gets
        // the same ZIndex as its control.
        for (var z = 0; z < _editorElements.Count; z++)
        {
            var id = _editorElements[z].Id;
            if (_controlById.TryGetValue(id, out var view))
                Canvas.SetZIndex(view, z);
            if (_adornerById.TryGetValue(id, out var highlight))
                Canvas.SetZIndex(highlight, z);
        }
    }

    /// <summary>Reposition every selected element without changing any size, undoable as one step.</summary>
    internal void OnMenuArrangeAlignLeft(object sender, RoutedEventArgs e) => Align(MainWindow.AlignEdge.Left);
    internal void OnMenuArrangeAlignCentre(object sender, RoutedEventArgs e) => Align(MainWindow.AlignEdge.CentreX);
    internal void OnMenuArrangeAlignRight(object sender, RoutedEventArgs e) => Align(MainWindow.AlignEdge.Right);
    internal void OnMenuArrangeAlignTop(object sender, RoutedEventArgs e) => Align(MainWindow.AlignEdge.Top);
    internal void OnMenuArrangeAlignMiddle(object sender, RoutedEventArgs e) => Align(MainWindow.AlignEdge.CentreY);
    internal void OnMenuArrangeAlignBottom(object sender, RoutedEventArgs e) => Align(MainWindow.AlignEdge.Bottom);

    /// <summary>Positional align only: every selected element is brought to the one chosen edge, no size is changed.</summary>
    internal void Align(MainWindow.AlignEdge edge)
    {
        if (!_editMode || _selected.Count < MinAlignSelection) return;
        // The bounds are taken before any element moves, so every element aligns to the same
        // original edge. Centre example: minX 10 and maxX 110 give cx 60, and an element 20 wide
        // gets X 50.
        var minX = _selected.Min(vm => vm.X);
        var maxX = _selected.Max(vm => vm.X + vm.Width);
        var minY = _selected.Min(vm => vm.Y);
        var maxY = _selected.Max(vm => vm.Y + vm.Height);
        var cx = (minX + maxX) / 2;
        var cy = (minY + maxY) / 2;

        // PushGeometryChange turns these pre-move geometries into one undo step.
        var before = _selected.Select(vm => (vm, Capture(vm))).ToList();
        foreach (var vm in _selected)
        {
            switch (edge)
            {
                case MainWindow.AlignEdge.Left: vm.X = minX; break;
                case MainWindow.AlignEdge.CentreX: vm.X = cx - vm.Width / 2; break;
                case MainWindow.AlignEdge.Right: vm.X = maxX - vm.Width; break;
                case MainWindow.AlignEdge.Top: vm.Y = minY; break;
                case MainWindow.AlignEdge.CentreY: vm.Y = cy - vm.Height / 2; break;
                case MainWindow.AlignEdge.Bottom: vm.Y = maxY - vm.Height; break;
            }
        }
        PushGeometryChange(before);
        UpdateHandles();
    }

    internal void OnMenuArrangeDistributeHorizontally(object sender, RoutedEventArgs e) => Distribute(horizontal: true);
    internal void OnMenuArrangeDistributeVertically(object sender, RoutedEventArgs e) => Distribute(horizontal: false);

    /// <summary>
    /// Even gaps between three or more selected elements, undoable as one step: the first and last keep their
    /// positions and every element in between is placed so the space between each consecutive pair is equal.
    /// </summary>
    internal void Distribute(bool horizontal)
    {
        if (!_editMode || _selected.Count < MinDistributeSelection) return;
        // Ordered by start position, not selection order. OrderBy is stable, so elements that
        // start at the same place keep their selection order.
        var ordered = (horizontal ? _selected.OrderBy(vm => vm.X) : _selected.OrderBy(vm => vm.Y)).ToList();
        double Start(EditorElement vm) => horizontal ? vm.X : vm.Y;
        double Size(EditorElement vm) => horizontal ? vm.Width : vm.Height;
        var first = Start(ordered[0]);
        var last = ordered[^1];
        var lastEnd = horizontal ? last.X + last.Width : last.Y + last.Height;
        var totalSize = ordered.Sum(Size);
        // The free span is shared over Count - 1 gaps. Example: first starts at 0, last ends at
        // 300, three sizes of 50 give (300 - 0 - 150) / 2 = 75, so the starts are 0, 125 and 250.
        // The gap is negative when the sizes add up to more than the span, and the elements then
        // overlap by equal amounts. Count is at least 3 here, so the divisor is never zero.
        var gap = (lastEnd - first - totalSize) / (ordered.Count - 1);

        // Captured before the loop moves anything, so undo restores the original positions.
        var before = _selected.Select(vm => (vm, Capture(vm))).ToList();
        var at = first;
        foreach (var vm in ordered)
        {
            if (horizontal) vm.X = at; else vm.Y = at;
            at += Size(vm) + gap;
        }
        PushGeometryChange(before);
        UpdateHandles();
    }

    /// <summary>Record the window's aspect ratio as a resize begins.</summary>
    internal void CaptureResizeAspect()
    {
        var size = AppWindow.Size;
        if (size.Width > 0 && size.Height > 0) _resizeAspect = (double)size.Width / size.Height;
    }

    /// <summary>
    /// Trim a sizing rectangle so the window keeps the recorded aspect ratio, while the "Keep aspect ratio"
    /// option is on. Returns whether the rectangle was changed.
    /// </summary>
    internal bool ConstrainResizeToAspect(UIntPtr wParam, IntPtr lParam)
    {
        // With the option off, no ratio recorded yet, or no rectangle, the system uses the
        // proposed rectangle as it is.
        if (!_settings.KeepAspectRatio || _resizeAspect <= 0 || lParam == IntPtr.Zero) return false;
        // For WM_SIZING, lParam points at the proposed window rectangle and wParam names the edge
        // or corner being dragged. Writing the rectangle back to the same memory is what changes
        // the size the window takes.
        var rect = Marshal.PtrToStructure<NativeRect>(lParam);
        var width = rect.Right - rect.Left;
        var height = rect.Bottom - rect.Top;
        var edge = (int)wParam.ToUInt32();
        switch (edge)
        {
            case WMSZ_LEFT:
            case WMSZ_RIGHT:                         // width leads: stretch height to match
                // Rounding to whole pixels means the kept ratio can be off by less than one pixel
                // of height.
                height = (int)Math.Round(width / _resizeAspect);
                rect.Bottom = rect.Top + height;     // keep top
                break;
            case WMSZ_TOP:
            case WMSZ_BOTTOM:                        // height leads: stretch width to match
                // For example, aspect 1.6 and height 500 give width 800.
                width = (int)Math.Round(height * _resizeAspect);
                rect.Right = rect.Left + width;      // keep left
                break;
            // The corner case lets the width decide and derives the height, e.g. aspect 1.6 with
            // width 1280 gives height 800. For the two top corners the bottom edge stays where it
            // was, so the top edge follows the pointer. For the bottom corners the top stays.
            default:                                 // a corner: preserve width, adjust height to match
                height = (int)Math.Round(width / _resizeAspect);
                if (edge == WMSZ_TOPLEFT || edge == WMSZ_TOPRIGHT)
                    rect.Top = rect.Bottom - height; // keep bottom
                else
                    rect.Bottom = rect.Top + height; // keep top
                break;
        }
        Marshal.StructureToPtr(rect, lParam, false);
        // Past the guard the rectangle is always rewritten, so this is true even when the rounded
        // size equals the proposed one.
        return true;
    }

    // ------------------------------------------------------------------
    // Autosave
    // ------------------------------------------------------------------

    /// <summary>The autosave sidecar path for a layout file.</summary>
    private string? SidecarPath(string? mainPath) => LegacyLayoutPaths.SidecarPath(mainPath, LayoutsFolder(), SellarenStorage.DataDirectory);

    /// <summary>A UTC time as a local stamp such as "14th July 2025 at 12:37".</summary>
    private static string FormatLocalStamp(DateTime utc)
    {
        var local = utc.ToLocalTime();
        var day = local.Day;
        // Days 11, 12 and 13 take "th" even though they end in 1, 2 or 3: the 11th, 12th and 13th,
        // but the 21st, 22nd and 23rd.
        var suffix = (day % 100) is 11 or 12 or 13 ? "th" : (day % 10) switch { 1 => "st", 2 => "nd", 3 => "rd", _ => "th" };
        // The suffix is quoted inside the format so its letters are not read as format specifiers
        // ('t' and 'h' both are). The invariant culture gives English month names whatever the
        // user's locale.
        return local.ToString("d'" + suffix + "' MMMM yyyy 'at' HH:mm", CultureInfo.InvariantCulture);
    }

    /// <summary>Start the repeating tick that writes the autosave sidecar every 30 seconds.</summary>
    internal void StartAutosaveTimer()
    {
        // A DispatcherQueue timer ticks on the UI thread, so the tick reads the document on the
        // same thread that edits it.
        _autosaveTimer = DispatcherQueue.CreateTimer();
        _autosaveTimer.Interval = TimeSpan.FromSeconds(30);
        _autosaveTimer.IsRepeating = true;
        _autosaveTimer.Tick += OnAutosaveTick;
        _autosaveTimer.Start();
    }

    /// <summary>
    /// Rebuild the current in-memory edit and write it to the autosave sidecar, but only when an edit has
    /// landed since the last write and a file is open that the sidecar is next to.
    /// </summary>
    private void OnAutosaveTick(DispatcherQueueTimer sender, object args)
    {
        // Nothing is written until an edit lands, and nothing without an open file, since the
        // sidecar path derives from it.
        if (!_autosaveDirty || _currentFilePath is null) return;
        var sidecar = SidecarPath(_currentFilePath);
        if (sidecar is null) return;
        try
        {
            // Built from the in-memory edit, not the file on disk, so the sidecar holds the edits
            // not yet saved.
            var built = LayoutBundle.Rebuild(BuildCurrentManifest(), _document.Assets, _document.Roms,
                _document.ProfileJson, _document.VariantProfiles, _document.OtherEntries, null);
            // The sidecar's folder may not exist yet.
            Directory.CreateDirectory(Path.GetDirectoryName(sidecar)!);
            LayoutBundleWriter.WriteFile(built, sidecar);
            // Cleared only after a successful write, so a failed attempt leaves the flag set and
            // the next tick writes again.
            _autosaveDirty = false;
        }
        catch
        {
            // An autosave failure must not disrupt editing: drop this attempt and retry on the next tick.
        }
    }

    /// <summary>Delete the autosave sidecar of the open layout, if there is one.</summary>
    internal void DeleteAutosaveSidecar()
    {
        var sidecar = SidecarPath(_currentFilePath);
        if (sidecar is null) return;
        try
        {
            if (File.Exists(sidecar)) File.Delete(sidecar);
        }
        catch
        {
            // Best effort: leaving a stale sidecar only costs a spurious recovery prompt later.
        }
    }

    /// <summary>
    /// Register the one-shot check for a leftover autosave, run once the root grid has loaded so the prompt
    /// has somewhere to show. The handler unsubscribes on its first run.
    /// </summary>
    internal void RegisterRecoveryCheck()
    {
        RootGrid.Loaded += OnRootGridLoadedForRecovery;
    }

    /// <summary>
    /// Look for a leftover sidecar. A sidecar newer than the main layout file is offered for restoring; an
    /// older one is stale and is deleted without asking.
    /// </summary>
    private async void OnRootGridLoadedForRecovery(object sender, RoutedEventArgs e)
    {
        RootGrid.Loaded -= OnRootGridLoadedForRecovery;    // once: do not prompt twice
        // Stops a second registration from running the check again.
        if (_recoveryCheckDone) return;
        _recoveryCheckDone = true;
        var sidecar = SidecarPath(_currentFilePath);
        if (sidecar is null || !File.Exists(sidecar)) return;
        // With no saved main file there is nothing to compare against, and the sidecar is kept
        // rather than deleted.
        if (_currentFilePath is null || !File.Exists(_currentFilePath)) return;
        var sidecarTime = File.GetLastWriteTimeUtc(sidecar);
        var layoutTime = File.GetLastWriteTimeUtc(_currentFilePath);
        // Equal times count as stale: only a sidecar strictly newer than the saved file is
        // offered.
        if (sidecarTime <= layoutTime)
        {
            DeleteAutosaveSidecar();
            return;
        }
        var fileName = Path.GetFileName(_currentFilePath);
        var dialog = new ContentDialog
        {
            Title = "Restore unsaved layout edits?",
            Content = $"SELLAREN found an autosaved copy of the cabinet layout \"{fileName}\" that is newer than the saved file. This is the " +
                      $"layout design (button positions, lamps, images, shortcuts) - not the game's credit, reels or RAM, which are unaffected.\n\n" +
                      $"Saved layout on disk:  {FormatLocalStamp(layoutTime)}\nUnsaved autosave:      {FormatLocalStamp(sidecarTime)}\n\n" +
                      "Restore the autosave to recover the newer edits, or discard it to keep the saved version.",
            PrimaryButtonText = "Restore autosave",
            SecondaryButtonText = "Discard, keep saved",
            DefaultButton = ContentDialogButton.Primary,
            XamlRoot = RootGrid.XamlRoot,
        };
        var result = await ShowDialogAsync(dialog);
        if (result == ContentDialogResult.Primary)
        {
            try
            {
                RestoreFromSidecar(sidecar);
                StatusText.Text = "Layout restored from autosave.";
            }
            catch (Exception ex)
            {
                StatusText.Text = "Autosave restore failed: " + ex.Message;
                // A sidecar that fails to restore is removed, so the same failing prompt does not
                // come back on every reopen.
                DeleteAutosaveSidecar();
            }
        }
        else
        {
            // Any answer other than Restore, including closing the dialog, discards the autosave.
            DeleteAutosaveSidecar();
            StatusText.Text = "Autosave discarded.";
        }
        FocusKeySink();                                        // ContentDialog drops key focus
    }

    private void RestoreFromSidecar(string sidecarPath)
    {
        // Read and loaded before any editor state is reset, so a sidecar that cannot be read
        // throws while the current document is still intact.
        var restored = LayoutBundleReader.ReadFile(sidecarPath);
        var cacheDirectory = Path.Combine(SellarenStorage.DataDirectory, "layout-cache", restored.Manifest.Id);
        _document = LayoutDocument.Load(restored, _document.Catalogue, cacheDirectory);
        ClearSelection();
        ResetCabinet();
        // The undo history refers to elements of the replaced document, so it cannot carry over.
        _history.Clear();
        _baselineManifest = _document.Manifest;
        InitialiseSkinState(_baselineManifest);
        BuildCabinetFrom(ActiveSkinManifest(), true);
        // The restored edits exist only in memory, so the layout is marked unsaved. The sidecar is
        // written again at once from the restored document, so the edits stay on disk.
        _dirty = true;
        _autosaveDirty = false;
        UpdateTitle();
        UpdatePropertyPanel();
        DeleteAutosaveSidecar();
        _autosaveDirty = true;
        OnAutosaveTick(_autosaveTimer!, EventArgs.Empty);
    }

    #endregion // Menu handlers

    /// <summary>
    /// A lamp row and a colour row for each blend line of a lamp, then a button that adds another line.
    /// </summary>
    private void AddBlendLineRows(EditorElement vm, LampElement lamp)
    {
        var blend = lamp.Blend ?? Array.Empty<LampBlend>();
        for (var index = 0; index < blend.Count; index++)
        {
            // A copy for each pass, because lambdas capturing the for variable itself would all
            // see its final value.
            var lineAt = index;
            _host.AddLampBindingRow(vm, $"Blend line {lineAt + 2} lamp", blend[lineAt].Lamp,
                selection => SetBlendLampFromPanel(vm, lineAt + 1, selection));
            // A blank entry is stored as null, which the label describes as using the On colour.
            AddColourEditor($"Blend line {lineAt + 2} colour (blank for the On colour)", blend[lineAt].LitColour,
                value => SetBlendColorFromPanel(vm, lineAt, value.Length == 0 ? null : value));
        }

        var addLine = new Button { Content = "Add blend line", HorizontalAlignment = HorizontalAlignment.Stretch };
        ToolTipService.SetToolTip(addLine, "Another lamp behind the same lens, with the colour it adds: an RGB LED is three lines (red, green and blue, the lamp above being the first), and the lens shows the mix of the lines that are lit. Pick (none) on a line to remove it.");
        addLine.Click += (_, _) => AddBlendLineFromPanel(vm);
        PropertyHost.Children.Add(addLine);
    }

    #region Lamp chases

    /// <summary>Two or more selected elements, all of them lamps, that
    /// <see cref="Sellaren.Layout.Editing.LampChase.WhyNot"/> has no objection to.</summary>
    internal bool CanMakeChaserFromSelection()
    {
        if (!_editMode || _selected.Count < 2) return false;
        var lamps = _selected.Select(vm => vm.Source).OfType<LampElement>().ToList();
        // Equal counts mean every selected element is a lamp. A mixed selection fails even if it
        // holds enough lamps.
        return lamps.Count == _selected.Count && LampChase.WhyNot(lamps) is null;
    }

    /// <summary>Whether the selection holds a lamp on a chaser.</summary>
    internal bool CanStopChasingSelection() =>
        _editMode && _selected.Any(vm => ((vm.Source as LampElement)?.Chaser) is not null);

    /// <summary>Number the selected lamps in paint order and put the chaser on, reporting the result (or why
    /// not) on the status line.</summary>
    internal void MakeChaserFromSelection()
    {
        // The checks of CanMakeChaserFromSelection are repeated here so the status line can say
        // which one failed.
        if (!_editMode) { StatusText.Text = "Enter Edit Mode to make a chaser."; return; }
        // Paint order, not click order, decides each lamp's number in the chase.
        var selected = SelectedInPaintOrder();
        var lamps = selected.Select(vm => vm.Source).OfType<LampElement>().ToList();
        if (lamps.Count != selected.Count) { StatusText.Text = "Select only lamps to make a chaser."; return; }
        var reason = LampChase.WhyNot(lamps);
        if (reason is not null) { StatusText.Text = reason; return; }
        var after = LampChase.Assign(lamps, _lastChaserSteps, _lastChaserStepMilliseconds);
        CommitLamps(selected, after);
        StatusText.Text = $"Put {lamps.Count} lamps on a chaser: {after[0].Chaser!.Steps} counts of {after[0].Chaser!.StepMilliseconds:0} ms, in the order they were placed. " +
                          "Their bindings are cleared; a chaser bulb is not wired to the machine.";
    }

    #endregion
}
