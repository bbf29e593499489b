/*
 * Undoable edit actions for the layout designer, followed by the property panels for display-type
 * elements. Each action holds its before and after state and replays it through designer methods,
 * so the same path serves both Undo and Redo. The panel builders add fields to _propPanel. Each
 * field's callback passes CommitIf a transform that makes a record copy with one property changed,
 * clamping some numbers and turning blank text into null. A few callbacks then call
 * UpdatePropertyPanel, so fields that depend on the new value are built again.
 */
using Sellaren.Layout;
using Sellaren.Layout.Editing;

namespace Sellaren.WinUI;

internal sealed partial class LayoutDesigner
{
    private sealed partial class WinLineAction : MainWindow.IEditAction, IUndoableEdit
    {
        /// <summary>
        /// Both directions go through ApplyWinLine, differing only in which stored state they pass.
        /// </summary>
        public void Undo() => _designer.ApplyWinLine(_before);
        public void Redo() => _designer.ApplyWinLine(_after);
    }

    /// <summary>One element's source after a field edit, rebuilt in place.</summary>
    private sealed class SourceEditAction(
        LayoutDesigner designer, EditorElement vm,
        LayoutElement before, LayoutElement after) : MainWindow.IEditAction, IUndoableEdit
    {
        public void Undo() => Apply(before);
        public void Redo() => Apply(after);

        /// <summary>
        /// The order matters: Source is assigned first so the rebuilt control reflects the new
        /// record, and focus and handles are then refreshed against that rebuilt control.
        /// </summary>
        private void Apply(LayoutElement source)
        {
            vm.Source = source;
            designer.RebuildElementControl(vm);
            designer.ApplyFocus(vm);
            designer.UpdateHandles();
            // A photograph sizes the playfield; when it changes, what is anchored to it follows.
            if (source is BackgroundElement)
            {
                designer.RefreshAnchoredFromPhoto();
            }
        }
    }

    /// <summary>A selection's bounds before or after.</summary>
    private sealed class GeometryAction(
        LayoutDesigner designer,
        List<(EditorElement El, MainWindow.Geom Before, MainWindow.Geom After)> items) : MainWindow.IEditAction, IUndoableEdit
    {
        /// <summary>Kept as ids, not references: an element no longer shown is then skipped
        /// rather than changed.</summary>
        private readonly List<(string Id, MainWindow.Geom Before, MainWindow.Geom After)> _items =
            items.Select(i => (i.El.Id, i.Before, i.After)).ToList();

        public void Undo() => Apply(useBefore: true);
        public void Redo() => Apply(useBefore: false);

        /// <summary>
        /// Every stored id is looked up again on each apply; ids with no current element are
        /// skipped.
        /// </summary>
        private void Apply(bool useBefore)
        {
            List<EditorElement> applied = new(_items.Count);
            foreach ((string id, MainWindow.Geom before, MainWindow.Geom after) in _items)
            {
                // An element no longer present is skipped rather than failing, so an undo after it
                // is deleted still updates the rest.
                if (designer.TryGetVm(id, out EditorElement? vm))
                {
                    ApplyGeom(vm, useBefore ? before : after);
                    applied.Add(vm);
                }
            }
            // Only elements actually changed are passed on, so the list may be empty when none
            // were found.
            designer.SyncPhotoGeometry(applied);
        }
    }

    /// <summary>A pasted or duplicated set: present where added, gone where removed, present
    /// again on redo.</summary>
    private sealed class AddRemoveAction(
        LayoutDesigner designer, List<LayoutElement> records, bool isAdd,
        List<int>? indices = null) : MainWindow.IEditAction, IUndoableEdit
    {
        /// <summary>Where each record sat in its stack when removed; -1 for a new element,
        /// which goes to the top.</summary>
        private List<int>? _indices = indices;

        /// <summary>
        /// The same two helpers serve both kinds of action. Undoing an add removes the records,
        /// undoing a removal adds them back, and Redo does the reverse.
        /// </summary>
        public void Undo()
        {
            if (isAdd) Remove(); else Add();
        }

        public void Redo()
        {
            if (isAdd) Add(); else Remove();
        }

        /// <summary>
        /// Elements go in on top, then any with a saved stack position are moved back to it. A
        /// record that AddElementFromRecord rejects (null) is skipped, but the loop counter still
        /// indexes records, so _indices stays aligned with records.
        /// </summary>
        private void Add()
        {
            List<EditorElement> added = new(records.Count);
            List<(EditorElement El, int Index)> placed = new(records.Count);
            for (int i = 0; i < records.Count; i++)
            {
                EditorElement? vm = designer.AddElementFromRecord(records[i]);
                if (vm is null) continue;
                added.Add(vm);
                // With no saved indices (a fresh paste), a list shorter than records, or a -1
                // entry, the element stays on top where it was added.
                if (_indices is { } at && i < at.Count && at[i] >= 0)
                {
                    placed.Add((vm, at[i]));
                }
            }

            // The records went in on top; put them back where they were.
            if (placed.Count > 0)
            {
                // rest keeps every other element in its current order. StackOrder.Reinsert
                // combines it with the (element, index) pairs into the full order passed to
                // ReorderElements.
                List<EditorElement> rest = designer._editorElements.Where(vm => !added.Contains(vm)).ToList();
                designer.ReorderElements(StackOrder.Reinsert(rest, placed));
            }

            // The selection is replaced, not extended, so only the restored set is selected.
            // Listeners are notified before photo geometry is synced.
            designer._selected.Clear();
            designer._selected.AddRange(added);
            designer.OnSelectionChanged();
            designer.SyncPhotoGeometry(added);
        }

        private void Remove()
        {
            // Positions are captured before anything is removed, because afterwards they are gone.
            // They are kept for the next Add: redoing an add, or undoing a removal, restores each
            // element to its old place rather than putting it on top.
            _indices = designer.PaintIndices(records);
            foreach (LayoutElement record in records)
            {
                // A record whose element is not currently shown is skipped.
                if (designer.TryGetVm(record.Id, out EditorElement? vm))
                {
                    designer.RemoveElement(vm);
                }
            }
        }
    }

    private void BuildAlphaDisplayPanel(EditorElement vm, AlphaDisplayElement s)
    {
        // Cells is clamped to 1 to 64 (entering 0 stores 1, 100 stores 64). Cell offset is floored
        // at 0. Font size, spacing and radius are committed unclamped.
        _propPanel.Children.Add(NumberField("Cells", s.Cells, v => CommitIf<AlphaDisplayElement>(vm, s2 => s2 with { Cells = Math.Clamp(v, 1, 64) })));
        _propPanel.Children.Add(NumberField("Cell offset", s.CellOffset, v => CommitIf<AlphaDisplayElement>(vm, s2 => s2 with { CellOffset = Math.Max(0, v) })));
        _propPanel.Children.Add(NumberField("Font size", s.FontSize, v => CommitIf<AlphaDisplayElement>(vm, s2 => s2 with { FontSize = v })));
        _propPanel.Children.Add(FontChooser(s.FontFamily, f => CommitIf<AlphaDisplayElement>(vm, s2 => s2 with { FontFamily = f })));
        _propPanel.Children.Add(NumberField("Character spacing", s.CharacterSpacing, v => CommitIf<AlphaDisplayElement>(vm, s2 => s2 with { CharacterSpacing = v })));
        // A null colour shows as an empty box, and clearing the box commits null through
        // NullIfEmpty, so the two round-trip.
        _propPanel.Children.Add(TextField("Window colour (body)", s.GlassColour ?? "",
            t => CommitIf<AlphaDisplayElement>(vm, s2 => s2 with { GlassColour = NullIfEmpty(t) })));
        _propPanel.Children.Add(TextField("Window colour (border line)", s.BorderColour ?? "",
            t => CommitIf<AlphaDisplayElement>(vm, s2 => s2 with { BorderColour = NullIfEmpty(t) })));
        _propPanel.Children.Add(TextField("Window colour (glow tint)", s.GlowColour ?? "",
            t => CommitIf<AlphaDisplayElement>(vm, s2 => s2 with { GlowColour = NullIfEmpty(t) })));
        _propPanel.Children.Add(NumberField("Corner radius", s.CornerRadius, v => CommitIf<AlphaDisplayElement>(vm, s2 => s2 with { CornerRadius = v })));
    }

    private void BuildLampSegmentDisplayPanel(EditorElement vm, LampSegmentDisplayElement s)
    {
        // The field shows the current digit count. The committed Digits list comes from
        // ResizeDigits applied to the record's existing list. The panel is then built again so it
        // matches the new record.
        _propPanel.Children.Add(NumberField("Digits", s.Digits.Count,
            v =>
            {
                CommitIf<LampSegmentDisplayElement>(vm, s2 => s2 with
                {
                    Digits = ResizeDigits(s2.Digits, v),
                });
                UpdatePropertyPanel();
            }));
        // a blank colour text box means "glow derived from the lit colour" (null)
        _propPanel.Children.Add(TextField("Window colour (body)", s.GlassColour ?? "",
            t => CommitIf<LampSegmentDisplayElement>(vm, s2 => s2 with { GlassColour = NullIfEmpty(t) })));
        _propPanel.Children.Add(TextField("Window colour (border line)", s.BorderColour ?? "",
            t => CommitIf<LampSegmentDisplayElement>(vm, s2 => s2 with { BorderColour = NullIfEmpty(t) })));
        _propPanel.Children.Add(TextField("Window colour (glow tint)", s.GlowColour ?? "",
            t => CommitIf<LampSegmentDisplayElement>(vm, s2 => s2 with { GlowColour = NullIfEmpty(t) })));
        _propPanel.Children.Add(NumberField("Corner radius", s.CornerRadius, v => CommitIf<LampSegmentDisplayElement>(vm, s2 => s2 with { CornerRadius = v })));
    }

    private void BuildMoneyReadoutPanel(EditorElement vm, MoneyReadoutElement s)
    {
        // Source is the only field here that rebuilds the panel after committing. Align and the
        // others commit without it.
        _propPanel.Children.Add(EnumField("Source", s.Source, v =>
        {
            CommitIf<MoneyReadoutElement>(vm, s2 => s2 with { Source = v });
            UpdatePropertyPanel();
        }));
        _propPanel.Children.Add(NumberField("Font size", s.FontSize, v => CommitIf<MoneyReadoutElement>(vm, s2 => s2 with { FontSize = v })));
        _propPanel.Children.Add(FontChooser(s.FontFamily, f => CommitIf<MoneyReadoutElement>(vm, s2 => s2 with { FontFamily = f })));
        _propPanel.Children.Add(TextField("Text colour", s.Colour ?? "",
            t => CommitIf<MoneyReadoutElement>(vm, s2 => s2 with { Colour = NullIfEmpty(t) })));
        _propPanel.Children.Add(EnumField("Align", s.Align, v => CommitIf<MoneyReadoutElement>(vm, s2 => s2 with { Align = v })));
        _propPanel.Children.Add(TextField("Background colour", s.BackgroundColour ?? "",
            t => CommitIf<MoneyReadoutElement>(vm, s2 => s2 with { BackgroundColour = NullIfEmpty(t) })));
        _propPanel.Children.Add(TextField("Border colour", s.BorderColour ?? "",
            t => CommitIf<MoneyReadoutElement>(vm, s2 => s2 with { BorderColour = NullIfEmpty(t) })));
        _propPanel.Children.Add(NumberField("Border thickness", s.BorderThickness, v => CommitIf<MoneyReadoutElement>(vm, s2 => s2 with { BorderThickness = v })));
        _propPanel.Children.Add(NumberField("Corner radius", s.CornerRadius, v => CommitIf<MoneyReadoutElement>(vm, s2 => s2 with { CornerRadius = v })));
    }

    /// <summary>
    /// With the one-based mapping, entering 3 for Meter stores 2, and 0 or 1 both store 0. Digits
    /// is clamped to 1 to 12.
    /// </summary>
    private void BuildMeterPanel(EditorElement vm, MeterElement s)
    {
        // One-based in the panel, zero-based in the model.
        _propPanel.Children.Add(NumberField("Meter", s.Meter + 1, v => CommitIf<MeterElement>(vm, s2 => s2 with { Meter = Math.Max(0, v - 1) })));
        _propPanel.Children.Add(NumberField("Digits", s.Digits, v => CommitIf<MeterElement>(vm, s2 => s2 with { Digits = Math.Clamp(v, 1, 12) })));
        _propPanel.Children.Add(TextField("Label", s.Label ?? "",
            t => CommitIf<MeterElement>(vm, s2 => s2 with { Label = NullIfEmpty(t) })));
        _propPanel.Children.Add(NumberField("Font size", s.FontSize, v => CommitIf<MeterElement>(vm, s2 => s2 with { FontSize = v })));
        _propPanel.Children.Add(TextField("Text colour", s.Colour ?? "",
            t => CommitIf<MeterElement>(vm, s2 => s2 with { Colour = NullIfEmpty(t) })));
        _propPanel.Children.Add(TextField("Background colour", s.BackgroundColour ?? "",
            t => CommitIf<MeterElement>(vm, s2 => s2 with { BackgroundColour = NullIfEmpty(t) })));
        _propPanel.Children.Add(TextField("Border colour", s.BorderColour ?? "",
            t => CommitIf<MeterElement>(vm, s2 => s2 with { BorderColour = NullIfEmpty(t) })));
        _propPanel.Children.Add(NumberField("Corner radius", s.CornerRadius, v => CommitIf<MeterElement>(vm, s2 => s2 with { CornerRadius = v })));
    }

    private void BuildPrizeCardPanel(EditorElement vm, PrizeCardElement s)
    {
        // ReelIndex is floored at 0. It is also recomputed by the device field below.
        _propPanel.Children.Add(NumberField("Reel", s.ReelIndex,
            v => CommitIf<PrizeCardElement>(vm, s2 => s2 with { ReelIndex = Math.Max(0, v) })));
        // Editing the device name sets Reel and recomputes ReelIndex in the same record copy.
        // DeviceBindings.IndexOf looks the name up among the manifest's reel devices. When that
        // lookup returns null, the existing ReelIndex is kept, so clearing the box stores Reel as
        // null without moving the index unless the lookup finds a match.
        _propPanel.Children.Add(TextField("Device (simulated default)", s.Reel ?? "",
            t => CommitIf<PrizeCardElement>(vm, s2 => s2 with { Reel =
                NullIfEmpty(t), ReelIndex = Sellaren.Layout.Devices.DeviceBindings.IndexOf(
                    _workingManifest.DevicesForJson, Sellaren.Core.Devices.Fitment.DeviceKind.Reel, NullIfEmpty(t), "reel") ?? s2.ReelIndex })));
        // Live and ShowCaption commit the checkbox value directly, with no panel rebuild.
        _propPanel.Children.Add(CheckField("Live (win card)", s.Live,
            v => CommitIf<PrizeCardElement>(vm, s2 => s2 with { Live = v })));
        _propPanel.Children.Add(TextField("Caption (prizes)", s.Caption ?? "",
            t => CommitIf<PrizeCardElement>(vm, s2 => s2 with { Caption = NullIfEmpty(t) })));
        _propPanel.Children.Add(CheckField("Show caption", s.ShowCaption,
            v => CommitIf<PrizeCardElement>(vm, s2 => s2 with { ShowCaption = v })));
        _propPanel.Children.Add(TextField("Card colour", s.PanelColour ?? "",
            t => CommitIf<PrizeCardElement>(vm, s2 => s2 with { PanelColour = NullIfEmpty(t) })));
        _propPanel.Children.Add(TextField("Award colour", s.AwardColour ?? "",
            t => CommitIf<PrizeCardElement>(vm, s2 => s2 with { AwardColour = NullIfEmpty(t) })));
    }
}
