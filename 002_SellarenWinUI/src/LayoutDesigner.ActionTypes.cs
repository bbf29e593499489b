/*
 * Shared drawing constants and the undoable edit actions of the layout designer. Each action
 * records its before and after state when it is built, then restores one side by calling back into
 * the designer to reorder, rebuild element controls, or refresh handles, selection and the
 * property panel. Compound and batch actions group several edits so that one undo or redo covers
 * them all. The remaining records carry data for slot extraction: the element waiting for a
 * rectangle, and the labelled images it produces.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Sellaren.Cabinet;
using Sellaren.Core;
using Sellaren.Core.Video;
using Sellaren.Layout;
using Sellaren.Layout.Editing;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Foundation;
using Windows.System;
using WinRT.Interop;

namespace Sellaren.WinUI;

internal sealed partial class LayoutDesigner
{
    private static readonly TimeSpan DigitStreamInterval = TimeSpan.FromMilliseconds(250);
    private static readonly Brush Transparent = new SolidColorBrush(Microsoft.UI.Colors.Transparent);
    /// <summary>
    /// Both grid colours are white. Major lines use alpha 0x58 (about 35% opacity) and minor lines
    /// use 0x30 (about 19%), so major lines stand out over the same background.
    /// </summary>
    private static readonly Windows.UI.Color GridColour = Windows.UI.Color.FromArgb(0x30, 0xFF, 0xFF, 0xFF);
    private static readonly Windows.UI.Color GridMajorColour = Windows.UI.Color.FromArgb(0x58, 0xFF, 0xFF, 0xFF);
    private static readonly Brush GuideBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(0xFF, 0x18, 0xC8, 0xC8));
    private static readonly Brush LampLineWarningBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(0xFF, 0xE5, 0x56, 0x4B));

    // The Rotate choices over `VideoRotation`, presented in display terms.
    private static readonly (VideoRotation Value, string Label)[] VideoRotationChoices =
    {
        (VideoRotation.None, "None (as drawn)"),
        (VideoRotation.Clockwise, "Quarter turn clockwise"),
        (VideoRotation.RotationUpSideDown, "Upside down"),
        (VideoRotation.AntiClockwise, "Quarter turn anticlockwise"),
    };

    /// <summary>
    /// All three predicates compare by Id rather than by reference, so any record carrying the
    /// active skin's Id matches, even one that is not the same object.
    /// </summary>
    private bool IsActive(LayoutSkin s) => s.Id == _activeSkinId;
    private bool IsActiveSkin(LayoutSkin s) => s.Id == _activeSkinId;
    private bool IsActiveSkinName(LayoutSkin s) => s.Id == _activeSkinId;

    /// <summary>An undoable change of the elements' z order: the ordering before and after.</summary>
    private sealed class ZOrderAction : MainWindow.IEditAction
    {
        /// <summary>
        /// The before and after lists are stored by reference and passed as they are to
        /// ReorderElements. A caller that changes them after recording would change what undo and
        /// redo restore.
        /// </summary>
        private readonly LayoutDesigner _designer;
        private readonly List<EditorElement> _before, _after;
        public ZOrderAction(LayoutDesigner designer, List<EditorElement> before, List<EditorElement> after)
        {
            _designer = designer;
            _before = before;
            _after = after;
        }
        public void Undo() => _designer.ReorderElements(_before);
        public void Redo() => _designer.ReorderElements(_after);
    }

    /// <summary>Several edits as one undo/redo step.</summary>
    private sealed class CompoundEditAction : MainWindow.IEditAction
    {
        private readonly List<MainWindow.IEditAction> _steps;
        public CompoundEditAction(List<MainWindow.IEditAction> steps) => _steps = steps;
        public void Undo()
        {
            // Steps are undone last-first so that each one sees the state it was recorded against.
            // For example, with a move and then a resize, the resize is undone before the move.
            for (var i = _steps.Count - 1; i >= 0; i--) _steps[i].Undo();
        }
        public void Redo()
        {
            foreach (var step in _steps) step.Redo();
        }
    }

    /// <summary>
    /// Pairs the element waiting for extraction with an async continuation that receives the chosen
    /// rectangle.
    /// </summary>
    private sealed record PendingExtract(EditorElement Target, Func<Windows.Foundation.Rect, Task> Complete);

    private sealed class SlotExtractAction : MainWindow.IEditAction
    {
        private readonly LayoutDesigner _designer;
        private readonly EditorElement _vm;
        private readonly MainWindow.Geom _beforeGeom, _afterGeom;
        private readonly LayoutElement _beforeSource, _afterSource;
        public SlotExtractAction(LayoutDesigner designer, EditorElement vm, MainWindow.Geom beforeGeom, MainWindow.Geom afterGeom, LayoutElement beforeSource, LayoutElement afterSource)
        {
            _designer = designer;
            _vm = vm;
            _beforeGeom = beforeGeom;
            _afterGeom = afterGeom;
            _beforeSource = beforeSource;
            _afterSource = afterSource;
        }
        public void Undo() => Apply(_beforeGeom, _beforeSource);
        public void Redo() => Apply(_afterGeom, _afterSource);
        /// <summary>
        /// Geometry and source are both set before the control is rebuilt, so the rebuild sees the
        /// full restored state. The property panel is refreshed only when this element is the
        /// primary selection.
        /// </summary>
        private void Apply(MainWindow.Geom geom, LayoutElement source)
        {
            ApplyGeom(_vm, geom);
            _vm.Source = source;
            _designer.RebuildElementControl(_vm);
            _designer.UpdateHandles();
            if (_vm == _designer.Primary) _designer.UpdatePropertyPanel();
        }
    }

    /// <summary>One element's source and geometry, before and after, as a member of a batch edit.</summary>
    internal readonly record struct FormatEdit(EditorElement Vm, LayoutElement BeforeSource, LayoutElement AfterSource, MainWindow.Geom BeforeGeom, MainWindow.Geom AfterGeom);
    /// <summary>
    /// Passes the edit list to BatchEdit together with the designer's ApplyFormatEdit and
    /// UpdateHandles methods as delegates.
    /// </summary>
    internal sealed class CompositeSourceEditAction : BatchEdit<FormatEdit>, MainWindow.IEditAction
    {
        public CompositeSourceEditAction(LayoutDesigner designer, List<FormatEdit> edits)
            : base(edits, designer.ApplyFormatEdit, designer.UpdateHandles) { }
    }

    /// <summary>One output of a slot extraction: a labelled image, where it lands and how it fills
    /// its box.</summary>
    private sealed record ExtractSource(
        string Label, byte[] Bytes,
        double X, double Y, double Width, double Height, ImageFit Fit, bool Anchorable = false,
        EditorElement? Backdrop = null);

    private sealed record SourceFace(string Label, IReadOnlyList<LayoutElement> Elements, double CanvasW, double CanvasH, string Background);

    /// <summary>Replaces one set of element records with another, restoring the given order and
    /// selecting the added elements.</summary>
    private sealed class ReplaceElementsAction : MainWindow.IEditAction
    {
        private readonly LayoutDesigner _designer;
        private readonly List<LayoutElement> _before, _after;
        private readonly List<string> _orderBefore, _orderAfter;
        public ReplaceElementsAction(LayoutDesigner designer, List<LayoutElement> before, List<LayoutElement> after, List<string> orderBefore, List<string> orderAfter)
        {
            _designer = designer;
            _before = before;
            _after = after;
            _orderBefore = orderBefore;
            _orderAfter = orderAfter;
        }
        public void Undo() => Swap(_after, _before, _orderBefore);
        public void Redo() => Swap(_before, _after, _orderAfter);
        private void Swap(List<LayoutElement> remove, List<LayoutElement> add, List<string> order)
        {
            // Removal looks each record up by Id, so records with no live element are skipped
            // silently.
            foreach (var record in remove)
            {
                if (_designer.TryGetVm(record.Id, out var existing)) _designer.RemoveElement(existing);
            }
            var added = new List<EditorElement>(add.Count);
            foreach (var record in add)
            {
                // AddElementFromRecord can return null. Such records are left out of the new
                // selection and of the geometry sync.
                var created = _designer.AddElementFromRecord(record);
                if (created != null) added.Add(created);
            }
            // The map is built after the removals and additions, so it reflects the current
            // element set. ToDictionary throws if two elements share an Id.
            var byId = _designer._editorElements.ToDictionary(e => e.Id);
            // Ids with no live element are dropped before reordering. For example, an order of a,
            // b, c where b is gone becomes a, c.
            _designer.ReorderElements(order.Where(byId.ContainsKey).Select(id => byId[id]).ToList());
            // The selection becomes exactly the elements just added. OnSelectionChanged runs
            // before SyncPhotoGeometry, which receives only those added elements.
            _designer._selected.Clear();
            _designer._selected.AddRange(added);
            _designer.OnSelectionChanged();
            _designer.SyncPhotoGeometry(added);
        }
    }

    private sealed partial class WinLineAction : MainWindow.IEditAction
    {
        private readonly LayoutDesigner _designer;
        private readonly (WinLineStyle, double?) _before;
        private readonly (WinLineStyle, double?) _after;
        /// <summary>
        /// Holds the style and optional number pair as it was before and after the change.
        /// </summary>
        public WinLineAction(LayoutDesigner designer, (WinLineStyle, double?) before, (WinLineStyle, double?) after)
        {
            _designer = designer;
            _before = before;
            _after = after;
        }
    }
}
