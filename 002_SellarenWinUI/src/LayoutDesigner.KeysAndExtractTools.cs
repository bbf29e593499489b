/*
 * Handles the designer's keyboard editing commands, deletion, the property panel for the primary
 * selection, the scale of the editing chrome, and entry into and exit from the Extract tools. Key
 * presses arrive two ways. Accelerators are registered on RootGrid through AddKey, and low-level
 * chords are looked up by TryHandleKeyDown. Both stand down outside edit mode, while the Machines
 * tool is open, or while a text field has focus. Edits capture each element's before-state and
 * push it as an undo step, and _suppressPropertyPanel keeps the panel's own value assignments from
 * being read as edits. An Extract is armed either by a tool (ToggleExtractMode) or by an element
 * (BeginMarqueeExtract), and the box drawn next is routed by ExtractOnMarqueeReleaseAsync.
 */
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Sellaren.Layout;
using Sellaren.Layout.Editing;
using Sellaren.WinUI.Rendering;
using Windows.Foundation;
using Windows.Storage.Pickers;
using Windows.System;
using Windows.UI;

namespace Sellaren.WinUI;

/// <summary>
/// Editing state and actions.
/// </summary>
internal sealed partial class LayoutDesigner
{
    /// <summary>
    /// Every binding here goes through AddKey, so all of them share its gating. Plain arrows move
    /// the selection by 1 and Shift+arrows by 10; for example, Shift+Up calls Nudge(0, -10).
    /// </summary>
    private void RegisterEditAccelerators()
    {
        const VirtualKey OpenBracket = (VirtualKey)219;
        const VirtualKey CloseBracket = (VirtualKey)221;

        static void Add(LayoutDesigner self, VirtualKey key, VirtualKeyModifiers mods, Action action)
            => self.AddKey(key, mods, action);

        Add(this, VirtualKey.Left, VirtualKeyModifiers.None, () => Nudge(-1, 0));
        Add(this, VirtualKey.Right, VirtualKeyModifiers.None, () => Nudge(1, 0));
        Add(this, VirtualKey.Up, VirtualKeyModifiers.None, () => Nudge(0, -1));
        Add(this, VirtualKey.Down, VirtualKeyModifiers.None, () => Nudge(0, 1));
        Add(this, VirtualKey.Left, VirtualKeyModifiers.Shift, () => Nudge(-10, 0));
        Add(this, VirtualKey.Right, VirtualKeyModifiers.Shift, () => Nudge(10, 0));
        Add(this, VirtualKey.Up, VirtualKeyModifiers.Shift, () => Nudge(0, -10));
        Add(this, VirtualKey.Down, VirtualKeyModifiers.Shift, () => Nudge(0, 10));
        Add(this, VirtualKey.Delete, VirtualKeyModifiers.None, DeleteSelected);
        // Ctrl with the close-bracket key passes true to RestackSelectionByOne, and Ctrl with the
        // open-bracket key passes false.
        Add(this, CloseBracket, VirtualKeyModifiers.Control, () => RestackSelectionByOne(true));
        Add(this, OpenBracket, VirtualKeyModifiers.Control, () => RestackSelectionByOne(false));
        // The lambda wraps the merge call so that it fits the Action signature; any value it
        // returns is discarded and not waited on.
        Add(this, VirtualKey.M, VirtualKeyModifiers.Control | VirtualKeyModifiers.Shift, () => MergeSelectedLampsAsync());
        Add(this, VirtualKey.Escape, VirtualKeyModifiers.None, OnEditEscape);
        // Escape finishes one step at a time: it drops an unfinished outline first, then ends
        // Extract mode, and only then clears the selection.
    }

    /// <summary>
    /// Each branch returns, so one press performs exactly one step. Only the outline branch writes
    /// its own status message here.
    /// </summary>
    private void OnEditEscape()
    {
        if (_outline.IsOpen)
        {
            ResetOutline();
            StatusText.Text = "Outline dropped. Shift+click or Shift+drag to start another; Escape again puts the Extract tool away.";
            return;
        }

        if (_extractModeActive)
        {
            CancelExtractMode();
            return;
        }

        ClearSelection();
    }

    // Low-level chords forwarded from the page's key-down handling. They run only in edit mode,
    // with the Machines tool closed and focus out of text fields; a repeated key-down is taken
    // but does not run the chord again.
    private void AddKeyDown(VirtualKey key, VirtualKeyModifiers mods, Action action)
        => _keyDownChords[((int)key, (int)mods)] = action;

    /// <summary>
    /// Chords are keyed by the exact (key, modifiers) pair. A chord registered with Control alone
    /// does not match a Control+Shift press, and the method then returns false so the page can
    /// handle the key.
    /// </summary>
    internal bool TryHandleKeyDown(int key, int modifiers, bool repeat)
    {
        if (!_keyDownChords.TryGetValue((key, modifiers), out var action))
        {
            return false;
        }

        // When the chord is known but gated, false is returned as well, so the key is not
        // swallowed.
        if (!_editMode || _host.MachinesOverlayOpen || IsTextInputFocused())
        {
            KeyLog.Write($"editor key 0x{key:X2} modifiers {modifiers}: left alone (edit mode {_editMode}, text field {IsTextInputFocused()})");
            return false;
        }

        // A held key still returns true on its repeats but runs the action only for the first
        // key-down.
        if (!repeat)
        {
            KeyLog.Write($"editor key 0x{key:X2} modifiers {modifiers}: run, {_selected.Count} selected");
            action();
        }

        return true;
    }

    // Accelerators attach to the root grid, so they fire wherever focus lives; they stand down
    // outside edit mode and while the Machines tool is open.
    private void AddKey(VirtualKey key, VirtualKeyModifiers mods, Action action)
    {
        var accelerator = new KeyboardAccelerator { Key = key, Modifiers = mods };
        // The handler is checked on every invocation, not at registration, so a change of edit
        // mode or focus applies immediately to keys already registered.
        accelerator.Invoked += (_, args) =>
        {
            if (!_editMode || _host.MachinesOverlayOpen)
            {
                return;
            }

            // Accelerators fire regardless of control focus; do not steal keys from text fields.
            if (IsTextInputFocused())
            {
                return;
            }

            // Handled is set only on the path that runs the action; a gated key is left for other
            // handlers.
            args.Handled = true;
            action();
        };
        RootGrid.KeyboardAccelerators.Add(accelerator);
    }

    private bool IsTextInputFocused()
    {
        // If nothing has focus the pattern test fails, and the method reports no text input.
        var focus = FocusManager.GetFocusedElement(RootGrid.XamlRoot);
        return focus is TextBox or RichEditBox or PasswordBox or AutoSuggestBox or NumberBox;
    }

    /// <summary>
    /// An empty selection returns before anything is captured, so no empty undo step is pushed. For
    /// example, Shift+Right with two elements selected adds 10 to each X and pushes a single
    /// geometry change holding both before-states.
    /// </summary>
    private void Nudge(double dx, double dy)
    {
        if (_selected.Count == 0)
        {
            return;
        }

        // The snapshot is materialised with ToList before the loop mutates X and Y, so it holds
        // the positions from before the move.
        var snapshot = _selected.Select(vm => (Vm: vm, Before: Capture(vm))).ToList();
        foreach (var vm in _selected)
        {
            vm.X += dx;
            vm.Y += dy;
        }
        PushGeometryChange(snapshot);
    }

    // ---- Layers panel / deletion / checkbox toggles ---------------------------------------------

    internal void DeleteSelected()
    {
        if (_selected.Count == 0)
        {
            return;
        }

        // Records and paint indices are taken while the elements still exist, because the undo
        // action needs them to add the elements back.
        var removed = _selected.Select(vm => vm.ToRecord()).ToList();
        var removedPaints = PaintIndices(removed);
        // The loop runs over a copy of the selection, so the iteration is unaffected by any change
        // to _selected during removal.
        foreach (var vm in _selected.ToList())
        {
            RemoveElement(vm);
        }
        _selected.Clear();
        PushAction(CreateAddRemoveAction(removed, false, removedPaints));
        OnSelectionChanged();
    }

    /// <summary>
    /// Detaches one element from every lookup and visual layer. Unhooking PropertyChanged stops
    /// later changes on the removed object from reaching the editor. A missing control or adorner
    /// is simply skipped.
    /// </summary>
    private void RemoveElement(EditorElement vm)
    {
        RemoveFromGroups(vm.Id);
        vm.PropertyChanged -= OnEditorElementChanged;
        _updatersById.Remove(vm.Id);
        _reelViewById.Remove(vm.Id);

        if (_controlById.TryGetValue(vm.Id, out var control))
        {
            CabinetCanvas.Children.Remove(control);
            _controlById.Remove(vm.Id);
        }
        if (_adornerById.TryGetValue(vm.Id, out var handle))
        {
            EditOverlay.Children.Remove(handle);
            _adornerById.Remove(vm.Id);
        }
        _editorElements.Remove(vm);
    }

    internal void OnGridSnapToggled(object sender, RoutedEventArgs e)
    {
        // IsChecked is nullable; comparing with true turns the indeterminate state into false.
        if (sender is CheckBox box)
        {
            SetGridSnap(box.IsChecked == true);
        }
    }

    internal void OnMaintainAspectToggled(object sender, RoutedEventArgs e)
    {
        if (sender is CheckBox box)
        {
            _maintainAspect = box.IsChecked == true;
        }
    }

    /// <summary>
    /// Exposes the live selection list itself, so callers see and make changes in place.
    /// </summary>
    internal List<EditorElement> Selected => _selected;

    internal bool GridSnap
    {
        get => _gridSnap;
        set => _gridSnap = value;
    }

    internal bool MaintainAspect
    {
        get => _maintainAspect;
        set => _maintainAspect = value;
    }

    internal bool MarqueeActive
    {
        get => _marqueeActive;
        set => _marqueeActive = value;
    }

    internal Rectangle Marquee
    {
        get => _marquee;
        set => _marquee = value;
    }

    internal Brush AdornerSelected => _adornerSelected;

    internal bool SuppressPropertyPanel
    {
        get => _suppressPropertyPanel;
        set => _suppressPropertyPanel = value;
    }

    // ---- Property panel -------------------------------------------------------------------------

    internal void UpdatePropertyPanel()
    {
        // Focus is moved out of the panel before its children are torn down below.
        PanelFocus.MoveOutOf(PropertyHost, LayersList, _host.ActiveView, "PropertyPanelFocus");

        // While the flag is set, handlers fired by the initial values of the new controls ignore
        // those values. The finally block clears it even if building throws.
        _suppressPropertyPanel = true;
        try
        {
            PropertyHost.Children.Clear();
            // References to the previous controls are dropped, so RefreshPropertyValues only
            // writes to boxes that this build creates.
            _xBox = _yBox = _wBox = _hBox = null;
            _nameBox = null;
            _photoAnchorText = null;
            ForgetLampLineRows();
            var vm = Primary;
            // Without a primary element, the count is shown; with 3 selected the text reads "3
            // selected.". The layout rows are added only when nothing is selected.
            if (vm is null)
            {
                PropertyHost.Children.Add(new TextBlock
                {
                    Text = _selected.Count > 1 ? $"{_selected.Count} selected." : "No selection.",
                    Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["CaptionStyle"]
                });
                if (_selected.Count == 0)
                {
                    AddLayoutRows();
                }
                return;
            }

            PropertyHost.Children.Add(new TextBlock
            {
                Text = vm.TypeName,
                Style = (Style)Microsoft.UI.Xaml.Application.Current.Resources["PanelHeaderStyle"]
            });

            // Name is freeform, for any element type.
            var nameBox = _nameBox = new TextBox { Header = "Name", Text = vm.Name ?? string.Empty };
            // The name as it was when the box gained focus. LostFocus compares against it to
            // decide whether EndUndoCoalesce is needed.
            var nameOnFocus = vm.Name ?? string.Empty;
            nameBox.GotFocus += (_, _) => nameOnFocus = nameBox.Text;
            nameBox.TextChanged += (_, e) =>
            {
                // Each keystroke is applied through ApplyStringPropertyChange, but only while the
                // box has focus; Text set from code while unfocused is not treated as an edit.
                if (!_suppressPropertyPanel && nameBox.FocusState != FocusState.Unfocused)
                {
                    ApplyStringPropertyChange(vm, v => v.Name = nameBox.Text);
                }
            };
            nameBox.LostFocus += (_, _) =>
            {
                if (!_suppressPropertyPanel)
                {
                    // On leaving, the box is reloaded from the element, so it shows the value
                    // actually stored.
                    nameBox.Text = vm.Name ?? string.Empty;
                    if (!(vm.Name ?? string.Empty).Equals(nameOnFocus, StringComparison.CurrentCulture))
                    {
                        EndUndoCoalesce();
                    }
                }
            };
            PropertyHost.Children.Add(_nameBox);

            _xBox = AddNumberBox(vm, "X", vm.X, v => { ApplyDouble(vm, nameof(EditorElement.X), v, (e, x) => e.X = x); });
            _yBox = AddNumberBox(vm, "Y", vm.Y, v => { ApplyDouble(vm, nameof(EditorElement.Y), v, (e, x) => e.Y = x); });
            // Width and Height are clamped to at least 1 before being stored; entering 0 stores 1.
            _wBox = AddNumberBox(vm, "Width", vm.Width, v => { ApplyDouble(vm, nameof(EditorElement.Width), v, (e, x) => e.Width = Math.Max(1, x)); });
            _hBox = AddNumberBox(vm, "Height", vm.Height, v => { ApplyDouble(vm, nameof(EditorElement.Height), v, (e, x) => e.Height = Math.Max(1, x)); });

            AddHideInViewModeRow(vm);
            AddMachineRow(vm);
            AddPhotoAnchorRows(vm);

            BuildTypeSpecificEditors(vm);
        }
        finally
        {
            _suppressPropertyPanel = false;
        }
    }

    // An authoring switch, not layout data: the element stays visible in the designer and is
    // collapsed in normal play.
    private void AddHideInViewModeRow(EditorElement vm)
    {
        var box = new CheckBox { Content = "Hidden in play mode (shown in designer)", IsChecked = vm.HideInViewMode };
        ToolTipService.SetToolTip(box, "Show this element only while editing the layout. In normal play it is collapsed, but any keyboard shortcut it carries (e.g. a coin-slot key) still works.");
        // Both handlers check the suppress flag, so the initial IsChecked value does not write
        // back to the element.
        box.Checked += (_, _) => { if (!_suppressPropertyPanel) vm.HideInViewMode = true; };
        box.Unchecked += (_, _) => { if (!_suppressPropertyPanel) vm.HideInViewMode = false; };
        PropertyHost.Children.Add(box);
    }

    /// <summary>
    /// Builds one geometry field. Each accepted value change captures the element, applies the
    /// setter and pushes a one-element geometry change. A cleared NumberBox reports NaN, which is
    /// ignored.
    /// </summary>
    private NumberBox AddNumberBox(EditorElement vm, string header, double value, Action<double> @set)
    {
        var box = new NumberBox
        {
            Header = header,
            Value = value,
            SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact,
            SmallChange = 1,
            LargeChange = 10
        };
        box.ValueChanged += (_, e) =>
        {
            if (_suppressPropertyPanel || double.IsNaN(e.NewValue))
            {
                return;
            }
            var before = Capture(vm);
            @set(e.NewValue);
            PushGeometryChange(new[] { (vm, before) });
        };
        PropertyHost.Children.Add(box);
        return box;
    }

    /// <summary>
    /// Updates only the four geometry boxes, under the suppress flag, so their ValueChanged
    /// handlers push no undo steps. It does nothing when there is no primary element.
    /// </summary>
    private void RefreshPropertyValues()
    {
        var vm = Primary;
        if (vm is null)
        {
            return;
        }

        _suppressPropertyPanel = true;
        try
        {
            if (_xBox is not null) _xBox.Value = vm.X;
            if (_yBox is not null) _yBox.Value = vm.Y;
            if (_wBox is not null) _wBox.Value = vm.Width;
            if (_hBox is not null) _hBox.Value = vm.Height;
        }
        finally
        {
            _suppressPropertyPanel = false;
        }
    }

    /// <summary>
    /// This is a linear search that takes the first element with a matching id; vm is null and the
    /// result false when none matches.
    /// </summary>
    private bool TryGetVm(string id, out EditorElement vm)
    {
        vm = _editorElements.FirstOrDefault(e => e.Id == id)!;
        return vm is not null;
    }

    // ---- Viewport chrome scale ------------------------------------------------------------------

    // Editing chrome follows the viewport's chrome scale: adorner strokes are 1.5 px at nominal
    // scale, the marquee, alignment guides and grid one pixel.
    private void UpdateEditorChromeScale()
    {
        var scale = EditorChromeScale;
        // An unchanged scale returns early, which skips restroking every adorner and line.
        if (scale == _appliedChromeScale) return;
        _appliedChromeScale = scale;

        foreach (var adorner in _adornerById.Values)
        {
            // At scale 2, adorners get 3.0 and the marquee, guides and grid get 2.
            adorner.StrokeThickness = 1.5 * scale;
        }
        if (_marquee is not null)
        {
            _marquee.StrokeThickness = 1.0 * scale;
        }
        foreach (var line in _guideLines)
        {
            line.StrokeThickness = scale;
        }
        foreach (var path in _gridLines)
        {
            path.StrokeThickness = scale;
        }
        // Outline visuals are refreshed only while an outline is open.
        if (_outline.IsOpen)
        {
            RefreshOutlineVisuals();
        }
        UpdateHandles();
    }

    // ---- Extract tools --------------------------------------------------------------------------

    private void ToggleExtractMode(ExtractedKind kind)
    {
        // Choosing the active kind again turns the tool off. Choosing a different kind switches to
        // it and clears the selection, any outline, and any element-armed extract.
        if (_extractModeActive && _extractKind == kind)
        {
            CancelExtractMode();
            return;
        }

        ClearSelection();
        ResetOutline();
        _pendingExtract = null;
        _extractKind = kind;
        _extractModeActive = true;
        UpdateExtractToolVisual();
        StatusText.Text =
            $"Extract {ExtractedElement.Name(kind)}: drag a box over the {ExtractedElement.Name(kind)} on the cabinet photo, or hold Shift and draw round it " +
            $"(click points, or hold the button and draw). Escape cancels.";
    }

    private void CancelExtractMode()
    {
        // Returns early when nothing is active, so the status text is left untouched.
        if (!_extractModeActive && !_marqueeActive && !_outline.IsOpen)
        {
            return;
        }

        _extractModeActive = false;
        _pendingExtract = null;
        ResetOutline();

        // A box drag in progress is removed and pointer capture released, so the drag ends with
        // the mode.
        if (_marqueeActive)
        {
            _marqueeActive = false;
            if (_marquee is not null)
            {
                EditOverlay.Children.Remove(_marquee);
                _marquee = null!;
            }
            EditOverlay.ReleasePointerCaptures();
        }

        UpdateExtractToolVisual();
        // The message is replaced only while the status still shows an Extract prompt, so other
        // messages are not overwritten.
        if (StatusText.Text.StartsWith("Extract", StringComparison.Ordinal))
        {
            StatusText.Text = "Extract cancelled.";
        }
    }

    private void UpdateExtractToolVisual()
    {
        foreach (var (kind, button) in _extractToolVisuals)
        {
            // A button is highlighted only for a tool-armed extract of its kind. An element-armed
            // extract has _pendingExtract set, so every button stays clear.
            button.Background = _extractModeActive && _pendingExtract == null && kind == _extractKind
                ? _adornerSelected
                : new SolidColorBrush(Microsoft.UI.Colors.Transparent);
        }
    }

    // ---- Extract internals ----------------------------------------------------------------------

    // Every image an extract could cut from: background art, lit twins, static images and glass
    // overlays, under the rectangle that holds it.

    private List<ExtractSource> EnumerateExtractSources()
    {
        // Sources follow element order, and elements whose asset is missing or null are skipped. A
        // background element can add two entries, its image and its lit twin. Glass overlays
        // always use Stretch, and only backgrounds are marked anchorable and carry their element
        // as the backdrop.
        var sources = new List<ExtractSource>();
        foreach (var vm in _editorElements)
        {
            var record = vm.Source;
            var image = record switch
            {
                BackgroundElement bg => bg.Image,
                StaticImageElement si => si.Image,
                GlassOverlayElement go => go.Image,
                _ => null
            };
            if (image is not null && _document.Assets.TryGetValue(image, out var pixels) && pixels is not null)
            {
                var fit = record switch
                {
                    BackgroundElement bg => bg.Fit,
                    StaticImageElement si => si.Fit,
                    _ => ImageFit.Stretch
                };
                var label = !string.IsNullOrWhiteSpace(vm.Name) ? vm.Name! : vm.TypeName;
                sources.Add(new ExtractSource(label, pixels, vm.X, vm.Y, vm.Width, vm.Height, fit, vm.Source is BackgroundElement, vm.Source is BackgroundElement ? vm : null));
            }

            if (vm.Source is BackgroundElement background && background.LitImage is { } lit &&
                _document.Assets.TryGetValue(lit, out var litPixels) && litPixels is not null)
            {
                sources.Add(new ExtractSource("Lit twin", litPixels, vm.X, vm.Y, vm.Width, vm.Height, background.Fit, Anchorable: true, vm));
            }
        }
        return sources;
    }

    // The element a background replacement drops onto: the background element for this machine,
    // wherever the layout has been edited to put it, with its lit twin when it has one.

    private bool TryGetBackgroundPair(int board, out ExtractSource? off, out ExtractSource? on)
    {
        // Both outputs are set to null first, so a false result leaves them null. True is returned
        // even without a lit twin, in which case on stays null.
        off = null;
        on = null;
        if (LiveBackgroundFor(board) is not { } vm ||
            vm.Source is not BackgroundElement { Image: { } image } bg ||
            !_document.Assets.TryGetValue(image, out var pixels) || pixels is null)
        {
            return false;
        }

        off = new ExtractSource("background", pixels, vm.X, vm.Y, vm.Width, vm.Height, bg.Fit, Anchorable: true, Backdrop: vm);
        if (bg.LitImage is { } lit && _document.Assets.TryGetValue(lit, out var litPixels) && litPixels is not null)
        {
            on = new ExtractSource("lit twin", litPixels, vm.X, vm.Y, vm.Width, vm.Height, bg.Fit, Anchorable: true, Backdrop: vm);
        }
        return true;
    }

    // A slot takes the image under its element, at the element's own size.

    private Task ExtractIntoSlotUnderElementAsync(EditorElement target, ExtractSource source,
        Func<LayoutElement, string, LayoutElement> applyImage)
    {
        // The cut area is the target's own bounds, and resizeToBox is false, so the element keeps
        // its size.
        return RunSlotExtractAsync(target, source,
            new Rect(target.X, target.Y, target.Width, target.Height), applyImage, resizeToBox: false);
    }

    // A box drawn while an element is armed completes that element's extract; with nothing armed
    // it extracts a new image from the photo.

    private void BeginMarqueeExtract(EditorElement target, string what, Func<Rect, Task> complete)
    {
        // Unlike ToggleExtractMode, this leaves _extractKind alone; the pending extract keeps
        // every tool button unhighlighted.
        _pendingExtract = new PendingExtract(target, complete);
        _extractModeActive = true;
        UpdateExtractToolVisual();
        StatusText.Text = "Extract " + what + ": drag a box over the lamp on the cabinet photo.";
    }

    private Task ExtractOnMarqueeReleaseAsync(Rect box)
    {
        // The pending extract is copied to a local before CancelExtractMode clears
        // _pendingExtract, so its completion still runs with the drawn box.
        if (_pendingExtract is { } pending)
        {
            CancelExtractMode();
            return pending.Complete(box);
        }
        // With nothing armed, the box goes to a fresh extract with no target.
        return ExtractAsync(box, null);
    }

    private Task RunSlotExtractAsync(EditorElement target, ExtractSource source, Rect canvasRect,
        Func<LayoutElement, string, LayoutElement> applyImage, bool resizeToBox)
    {
        // A single job, labelled with the source's label.
        return ExtractIntoAsync(target, new[] { (source, applyImage) }, canvasRect, null, resizeToBox, source.Label);
    }

    // Without a lit twin only the off state is extracted; with one, both states are, and the lit
    // result is finished by masking.

    private Task RunBothStatesExtractAsync(EditorElement target, ExtractSource off, ExtractSource? on,
        Rect canvasRect, Func<LayoutElement, string, LayoutElement> applyOff,
        Func<LayoutElement, string, LayoutElement> applyOn, bool resizeToBox)
    {
        // The off job always comes first. With on null there is a single job, no masking step and
        // the label "off (no lit twin set)"; with a lit twin both jobs run and MaskGrabbedLitAsync
        // is passed in.
        var jobs = new List<(ExtractSource, Func<LayoutElement, string, LayoutElement>)> { (off, applyOff) };
        if (on is not null)
        {
            jobs.Add((on, applyOn));
        }
        return ExtractIntoAsync(target, jobs, canvasRect, on is null ? null : MaskGrabbedLitAsync, resizeToBox,
            on is null ? "off (no lit twin set)" : "both states");
    }
}
