/*
 * Builds the property-panel rows that style buttons, lamps, text labels, segment displays, reels
 * and payout chutes, plus a cabinet-wide win-line section, and keeps the editor's machine focus in
 * step with the cabinet's seats. Each row gets the element's current value and a callback that
 * commits a `with` copy of the source record through CommitIf for that element type. Win-line
 * changes instead replace the working manifest through an undoable WinLineAction and then refresh
 * the host's reel windows. RefreshMachineFilter rebuilds the seat list and the machine combo, and
 * FocusMachine and MoveToMachine change the focused board or an element's board. All three end by
 * recomputing each element's InFocus flag and pruning the selection.
 */
using Sellaren.Cabinet;
using Sellaren.Layout;
using Sellaren.Layout.Editing;
using Sellaren.Layout.Linked;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Sellaren.WinUI;

internal sealed partial class LayoutDesigner
{
    /// <summary>
    /// Sizes and radii are clamped with Math.Max, so a typed -3 is stored as 0, which the labels
    /// treat as the default. NullIfEmpty turns a cleared colour box into null, which removes the
    /// override rather than storing an empty string.
    /// </summary>
    private void AddButtonLookRows(EditorElement vm, ButtonElement b)
    {
        AddDoubleEditor("Legend size (0 = default)", b.FontSize, 1, v => CommitIf<ButtonElement>(vm, s => s with { FontSize = Math.Max(0, v) }));
        AddColourEditor("Legend colour (#AARRGGBB)", b.TextColour, t => CommitIf<ButtonElement>(vm, s => s with { TextColour = NullIfEmpty(t) }));
        AddColourEditor("Legend lit colour (#AARRGGBB)", b.LitTextColour, t => CommitIf<ButtonElement>(vm, s => s with { LitTextColour = NullIfEmpty(t) }));
        AddHint("The lit legend colour shows while the button's lamp is lit.");
        AddColourEditor("Border colour (#AARRGGBB)", b.BorderColour, t => CommitIf<ButtonElement>(vm, s => s with { BorderColour = NullIfEmpty(t) }));
        AddDoubleEditor("Corner radius (0 = default)", b.CornerRadius, 1, v => CommitIf<ButtonElement>(vm, s => s with { CornerRadius = Math.Max(0, v) }));
    }

    /// <summary>
    /// Lamps keep separate legend colours for lit and dark, and, unlike buttons, a border width
    /// that also clamps negatives to 0.
    /// </summary>
    private void AddLampLookRows(EditorElement vm, LampElement l)
    {
        AddDoubleEditor("Legend size (0 = default)", l.FontSize, 1, v => CommitIf<LampElement>(vm, s => s with { FontSize = Math.Max(0, v) }));
        AddColourEditor("Legend lit colour (#AARRGGBB)", l.OnTextColour, t => CommitIf<LampElement>(vm, s => s with { OnTextColour = NullIfEmpty(t) }));
        AddColourEditor("Legend dark colour (#AARRGGBB)", l.OffTextColour, t => CommitIf<LampElement>(vm, s => s with { OffTextColour = NullIfEmpty(t) }));
        AddColourEditor("Border colour (#AARRGGBB)", l.BorderColour, t => CommitIf<LampElement>(vm, s => s with { BorderColour = NullIfEmpty(t) }));
        AddDoubleEditor("Border width (0 = one unit)", l.BorderThickness, 0.5, v => CommitIf<LampElement>(vm, s => s with { BorderThickness = Math.Max(0, v) }));
        AddDoubleEditor("Corner radius (0 = default)", l.CornerRadius, 1, v => CommitIf<LampElement>(vm, s => s with { CornerRadius = Math.Max(0, v) }));
    }

    private void AddBacklitRow(EditorElement vm, LampElement l)
    {
        // Backlit is a plain flag on the lamp record, committed straight from the tick state.
        AddCheckEditor("Back-lit artwork", l.Backlit, v => CommitIf<LampElement>(vm, s => s with { Backlit = v }));
        AddHint("Draws the lamp's artwork as a printed legend inside its panel, fading with the lamp, rather than as a photograph of the lens.");
    }

    private void AddTextLabelRows(EditorElement vm, TextLabelElement t)
    {
        // A null from the text box is stored as an empty string, so Text itself never becomes null
        // through this row.
        AddTextEditor("Text", t.Text, s => CommitIf<TextLabelElement>(vm, e => e with { Text = s ?? "" }));
        // The cast truncates a fractional size for display, so 12.7 shows as 12. A commit clamps
        // to at least 1, so typing 0 stores 1.
        AddIntEditor("Font size", (int)t.FontSize, v => CommitIf<TextLabelElement>(vm, e => e with { FontSize = Math.Max(1, v) }));
        AddTextEditor("Colour (#AARRGGBB)", t.Colour, s => CommitIf<TextLabelElement>(vm, e => e with { Colour = NullIfEmpty(s) }));
        AddFontFamilyEditor(t.FontFamily, f => CommitIf<TextLabelElement>(vm, e => e with { FontFamily = f }));
        // TextWeightChoice.Of reads the current choice from the whole element, and Apply returns
        // the updated element, so weight may span more than one field of the record.
        AddCombo("Weight", TextWeightChoice.LabelChoices, TextWeightChoice.Of(t),
            v => CommitIf<TextLabelElement>(vm, e => TextWeightChoice.Apply(e, v)));
        AddHint("Bold is the weight the old Bold box drew. Heavy is heavier still.");
        AddCombo("Align", Enum.GetValues<TextAlign>(), t.Align, v => CommitIf<TextLabelElement>(vm, e => e with { Align = v }));
        AddCombo("Vertical align", Enum.GetValues<VerticalTextAlign>(), t.VerticalAlign, v => CommitIf<TextLabelElement>(vm, e => e with { VerticalAlign = v }));
        AddIntEditor("Letter spacing (1/1000 em)", t.CharacterSpacing, v => CommitIf<TextLabelElement>(vm, e => e with { CharacterSpacing = v }));
        AddCheckEditor("Wrap", t.Wrap, v => CommitIf<TextLabelElement>(vm, e => e with { Wrap = v }));
        AddColourEditor("Fill (#AARRGGBB)", t.BackgroundColour, s => CommitIf<TextLabelElement>(vm, e => e with { BackgroundColour = NullIfEmpty(s) }));
        AddColourEditor("Border colour (#AARRGGBB)", t.BorderColour, s => CommitIf<TextLabelElement>(vm, e => e with { BorderColour = NullIfEmpty(s) }));
        AddDoubleEditor("Border width", t.BorderThickness, 0.5, v => CommitIf<TextLabelElement>(vm, e => e with { BorderThickness = Math.Max(0, v) }));
        AddDoubleEditor("Corner radius", t.CornerRadius, 1, v => CommitIf<TextLabelElement>(vm, e => e with { CornerRadius = Math.Max(0, v) }));
    }

    private void AddSegmentDisplayLookRows(EditorElement vm, SegmentDisplayElement seg)
    {
        // DigitOffset is not clamped here, so a negative value reaches the record as typed.
        AddIntEditor("First board digit (0 = the first)", seg.DigitOffset, v => CommitIf<SegmentDisplayElement>(vm, e => e with { DigitOffset = v }));
        AddHint("Which of the board's digits this glass starts at, for a cabinet that wires one run of digits as several glasses.");
        AddSegmentDigitStreamRow(vm);
        // Hiding the outlines draws the digits as text instead.
        var asText = SegmentDisplayText.DrawsAsText(seg);
        // The tick state comes from DrawsAsText, and a change gives or takes the font that makes
        // it so; the text rows below appear only while asText is true.
        AddCheckEditor("Draw the digits as text in a font", asText, v => CommitIf<SegmentDisplayElement>(vm, new SegmentUseFontEdit { v = v }.Apply));
        if (asText)
        {
            // The shown height comes from FontSizeOf, which may differ from the stored FontSize,
            // while the commit writes FontSize directly.
            AddDoubleEditor("Digit height", SegmentDisplayText.FontSizeOf(seg), 1, v => CommitIf<SegmentDisplayElement>(vm, e => e with { FontSize = v }));
            AddFontFamilyEditor(seg.FontFamily, f => CommitIf<SegmentDisplayElement>(vm, e => e with { FontFamily = f }));
            // A missing spacing shows as 0, and any commit, even of 0, stores a number where there
            // was null.
            AddIntEditor("Digit spacing (1/1000 em)", seg.CharacterSpacing ?? 0, v => CommitIf<SegmentDisplayElement>(vm, e => e with { CharacterSpacing = v }));
            AddTextEditor("Shown with no amount", seg.Placeholder, v => CommitIf<SegmentDisplayElement>(vm, e => e with { Placeholder = NullIfEmpty(v) }));
            AddHint("Shown while the board drives none of this glass's digits, for example ----.");
        }
        AddColourEditor("Bezel colour (#AARRGGBB)", seg.BorderColour, t => CommitIf<SegmentDisplayElement>(vm, e => e with { BorderColour = NullIfEmpty(t) }));
        // The optional editor can hand back null, which leaves the radius unset instead of storing
        // 0.
        AddOptionalNumberEditor("Corner radius", seg.CornerRadius, 1, v => CommitIf<SegmentDisplayElement>(vm, e => e with { CornerRadius = v }));
    }

    // Which window colours apply depends on which rendering draws this reel.
    private void AddReelWindowLookRows(EditorElement vm, ReelElement r)
    {
        // An animated reel is drawn as a disc with a pointer, so the same three record fields get
        // disc wording in the labels below.
        var animated = r.Style == ReelStyle.Animated;
        // Animated reels always get these rows. Other styles get them only when a board styles
        // reel windows.
        if (!animated && !_host.BoardStylesReelWindows)
        {
            // No board here offers the field, so there is nothing to set and nothing to say.
            return;
        }
        // An unset ShowPayline shows as ticked, matching a default of showing the line.
        AddCheckEditor(animated ? "Show the pointer" : "Show the payline", r.ShowPayline ?? true,
            v => CommitIf<ReelElement>(vm, e => e with { ShowPayline = v }));
        // The read-out and corner radius apply only to the non-animated window, so animated reels
        // never get those two rows.
        if (!animated)
        {
            AddCheckEditor("Show the mechanism read-out", r.ShowDiagnostics, v => CommitIf<ReelElement>(vm, e => e with { ShowDiagnostics = v }));
            AddOptionalNumberEditor("Corner radius", r.CornerRadius, 1, v => CommitIf<ReelElement>(vm, e => e with { CornerRadius = v }));
        }
        AddColourEditor(animated ? "Rim colour (#AARRGGBB)" : "Frame colour (#AARRGGBB)", r.FrameColour,
            v => CommitIf<ReelElement>(vm, e => e with { FrameColour = NullIfEmpty(v) }));
        AddColourEditor(animated ? "Disc face colour (#AARRGGBB)" : "Behind the strip (#AARRGGBB)", r.WindowColour,
            v => CommitIf<ReelElement>(vm, e => e with { WindowColour = NullIfEmpty(v) }));
        AddColourEditor(animated ? "Pointer colour (#AARRGGBB)" : "Payline colour (#AARRGGBB)", r.PaylineColour,
            v => CommitIf<ReelElement>(vm, e => e with { PaylineColour = NullIfEmpty(v) }));
    }

    private void AddReelBandStartRow(EditorElement vm, ReelElement r)
    {
        // Without a band image there is no picture to turn, so the row is left out entirely.
        if (r.BandImage == null) return;
        // Negatives clamp to 0, and no upper bound is applied here against the number of stops.
        AddIntEditor("Band start (stop at the top of the picture)", r.BandStart,
            v => CommitIf<ReelElement>(vm, e => e with { BandStart = Math.Max(0, v) }));
        AddHint("For a scan that begins on a stop other than the one on the win line at home. It turns the picture only; the symbols, and what the machine pays on, stay put.");
    }

    private void AddPayoutTrayColourRow(EditorElement vm, PayoutChuteElement pc)
    {
        // Single row, following the same empty-to-null rule as the other colour fields.
        AddColourEditor("Tray colour (#AARRGGBB)", pc.TrayColour, t => CommitIf<PayoutChuteElement>(vm, s => s with { TrayColour = NullIfEmpty(t) }));
    }

    // Hidden outright rather than greyed where the board cannot style reel windows, so an
    // editor never sees a control that cannot do anything.
    private void AddLayoutRows()
    {
        // The section also needs the layout area to be open, so either condition alone hides it.
        if (!_layoutOpen || !_host.BoardStylesReelWindows) return;
        PropertyHost.Children.Add(new TextBlock { Text = "Layout", Style = (Style)Application.Current.Resources["PanelHeaderStyle"] });
        // m only seeds the initial values. The callbacks reread _workingManifest because
        // ApplyWinLine replaces the record on every commit, so a captured m would go stale after
        // the first edit.
        var m = _workingManifest;

        // The two together because WinLineThickness is a width, and a width means nothing on a
        // line that is not there.
        AddCombo("Win line", Enum.GetValues<WinLineStyle>(), m.WinLineStyle, v => CommitWinLine(v, _workingManifest.WinLineThickness));
        AddOptionalNumberEditor("Win line thickness", m.WinLineThickness, 0.5, v =>
        {
            var style = _workingManifest.WinLineStyle;
            // Zero, negative or blank thickness is stored as null: 0 becomes null, 1.5 stays 1.5.
            CommitWinLine(style, v is > 0 ? v : null);
        });
        AddHint("Boxes frames the win-line symbol on every reel window; Line draws one line across each window at the win line. The thickness is in layout units and applies to both. Each window's own payline colour and Show the payline still apply.");
    }

    // Undoable, because changing whether a machine shows a frame is a layout decision with
    // consequences the same as resizing a window.
    private void CommitWinLine(WinLineStyle style, double? thickness)
    {
        var m = _workingManifest;
        // Returning here means an unchanged pair never produces an undo step. Two nulls compare
        // equal for the double? thickness.
        if (m.WinLineStyle == style && m.WinLineThickness == thickness) return;
        // The action holds both the old and new pairs, so undo can restore the exact prior style
        // and thickness, including a null thickness.
        var action = new WinLineAction(this, (m.WinLineStyle, m.WinLineThickness), (style, thickness));
        // The change is applied before the action is pushed, so the manifest already shows the new
        // value when it enters the history.
        action.Redo();
        PushAction(action);
    }

    private void ApplyWinLine((WinLineStyle Style, double? Thickness) value)
    {
        // The manifest is a record, so the win-line fields are changed on a new copy that replaces
        // the working one.
        _workingManifest = _workingManifest with { WinLineStyle = value.Style, WinLineThickness = value.Thickness };
        _host.RefreshReelWindows();
    }

    /// <summary>
    /// Whole-cabinet focus (null) is reported as board 0.
    /// </summary>
    internal int WorkingBoard => _focusBoard ?? 0;

    private bool InFocus(EditorElement vm) => MachineFocus.Reaches(_focusBoard, vm.Source);

    /// <summary>
    /// This reads the cached InFocus flag, so it is only current after ApplyFocus has run for the
    /// element.
    /// </summary>
    private bool Selectable(EditorElement vm) => !vm.IsLocked && vm.InFocus;

    internal void RefreshMachineFilter(LayoutManifest manifest)
    {
        try
        {
            // Any failure while listing seats is treated as no seats, which collapses the filter
            // and turns focus features off.
            _focusSeats = MachineFocus.FocusableSeats(_host.EditorSeats(manifest));
        }
        catch (Exception)
        {
            _focusSeats = Array.Empty<LinkedSeat>();
        }
        // The current focus is reconciled against the new seat list before the combo is filled.
        _focusBoard = MachineFocus.Reconcile(_focusBoard, _focusSeats);
        var filter = _host.MachineFilter;
        // The flag makes OnMachineFilterChanged ignore the events raised by Clear and by setting
        // SelectedIndex, so rebuilding the combo never calls FocusMachine. The finally block
        // clears it even if filling throws.
        _suppressMachineFilter = true;
        try
        {
            filter.Items.Clear();
            if (_focusSeats.Count == 0)
            {
                filter.Visibility = Visibility.Collapsed;
            }
            else
            {
                filter.Visibility = Visibility.Visible;
                filter.Items.Add(new ComboBoxItem { Content = "Whole cabinet", Tag = null });
                foreach (var seat in _focusSeats)
                {
                    filter.Items.Add(new ComboBoxItem { Content = seat.Label, Tag = seat.BoardIndex });
                }
                // Index 0 is Whole cabinet, so seats are offset by one. A focused board found at
                // seat position 2 selects index 3, and a board not found gives -1 + 1 = 0.
                filter.SelectedIndex = _focusBoard is int board
                    ? _focusSeats.ToList().FindIndex(seat => seat.BoardIndex == board) + 1
                    : 0;
            }
        }
        finally
        {
            _suppressMachineFilter = false;
        }
        // Focus flags are recomputed after every rebuild because seats or the focused board may
        // have changed.
        ApplyFocusToElements();
    }

    internal void OnMachineFilterChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_suppressMachineFilter) return;
        // The Whole cabinet item carries a null Tag, which becomes a null board. A seat item
        // carries its boxed board index.
        FocusMachine((_host.MachineFilter.SelectedItem as ComboBoxItem)?.Tag as int?);
    }

    internal void FocusMachine(int? board)
    {
        // Reselecting the same board returns early and leaves the status text untouched.
        if (_focusBoard == board) return;
        _focusBoard = board;
        // Selection is pruned with fresh focus checks before flags update, so no element outside
        // the new focus stays selected.
        _selected.RemoveAll(vm => !InFocus(vm));
        ApplyFocusToElements();
        OnSelectionChanged();
        StatusText.Text = board is int focused
            ? "Working on " + MachineFocus.LabelFor(_focusSeats, focused) + ". The rest of the cabinet is still drawn, and nothing on it can be selected or dragged."
            : "Working on the whole cabinet again.";
    }

    private void ApplyFocusToElements()
    {
        foreach (var vm in _editorElements)
        {
            ApplyFocus(vm);
        }
    }

    private void ApplyFocus(EditorElement vm)
    {
        vm.InFocus = InFocus(vm);
        if (_adornerById.TryGetValue(vm.Id, out var adorner))
        {
            // An out-of-focus element stays drawn, but its adorner stops taking hits, so it cannot
            // be clicked or dragged. Elements without an adorner only get the flag.
            adorner.IsHitTestVisible = vm.IsVisible && vm.InFocus;
        }
    }

    private void AddMachineRow(EditorElement vm)
    {
        // With no focusable seats there is no machine choice to offer.
        if (_focusSeats.Count == 0) return;
        var current = MachineFocus.LabelFor(_focusSeats, vm.Source.BoardIndex);
        AddCombo("Machine", _focusSeats.Select(seat => seat.Label), current, label =>
        {
            // The seat is matched by label, so with duplicate labels the first one wins. A seat
            // without a board index does nothing.
            if (_focusSeats.FirstOrDefault(s => s.Label == label)?.BoardIndex is int board)
            {
                // Changing the machine on a selected element moves the whole selection, while an
                // unselected element moves alone.
                var targets = _selected.Contains(vm) ? _selected.ToList() : new List<EditorElement> { vm };
                MoveToMachine(targets, board);
            }
        });
        // Background, static image and text label elements get the artwork hint, and every other
        // kind gets the warning about reading state.
        AddHint(vm.Source is BackgroundElement or StaticImageElement or TextLabelElement
            ? "Which machine this belongs to. Artwork reads nothing from the machine, so this only decides which machine it hides and moves with."
            : "Which machine's lamps, switches and reels this reads. Getting it wrong shows a station a neighbour's state, and nothing looks broken while it does.");
    }

    internal void MoveToMachine(IReadOnlyList<EditorElement> targets, int board)
    {
        // Elements already on the target board are skipped. If none remain, nothing is committed
        // and no status is shown.
        var moving = targets.Where(vm => vm.Source.BoardIndex != board).ToList();
        if (moving.Count == 0) return;
        CommitSources(moving, moving.Select(vm => MachineFocus.MoveTo(vm.Source, board)).ToList());
        // After the sources change, focus flags are recomputed and elements that moved off the
        // focused board drop out of the selection.
        ApplyFocusToElements();
        _selected.RemoveAll(vm => !vm.InFocus);
        OnSelectionChanged();
        // One element reads "Moved 1 element", and three read "Moved 3 elements".
        StatusText.Text = $"Moved {moving.Count} element{(moving.Count == 1 ? "" : "s")} onto {MachineFocus.LabelFor(_focusSeats, board)}.";
    }

    private void AddMoveToMachineItems(MenuFlyout flyout)
    {
        // The submenu is added only with seats to offer and something selected.
        if (_focusSeats.Count == 0 || _selected.Count == 0) return;
        var moveTo = new MenuFlyoutSubItem { Text = "Move to Machine" };
        foreach (var seat in _focusSeats)
        {
            // Seats without a board index cannot be targets, so they get no item.
            if (seat.BoardIndex is not int board) continue;
            // The selection is copied when the menu is built, so each item acts on the elements
            // selected when the flyout opened.
            var targets = _selected.ToList();
            // The flag passed is true only when at least one target sits on another board.
            moveTo.Items.Add(Item(seat.Label, targets.Any(vm => vm.Source.BoardIndex != board), () => MoveToMachine(targets, board)));
        }
        flyout.Items.Add(new MenuFlyoutSeparator());
        flyout.Items.Add(moveTo);
    }

    private void AddMixColourRows(EditorElement vm, LampElement lamp, IReadOnlyList<LampBlend> blend)
    {
        // An N-line blend has 2^N combinations; the rows stop at four lines.
        var lines = Math.Min(4, 1 + blend.Count);
        var combinations = 1 << lines;
        AddHint("LED colours: the colour for each combination of lines lit together. Leave one blank for the mix of the line colours.");
        for (var combination = 1; combination < combinations; combination++)
        {
            var mask = combination;
            var label = string.Join(" + ", Enumerable.Range(0, lines).Where(line => (mask & (1 << line)) != 0).Select(line => $"Line {line + 1}"));
            AddColourEditor(label, lamp.MixColours is { } c && mask < c.Count ? c[mask] : null, value => CommitIf<LampElement>(vm, source =>
            {
                // Entries are copied from index 1 up to the current combination count. Slot 0
                // stays null, and stored entries past that count are dropped.
                var list = new string?[combinations];
                for (var i = 1; i < combinations && i < (source.MixColours?.Count ?? 0); i++) list[i] = source.MixColours[i];
                list[mask] = NullIfEmpty(value);
                // When every slot is null, the property is cleared to null rather than kept as an
                // empty table.
                return source with { MixColours = list.Any(entry => entry != null) ? list : null };
            }));
        }
    }
}
