/*
 * Supplies property-panel editors for a prize card's rows and for a font family, resizable side
 * docks, and the mouse editing surface of the layout designer. RegisterEditable wraps each layout
 * element in an EditorElement and lays a transparent adorner rectangle over its artwork on
 * EditOverlay; pointer handlers on those adorners and on the overlay drive selection, dragging and
 * marquee selection. The selection lives in _selected, with the last entry as Primary;
 * OnSelectionChanged pushes it to adorner strokes, the Layers list, the property panel and the
 * handles. Property changes on an EditorElement flow back through OnEditorElementChanged, which
 * repositions artwork and adorner and marks the layout dirty. Controls, adorners and reel views
 * are looked up by element Id in shared dictionaries, and _suppressPropertyPanel stops editor
 * handlers from committing while it is set.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Sellaren.Layout;
using Sellaren.Layout.Editing;
using WinRect = global::Windows.Foundation.Rect;

namespace Sellaren.WinUI;

internal sealed partial class LayoutDesigner
{
    /// <summary>Adds the one-row-per-line editor for a prize card's award table. The text is applied only
    /// when focus leaves the box, so a half-typed row is not committed per keystroke.</summary>
    private void AddPrizeRowsEditor(EditorElement vm, Sellaren.Layout.PrizeCardElement card)
    {
        // original holds the last applied text, so LostFocus skips a commit when focus leaves
        // without an edit, and is updated after each commit so the same text is never applied
        // twice.
        var original = Sellaren.Layout.Editing.PrizeCardText.Format(card.Rows);
        var box = new TextBox
        {
            Header = "Rows, best first (symbols, then | award)",
            Text = original,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.NoWrap,
            MinHeight = 90,
        };
        box.LostFocus += (_, _) =>
        {
            if (_suppressPropertyPanel || box.Text == original) return;
            original = box.Text;
            // The whole box is parsed back into rows, and CommitIf gets a with-expression that
            // replaces only Rows on a copy of the prize card record.
            CommitIf<Sellaren.Layout.PrizeCardElement>(vm, s => s with { Rows = Sellaren.Layout.Editing.PrizeCardText.Parse(box.Text) });
        };
        ToolTipService.SetToolTip(box,
            "One row per line: the symbols' names separated by commas, then a bar and the "
            + "printed award, for example: CHERRY, CHERRY, CHERRY | £5");
        PropertyHost.Children.Add(box);
    }

    private void AddFontFamilyEditor(string value, Action<string> commit)
    {
        // "(default)" is always the first item and represents an unset family, matching a null or
        // empty value.
        var items = new List<string> { "(default)" };
        items.AddRange(InstalledFontFamilies.Names);
        // Example: a saved value "Foo" that is not installed makes the list ["(default)", "Foo",
        // installed names...]; without this insert, First below would find no match and throw.
        if (!string.IsNullOrEmpty(value) && !items.Contains(value, StringComparer.OrdinalIgnoreCase))
            items.Insert(1, value);   // keep a saved family that is not in the installed list
        var combo = new ComboBox { Header = "Font family", ItemsSource = items, IsEditable = true, HorizontalAlignment = HorizontalAlignment.Stretch };
        // The case-insensitive match selects the list's own spelling of the saved name.
        combo.SelectedItem = string.IsNullOrEmpty(value) ? "(default)" : items.First(i => i.Equals(value, StringComparison.OrdinalIgnoreCase));
        // last is shared by all three handlers, so a selection change followed by a focus loss
        // with the same name commits only once.
        var last = NullIfEmpty(value);
        combo.SelectionChanged += (_, _) =>
        {
            if (_suppressPropertyPanel) return;
            // A null SelectedItem is treated as the default entry.
            var next = FontFamilyFromSelection(combo.SelectedItem as string ?? "(default)", true);
            if (next == last) return;
            last = next;
            commit(next);
        };
        // The combo is editable; a typed name is committed on Enter or focus loss, not per keystroke.
        combo.TextSubmitted += (_, _) =>
        {
            if (_suppressPropertyPanel) return;
            // Unlike the other two handlers, typed text is only passed through NullIfEmpty here,
            // not FontFamilyFromSelection.
            var next = NullIfEmpty(combo.Text);
            if (next == last) return;
            last = next;
            commit(next);
        };
        combo.LostFocus += (_, _) =>
        {
            if (_suppressPropertyPanel) return;
            // Reading combo.Text rather than SelectedItem means a name that was typed but never
            // submitted is still committed when focus leaves.
            var next = FontFamilyFromSelection(combo.Text, false);
            if (next == last) return;
            last = next;
            commit(next);
        };
        ToolTipService.SetToolTip(combo, "Font family");
        PropertyHost.Children.Add(combo);
    }

    /// <summary>Is keyboard focus inside <paramref name="control"/>?</summary>
    private static bool FocusIsWithin(FrameworkElement control)
    {
        // GetFocusedElement needs a XamlRoot; a control that is not in a live tree has none, so it
        // is reported as not holding focus.
        var focused = control.XamlRoot is not null
            ? Microsoft.UI.Xaml.Input.FocusManager.GetFocusedElement(control.XamlRoot) as DependencyObject
            : null;
        // Walks from the focused element up through its visual parents; the result is true when
        // the control itself or any of its descendants has focus.
        for (var d = focused; d is not null; d = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(d))
            if (ReferenceEquals(d, control)) return true;
        return false;
    }

    // ------------------------------------------------------------------ dockable side panels

    /// <summary>Wires the two splitter strips and applies the persisted widths.</summary>
    internal void RegisterDockSplitters()
    {
        // Both strips share the move and release handlers; only the press handler is told which
        // side it belongs to.
        WireSplitter(LeftDockSplitter, isLeft: true);
        WireSplitter(RightDockSplitter, isLeft: false);
        // A stored width of 0 or less counts as unsaved and leaves the XAML width in place; saved
        // widths are clamped to [MinDockWidth, MaxDockWidth].
        if (_settings.LeftDockWidth > 0)
            LeftDockPanel.Width = Math.Clamp(_settings.LeftDockWidth, MinDockWidth, MaxDockWidth);
        if (_settings.RightDockWidth > 0)
            RightDockPanel.Width = Math.Clamp(_settings.RightDockWidth, MinDockWidth, MaxDockWidth);
    }

    private void WireSplitter(UIElement splitter, bool isLeft)
    {
        // The press lambda captures isLeft; OnDockSplitterPressed copies it into _dockDragIsLeft
        // for the shared move handler.
        splitter.PointerPressed += (s, e) => OnDockSplitterPressed(isLeft, (UIElement)s, e);
        splitter.PointerMoved += OnDockSplitterMoved;
        splitter.PointerReleased += OnDockSplitterReleased;
        // Losing capture ends the drag exactly like a release, so the widths are still saved and
        // _draggingDock is cleared.
        splitter.PointerCaptureLost += OnDockSplitterReleased;
    }

    private void OnDockSplitterPressed(bool isLeft, UIElement splitter, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        _draggingDock = isLeft ? LeftDockPanel : RightDockPanel;
        _dockDragIsLeft = isLeft;
        // Start and move positions are both read relative to RootGrid, so their difference is a
        // consistent horizontal drag distance.
        _dockDragStartX = e.GetCurrentPoint(RootGrid).Position.X;
        var width = _draggingDock.Width;   // may be NaN (auto) — fall back to ActualWidth
        _dockDragStartWidth = double.IsNaN(width) ? _draggingDock.ActualWidth : width;
        // Capture keeps move and release events arriving at the thin strip after the pointer
        // leaves it.
        splitter.CapturePointer(e.Pointer);
        e.Handled = true;
    }

    private void OnDockSplitterMoved(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        if (_draggingDock is null) return;
        var deltaX = e.GetCurrentPoint(RootGrid).Position.X - _dockDragStartX;
        // The left dock's splitter is its RIGHT edge: dragging right widens it.
        var width = _dockDragIsLeft ? _dockDragStartWidth + deltaX : _dockDragStartWidth - deltaX;
        _draggingDock.Width = Math.Clamp(width, MinDockWidth, MaxDockWidth);
        e.Handled = true;
    }

    private void OnDockSplitterReleased(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        if (_draggingDock is null) return;
        if (sender is UIElement splitter) splitter.ReleasePointerCapture(e.Pointer);
        // Both docks' widths are stored, whichever one was dragged.
        _settings.LeftDockWidth = (int)Math.Round(LeftDockPanel.Width);
        _settings.RightDockWidth = (int)Math.Round(RightDockPanel.Width);
        SaveSettings();
        // Once this is null, the move and release handlers return at once.
        _draggingDock = null;
        e.Handled = true;
    }

    // ------------------------------------------------------------------ selection

    private double EditorChromeScale => EditorChrome.Scale(ActiveView.PixelsPerDesignUnit, ActiveView.UserZoom);

    /// <summary>
    /// Wraps the element in an EditorElement, records its artwork control and builds its adorner.
    /// The pending updaters and reel view are consumed and reset on every call, so anything staged
    /// before a call attaches only to the next registered element.
    /// </summary>
    internal EditorElement RegisterEditable(LayoutElement element, FrameworkElement control)
    {
        var vm = new EditorElement(element);
        _editorElements.Add(vm);
        _controlById[vm.Id] = control;
        if (_pendingUpdaters is not null) _updatersById[vm.Id] = _pendingUpdaters;
        if (_pendingReelView is not null && element is ReelElement re)
            _reelViewById[vm.Id] = (_pendingReelView, re.ReelIndex);
        _pendingUpdaters = null;
        _pendingReelView = null;

        // The Transparent fill keeps the whole rectangle hit-testable; the stroke stays
        // transparent until the element is selected.
        var adorner = new Rectangle
        {
            Width = vm.Width, Height = vm.Height,
            Fill = Transparent, Stroke = Transparent, StrokeThickness = 1.5 * EditorChromeScale, Tag = vm.Id,
        };
        Canvas.SetLeft(adorner, vm.X);
        Canvas.SetTop(adorner, vm.Y);
        // Above every element's chrome, below overlay furniture (marquee / outline).
        Canvas.SetZIndex(adorner, _editorElements.Count - 1);
        adorner.PointerPressed += OnAdornerPressed;
        adorner.PointerMoved += OnAdornerMoved;
        adorner.PointerReleased += OnAdornerReleased;
        adorner.PointerCaptureLost += OnAdornerReleased;
        adorner.RightTapped += OnAdornerRightTapped;
        EditOverlay.Children.Add(adorner);
        _adornerById[vm.Id] = adorner;
        UpdateLampToolTip(vm);
        ApplyFocus(vm);
        // Grid lines are drawn lazily: only when snapping is on and none exist yet.
        if (_gridSnap && _gridLines.Count == 0) DrawGrid();

        // From here on, geometry and flag changes on the view model are handled by
        // OnEditorElementChanged.
        vm.PropertyChanged += OnEditorElementChanged;
        return vm;
    }

    /// <summary>
    /// Update the adorner's stored tool-tip so a newly created lamp reports its index from the moment it lands.
    /// </summary>
    private void UpdateLampToolTip(EditorElement vm)
    {
        if (!_adornerById.TryGetValue(vm.Id, out var adorner)) return;
        // A non-lamp element gets a null tool-tip, which clears any earlier one.
        ToolTipService.SetToolTip(adorner, vm.Source is LampElement lamp ? LampToolTip.For(lamp) : null);
    }

    internal void InitialiseEditTools()
    {
        EditOverlay.PointerPressed += OnOverlayPressed;
        EditOverlay.PointerMoved += OnOverlayMoved;
        EditOverlay.PointerReleased += OnOverlayReleased;
        EditOverlay.PointerCaptureLost += OnOverlayReleased;
        EditOverlay.RightTapped += OnOverlayRightTapped;
        LayersList.ItemsSource = _editorElements;   // ObservableCollection: auto-updates with the Add
        LayersList.SelectionChanged += OnLayersSelectionChanged;
        CreateHandles();
        CreatePlayGrip();
        PopulateToolbox();
        InitialiseToolboxDrag();
        RegisterEditAccelerators();
        RegisterOutlineAccelerators();
        RegisterUndoAccelerators();
        RegisterClipboardAccelerators();
        RegisterFileAccelerators();
        RegisterGroupingAccelerators();
        // Runs after all wiring so the panel starts out matching the current selection.
        UpdatePropertyPanel();
    }

    /// <summary>The last-selected element (the last is primary).</summary>
    internal EditorElement? Primary => _selected.Count == 0 ? null : _selected[^1];

    /// <summary>Replace the selection with one element (or none), keeping the Layers list in sync.</summary>
    private void SelectOnly(EditorElement vm)
    {
        _selected.Clear();
        // A non-selectable element leaves the selection empty, but listeners are still notified.
        if (Selectable(vm)) _selected.Add(vm);
        OnSelectionChanged();
    }

    /// <summary>Shift-click toggle — does NOT extend the Layers-group set; grouping is decided once by
    /// <see cref="SelectWithGroup"/>.</summary>
    private void ToggleSelect(EditorElement vm)
    {
        if (!Selectable(vm)) return;
        // Remove returns false when the element was not selected, so it is appended and becomes
        // Primary; removing Primary makes the previous entry primary.
        if (!_selected.Remove(vm)) _selected.Add(vm);
        OnSelectionChanged();
    }

    internal void ClearSelection()
    {
        // Returning early on an empty selection avoids refreshing every panel for nothing.
        if (_selected.Count == 0) return;
        _selected.Clear();
        OnSelectionChanged();
    }

    private void OnSelectionChanged()
    {
        // Each adorner's stroke is recomputed from scratch, selected or transparent, so no stale
        // highlight survives.
        foreach (var vm in _editorElements)
            if (_adornerById.TryGetValue(vm.Id, out var adorner))
                adorner.Stroke = _selected.Contains(vm) ? _adornerSelected : Transparent;
        SyncLayersSelection();
        UpdatePropertyPanel();
        UpdateHandles();
        RefreshClipboardMenuState();
        UpdateGroupingMenuState();
        if (_learnModeActive) UpdateLearnPanel();
    }

    private void SyncLayersSelection()
    {
        if (LayersList is null) return;
        // Without the unhook, the assignment would fire OnLayersSelectionChanged, whose SelectOnly
        // call would collapse a multi-selection down to just Primary.
        LayersList.SelectionChanged -= OnLayersSelectionChanged;   // don't echo back into SelectOnly
        LayersList.SelectedItem = Primary;   // the list syncs the last-selected member
        LayersList.SelectionChanged += OnLayersSelectionChanged;
    }

    internal void OnLayersSelectionChanged(object sender, Microsoft.UI.Xaml.Controls.SelectionChangedEventArgs e)
    {
        // Picking in the list always replaces the selection with that one element; an empty list
        // selection clears it.
        if (LayersList.SelectedItem is EditorElement vm) SelectOnly(vm);
        else ClearSelection();
    }

    // ------------------------------------------------------------------ mouse editing

    private void OnAdornerPressed(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        // The adorner's Tag carries the element Id set at registration.
        if (!_editMode || sender is not Rectangle adorner || adorner.Tag is not string id) return;
        _host.ParkKeyFocusWhileEditing();
        if (_extractModeActive)
        {
            // In extract mode a press never selects or drags an element.
            if (!TryOutlinePress(e)) BeginMarquee(e);   // extract mode owns the canvas; clicks seed extraction
            e.Handled = true;
            return;
        }

        // Only the left button drives selection / move / marquee for a mouse.
        var point = e.GetCurrentPoint(EditOverlay);
        // Touch and pen presses pass this check; a mouse press without the left button is ignored
        // here.
        if (e.Pointer.PointerDeviceType == Microsoft.UI.Input.PointerDeviceType.Mouse && !point.Properties.IsLeftButtonPressed)
            return;

        // Hit-test to a shape, skipping its own full-frame background under the point: otherwise a background
        // covering the canvas hides the overlapping UPPER reel/strip/lamp and a click on it selects the background.
        if (ElementUnderPoint(point.Position) is { } shapeId)
        {
            // The shape found under the point may differ from the adorner that was hit; its
            // adorner replaces the hit one so pointer capture goes to it. A shape without an
            // adorner ends the press.
            if (shapeId != id)
            {
                if (!_adornerById.TryGetValue(shapeId, out var shapeAdorner)) return;
                adorner = shapeAdorner;
                id = shapeId;
            }
        }
        else
        {
            // Nothing selectable under the point, so the press starts a marquee instead.
            BeginMarquee(e); e.Handled = true; return;
        }
        if (!TryGetVm(id, out var vm)) return;

        bool additive = (e.KeyModifiers & global::Windows.System.VirtualKeyModifiers.Shift) != 0;

        // Dragging or clicking the full-frame background may pan the canvas rather than grab the
        // background. Backgrounds and overlays are the only elements spanning the canvas.
        var kindless = vm.Source;
        var isFrameSized = kindless is BackgroundElement or GlassOverlayElement;
        // Panning is tried only without Shift; if TryBeginEditorPan declines, the press continues
        // as an ordinary grab.
        if (!additive && isFrameSized && ActiveView.TryBeginEditorPan(e))
        {
            e.Handled = true;
            return;
        }

        if (vm.IsLocked)
        {
            BeginMarquee(e);                              // a locked element can't be grabbed: start a marquee
            e.Handled = true;
            return;
        }

        // A Shift-press on a background or overlay while zoomed in never adds it to the group: it
        // replaces the selection with that element unless it is already selected.
        if (additive && isFrameSized && ActiveView.UserZoom > 1)
        {
            if (!_selected.Contains(vm)) SelectWithGroup(vm, additive: false);
        }
        else if (additive)
        {
            SelectWithGroup(vm, additive: true);
        }
        else if (!_selected.Contains(vm))
        {
            SelectWithGroup(vm, additive: false);
        }
        // else (already selected): keep the group so a multi-selection can be dragged together.

        _dragging = true;
        // _dragMoved stays false until a real move, so a plain click pushes no undo entry.
        _dragMoved = false;
        _dragLast = e.GetCurrentPoint(EditOverlay).Position;
        // Each selected element's state is captured before any movement, giving the undo entry its
        // before values.
        _dragBefore = _selected.Select(s => (s, Capture(s))).ToList();

        ClearGuides();
        // Capture keeps moves flowing to this adorner even when the pointer leaves its bounds.
        adorner.CapturePointer(e.Pointer);
        e.Handled = true;
    }

    private void OnAdornerMoved(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        if (!_dragging) return;
        var p = e.GetCurrentPoint(EditOverlay).Position;
        var deltaX = p.X - _dragLast.X;
        var deltaY = p.Y - _dragLast.Y;
        // A zero delta returns early, so it neither moves anything nor sets _dragMoved.
        if (deltaX == 0 && deltaY == 0) return;

        // Only a single element is guide-snapped; a multi-selection moves rigidly so the members
        // keep their offsets.
        if (_selected.Count == 1)
        {
            var vm = _selected[0];
            // _dragLast follows the raw pointer, so the snap offset does not accumulate: each
            // delta is measured from the previous pointer position, not from the snapped one.
            double x = vm.X + deltaX, y = vm.Y + deltaY;
            (x, y) = ApplyGuideSnap(vm, x, y);
            vm.X = x;
            vm.Y = y;
        }
        else
        {
            foreach (var s in _selected)
            {
                s.X += deltaX;
                s.Y += deltaY;
            }
        }

        _dragLast = p;
        _dragMoved = true;
        e.Handled = true;
    }

    private void OnAdornerReleased(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        if (!_dragging) return;
        _dragging = false;
        if (sender is Rectangle adorner) adorner.ReleasePointerCapture(e.Pointer);

        // The guide flags are read before they are reset, so the grid snap below can leave the
        // axes a guide already aligned.
        var guidedX = _guideMetX;
        var guidedY = _guideMetY;
        _guideMetX = _guideMetY = false;
        ClearGuides();              // one-shot: guides vanish the moment the drag stops
        if (_dragMoved)
        {
            // Grid snapping runs once, only after a real move, for each selected element.
            if (_gridSnap)
                foreach (var vm in _selected)
                {
                    var b = Sellaren.Layout.Editing.GridSnap.SnapPosition(new ElementBounds(vm.X, vm.Y, vm.Width, vm.Height), 8);
                    if (!guidedX) vm.X = b.X;      // axes already met by a showing guide win
                    if (!guidedY) vm.Y = b.Y;
                }

            if (_dragBefore is not null)
                PushGeometryChange(_dragBefore);     // one undo entry for the whole (possibly grid-snapped) move
        }

        // Cleared on every release, moved or not, so a later press starts with a fresh snapshot.
        _dragBefore = null;
        e.Handled = true;
    }

    internal void OnOverlayPressed(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        // Presses on adorners bubble up to the overlay; the OriginalSource check limits this
        // handler to presses on the overlay itself.
        if (!_editMode || !ReferenceEquals(e.OriginalSource, EditOverlay)) return;   // empty overlay only
        _host.ParkKeyFocusWhileEditing();
        if (!TryOutlinePress(e)) BeginMarquee(e);
        e.Handled = true;
    }

    private void BeginMarquee(Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        _marqueeActive = true;
        // Shift is read once at the start; it decides whether the result adds to or replaces the
        // selection.
        _marqueeAddsToSelection = (e.KeyModifiers & global::Windows.System.VirtualKeyModifiers.Shift) != 0;
        _marqueeStart = e.GetCurrentPoint(EditOverlay).Position;
        _marquee = new Rectangle
        {
            Stroke = _adornerSelected, StrokeThickness = EditorChromeScale,
            StrokeDashArray = new DoubleCollection { 3, 3 },
            Fill = new Microsoft.UI.Xaml.Media.SolidColorBrush(global::Windows.UI.Color.FromArgb(0x22, 0xF0, 0xB4, 0x29)),
        };
        Canvas.SetLeft(_marquee, _marqueeStart.X);
        Canvas.SetTop(_marquee, _marqueeStart.Y);
        // The marquee sits at the furniture z-index, above every adorner.
        Canvas.SetZIndex(_marquee, OverlayFurnitureZIndex);
        EditOverlay.Children.Add(_marquee);
        // The overlay captures the pointer so moves keep arriving while the marquee is dragged
        // over adorners.
        EditOverlay.CapturePointer(e.Pointer);
    }

    internal void OnOverlayMoved(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        // Outline handling gets first claim on a move; the marquee is updated only when it
        // declines.
        if (TryOutlineMove(e)) return;
        if (!_marqueeActive || _marquee is null) return;
        var p = e.GetCurrentPoint(EditOverlay).Position;
        // Example: start (100,50) and pointer (60,80) give left 60, top 50, width 40, height 30.
        var left = Math.Min(p.X, _marqueeStart.X);
        var top = Math.Min(p.Y, _marqueeStart.Y);
        Canvas.SetLeft(_marquee, left);
        Canvas.SetTop(_marquee, top);
        _marquee.Width = Math.Abs(p.X - _marqueeStart.X);
        _marquee.Height = Math.Abs(p.Y - _marqueeStart.Y);
    }

    internal void OnOverlayReleased(object sender, Microsoft.UI.Xaml.Input.PointerRoutedEventArgs e)
    {
        if (TryOutlineRelease(e)) return;
        if (!_marqueeActive) return;
        _marqueeActive = false;
        EditOverlay.ReleasePointerCapture(e.Pointer);

        // With no marquee, the default empty rectangle is treated below as a click.
        var rect = _marquee is null
            ? default
            : new WinRect(Canvas.GetLeft(_marquee), Canvas.GetTop(_marquee), _marquee.Width, _marquee.Height);
        if (_marquee is not null)
        {
            EditOverlay.Children.Remove(_marquee);
            _marquee = null;
        }

        // Only a rectangle under 3 in both width and height counts as a click; a 2 by 200 drag
        // still selects.
        if (rect.Width < 3 && rect.Height < 3)
        {
            if (!_extractModeActive && !_marqueeAddsToSelection) ClearSelection();   // plain empty-space click
            return;
        }

        // The extraction call is not awaited; this handler returns at once.
        if (_extractModeActive) { ExtractOnMarqueeReleaseAsync(rect); return; }   // extract mode

        // Without Shift the old selection is dropped; with it, the Contains check below avoids
        // adding a duplicate.
        if (!_marqueeAddsToSelection) _selected.Clear();
        foreach (var vm in _editorElements)
        {
            if (!Selectable(vm) || _selected.Contains(vm)) continue;
            WinRect bounds = new(vm.X, vm.Y, vm.Width, vm.Height);
            // Partial overlap is enough to select an element; full containment is not required.
            if (Intersects(rect, bounds)) _selected.Add(vm);
        }
        OnSelectionChanged();
    }

    /// <summary>
    /// Strict comparisons mean rectangles that only share an edge do not intersect: (0,0,10,10) and
    /// (10,0,5,5) give 0 &lt; 15 but 10 &gt; 10 is false.
    /// </summary>
    private static bool Intersects(WinRect a, WinRect b) =>
        a.Left < b.Right && a.Right > b.Left && a.Top < b.Bottom && a.Bottom > b.Top;

    // ------------------------------------------------------------------ property panel

    internal void OnEditorElementChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (sender is not EditorElement vm) return;
        switch (e.PropertyName)
        {
            case nameof(EditorElement.Width):
            case nameof(EditorElement.Height):
            case nameof(EditorElement.X):
            case nameof(EditorElement.Y):
                RepositionElement(vm);
                // The reel view recorded at registration is resized together with its adorner.
                if (_reelViewById.TryGetValue(vm.Id, out var reel)) reel.Item1.Resize(vm.Width, vm.Height);
                MarkDirty();
                if (_selected.Contains(vm)) UpdateHandles();
                // Only Primary's values are shown in the panel, and the refresh is skipped while
                // _suppressPropertyPanel is set.
                if (!_suppressPropertyPanel && ReferenceEquals(vm, Primary)) RefreshPropertyValues();
                break;
            case nameof(EditorElement.Name):
                MarkDirty();
                break;
            case nameof(EditorElement.IsVisible):
                // Designer-only: hide the artwork, the adorner (pass-through) and the selection chrome.
                var visibility = vm.IsVisible ? Visibility.Visible : Visibility.Collapsed;
                if (_controlById.TryGetValue(vm.Id, out var artwork))
                    artwork.Visibility = visibility;
                if (_adornerById.TryGetValue(vm.Id, out var adorner))
                {
                    // An adorner is hit-testable only when the element is both visible and in
                    // focus.
                    adorner.IsHitTestVisible = vm.IsVisible && vm.InFocus;   // a hidden element can't be grabbed
                    // A hidden element that is not selected loses its stroke; otherwise the
                    // current stroke is kept.
                    adorner.Stroke = vm.IsVisible || _selected.Contains(vm) ? adorner.Stroke : Transparent;
                }
                break;
            case nameof(EditorElement.IsLocked):
                // Locking drops the element from the selection, and listeners are told only if it
                // was actually selected.
                if (vm.IsLocked && _selected.Remove(vm)) OnSelectionChanged();
                MarkDirty();
                break;
            case nameof(EditorElement.HideInViewMode):
                // Designer-only: an element hidden in VIEW mode is shown at near-zero opacity instead of collapsed.
                if (_controlById.TryGetValue(vm.Id, out var hiding))
                {
                    // Clearing the flag restores full opacity and reapplies the IsVisible state.
                    if (vm.HideInViewMode) hiding.Opacity = HiddenInPlayOpacity;
                    else { hiding.Opacity = 1; hiding.Visibility = vm.IsVisible ? Visibility.Visible : Visibility.Collapsed; }
                }
                MarkDirty();
                break;
        }
    }

    private void RepositionElement(EditorElement vm)
    {
        if (_controlById.TryGetValue(vm.Id, out var control))
        {
            Canvas.SetLeft(control, vm.X);
            Canvas.SetTop(control, vm.Y);
            control.Width = vm.Width;
            control.Height = vm.Height;
            // Cabinet effects are told the new bounds so an effect's centre follows the element.
            _cabinetEffects.RepositionForRoot(control, vm.X, vm.Y, vm.Width, vm.Height);   // effect centre follows the move/resize
            if (vm.Source is StatsPanelElement { Kind: StatsPanelKind.MoneyAcceptor })
                control.MaxHeight = Math.Max(60, CabinetCanvas.Height - vm.Y); // keep the panel's cap within the canvas
        }
        if (_adornerById.TryGetValue(vm.Id, out var adorner))
        {
            Canvas.SetLeft(adorner, vm.X);
            Canvas.SetTop(adorner, vm.Y);
            adorner.Width = vm.Width;
            adorner.Height = vm.Height;
        }
    }
}
