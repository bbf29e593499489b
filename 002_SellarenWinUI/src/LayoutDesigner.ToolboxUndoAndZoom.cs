#nullable enable

using System;
using System.Collections.Generic;
using System.Linq;
using Windows.Foundation;
using Windows.System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Sellaren.Layout;
using Sellaren.Layout.Editing;
using Sellaren.WinUI.Controls;
using Geom = Sellaren.WinUI.MainWindow.Geom;
using SystemPath = System.IO.Path;

namespace Sellaren.WinUI;

/// <summary>
/// The layout editor: cabinet styles, the toolbox, undo history and zoom.
/// </summary>
internal sealed partial class LayoutDesigner
{
    /// <summary>
    /// Add a photo-real cabinet style that starts as a copy of the active one's elements, or
    /// switch to it when it already exists.
    /// </summary>
    internal void OnMenuDevAddPhotoSkin(object sender, RoutedEventArgs e)
    {
        if (!_layoutOpen) return;
        // Only the exact id "photo" is looked for; an existing one is switched to rather than
        // added again.
        if (_workingManifest.Skins.Any(skin => skin.Id == "photo"))
        {
            SwitchActiveSkin("photo");
            StatusText.Text = "Photo-real cabinet style already exists.";
            return;
        }
        // The manifest is rebuilt before the active elements are read, so the copy comes from the
        // rebuilt manifest and not from the earlier _workingManifest.
        _workingManifest = BuildCurrentManifest();
        // The elements are deep-copied so that editing the new photo style never changes the
        // records of the style it was copied from.
        var elements = DeepCopyElements(ActiveElements(_workingManifest, _activeSkinId));
        var skins = _workingManifest.Skins.ToList();
        skins.Add(new LayoutSkin { Id = "photo", Name = "Photo-real", Elements = elements });
        _workingManifest = _workingManifest with { Skins = skins };
        SwitchActiveSkin("photo");
    }

    /// <summary>
    /// Starting size of a sprite placed in the cabinet, scaled the way the photo artwork is.
    /// An image whose pixel size cannot be read starts at 80 by 40.
    /// </summary>
    private (double Width, double Height) SpriteStartSize(string path)
    {
        // When the pixel size cannot be read, the element starts at the 80 by 40 default.
        if (_document.PixelSize(path) is not { } pixels) return (80, 40);
        var (pixelWidth, pixelHeight) = pixels;
        var (scaleX, scaleY) = NaturalArtworkSize.PhotoScale(
            _editorElements.Select(element => element.ToRecord()).ToList(),
            _document.PixelSize, WorkingBoard, null);
        // 80 and 40 are passed as the default size.
        return NaturalArtworkSize.SpriteStartSize(80, 40, pixelWidth, pixelHeight, scaleX, scaleY,
            _workingManifest.CanvasWidth, _workingManifest.CanvasHeight);
    }

    /// <summary>True when the style being edited is a photo skin rather than the drawn one.</summary>
    private bool IsPhotoSkinActive()
        => _activeSkinId != DrawnSkinId && _workingManifest.Skins.Any(skin =>
            skin.Id == _activeSkinId && skin.Id.StartsWith("photo", StringComparison.OrdinalIgnoreCase));

    /// <summary>"photo", or "photo-2", "photo-3" and so on when that id is taken.</summary>
    private static string UniquePhotoSkinId(LayoutManifest manifest)
    {
        // Takes the lowest free number: with "photo" and "photo-3" taken, it returns "photo-2".
        if (!manifest.Skins.Any(skin => skin.Id == "photo")) return "photo";
        int suffix = 2;
        while (manifest.Skins.Any(skin => skin.Id == $"photo-{suffix}")) suffix++;
        return $"photo-{suffix}";
    }

    /// <summary>Copy elements through a JSON round trip, so the copy shares nothing with them.</summary>
    private static IReadOnlyList<LayoutElement> DeepCopyElements(IReadOnlyList<LayoutElement> elements)
        => LayoutJson.Deserialize(LayoutJson.Serialize(new LayoutManifest { Elements = elements })).Elements;

    /// <summary>The toolbox: a factory per tool, each producing a tasteful default element.</summary>
    internal IReadOnlyList<(string Label, Func<LayoutElement> Factory)> ToolboxTools => _tools;

    /// <summary>
    /// Populate the right-hand toolbox from the shared <see cref="ElementToolbox.Tools"/>
    /// factory set. The tools read the current element list when they run, so spawned
    /// labels avoid the displayed ids.
    /// </summary>
    internal void PopulateToolbox()
    {
        // _tools is emptied so it holds only the tools added below.
        _tools.Clear();
        // The lambdas are read each time a tool runs, not now, so tools see the current elements,
        // board and canvas size.
        foreach (var t in ElementToolbox.Tools(
            () => _editorElements.Select(vm => vm.Source),
            () => WorkingBoard,
            () => (_document.Manifest.CanvasWidth, _document.Manifest.CanvasHeight)))
            AddTool(t.Label, t.Create);

        // One cut-out tool per kind, below the element ones.
        AddExtractTool(ExtractedKind.Identity);
        AddExtractTool(ExtractedKind.Screen);
        AddExtractTool(ExtractedKind.Lamps);
    }

    /// <summary>One button that starts a crop, and mirrors it while it is the active mode.</summary>
    /// <remarks>
    /// A mode rather than a tap because cutting is a drag-out-a-box gesture over the canvas, and a
    /// plain tap there is how you select an element to move it.
    /// </remarks>
    private void AddExtractTool(ExtractedKind kind)
    {
        // The button ignores hits so taps reach the host grid, which holds the toggle.
        var visual = new Button
        {
            Content = "Extract " + ExtractedElement.Name(kind),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            IsHitTestVisible = false,
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(0, 0, 0, 0)),
        };
        var hostPanel = new Grid
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(0, 0, 0, 4),
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(0, 0, 0, 0)),
            Tag = "extract-" + ExtractedElement.Name(kind),
            CanDrag = false,
        };
        hostPanel.Children.Add(visual);
        _extractToolVisuals[kind] = visual;
        string part = ExtractedElement.Name(kind);
        ToolTipService.SetToolTip(hostPanel,
            $"Cut a {part} out of the cabinet photo. Click this, then drag a box over the {part}. "
            + "Or hold Shift and draw round it: click points one by one, or hold the button and draw; "
            + "it closes when you come back to the first point, double-click or press Enter. "
            + "Everything outside the outline is left transparent.");
        // Each tap toggles, so a second tap leaves extract mode.
        hostPanel.Tapped += (_, _) => ToggleExtractMode(kind);
        ToolboxItems.Items.Add(hostPanel);
    }

    /// <summary>
    /// Add one entry to the toolbox. Tapping it places the element in the middle of the
    /// cabinet; dragging it onto the canvas places it where it is dropped.
    /// </summary>
    private void AddTool(string label, Func<LayoutElement> factory)
    {
        _tools.Add((label, factory));

        // Buttons swallow pointer gestures as button presses, so dragging a button
        // never leaves the toolbox. We host the button inside a Grid (which has a
        // transparent fill purely to make the whole cell hit-testable) and let the
        // grid receive the drag-start gesture while the button itself stays
        // interaction-disabled. Tapped on the grid forwards a single click into the
        // factory call.
        var visual = new Button
        {
            Content = label,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            IsHitTestVisible = false,
        };
        var hostPanel = new Grid
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            Margin = new Thickness(0, 0, 0, 4),
            Background = new SolidColorBrush(Windows.UI.Color.FromArgb(0, 0, 0, 0)),
            Tag = factory,
            CanDrag = true,
        };
        hostPanel.Children.Add(visual);
        // The factory runs on every tap, so each tap adds a new element.
        hostPanel.Tapped += (_, _) => AddNewElement(factory());
        // DragStarting records the factory for the drop, and DropCompleted clears it.
        hostPanel.DragStarting += OnToolboxDragStarting;
        hostPanel.DropCompleted += OnToolboxDropCompleted;
        ToolboxItems.Items.Add(hostPanel);
    }

    /// <summary>A tool that adds a copy of the given template in the middle of the cabinet.</summary>
    internal void AddNewElement(LayoutElement template)
    {
        var canvasWidth  = CabinetCanvas.Width;
        var canvasHeight = CabinetCanvas.Height;
        // Centres the template: on an 800 wide canvas, a 100 wide element starts at x 350.
        AddNewElementAt(template, (canvasWidth - template.Width) / 2.0,
                                  (canvasHeight - template.Height) / 2.0);
    }

    /// <summary>A tool that drag-spawns a copy of the template at (x, y).</summary>
    private void AddNewElementAt(LayoutElement template, double x, double y)
    {
        var canvasWidth  = CabinetCanvas.Width;
        var canvasHeight = CabinetCanvas.Height;
        var placed = ElementToolbox.Place(template, x, y, canvasWidth, canvasHeight, _focusBoard);
        AddElements([placed]);
    }

    internal void InitialiseToolboxDrag()
    {
        EditOverlay.AllowDrop = true;
        EditOverlay.DragOver  += OnCanvasDragOver;
        EditOverlay.Drop      += OnCanvasDrop;
    }

    private void OnToolboxDragStarting(UIElement sender, DragStartingEventArgs args)
    {
        if (sender is FrameworkElement fe && fe.Tag is Func<LayoutElement> factory)
        {
            _draggingToolboxFactory = factory;
            // Any leftover lamp drag state is cleared when a tool drag begins.
            _draggingLamp = null;

            // The drag requires at least one DataPackage item for WinUI to actually
            // start the drag operation; we set a small payload and later ignore it.
            args.Data.SetText("sellaren-tool");
            // Copy only, matching what the overlay accepts, so the tool stays in the toolbox.
            args.AllowedOperations = Windows.ApplicationModel.DataTransfer.DataPackageOperation.Copy;
        }
        else
        {
            // Any host without a factory tag cancels the drag, including the extract tools, whose
            // tag is a string.
            args.Cancel = true;
        }
    }

    private void OnToolboxDropCompleted(UIElement sender, DropCompletedEventArgs args)
    {
        // Safety net: if the overlay's Drop never fired (e.g. the user dropped
        // outside the canvas), clear the in-flight factory so the next drag
        // doesn't get confused.
        _draggingToolboxFactory = null;
    }

    private void OnCanvasDragOver(object sender, DragEventArgs e)
    {
        if (IsLampDrag(e))
        {
            OnLampCanvasDragOver(e);
            return;
        }
        // Accepts a drop only in edit mode while a tool drag is in flight; otherwise the overlay
        // refuses it.
        e.AcceptedOperation = _editMode && _draggingToolboxFactory is not null
            ? Windows.ApplicationModel.DataTransfer.DataPackageOperation.Copy
            : Windows.ApplicationModel.DataTransfer.DataPackageOperation.None;
    }

    private void OnCanvasDrop(object sender, DragEventArgs e)
    {
        if (IsLampDrag(e))
        {
            OnLampCanvasDrop(e);
            return;
        }
        // The factory is taken and cleared before any check, so a stale factory never outlives
        // this drop, even when it returns early.
        var factory = _draggingToolboxFactory;
        _draggingToolboxFactory = null;
        if (!_editMode || factory is null) return;

        var template = factory();
        var pos = e.GetPosition(EditOverlay);
        // Centres the element on the pointer: a drop at (300, 200) of a 100 by 40 template asks
        // for (250, 180).
        AddNewElementAt(template, pos.X - template.Width / 2.0, pos.Y - template.Height / 2.0);
        e.Handled = true;
    }

    /// <summary>The factory of the tool being dragged from the toolbox, or null when none is.</summary>
    internal Func<LayoutElement>? DraggingToolboxFactory
    {
        get => _draggingToolboxFactory;
        set => _draggingToolboxFactory = value;
    }

    /// <summary>The geometry and name of an element, unmodified by how it renders.</summary>
    internal Geom Capture(EditorElement vm) => new(vm.X, vm.Y, vm.Width, vm.Height, vm.Name);

    /// <summary>Copy a captured geometry back onto an element.</summary>
    internal static void ApplyGeom(EditorElement vm, Geom g)
    {
        vm.X = g.X; vm.Y = g.Y; vm.Width = g.Width; vm.Height = g.Height; vm.Name = g.Name;
    }

    /// <summary>
    /// Ctrl+Z / Ctrl+Y and Ctrl+A.
    /// </summary>
    internal void RegisterUndoAccelerators()
    {
        AddKey(VirtualKey.Z, VirtualKeyModifiers.Control, Undo);
        AddKey(VirtualKey.Y, VirtualKeyModifiers.Control, Redo);
        AddKey(VirtualKey.A, VirtualKeyModifiers.Control, SelectAll);
    }

    /// <summary>Record an action and treat the document as changed, which is what puts the
    /// Save button back into play.</summary>
    internal void PushAction(MainWindow.IEditAction action)
    {
        _history.Push(action);
        MarkDirty();
    }

    /// <summary>
    /// Step back, then refresh the selection.
    /// </summary>
    internal void Undo()
    {
        // With nothing to undo, it returns without refreshing the selection.
        if (_history.Undo() is not { } action) return;
        OnSelectionChanged();
    }

    /// <summary>
    /// Step forward again, refreshing the selection like undo does.
    /// </summary>
    internal void Redo()
    {
        // With nothing to redo, it returns without refreshing the selection.
        if (_history.Redo() is not { } action) return;
        OnSelectionChanged();
    }

    /// <summary>Record the effect of a batch of drags as one undoable action.</summary>
    /// <remarks>
    /// <para>A group drag is one gesture, so it should be one undo step, not one per element.</para>
    /// <para>Every element is captured but only those that actually moved or resized produce an
    /// entry, so a click that did not move anything adds nothing to undo.</para>
    /// </remarks>
    internal void PushGeometryChange(IReadOnlyList<(EditorElement View, Geom Before)> before)
    {
        var changed = new List<(EditorElement View, Geom Before, Geom After)>();
        foreach (var (vm, was) in before)
        {
            var after = Capture(vm);
            // Elements whose captured geometry equals their before snapshot are left out.
            if (!after.Equals(was)) changed.Add((vm, was, after));
        }
        // Nothing changed: no action is pushed, the document is not marked dirty and no photo
        // geometry is synced.
        if (changed.Count <= 0) return;
        PushAction(new GeometryAction(this, changed));
        SyncPhotoGeometry(changed.Select(i => i.View).ToList());
    }

    /// <summary>Select every selectable element, replacing the selection.</summary>
    internal void SelectAll()
    {
        // Cleared first, so the selection is replaced rather than extended; elements that cannot
        // be selected stay out.
        _selected.Clear();
        foreach (var vm in _editorElements)
            if (Selectable(vm)) _selected.Add(vm);
        OnSelectionChanged();
    }

    /// <summary>Copy the selection with a small offset so it is visibly separate.</summary>
    internal void DuplicateSelected()
    {
        // With an empty selection nothing is added.
        if (_selected.Count == 0) return;
        var records = new List<LayoutElement>();
        foreach (var vm in _selected)
        {
            records.Add(vm.ToRecord() with
            {
                Id = ElementId.New(),
                X = vm.X + PasteOffset,
                Y = vm.Y + PasteOffset,
            });
        }
        // All copies go in through one call.
        AddElements(records);
    }

    /// <summary>Create a <see cref="EditorElement"/> for the given record without recording
    /// anything, so an action can use the exact object it will later restore.</summary>
    internal EditorElement AddElementFromRecord(LayoutElement record)
    {
        return BuildElement(record);
    }

    /// <summary>Record the result of an edit and rebuild the view from the new record.</summary>
    internal void CommitSource(EditorElement vm, LayoutElement newSource)
    {
        // The old source is kept before it is overwritten, so the action can put it back.
        var oldSource = vm.Source;
        vm.Source = newSource;
        RebuildElementControl(vm);
        UpdateHandles();
        PushAction(new SourceEditAction(this, vm, oldSource, newSource));

        // A background changes what the anchored screens and lamps are measured against, so
        // they follow it.
        if (newSource is BackgroundElement) RefreshAnchoredFromPhoto();
    }

    /// <summary>
    /// Undo / redo an add or remove. <paramref name="isAdd"/> records the
    /// action's own direction so the same object can be reused.
    /// </summary>
    internal MainWindow.IEditAction CreateAddRemoveAction(List<LayoutElement> records, bool isAdd, List<int>? indices = null)
        => new AddRemoveAction(this, records, isAdd, indices);

    /// <summary>
    /// The view-list positions of <paramref name="records"/>, whatever order it is in, or -1 for
    /// a record not in the list. Matched by id, not by record equality.
    /// </summary>
    internal List<int> PaintIndices(IEnumerable<LayoutElement> records)
    {
        var positions = _editorElements.Select(vm => vm.Id).ToList();
        // IndexOf gives -1 for an id not in the view list, and the first position when an id
        // appears twice.
        return records.Select(record => positions.IndexOf(record.Id)).ToList();
    }

    /// <summary>
    /// Rotation row for a video screen.
    /// </summary>
    private void AddVideoRotationRow(EditorElement vm, VideoScreenElement screen)
    {
        var labels = VideoRotationChoices.Select(c => c.Label).ToArray();
        // When the screen's rotation is not among the choices, FindIndex gives -1 and the first
        // label is shown. This needs at least one choice.
        string current = labels[Math.Max(0,
            Array.FindIndex(VideoRotationChoices, c => c.Value == screen.Rotation))];
        AddCombo("Rotation", labels, current, picked =>
        {
            // A picked value that is not one of the labels gives -1 and is ignored.
            int at = Array.IndexOf(labels, picked);
            if (at >= 0) CommitIf<VideoScreenElement>(vm, s => s with { Rotation = VideoRotationChoices[at].Value });
        });
        AddHint("Turns the picture before it is fitted, so a game drawn sideways for a "
            + "portrait monitor shows upright.");
    }

    /// <summary>Set up the zoom slider and number box (100% to 800%) and Ctrl+0 to reset.</summary>
    internal void InitialiseZoomChrome()
    {
        // The flag stops the value changes below from feeding back into SetZoomPercent through the
        // change handlers.
        _syncingZoom = true;
        ZoomSlider.Minimum = 100;
        ZoomSlider.Maximum = 800;
        ZoomSlider.StepFrequency = 10;
        ZoomSlider.Value = 100;
        ZoomNumberBox.Minimum = 100;
        ZoomNumberBox.Maximum = 800;
        ZoomNumberBox.Value = 100;
        _syncingZoom = false;
        SubscribeViewZoom(BodyView);
        AddAppKey(VirtualKey.Number0, VirtualKeyModifiers.Control, () =>
        {
            ActiveView.ResetZoom();
            SyncZoomControl();
        });
    }

    /// <summary>Follow a cabinet view's zoom, so the zoom controls track it while it is active.</summary>
    internal void SubscribeViewZoom(CabinetView view)
    {
        view.ZoomChanged += OnViewZoomChanged;
        view.KeepZoomOnDoubleTap = KeepsZoomOnDoubleTap;
        view.SizeChanged += (_, _) =>
        {
            // Only the active view drives the chrome scale when it resizes.
            if (view == ActiveView) UpdateEditorChromeScale();
        };
    }

    private void OnViewZoomChanged(CabinetView view)
    {
        // Zoom changes in views that are not active leave the controls alone.
        if (view == ActiveView) SyncZoomControl();
    }

    /// <summary>Show the active view's zoom in the drop-down, slider and number box.</summary>
    internal void SyncZoomControl()
    {
        // Without the drop-down nothing is synced; the slider and number box are checked one by
        // one below.
        if (ZoomDropDown is null) return;
        // Set while the controls are updated, so their change handlers do not push the same value
        // back into the view.
        _syncingZoom = true;
        int percent = ActiveView.ZoomPercent;
        ZoomDropDown.Content = percent + "%";
        if (ZoomSlider is not null) ZoomSlider.Value = percent;
        if (ZoomNumberBox is not null) ZoomNumberBox.Value = percent;
        _syncingZoom = false;
        // Runs after the flag is cleared.
        UpdateEditorChromeScale();
    }

    internal void OnZoomSliderChanged(object sender, RangeBaseValueChangedEventArgs e)
    {
        if (_syncingZoom) return;
        ActiveView.SetZoomPercent(e.NewValue);
    }

    internal void OnZoomNumberChanged(NumberBox sender, NumberBoxValueChangedEventArgs args)
    {
        // A cleared NumberBox reports NaN, which is ignored rather than passed on as a zoom.
        if (_syncingZoom || double.IsNaN(args.NewValue)) return;
        ActiveView.SetZoomPercent(args.NewValue);
    }

    internal void OnZoomInClick(object sender, RoutedEventArgs e) => StepZoom(25);

    internal void OnZoomOutClick(object sender, RoutedEventArgs e) => StepZoom(-25);

    /// <summary>
    /// Steps from the view's current zoom: 150 becomes 175 when zooming in.
    /// </summary>
    private void StepZoom(int deltaPercent)
        => ActiveView.SetZoomPercent(ActiveView.ZoomPercent + deltaPercent);

    internal void OnZoomResetClick(object sender, RoutedEventArgs e)
    {
        ActiveView.ResetZoom();
        SyncZoomControl();
    }

    /// <summary>A zoom preset from the menu; the item's tag holds the percentage.</summary>
    internal void OnMenuZoomLevel(object sender, RoutedEventArgs e)
    {
        // A tag that is not a string becomes null, fails to parse and is ignored.
        if (sender is MenuFlyoutItem item && double.TryParse(item.Tag as string, out var percent))
        {
            ActiveView.SetZoomPercent(percent);
            SyncZoomControl();
        }
    }

    internal void OnMenuZoomReset(object sender, RoutedEventArgs e)
    {
        ActiveView.ResetZoom();
        SyncZoomControl();
    }
}
