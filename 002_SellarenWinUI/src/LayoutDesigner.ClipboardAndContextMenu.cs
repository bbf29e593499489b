/*
 * Edits chaser lamps, keeps an in-memory clipboard of element records, locks elements and builds
 * the designer's right-click menus. Property edits replace an element's immutable Source record,
 * rebuild its control and push one compound undo entry per batch through CommitSources. Copy
 * snapshots the selection as records; paste gives each record a new id and an offset, and also
 * shifts the stored clipboard so repeated pastes cascade. Context menus are built fresh on every
 * right-tap, with items enabled from the current selection and clipboard at that moment. Edit mode
 * gates the right-tap handlers, the menu state and stopping a chaser.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Sellaren.WinUI.Controls;
using Sellaren.Layout;
using Sellaren.Layout.Editing;
using Windows.System;

namespace Sellaren.WinUI;

internal sealed partial class LayoutDesigner
{
    /// <summary>
    /// Selected elements that are not lamps, or that have no chaser, are ignored; only the lamps
    /// that are on a chaser are released.
    /// </summary>
    internal void StopChasingSelection()
    {
        if (!_editMode)
        {
            StatusText.Text = "Enter Edit Mode to stop a chaser.";
            return;
        }

        var onChaser = _selected
            .Where(vm => vm.Source is LampElement { Chaser: not null })
            .ToList();

        if (onChaser.Count == 0)
        {
            StatusText.Text = "Select a chaser bulb to take it off the chaser.";
            return;
        }

        // Release receives the lamps in the same order as onChaser, because CommitSources pairs
        // targets[i] with after[i] by index.
        CommitLamps(onChaser, LampChase.Release(onChaser.Select(vm => (LampElement)vm.Source).ToList()));
        StatusText.Text = $"Took {onChaser.Count} lamps off the chaser. They are unbound: pick each one's lamp " +
            "of the machine again.";
    }

    /// <summary>
    /// Does nothing for non-lamps or lamps already on a chaser. The new chaser takes the step count
    /// and milliseconds last entered in the panel, so fresh bulbs share the clock of the last one
    /// edited.
    /// </summary>
    private void PutOnChaser(EditorElement vm)
    {
        if (vm.Source is not LampElement lamp || lamp.Chaser is not null) return;
        CommitLamps([vm], [LampChase.AssignOne(
            lamp, _lastChaserSteps, _lastChaserStepMilliseconds)]);
        StatusText.Text = "This bulb is on a chaser. Set which count it lights on below; its binding is cleared.";
    }

    private void CommitLamps(
        IReadOnlyList<EditorElement> targets, IReadOnlyList<LampElement> after) =>
        CommitSources(targets, after);

    /// <summary>
    /// targets and after must be the same length and aligned by index. Equal pairs are skipped, so
    /// a no-op edit adds no undo entry and skips the handle and panel refresh. All the changed
    /// elements go into one CompoundEditAction, so a single undo reverts the whole batch.
    /// </summary>
    private void CommitSources(
        IReadOnlyList<EditorElement> targets, IReadOnlyList<LayoutElement> after)
    {
        var actions = new List<MainWindow.IEditAction>(targets.Count);
        for (int i = 0; i < targets.Count; i++)
        {
            var vm     = targets[i];
            var before = vm.Source;
            if (before == after[i]) continue;

            // The control is rebuilt after Source is swapped, because the control is drawn from
            // the new record.
            vm.Source = after[i];
            RebuildElementControl(vm);
            actions.Add(new SourceEditAction(this, vm, before, after[i]));
        }

        if (actions.Count == 0) return;

        UpdateHandles();
        PushAction(new CompoundEditAction(actions));
        // The property panel shows the primary element, so it is redrawn only when that element is
        // one of the targets.
        if (Primary is { } p && targets.Contains(p)) UpdatePropertyPanel();
    }

    // Rows shown where the bulb actually carries a step count.
    private void AddChaserRows(EditorElement vm, LampChaser chaser)
    {
        // Built once from the chaser as it was when the panel opened; the editors below read the
        // current Source when they commit.
        AddHint($"On a chaser board: lit by the cabinet's own counter, bulb {chaser.Step} of {chaser.Steps}. Not wired to the machine, so it has no lamp binding.");

        AddIntEditor("Lights on count", chaser.Step,
            value => CommitIf<LampElement>(vm, s => s with { Chaser = (s.Chaser ?? chaser) with { Step = value } }));

        AddIntEditor("Counts in the cycle", chaser.Steps,
            value =>
            {
                // Only the remembered default for the next PutOnChaser is clamped to 2..32, so
                // entering 40 remembers 32 and entering 1 remembers 2.
                _lastChaserSteps = Math.Clamp(value, 2, 32);
                CommitIf<LampElement>(vm, s => s with { Chaser = (s.Chaser ?? chaser) with { Steps = value } });
            });

        // The stored value may be fractional and is rounded for the integer editor, so 149.6 ms
        // shows as 150.
        AddIntEditor("Milliseconds per count", (int)Math.Round(chaser.StepMilliseconds),
            value =>
            {
                // The remembered default has a floor of 20 ms, so entering 5 remembers 20.
                _lastChaserStepMilliseconds = Math.Max(20, value);
                CommitIf<LampElement>(vm, s => s with { Chaser = (s.Chaser ?? chaser) with { StepMilliseconds = value } });
            });

        AddHint("Every bulb with the same counts and milliseconds runs on one clock, so a border chases in step however far apart its bulbs sit. A real four-way board is about 150 ms a count.");

        var detach = new Button { Content = "Take off the chaser", HorizontalAlignment = HorizontalAlignment.Stretch };
        detach.Click += (_, _) =>
        {
            // This is checked again at click time, because the bulb may have left the chaser after
            // the panel was built.
            if (vm.Source is LampElement ch && ch.Chaser is not null)
            {
                CommitLamps([vm], LampChase.Release([ch]));
                StatusText.Text = "Took this bulb off the chaser. Pick its lamp of the machine again.";
            }
        };
        PropertyHost.Children.Add(detach);
    }

    private void AddPutOnChaserRow(EditorElement vm)
    {
        var put = new Button { Content = "Put on a chaser", HorizontalAlignment = HorizontalAlignment.Stretch };
        put.Click += (_, _) => PutOnChaser(vm);
        PropertyHost.Children.Add(put);
    }

    private void AddHint(string text) =>
        PropertyHost.Children.Add(new TextBlock
        {
            Text = text, TextWrapping = TextWrapping.Wrap,
            Foreground = (Brush)Application.Current.Resources["TextSecondaryBrush"]
        });

    /// <summary>
    /// The separator is added only when at least one chaser item follows, so the menu never ends in
    /// a bare divider.
    /// </summary>
    private void AddChaserItems(MenuFlyout flyout)
    {
        bool make = CanMakeChaserFromSelection();
        bool stop = CanStopChasingSelection();
        if (!make && !stop) return;

        flyout.Items.Add(new MenuFlyoutSeparator());
        if (make) flyout.Items.Add(Item("Make Chaser", true, MakeChaserFromSelection));
        if (stop) flyout.Items.Add(Item("Stop Chasing", true, StopChasingSelection));
    }

    /// <summary>
    /// Plain Ctrl chords call their commands directly. The Ctrl+Shift format chords are registered
    /// as key-down handlers and run through AsMenuItem.
    /// </summary>
    internal void RegisterClipboardAccelerators()
    {
        AddKey(VirtualKey.C, Windows.System.VirtualKeyModifiers.Control, CopySelection);
        AddKey(VirtualKey.X, Windows.System.VirtualKeyModifiers.Control, CutSelection);
        AddKey(VirtualKey.V, Windows.System.VirtualKeyModifiers.Control, PasteClipboard);

        AddKeyDown(
            VirtualKey.C,
            Windows.System.VirtualKeyModifiers.Control | Windows.System.VirtualKeyModifiers.Shift,
            () => AsMenuItem(() => CopyFormatCommand("Ctrl+Shift+C")));

        AddKeyDown(
            VirtualKey.V,
            Windows.System.VirtualKeyModifiers.Control | Windows.System.VirtualKeyModifiers.Shift,
            () => AsMenuItem(() => PasteFormatCommand("Ctrl+Shift+V")));
    }

    /// <summary>
    /// Focus is moved out of the property panel and layer list before the command runs. The command
    /// is queued at low priority so it runs after the focus change is processed. If the queue
    /// refuses it, the command runs at once instead.
    /// </summary>
    private void AsMenuItem(Action command)
    {
        PanelFocus.MoveOutOf(
            PropertyHost,
            LayersList,
            _host.ActiveView,
            "FormatChord");

        bool accepted = _host.DispatcherQueue.TryEnqueue(
            Microsoft.UI.Dispatching.DispatcherQueuePriority.Low,
            () => command());

        if (!accepted)
        {
            command();
        }
    }

    /// <summary>
    /// Replaces the whole clipboard with snapshots of the selection, in selection order. An empty
    /// selection leaves the existing clipboard untouched.
    /// </summary>
    internal void CopySelection()
    {
        if (_selected.Count == 0) return;

        _clipboard.Clear();
        foreach (EditorElement vm in _selected)
        {
            _clipboard.Add(vm.ToRecord());
        }

        RefreshClipboardMenuState();
    }

    internal void CutSelection()
    {
        if (_selected.Count == 0) return;
        // Copy must happen before delete, because deleting clears the selection that copy reads.
        CopySelection();
        DeleteSelected();
    }

    /// <summary>
    /// An empty clipboard is a no-op. Each pasted record gets a fresh id, so pasting the same
    /// clipboard twice never duplicates an id.
    /// </summary>
    internal void PasteClipboard()
    {
        if (_clipboard.Count == 0) return;

        var pasted = new List<LayoutElement>(_clipboard.Count);
        foreach (LayoutElement record in _clipboard)
        {
            pasted.Add(record with
            {
                Id = ElementId.New(),
                X = record.X + PasteOffset,
                Y = record.Y + PasteOffset
            });
        }

        // The stored records are shifted as well, so each paste lands one offset further. With an
        // offset of 10, a record at (100,100) pastes at (110,110), then (120,120).
        for (int i = 0; i < _clipboard.Count; i++)
        {
            _clipboard[i] = _clipboard[i] with
            {
                X = _clipboard[i].X + PasteOffset,
                Y = _clipboard[i].Y + PasteOffset
            };
        }

        AddElements(pasted);
    }

    /// <summary>
    /// Outside edit mode every item here is disabled, whatever the selection or clipboard holds.
    /// </summary>
    internal void RefreshClipboardMenuState()
    {
        bool hasSelection = _editMode && _selected.Count > 0;
        MenuCut.IsEnabled = hasSelection;
        MenuCopy.IsEnabled = hasSelection;
        MenuDuplicate.IsEnabled = hasSelection;
        MenuDelete.IsEnabled = hasSelection;
        MenuPaste.IsEnabled = _editMode && _clipboard.Count > 0;
        MenuCopyFormat.IsEnabled = hasSelection;
        MenuPasteFormat.IsEnabled = _editMode && CanPasteFormat();
        MenuPasteGlow.IsEnabled = _editMode && CanPasteGlow();
        MenuLock.IsEnabled = hasSelection;
        MenuUnlockAll.IsEnabled = _editMode && _editorElements.Any(e => e.IsLocked);
        UpdateArrangeMenuState();
    }

    /// <summary>
    /// Records for which BuildElement returns null get no editor element and are not selected,
    /// while the undo action is given the full records list. The new elements replace the current
    /// selection.
    /// </summary>
    internal void AddElements(IReadOnlyList<LayoutElement> records)
    {
        var added = new List<EditorElement>(records.Count);
        foreach (LayoutElement record in records)
        {
            EditorElement? vm = BuildElement(record);
            if (vm is not null) added.Add(vm);
        }

        _selected.Clear();
        _selected.AddRange(added);
        OnSelectionChanged();
        PushAction(new AddRemoveAction(this, records.ToList(), true, null));
        SyncPhotoGeometry(added);
    }

    /// <summary>
    /// Exposes the live clipboard list, read-only, to callers outside this class.
    /// </summary>
    internal IReadOnlyList<LayoutElement> Clipboard => _clipboard;

    // The drag and resize handle that stands in for an element.
    internal void OnAdornerRightTapped(object sender, Microsoft.UI.Xaml.Input.RightTappedRoutedEventArgs e)
    {
        if (!_editMode) return;
        // The adorner's Tag holds the id of the element it handles.
        if (sender is not Microsoft.UI.Xaml.Shapes.Rectangle r || r.Tag is not string protectedId) return;
        // While the outline is open the tap is consumed, so no menu opens under it.
        if (_outline.IsOpen) { e.Handled = true; return; }

        // The handle sits on top of the shape, so ask the shape what is
        // actually under the pointer and aim the menu at that.
        var at = e.GetPosition(EditOverlay);
        var under = ElementUnderPoint(at);
        if (under is null)
        {
            ShowCanvasContextMenu(r, e.GetPosition(r));
            e.Handled = true;
            return;
        }

        // When the pointer is over a different element, the menu is aimed at that element's
        // adorner. If that element has no adorner, no menu is shown.
        if (under != protectedId)
        {
            if (!_adornerById.TryGetValue(under, out var other)) return;
            r = other;
            protectedId = under;
        }

        if (!TryGetVm(protectedId, out var vm)) return;

        // A locked element gets only a caption and Unlock, whatever else is selected. Unlocking
        // from here also selects it.
        if (vm.IsLocked)
        {
            var flyout = new MenuFlyout
            {
                Items =
                {
                    Caption(LabelOf(vm)),
                    new MenuFlyoutSeparator(),
                    Item("Unlock", true, () => SetLock(vm, false, reselect: true))
                }
            };
            flyout.ShowAt(r, new FlyoutShowOptions { Position = e.GetPosition(r) });
            e.Handled = true;
            return;
        }

        // Right-tapping an unselected element selects it together with its group, replacing the
        // selection. Right-tapping a selected element keeps a multi-selection intact.
        if (!_selected.Contains(vm)) SelectWithGroup(vm, additive: false);

        ShowElementContextMenu(r, e.GetPosition(r));
        e.Handled = true;
    }

    internal void OnOverlayRightTapped(object sender, Microsoft.UI.Xaml.Input.RightTappedRoutedEventArgs e)
    {
        if (!_editMode) return;
        // Only taps that land directly on the overlay count; taps that bubble up from shapes on it
        // are ignored.
        if (!ReferenceEquals(e.OriginalSource, EditOverlay)) return;
        if (_outline.IsOpen) { e.Handled = true; return; }

        ShowCanvasContextMenu(EditOverlay, e.GetPosition(EditOverlay));
        e.Handled = true;
    }

    private void ShowCanvasContextMenu(FrameworkElement target, Windows.Foundation.Point at)
    {
        var flyout = new MenuFlyout
        {
            Items =
            {
                Item("Paste",      _clipboard.Count > 0,
                    PasteClipboard),
                Item("Select All",  _editorElements.Any(Selectable),
                    SelectAll)
            }
        };

        flyout.ShowAt(target, new FlyoutShowOptions { Position = at });
    }

    private void ShowElementContextMenu(FrameworkElement target, Windows.Foundation.Point at)
    {
        // These flags are captured when the menu opens and do not update while it is showing.
        int count = _selected.Count;
        bool any = count > 0;
        bool pasteReady = _clipboard.Count > 0;
        bool two = count >= 2;
        bool grouped = _selected.Exists(s => GroupContaining(s.Id) is not null);
        bool threePlus = count >= 3;

        var flyout = new MenuFlyout
        {
            Items =
            {
                Item("Cut",       any,       CutSelection),
                Item("Copy",      any,       CopySelection),
                Item("Paste",     pasteReady, PasteClipboard),
                Item("Duplicate", any,       DuplicateSelected),
                Item("Delete",    any,       DeleteSelected),

                new MenuFlyoutSeparator(),

                Item("Copy Format",  any,            () => CopyFormatCommand("right-click menu")),
                Item("Paste Format", CanPasteFormat(), () => PasteFormatCommand("right-click menu")),
                Item("Paste Glow",   CanPasteGlow(),   PasteGlow),

                new MenuFlyoutSeparator(),

                Item("Lock",      any,     LockSelection),
                Item("Group",     two,     GroupSelected),
                Item("Ungroup",   grouped, UngroupSelected),

                new MenuFlyoutSeparator(),

                Item("Bring to Front",   any, () => RestackSelection(toFront: true)),
                Item("Bring Forward",    any, () => RestackSelectionByOne(forward: true)),
                Item("Send Backward",    any, () => RestackSelectionByOne(forward: false)),
                Item("Send to Back",     any, () => RestackSelection(toFront: false)),

                new MenuFlyoutSeparator(),

                Item("Size to Artwork", any && CanSizeSelectionToArtwork(),
                    SizeSelectionToArtwork)
            }
        };

        // Offered when there is a frame to pin to and a foreground element,
        // or when something in the selection is already pinned.
        bool hasPhoto = TryGetLivePhotoFrame(WorkingBoard, out _);
        bool hasForeground = _selected.Exists(
            s => s.Source is not BackgroundElement);
        bool hasPinnable = _selected.Exists(
            s => s.Source.PhotoAnchor is not null);
        // True when at least one element is pinned and every non-background element is pinned. A
        // background plus a pinned lamp gives true, so the toggle shows checked and unpins.
        bool allPinned = hasPinnable
            && _selected.TrueForAll(s =>
                s.Source is BackgroundElement || s.Source.PhotoAnchor is not null);

        // Unpinning stays possible without a live photo frame, but pinning needs both a frame and
        // a foreground element.
        if ((hasPhoto && hasForeground) || hasPinnable)
        {
            var toggle = new ToggleMenuFlyoutItem
            {
                Text = "Pin to Photo",
                IsChecked = allPinned,
                IsEnabled = allPinned || (hasPhoto && hasForeground)
            };
            toggle.Click += (_, _) =>
            {
                if (allPinned) UnpinSelectionFromPhoto();
                else PinSelectionToPhoto();
            };
            flyout.Items.Add(new MenuFlyoutSeparator());
            flyout.Items.Add(toggle);
        }

        AddLampMergeItems(flyout);
        AddChaserItems(flyout);
        AddMoveToMachineItems(flyout);

        // Align needs at least two selected elements and Distribute needs three; the sub-items
        // themselves are always enabled.
        var align = new MenuFlyoutSubItem { Text = "Align", IsEnabled = two };
        align.Items.Add(Item("Align Left",   true, () => Align(MainWindow.AlignEdge.Left)));
        align.Items.Add(Item("Align Centre", true, () => Align(MainWindow.AlignEdge.CentreX)));
        align.Items.Add(Item("Align Right",  true, () => Align(MainWindow.AlignEdge.Right)));
        align.Items.Add(Item("Align Top",    true, () => Align(MainWindow.AlignEdge.Top)));
        align.Items.Add(Item("Align Middle", true, () => Align(MainWindow.AlignEdge.CentreY)));
        align.Items.Add(Item("Align Bottom", true, () => Align(MainWindow.AlignEdge.Bottom)));
        flyout.Items.Add(align);

        var distribute = new MenuFlyoutSubItem { Text = "Distribute", IsEnabled = threePlus };
        distribute.Items.Add(Item("Distribute Horizontally", true, () => Distribute(horizontal: true)));
        distribute.Items.Add(Item("Distribute Vertically",   true, () => Distribute(horizontal: false)));
        flyout.Items.Add(distribute);

        flyout.ShowAt(target, new FlyoutShowOptions { Position = at });
    }

    internal void LockSelection()
    {
        // Iterates a snapshot of the selection. Locking does not deselect the elements, and the
        // menu state is refreshed once at the end.
        foreach (EditorElement vm in _selected.ToList())
            SetLock(vm, locked: true, reselect: false);
        RefreshClipboardMenuState();
    }

    internal void UnlockAll()
    {
        foreach (EditorElement vm in _editorElements.Where(e => e.IsLocked).ToList())
            SetLock(vm, locked: false, reselect: false);
        RefreshClipboardMenuState();
    }

    /// <summary>
    /// Does nothing when the element is already in the requested state. Only an unlock with
    /// reselect changes the selection.
    /// </summary>
    private void SetLock(EditorElement vm, bool locked, bool reselect)
    {
        if (vm.IsLocked == locked) return;
        vm.IsLocked = locked;
        if (!locked && reselect) SelectOnly(vm);
    }

    /// <summary>
    /// The click handler ignores its arguments and just invokes the action. A disabled item is
    /// shown but cannot be clicked.
    /// </summary>
    private static MenuFlyoutItem Item(string text, bool enabled, Action invoke)
    {
        var mi = new MenuFlyoutItem { Text = text, IsEnabled = enabled };
        mi.Click += (_, _) => invoke();
        return mi;
    }

    // A menu entry that does nothing, that says what the flyout is showing
    // at the top of it.
    private static MenuFlyoutItem Caption(string text) =>
        new() { Text = text, IsEnabled = false };

    /// <summary>
    /// An element with an empty or whitespace name is labelled by its type name instead.
    /// </summary>
    private static string LabelOf(EditorElement vm) =>
        string.IsNullOrWhiteSpace(vm.Name) ? vm.TypeName : vm.Name;
}
