using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using WindowsPointerPoint = Windows.UI.Input.PointerPoint;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Sellaren.WinUI.Controls;
using Sellaren.Cabinet;
using Sellaren.Layout;
using Sellaren.Layout.Editing;
using Windows.Foundation;

namespace Sellaren.WinUI;

/// <summary>The mutable element state and every editing operation the layout designer and the
/// bundled manifest viewer share: building the cabinet from a manifest, selection, move and
/// resize by handle drag, added shapes, deletion, and the undo history that records them. The
/// host keeps the menus, the property panel's authoring controls, dirty tracking and
/// import/export, which are what make the designer a designer.</summary>
internal sealed partial class LayoutDesigner
{
    private void OnHandleReleased(object sender, PointerRoutedEventArgs e)
    {
        // A release with no resize in progress is left unhandled for other listeners.
        if (!_resizing) return;
        _resizing = false;
        if (sender is CursorHandle handle) handle.ReleasePointerCapture(e.Pointer);
        if (_resizeMembers.Length > 0)
        {
            // Snap the group's bounding box to the grid rather than each member: snapping
            // every member independently could _widen_ the box (unequal rounding), which
            // would fight rather than follow the cursor.
            if (_gridSnap)
            {
                // One member snaps its own bounds. A group snaps the box enclosing all members, in
                // steps of 8.
                var snapped = Sellaren.Layout.Editing.GridSnap.SnapBox(_resizeMembers.Length == 1
                    ? Bounds(_resizeMembers[0].Element)
                    : ProportionalResize.Enclosing(_resizeMembers.Select(m => Bounds(m.Element)).ToList()), 8);
                // If snapping rounds a side down to 0, the clamp keeps it at one grid step of 8,
                // so no member collapses.
                PlaceMembers(new ElementBounds(snapped.X, snapped.Y,
                    Math.Max(8, snapped.Width), Math.Max(8, snapped.Height)));
            }

            // One history entry covers every member, so a single undo reverts the whole group.
            PushGeometryChange(_resizeMembers.Select(m => (m.Element, m.Item3)).ToArray());
            _resizeMembers = Array.Empty<(EditorElement, ElementBounds, MainWindow.Geom)>();
        }
        e.Handled = true;
    }

    /// <summary>Moves and resizes the dragged members for the current pointer extent. A
    /// single selection is placed exactly where the cursor says; a group keeps its outline
    /// shape by scaling every member the same way.</summary>
    private void PlaceMembers(ElementBounds box)
    {
        static void Apply(EditorElement vm, ElementBounds frame)
        {
            vm.X = frame.X;
            vm.Y = frame.Y;
            vm.Width = frame.Width;
            vm.Height = frame.Height;
        }

        if (_resizeMembers.Length == 1)
        {
            Apply(_resizeMembers[0].Element, box);
            return;
        }
        // Each member is scaled from its start bounds, not its current ones, so repeated pointer
        // moves never compound rounding.
        foreach (var (vm, start, _) in _resizeMembers)
            Apply(vm, ProportionalResize.ScaleWithin(start, _resizeStartBox, box));
    }

    private static ElementBounds Bounds(EditorElement vm) => new(vm.X, vm.Y, vm.Width, vm.Height);

    internal Dictionary<MainWindow.Handle, CursorHandle> Handles => _handles;

    /// <summary>Renders a reel's effective row lamps, borrowing the widgets the per-element
    /// settings already built. `lamp-rN` means "the lamp behind RowLampSlots position N",
    /// which for a window reel is the Nth OTHER selected element in manifest order and for a
    /// grid cell is that cell's own slot - so the list is a column per position and a row
    /// per lamp that owns it, and the selected reel never appears in it. One lamp per
    /// position is a bulb behind a window; a grid is a block behind a cell, whose cells are
    /// independent bulbs, each its own binding and bulb-shape picker, and a cell the author
    /// gives a lamp the reel cannot use says why.</summary>
    private void AddReelRowLampBlocks(EditorElement vm, ReelElement reel)
    {
        var lamps = reel.EffectiveRowLamps;
        foreach (var slot in RowLampSlots.For(reel))
        {
            // No record exists yet for this position, so the row shows no lamp. Picking one
            // appends a new ReelRowLamp at the slot's position.
            if (!slot.IsStored)
            {
                _host.AddLampBindingRow(vm, RowLampLabel(reel, slot.Position), null,
                    lamp => CommitIf<ReelElement>(vm, source => source.WithRowLamps(
                        source.EffectiveRowLamps.Append(new ReelRowLamp { Position = slot.Position, Lamp = lamp }).ToList())));
                continue;
            }
            // An index into EffectiveRowLamps. CommitRowLamp re-reads that list and ignores an
            // index that no longer exists.
            int at = slot.Index;
            var row = lamps[at];
            // A disc has no grid (see ReelRowLamp.GridCellLamps), so its block is dropped
            // rather than offered a second set of bulbs the reel would ignore.
            ReelRowLampGrid grid = reel.Style == ReelStyle.Disc ? null : row.Grid;
            string label = grid is null ? RowLampLabel(reel, row.Position)
                : RowLampLabel(reel, row.Position) + ": " + RowLampGrids.CellLabel(0, grid.Columns, grid.DrawnRows);
            // For a grid row this binding is cell 0, so it shows row.Lamp only when cell 0 holds a
            // lamp.
            _host.AddLampBindingRow(vm, label, grid is null || row.GridCellLamps()[0] is not null ? row.Lamp : null,
                lamp => CommitRowLamp(vm, at, current => current with { Lamp = lamp }));
            if (reel.Style != ReelStyle.Disc)
                AddCombo<string>("Bulbs behind this symbol", RowLampGrids.ShapeChoices, RowLampGrids.ShapeOf(row),
                    value => CommitRowLamp(vm, at, current => RowLampGrids.WithShape(current, value)));
            else if (row.Grid is not null)
                AddHint("A disc cannot split a slot into patches, so this row's grid lights the whole slot from cell 1.");
            if (grid is not null)
            {
                // Cell 0 is the lamp above: the slot's bulb keeps its drop ghost, alignment
                // tools and place-a-lamp wizard, and the grid fleshes out its top-left patch.
                var cells = row.GridCellLamps();
                // Starts at 1 because cell 0 is bound by the row above.
                for (int i = 1; i < cells.Count; i++)
                {
                    // Copied so each closure keeps its own cell. A for-loop variable is shared
                    // across iterations, so a captured i would read its final value.
                    int cell = i;
                    _host.AddLampBindingRow(vm, "  " + RowLampGrids.CellLabel(cell, grid.Columns, grid.DrawnRows), cells[cell],
                        lamp => CommitRowLamp(vm, at, current => RowLampGrids.WithCell(current, cell, lamp)));
                }
            }
            // A 0.5 step lets the spinner reach half-position offsets such as the disc default of
            // 0.5.
            AddDoubleEditor(RowLampPositionLabel(reel), row.Position, 0.5, value =>
                CommitRowLamp(vm, at, current => current with { Position = value }));
            AddColourEditor("LED colour (#AARRGGBB, blank for white)", row.LitColour,
                value => CommitRowLamp(vm, at, current => current with { LitColour = value }));
            // `Blend` is the row's list of lamps, the controller's own terms: line 1 is
            // `Lamp`/`LitColour` above, and each "Add lamp line" is another in the list, its
            // own bulb and its own colour, lit together to mix the row's light. A grid row
            // has no blend, so there is no control to offer it.
            IReadOnlyList<LampBlend> lines = grid is null ? row.Blend ?? Array.Empty<LampBlend>() : Array.Empty<LampBlend>();
            for (int i = 0; i < lines.Count; i++)
            {
                // Copied for the same closure reason as the cell index above.
                int lineAt = i;
                _host.AddLampBindingRow(vm, $"  Line {lineAt + 2} lamp", lines[lineAt].Lamp,
                    lamp => CommitRowLamp(vm, at, current => current with { Blend = EditLine(current.Blend, lineAt, line => line with { Lamp = lamp }) }));
                AddColourEditor($"  Line {lineAt + 2} colour", lines[lineAt].LitColour,
                    value => CommitRowLamp(vm, at, current => current with { Blend = EditLine(current.Blend, lineAt, line => line with { LitColour = value }) }));
            }
            var rowButtons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            var addLine = new Button { Content = "Add lamp line" };
            ToolTipService.SetToolTip(addLine, "Another lamp behind the same position, with its own colour: an RGB LED is three lines (red, green, blue), and the row is washed in the mix of the lines that are lit.");
            addLine.Click += (_, _) => CommitRowLamp(vm, at,
                current => current with { Blend = (current.Blend ?? Array.Empty<LampBlend>()).Append(new LampBlend()).ToList() });
            var remove = new Button { Content = "Remove row lamp" };
            // Returning null makes CommitRowLamp remove the row.
            remove.Click += (_, _) => CommitRowLamp(vm, at, _ => null);
            // Grid rows have no blend, so only the remove button is offered.
            if (grid is null) rowButtons.Children.Add(addLine);
            rowButtons.Children.Add(remove);
            PropertyHost.Children.Add(rowButtons);
        }
        AddHint("A row lamp lights the band behind one position of the window. With no LED colour it is a white bulb: the band at its own colours. With a colour, or further lamp lines, it is an RGB LED and washes the band in the colour the machine mixes. Several bulbs behind one symbol (an A and a B bulb, or a top box's block of six) are a grid: each cell is its own lamp lighting its own patch, and a cell left empty stays bright. Copy a cell from the Lamp Matrix (lamp-r2-c0 and so on) where the machine names none.");
        var addLamp = new Button { Content = "Add row lamp", HorizontalAlignment = HorizontalAlignment.Stretch };
        addLamp.Click += (_, _) =>
        {
            // A fresh window reel is the slot's bulb (offset 0); a disc at 0.5 gets the
            // window bulbs at 0 and 1 first, because a disc position 0 means the reel's
            // own slot and the default must not put three lamps behind one symbol.
            var rows = reel.EffectiveRowLamps.ToList();
            bool disc = reel.Style == ReelStyle.Disc;
            // The two extra bulbs are seeded only for an empty disc that passes both size checks.
            // For example, 4 columns and 3 rows give 4 + 2×3 = 10, which is within 32, so they are
            // added.
            if (disc && rows.Count == 0 && reel.Rows is { } rows0 && rows0.Rows >= 3 && rows0.Columns + 2 * rows0.Rows <= 32)
            {
                rows.Add(new ReelRowLamp { Position = 0, Grid = new ReelRowLampGrid() });
                rows.Add(new ReelRowLamp { Position = 1, Grid = new ReelRowLampGrid() });
            }
            rows.Add(new ReelRowLamp { Position = disc ? 0.5 : 0.0 });
            CommitIf<ReelElement>(vm, source => source.WithRowLamps(rows));
        };
        PropertyHost.Children.Add(addLamp);
    }

    /// <summary>Applies one row lamp's change through the manifest. Returning null for a
    /// bulb deletes it (the bare row-list property); a grid cell that ends up empty stays,
    /// because an explicit all-null grid's length IS the matrix depth, and an empty one
    /// would turn back into plain window behaviour.</summary>
    private void CommitRowLamp(EditorElement vm, int index, Func<ReelRowLamp, ReelRowLamp> change) =>
        CommitIf<ReelElement>(vm, source =>
        {
            var rows = source.EffectiveRowLamps.ToList();
            // An index from an earlier panel build that is now past the end leaves the reel
            // unchanged.
            if (index >= rows.Count) return source;
            var edited = change(rows[index]);
            if (edited is null) rows.RemoveAt(index);
            else rows[index] = edited;
            return source.WithRowLamps(rows);
        });

    /// <summary>Edits one lamp of a row's blend list, committing null when the last one is
    /// deleted - the list IS the lamp set, so the record has no window-exclusive lamp to
    /// fall back to (see ReelWindowLampRow.DisplayedLitLamps).</summary>
    private static IReadOnlyList<LampBlend> EditLine(IReadOnlyList<LampBlend> lines, int index,
        Func<LampBlend, LampBlend> change)
    {
        // A null list is treated as empty.
        var edited = (lines ?? System.Array.Empty<LampBlend>()).ToList();
        // An out-of-range index returns the original list untouched, including null.
        if (index >= edited.Count) return lines;
        var line = change(edited[index]);
        if (line is null) edited.RemoveAt(index);
        else edited[index] = line;
        // An empty list is stored as null, never as an empty list.
        return edited.Count == 0 ? null : edited;
    }

    /// <summary>The reel element's selection label for one position: a disc's whole-number
    /// positions are wheel slots; every other offset is a band behind the window.</summary>
    internal static string RowLampLabel(ReelElement reel, double position) => RowLampSlots.Label(reel, position);

    /// <summary>The editor's own account of what a row lamp's position means, which the
    /// record does not state: a disc position is whole slots from the pointer (clockwise
    /// screen-space), a spinner's is a signed offset up the column, a spinning rooms reel's
    /// a signed offset along the window row.</summary>
    private static string RowLampPositionLabel(ReelElement reel)
    {
        if (reel.Style == ReelStyle.Disc) return "Position (slots clockwise from the pointer)";
        return reel.Orientation == ReelOrientation.Horizontal
            ? "Position (symbols from the win line, negative left)"
            : "Position (symbols from the win line, negative above)";
    }

    private void AddDoubleEditor(string header, double value, double step, Action<double> commit)
    {
        var box = new NumberBox
        {
            Header = header,
            Value = value,
            SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact,
            SmallChange = step,
            LargeChange = step * 2
        };
        box.ValueChanged += (_, args) =>
        {
            // Edits made while the panel is being filled are ignored. NumberBox reports NaN when
            // its text is cleared, so a blank box commits nothing.
            if (_suppressPropertyPanel || !double.IsFinite(args.NewValue)) return;
            commit(args.NewValue);
        };
        ToolTipService.SetToolTip(box, header);
        PropertyHost.Children.Add(box);
    }

    internal void InitialiseSkinState(LayoutManifest manifest)
    {
        _workingManifest = manifest;

        // A `--skin` name overrides the machine's default for this run; it is never written
        // back, so a read-only deployment or a demo launched with a particular photo style
        // never changes the machine's own saved default.
        string skin = StartupSkinArgument();
        // The saved choice is read only when no --skin was given.
        string persistedSkin = skin is null ? _settings.ActiveSkinFor(manifest.Id) : null;
        // Both paths resolve, so a stale saved or default id ends in Classic rather than in a
        // missing skin.
        _activeSkinId = skin is not null ? ResolveStartupSkinId(manifest, skin) : ResolveSkinId(manifest, persistedSkin ?? manifest.DefaultSkinId);

        RebuildCabinetStyleMenu();
        RebuildRomVariantMenu();
    }

    /// <summary>The cabinet style named on the command line, or null when none was asked
    /// for. Kept apart from <see cref="ResolveStartupSkinId"/> so that parsing the command
    /// line and resolving a name against a manifest stay separate.</summary>
    internal static string StartupSkinArgument() => LaunchArguments.Current.Skin;

    /// <summary>`--skin` choosing `"Classic"` while a drawn-panel machine happens to have a
    /// skin with exactly that name must still mean Classic: the sentinel id wins over a
    /// skin's name. An id or name that matches nothing falls back to the machine's default.</summary>
    private static string ResolveStartupSkinId(LayoutManifest manifest, string requested)
    {
        // The sentinel is checked by id or name before any skin is searched.
        if (requested.Equals(DrawnSkinId, StringComparison.OrdinalIgnoreCase) ||
            requested.Equals(DrawnSkinName, StringComparison.OrdinalIgnoreCase))
            return DrawnSkinId;

        // An id match is preferred over a name match, so a skin named like another skin's id
        // cannot take its place.
        var matched = manifest.Skins.FirstOrDefault(s => string.Equals(s.Id, requested, StringComparison.OrdinalIgnoreCase))
                      ?? manifest.Skins.FirstOrDefault(s => string.Equals(s.Name, requested, StringComparison.OrdinalIgnoreCase));
        // The default is resolved too, so a default naming a deleted skin still yields Classic.
        return matched?.Id ?? ResolveSkinId(manifest, manifest.DefaultSkinId);
    }

    /// <summary>Switches which cabinet style is built and edited, without touching the
    /// window size: the drawn panel is a single fixed page, every photo skin its own window
    /// size. Every skin's element list is kept in one shared model, so switching
    /// teardown-then-rebuild always reflects the committed state.</summary>
    internal void SwitchActiveSkin(string skinId)
    {
        string resolved = ResolveSkinId(_workingManifest, skinId);
        // Unknown ids and null resolve to Classic, so they differ from skinId and stop here. Only
        // Classic itself passes as the sentinel.
        if (resolved != skinId) return;     // the named skin no longer exists; nothing to switch to.
        if (resolved == _activeSkinId)
        {
            // After a rebuild that lost the active skin the radio for the now-active skin
            // would otherwise stay off until the next switch.
            RebuildCabinetStyleMenu();
            return;
        }

        CloseKeyMappingWindow();

        // Carry whatever the current skin has accumulated (and any in-flight model-edit
        // changes) into the working manifest before leaving it, so switching back later
        // restores the exact same state rather than coming up empty.
        _workingManifest = BuildCurrentManifest();

        _activeSkinId = resolved;
        // Storing null when the new skin is the manifest's default keeps the setting following the
        // default rather than pinning it. For example, with DefaultSkinId null, the default
        // resolves to Classic, so switching to Classic stores null.
        _settings.RememberActiveSkin(_workingManifest.Id,
            resolved == ResolveSkinId(_workingManifest, _workingManifest.DefaultSkinId) ? null : resolved);
        // The selection refers to elements the reset below discards.
        ClearSelection();

        ResetCabinet();
        // Undo entries hold EditorElement instances from the torn-down cabinet (see
        // PushGeometryChange), so they cannot apply to the one rebuilt below.
        _history.Clear();
        // ActiveSkinManifest reads _activeSkinId, so this has to follow the assignment above, or
        // the window would rebuild the skin it just left.
        BuildCabinetFrom(ActiveSkinManifest(), wireWindowChrome: true);

        RebuildCabinetStyleMenu();
        UpdatePropertyPanel();
        StatusText.Text = resolved == DrawnSkinId
            ? "Cabinet style: Classic"
            : $"Cabinet style: {_workingManifest.Skins.First(s => s.Id == resolved).Name}";
    }

    /// <summary>Folds the editor's current in-memory (post-edit) element state back into
    /// whichever element list it belongs to: the drawn panel is the manifest's own, a
    /// photo skin is that skin's own (see <see cref="LayoutSkin"/>).</summary>
    internal LayoutManifest CommitActiveSkinElements(LayoutManifest manifest)
    {
        var elements = _editorElements.Select(vm => vm.ToRecord()).ToList();
        // Classic's elements live in the manifest itself rather than in a skin.
        if (_activeSkinId == DrawnSkinId)
            return manifest with { Elements = elements };

        // Only the active skin's list is replaced; every other skin keeps its stored elements.
        var skins = manifest.Skins.Select(skin => skin.Id == _activeSkinId ? skin with { Elements = elements } : skin).ToList();
        return manifest with { Skins = skins };
    }

    /// <summary>The exact manifest the window is currently building and editing: only the
    /// active skin's own element list (and, for a photo skin, its canvas size and background
    /// colour) differs from <see cref="_workingManifest"/>, which always holds every skin's
    /// last-bundled state. Used to rebuild the window for that skin rather than the stored
    /// manifest itself.</summary>
    internal LayoutManifest ActiveSkinManifest()
    {
        // For Classic this is null, and the manifest's own canvas size and background are kept.
        var skin = _activeSkinId == DrawnSkinId ? null : _workingManifest.Skins.FirstOrDefault(s => s.Id == _activeSkinId);
        return _workingManifest with
        {
            Elements = ActiveElements(_workingManifest, _activeSkinId),
            CanvasWidth = skin?.CanvasWidth ?? _workingManifest.CanvasWidth,
            CanvasHeight = skin?.CanvasHeight ?? _workingManifest.CanvasHeight,
            BackgroundColour = skin?.BackgroundColour ?? _workingManifest.BackgroundColour,
        };
    }

    private static IReadOnlyList<LayoutElement> ActiveElements(LayoutManifest manifest, string skinId)
    {
        if (skinId == DrawnSkinId) return manifest.Elements;
        // skinId must name a skin, or First throws.
        return manifest.Skins.First(skin => skin.Id == skinId).Elements;
    }

    /// <summary>Any id that names a skin in the manifest stays as it is; anything else
    /// (including a null reference) falls back to Classic, so a stale or unknown id never
    /// leaves the window with no artwork at all.</summary>
    private static string ResolveSkinId(LayoutManifest manifest, string skinId)
    {
        if (skinId is not null && skinId != DrawnSkinId && manifest.Skins.Any(skin => skin.Id == skinId))
            return skinId;
        return DrawnSkinId;
    }

    internal void RebuildCabinetStyleMenu()
    {
        MenuCabinetStyle.Items.Clear();
        MenuCabinetStyle.IsEnabled = _layoutOpen;
        // Classic is not a manifest skin, so it has nothing to rename or delete.
        MenuRenameSkin.IsEnabled = _layoutOpen && _activeSkinId != DrawnSkinId;
        MenuDeleteSkin.IsEnabled = _layoutOpen && _activeSkinId != DrawnSkinId;
        MenuDuplicateSkin.IsEnabled = _layoutOpen;
        MenuImportSkin.IsEnabled = _layoutOpen;
        MenuAddPhotoSkin.IsEnabled = _layoutOpen;
        MenuAddPhotoSkinFromImage.IsEnabled = _layoutOpen;

        // Generating lamps and buttons from sprites needs a photo style to generate from.
        MenuAddLampFromSprites.IsEnabled = _layoutOpen && IsPhotoSkinActive();
        MenuAddButtonFromSprites.IsEnabled = _layoutOpen && IsPhotoSkinActive();

        // Classic is always listed first, matching index 0 in the toolbar selector.
        AddCabinetStyleMenuItem(DrawnSkinName, DrawnSkinId);
        foreach (var skin in _workingManifest.Skins)
            AddCabinetStyleMenuItem(string.IsNullOrWhiteSpace(skin.Name) ? skin.Id : skin.Name, skin.Id);

        MenuCabinetStyle.Items.Add(new MenuFlyoutSeparator());
        // A null DefaultSkinId means Classic is the default.
        bool isDefault = _activeSkinId == DrawnSkinId ? _workingManifest.DefaultSkinId is null : _workingManifest.DefaultSkinId == _activeSkinId;
        var setDefault = new MenuFlyoutItem { Text = "Set current style as default", IsEnabled = _layoutOpen && !isDefault };
        setDefault.Click += OnMenuSetDefaultSkin;
        MenuCabinetStyle.Items.Add(setDefault);

        RebuildSkinSelector();
    }

    /// <summary>Mirrors every style the Cabinet Style menu lists into the toolbar combobox,
    /// selection following <see cref="_activeSkinId"/> (including Classic, which only ever
    /// lives in the drawn page rather than in the manifest). <see cref="_suppressSkinSelector"/>
    /// guards the rebuild's own <c>SelectedIndex</c> assignment below so that it does not
    /// switch styles on its own.</summary>
    private void RebuildSkinSelector()
    {
        // Set before Items.Clear as well as before SelectedIndex, since removing the selected item
        // also changes the selection.
        _suppressSkinSelector = true;
        try
        {
            // Rebuild only on a real structural change (a skin added, removed, renamed,
            // reordered, or a different machine entirely), not on every selection change:
            // clearing and refilling the items too eagerly can leave the dropdown rendered
            // broken. The selection highlight itself still follows `SelectedIndex` below on
            // every call.
            if (!SkinSelectorItemsMatchManifest())
            {
                SkinSelector.Items.Clear();
                SkinSelector.Items.Add(new ComboBoxItem { Content = DrawnSkinName, Tag = DrawnSkinId });
                foreach (var skin in _workingManifest.Skins)
                    SkinSelector.Items.Add(new ComboBoxItem { Content = string.IsNullOrWhiteSpace(skin.Name) ? skin.Id : skin.Name, Tag = skin.Id });
            }
            SkinSelector.SelectedIndex = ActiveSkinSelectorIndex();
            // With no photo skins, Classic is the only choice, so the selector is hidden.
            SkinSelector.Visibility = _layoutOpen && _workingManifest.Skins.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        finally
        {
            _suppressSkinSelector = false;
        }
    }

    /// <summary><see cref="RebuildSkinSelector"/> only rebuilds when the menu's structure
    /// actually changed - the same `[Classic] + skins` sequence every non-rebuild path
    /// (e.g. a plain switch) starts from.</summary>
    private bool SkinSelectorItemsMatchManifest()
    {
        // The count is one more than the skins, for Classic at index 0.
        if (SkinSelector.Items.Count != _workingManifest.Skins.Count + 1)
            return false;
        // The first item must be the Classic sentinel in both tag and text.
        if (SkinSelector.Items[0] is not ComboBoxItem first || (string)first.Tag != DrawnSkinId || (string)first.Content != DrawnSkinName)
            return false;
        for (int i = 0; i < _workingManifest.Skins.Count; i++)
        {
            var skin = _workingManifest.Skins[i];
            // The menu and this check use the same fallback to the id for a blank name.
            string name = string.IsNullOrWhiteSpace(skin.Name) ? skin.Id : skin.Name;
            if (SkinSelector.Items[i + 1] is not ComboBoxItem item || (string)item.Tag != skin.Id || (string)item.Content != name)
                return false;
        }
        return true;
    }

    private int ActiveSkinSelectorIndex()
    {
        if (_activeSkinId == DrawnSkinId) return 0;
        for (int i = 0; i < _workingManifest.Skins.Count; i++)
        {
            if (_workingManifest.Skins[i].Id == _activeSkinId)
                return i + 1;
        }
        return 0; // Classic, if the active skin id is somehow stale.
    }

    internal void OnSkinSelectorChanged(object sender, Microsoft.UI.Xaml.Controls.SelectionChangedEventArgs e)
    {
        if (_suppressSkinSelector) return;
        // Only items tagged with a string id switch styles.
        if (SkinSelector.SelectedItem is ComboBoxItem { Tag: string skinId })
            SwitchActiveSkin(skinId);
        // The combo box is keyboard-focusable, so clicking the toolbar's skin selector
        // steals the input focus the on-window mapping listener needs - hand it straight
        // back so the next mapping-mode scancode still lands.
        FocusKeySink();
    }

    private void AddCabinetStyleMenuItem(string name, string skinId)
    {
        // Clicking a ToggleMenuFlyoutItem flips its own check mark. Clicking the active style
        // unchecks it, and SwitchActiveSkin's same-id branch rebuilds the menu to restore it.
        var item = new ToggleMenuFlyoutItem { Text = name, Tag = skinId, IsChecked = skinId == _activeSkinId };
        item.Click += OnMenuViewCabinetStyle;
        MenuCabinetStyle.Items.Add(item);
    }

    private void OnMenuViewCabinetStyle(object sender, RoutedEventArgs e)
    {
        // Focus goes back to the key sink whether or not a switch happened.
        if (sender is ToggleMenuFlyoutItem { Tag: string skinId })
            SwitchActiveSkin(skinId);
        FocusKeySink();
    }

    private void OnMenuSetDefaultSkin(object sender, RoutedEventArgs e)
    {
        if (!_layoutOpen) return;
        // The edits are folded in first, so replacing _workingManifest does not drop in-flight
        // element changes. Classic is stored as a null default.
        _workingManifest = BuildCurrentManifest() with { DefaultSkinId = _activeSkinId == DrawnSkinId ? null : _activeSkinId };
        MarkDirty();
        RebuildCabinetStyleMenu();
        StatusText.Text = _activeSkinId == DrawnSkinId
            ? "Classic is now the default cabinet style."
            : $"{_workingManifest.Skins.First(s => s.Id == _activeSkinId).Name} is now the default cabinet style.";
        FocusKeySink();
    }
}
