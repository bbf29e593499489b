using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.AnimatedVisuals;
using Microsoft.UI.Xaml.Documents;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using Sellaren.Layout;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Devices;
using Sellaren.Layout.Editing;
using Sellaren.Layout.Import;
using Sellaren.WinUI.Rendering;
using Sellaren.WinUI;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using Windows.System;
using Windows.UI;
using Windows.UI.Core;
using Path = Microsoft.UI.Xaml.Shapes.Path;

namespace Sellaren.WinUI
{
    internal sealed partial class LayoutDesigner
    {
        /// <summary>
        /// Cuts an area out of a photo: the area on the canvas mapped to the photo's pixels, cropped
        /// to a rectangle or to an outline, and stored in the document as a new asset.
        /// </summary>
        async Task<(string? AssetPath, (int X, int Y, uint Width, uint Height) Crop)> CropFromSourceAsync(
            LayoutDesigner.ExtractSource source, Rect canvasRect, IReadOnlyList<(double X, double Y)>? outline = null)
        {
            var (sourceWidth, sourceHeight, _, _) = await BitmapCrop.GetImageSizeAsync(source.Bytes);
            var (cropX, cropY, cropWidth, cropHeight) = BitmapCropMapping.ToPixelRect(
                canvasRect.X, canvasRect.Y, canvasRect.Width, canvasRect.Height,
                source.X, source.Y, source.Width, source.Height, source.Fit,
                sourceWidth, sourceHeight);
            // A zero width or height means the area misses the photo. No asset is added, and the
            // caller gets a null path with an empty crop.
            if (cropWidth == 0 || cropHeight == 0) { StatusText.Text = $"That area is outside {source.Label}."; return (null, default); }

            var bounds = new BitmapBounds { X = (uint)cropX, Y = (uint)cropY, Width = cropWidth, Height = cropHeight };
            // Without an outline the crop is a plain rectangle. An outline is mapped into photo
            // pixels measured from the crop's own corner, cropX and cropY.
            var png = outline == null
                ? await BitmapCrop.CropToPngAsync(source.Bytes, bounds)
                : (await BitmapCrop.CropOutlineToPngAsync(source.Bytes, bounds,
                    ExtractOutline.ToCropPixels(outline, source.X, source.Y, source.Width, source.Height,
                        source.Fit, sourceWidth, sourceHeight, cropX, cropY))).Pixels;
            var assetPath = _document!.AddAsset(png, "extracted.png");
            return (assetPath, (cropX, cropY, cropWidth, cropHeight));
        }

        /// <summary>
        /// Whether an outline is down, so the window can tell the canvas to let pointer messages
        /// through to it instead of starting a photo's pan.
        /// </summary>
        internal bool OutlineOpen => _outline.IsOpen;

        /// <summary>
        /// Takes a press for the outline, if one is being drawn or is asked for with Shift.
        /// </summary>
        bool TryOutlinePress(PointerRoutedEventArgs e)
        {
            // No outline is started or extended while an extraction is still pending.
            if (!_extractModeActive || _pendingExtract != null) return false;

            var shift = (e.KeyModifiers & VirtualKeyModifiers.Shift) != 0;
            // Shift is only needed to start an outline. Once one is open, plain presses carry on
            // with it.
            if (!_outline.IsOpen && !shift) return false;

            var point = e.GetCurrentPoint(EditOverlay);
            // A mouse press without the left button adds nothing, but is still taken while an
            // outline is open.
            if (e.Pointer.PointerDeviceType == PointerDeviceType.Mouse
                && !point.Properties.IsLeftButtonPressed) return _outline.IsOpen;

            // PointerPoint.Timestamp is in microseconds, so this gives milliseconds: 2,500,000
            // becomes 2500.
            var step = _outline.Press(point.Position.X, point.Position.Y, EditorChromeScale,
                point.Timestamp / 1000.0);
            // Capture is only taken when the press starts a stroke, so the release still reaches
            // the overlay if the pointer leaves it.
            if (_outline.IsDrawing) EditOverlay.CapturePointer(e.Pointer);
            OnOutlineStep(step);
            return true;
        }

        /// <summary>
        /// Takes a move for the outline: the rubber band to the point that would be added.
        /// </summary>
        bool TryOutlineMove(PointerRoutedEventArgs e)
        {
            // Moves are taken whenever an outline is open, not only while drawing, so the rubber
            // band follows the pointer between clicks.
            if (!_outline.IsOpen) return false;

            var point = e.GetCurrentPoint(EditOverlay);
            OnOutlineStep(_outline.Move(point.Position.X, point.Position.Y, EditorChromeScale));
            return true;
        }

        /// <summary>
        /// Takes a release for the outline, if one was being drawn. A click keeps its vertex;
        /// a drag lays the points along the stroke.
        /// </summary>
        bool TryOutlineRelease(PointerRoutedEventArgs e)
        {
            if (!_outline.IsDrawing) return false;

            var point = e.GetCurrentPoint(EditOverlay);
            var step = _outline.Release(point.Position.X, point.Position.Y, EditorChromeScale);
            EditOverlay.ReleasePointerCapture(e.Pointer);
            OnOutlineStep(step);
            return true;
        }

        /// <summary>
        /// Drops any outline in progress, for the window leaving element mode or either surface
        /// closing its photo.
        /// </summary>
        internal void ResetOutline()
        {
            // IsDrawing is read before Reset. The pointer capture is only released if a press had
            // taken it.
            var drawing = _outline.IsDrawing;
            _outline.Reset();
            RemoveOutlineVisuals();
            if (drawing) EditOverlay.ReleasePointerCaptures();
        }

        /// <summary>
        /// Finishes an outline or takes its last point back from the keyboard. Registered as
        /// accelerators on the root grid.
        /// </summary>
        void RegisterOutlineAccelerators()
        {
            // Both the bare key and the same key with Shift held.
            foreach (var modifiers in new[] { VirtualKeyModifiers.None, VirtualKeyModifiers.Shift })
            {
                // The Shift variants let Enter and Backspace work while Shift is still held from
                // starting the outline.
                AddOutlineKey(VirtualKey.Enter, modifiers, () => OnOutlineStep(_outline.Finish()));
                AddOutlineKey(VirtualKey.Back, modifiers, () => OnOutlineStep(_outline.RemoveLast()));
            }
        }

        void AddOutlineKey(VirtualKey key, VirtualKeyModifiers modifiers, Action action)
        {
            var accelerator = new KeyboardAccelerator { Key = key, Modifiers = modifiers };
            accelerator.Invoked += (_, args) =>
            {
                // The editor only, and only while an outline is going on.
                if (!_editMode || !_outline.IsOpen || _host.MachinesOverlayOpen || IsTextInputFocused()) return;
                // Handled stops Enter or Backspace from also acting elsewhere once the outline has
                // used it.
                args.Handled = true;
                action();
            };
            RootGrid.KeyboardAccelerators.Add(accelerator);
        }

        /// <summary>
        /// Whether a double-tap should leave the zoom alone: in the editor while picking elements,
        /// while an outline is open, or shortly after one has closed, since the closing click can be
        /// one tap of a double-tap.
        /// </summary>
        bool KeepsZoomOnDoubleTap()
            => _editMode && (_extractModeActive || _outline.IsOpen
                || Environment.TickCount64 - _outlineClosedAt < OutlineDoubleTapHoldMilliseconds);

        void OnOutlineStep(OutlineStep step)
        {
            switch (step)
            {
                case OutlineStep.Idle:
                    return;

                case OutlineStep.Closed:
                    // The points are held in a local so the extraction below still has them after
                    // the outline is reset.
                    var points = _outline.Result!;
                    _outline.Reset();
                    RemoveOutlineVisuals();
                    EditOverlay.ReleasePointerCaptures();
                    // KeepsZoomOnDoubleTap compares against this time, so the click that closed
                    // the outline can't zoom as half of a double-tap.
                    _outlineClosedAt = Environment.TickCount64;
                    // The element is straight, however many bends the stroke took to go round it.
                    var bounds = ExtractOutline.Bounds(points);
                    ExtractAsync(new Rect(bounds.X, bounds.Y, bounds.Width, bounds.Height), points);
                    return;

                case OutlineStep.Cancelled:
                    RemoveOutlineVisuals();
                    StatusText.Text = "Outline removed. Shift+click or Shift+drag to start another.";
                    return;

                // The outline stays open, so its visuals are refreshed along with the message.
                case OutlineStep.NotClosed:
                    RefreshOutlineVisuals();
                    StatusText.Text = "An outline needs at least 3 points round "
                        + "some area before it can close.";
                    return;

                default:
                    RefreshOutlineVisuals();
                    UpdateOutlineStatus();
                    return;
            }
        }

        /// <summary>
        /// The wording names the kind being outlined.
        /// </summary>
        void UpdateOutlineStatus()
        {
            string text;
            if (_outline.InSnapRange)
            {
                text = _outline.IsDrawing
                    ? "Let go to close the outline on its first point."
                    : "Click to close the outline on its first point.";
            }
            else
            {
                var count = _outline.Points.Count;
                // The count is pluralised for anything other than one, so the text reads "1 point"
                // and "2 points".
                text = $"Outlining the {ExtractedElement.Name(_extractKind)}: {count} point{(count == 1 ? "" : "s")}. "
                    + "Click to add a point, or hold the button and draw. Close on the first point, double-click"
                    + " or press Enter; Backspace takes a point back, Escape drops the outline.";
            }
            // This runs on every move. The text is only assigned when it differs.
            if (!string.Equals(StatusText.Text, text, StringComparison.Ordinal)) StatusText.Text = text;
        }

        void RefreshOutlineVisuals()
        {
            // From here on the code indexes the first and last points, which relies on an open
            // outline holding at least one point.
            if (!_outline.IsOpen)
            {
                RemoveOutlineVisuals();
                return;
            }

            // Outline sizes follow EditorChromeScale. At a scale of 2 the stroke is 3 and the
            // start circle has radius 16, so it is 32 wide.
            var size = EditorChromeScale;
            var strokeThickness = 1.5 * size;

            // The three outline shapes are made once and reused on every refresh.
            _outlinePath ??= new Polyline { Stroke = _adornerSelected, IsHitTestVisible = false };
            _outlinePath.StrokeThickness = strokeThickness;
            var collection = new PointCollection();
            foreach (var (x, y) in _outline.Points) collection.Add(new Point(x, y));
            _outlinePath.Points = collection;
            EnsureOnOverlay(_outlinePath);

            _outlineBand ??= new Line
            {
                Stroke = _adornerSelected,
                StrokeDashArray = new DoubleCollection { 3, 3 },
                IsHitTestVisible = false,
            };
            _outlineBand.StrokeThickness = strokeThickness;
            var last = _outline.Points[^1];
            // With no rubber band end, the band collapses to a zero-length line on the last point.
            var end = _outline.RubberBandEnd ?? last;
            _outlineBand.X1 = last.X;
            _outlineBand.Y1 = last.Y;
            _outlineBand.X2 = end.X;
            _outlineBand.Y2 = end.Y;
            EnsureOnOverlay(_outlineBand);

            _outlineStart ??= new Ellipse { Stroke = _adornerSelected, IsHitTestVisible = false };
            var radius = 8.0 * size;
            var start = _outline.Points[0];
            _outlineStart.Width = radius * 2;
            _outlineStart.Height = radius * 2;
            _outlineStart.StrokeThickness = _outline.InSnapRange ? strokeThickness * 2 : strokeThickness;
            _outlineStart.Fill = _outline.InSnapRange ? _outlineSnapFill : Transparent;
            // Offsetting by the radius centres the circle on the first point.
            Canvas.SetLeft(_outlineStart, start.X - radius);
            Canvas.SetTop(_outlineStart, start.Y - radius);
            EnsureOnOverlay(_outlineStart);
        }

        /// <summary>
        /// Moves a shape onto the edit overlay, above the furniture, unless it is already there.
        /// </summary>
        void EnsureOnOverlay(Shape shape)
        {
            // A XAML element can have only one parent, so it is taken out of any other panel
            // before being added here.
            if (shape.Parent == EditOverlay) return;
            (shape.Parent as Panel)?.Children.Remove(shape);
            Canvas.SetZIndex(shape, OverlayFurnitureZIndex);
            EditOverlay.Children.Add(shape);
        }

        void RemoveOutlineVisuals()
        {
            // Shapes that were never created are null and are skipped.
            foreach (var shape in new Shape?[] { _outlinePath, _outlineBand, _outlineStart })
            {
                if (shape?.Parent is Panel panel) panel.Children.Remove(shape);
            }
        }

        /// <summary>
        /// Lets files be dropped on the window to open them, except in kiosk mode.
        /// </summary>
        internal void InitialiseFileDrop()
        {
            if (IsKioskRequested()) return;
            RootGrid.AllowDrop = true;
            RootGrid.DragOver += OnWindowDragOver;
            RootGrid.Drop += OnGridDrop;
        }

        void OnWindowDragOver(object sender, DragEventArgs e)
        {
            // Toolbox drags and drags without files are left unhandled, so their default operation
            // stands.
            if (!IsExternalFileDrag(e)) return;
            e.AcceptedOperation = DataPackageOperation.Copy;
            if (e.DragUIOverride != null)
            {
                e.DragUIOverride.Caption = "Open in SELLAREN";
                e.DragUIOverride.IsContentVisible = true;
            }
            e.Handled = true;
        }

        /// <summary>
        /// Opens a dropped layout, or builds a new cabinet from a dropped game set or ROM.
        /// </summary>
        async Task OpenDroppedFileAsync(string path)
        {
            var name = System.IO.Path.GetFileName(path);
            // Layouts are recognised by ZippedLayouts as well as by the double extensions
            // ".sellaren.zip" and ".efme.zip".
            if (ZippedLayouts.IsLayout(path)
                || name.EndsWith(".sellaren.zip", StringComparison.OrdinalIgnoreCase)
                || name.EndsWith(".efme.zip", StringComparison.OrdinalIgnoreCase))
            {
                // Unsaved changes must be confirmed as discarded before a dropped layout replaces
                // the document.
                if (_dirty && !await ConfirmDiscardAsync()) return;
                await ValidateAndOpenBundleAsync(path);
                return;
            }
            if (ProgramIdentity.IsImageFile(name) || name.EndsWith(".gam", StringComparison.OrdinalIgnoreCase))
            {
                await NewFromRomAsync(path);
                return;
            }
            await ShowErrorDialogAsync("Nothing to open",
                $"'{name}' is not something SELLAREN can open. Drop a .sellaren layout, a game set (.gam), or a game ROM "
                + "(.rom, .bin, .hex and the like) to build a new cabinet from it.");
        }

        /// <summary>Whether a drag carries files from outside rather than an item from the toolbox.</summary>
        bool IsExternalFileDrag(DragEventArgs e)
            => _draggingToolboxFactory == null && e.DataView.Contains(StandardDataFormats.StorageItems);

        /// <summary>
        /// Copies the most recently selected element as the format to paste.
        /// </summary>
        internal void CopyFormat()
        {
            if (_selected.Count == 0) return;
            // Only the most recently selected element is copied, as a record.
            _formatClipboard = _selected[^1].ToRecord();
        }

        /// <summary>
        /// Copies the format and writes what was copied to the key log.
        /// </summary>
        internal void CopyFormatCommand(string via)
        {
            CopyFormat();
            RefreshClipboardMenuState();
            KeyLog.Write(
                $"format copy ({via}): {_selected.Count} selected, copied {Describe(_formatClipboard)}");
        }

        /// <summary>
        /// Pastes with the writing to the trace, and the count that came back, so a paste that
        /// repainted nothing still says it was asked for.
        /// </summary>
        internal void PasteFormatCommand(string via)
        {
            // The count is taken before logging, so a paste that changed nothing still logs 0.
            int pasted = PasteFormatCount();
            KeyLog.Write(
                $"format paste ({via}): {_selected.Count} selected, {pasted} repainted"
                + $" from {Describe(_formatClipboard)}");
        }

        static string Describe(LayoutElement? element) => element switch
        {
            null => "nothing (no format copied)",
            ButtonElement button =>
                $"button '{button.Name}' lit {button.LitColour ?? "-"} dim {button.DimColour ?? "-"}",
            LampElement lamp =>
                $"lamp '{lamp.Name}' on {lamp.OnColour ?? "-"} off {lamp.OffColour ?? "-"}",
            _ => $"{element.GetType().Name} '{element.Name}'",
        };

        /// <summary>
        /// Applies the copied format to every selected element it applies to, leaving each one's
        /// position and size. One undo record covers the whole application, so ctrl+z puts back
        /// every element it changed.
        /// </summary>
        internal void PasteFormat() => PasteFormatCount();

        /// <summary>The number of elements that actually changed, for the trace.</summary>
        int PasteFormatCount()
        {
            if (_formatClipboard == null || _selected.Count == 0) return 0;

            var edits = new List<FormatEdit>();
            // PaintSelection is given the sources in the same order as _selected, so each index it
            // yields points straight back into _selected.
            foreach (var (index, painted) in ElementFormat.PaintSelection(
                         _formatClipboard, _selected.Select(vm => vm.Source).ToList(), out _))
            {
                var vm = _selected[index];
                // The painted size moves from the source to the frame. The source keeps its own
                // Width and Height, and afterGeom takes the painted ones, so ApplyFormatEdit sets
                // the size through ApplyGeom.
                var afterSource = painted with { Width = vm.Source.Width, Height = vm.Source.Height };
                var beforeGeom = Capture(vm);
                var afterGeom = beforeGeom with { Width = painted.Width, Height = painted.Height };
                // Elements the paste leaves exactly as they were are not recorded, so the undo
                // record and the returned count hold only real changes.
                if (afterSource.Equals(vm.Source) && afterGeom.Equals(beforeGeom)) continue;
                edits.Add(new FormatEdit(vm, vm.Source, afterSource, beforeGeom, afterGeom));
            }
            // Nothing changed, so no undo record is pushed; an empty one would make ctrl+z appear
            // to do nothing.
            if (edits.Count == 0) return 0;

            // The edits are applied here with their after state, and only then pushed. The action
            // records them and does not apply them again.
            foreach (var edit in edits) ApplyFormatEdit(edit, false);
            UpdateHandles();
            PushAction(new CompositeSourceEditAction(this, edits));
            return edits.Count;
        }

        /// <summary>
        /// Makes every selected thing glow like the copied one, leaving colours, text and size
        /// alone. One undo record covers the whole application, as with the format paste.
        /// </summary>
        internal void PasteGlow()
        {
            if (_formatClipboard == null || _selected.Count == 0) return;

            var edits = new List<FormatEdit>();
            foreach (var vm in _selected)
            {
                // Glow leaves size alone, so the same geometry serves as both before and after.
                var afterSource = ElementFormat.ApplyGlow(_formatClipboard, vm.Source);
                if (afterSource.Equals(vm.Source)) continue;
                var geom = Capture(vm);
                edits.Add(new FormatEdit(vm, vm.Source, afterSource, geom, geom));
            }
            if (edits.Count == 0) return;

            foreach (var edit in edits) ApplyFormatEdit(edit, false);
            UpdateHandles();
            PushAction(new CompositeSourceEditAction(this, edits));
        }

        /// <summary>Whether pasting the copied format would change anything selected (enabled state).</summary>
        bool CanPasteFormat()
        {
            var clip = _formatClipboard;
            return clip != null && _selected.Exists(vm => ElementFormat.IsLike(clip, vm.Source));
        }

        /// <summary>Whether pasting the copied glow would change a selected thing (enabled state).</summary>
        bool CanPasteGlow()
            => _formatClipboard != null && ElementFormat.HasGlow(_formatClipboard)
               && _selected.Exists(vm => ElementFormat.HasGlow(vm.Source));

        /// <summary>
        /// Applies one recorded edit, as it was before or after: the frame first, then the element,
        /// with its control rebuilt.
        /// </summary>
        internal void ApplyFormatEdit(FormatEdit edit, bool useBefore)
        {
            ApplyGeom(edit.Vm, useBefore ? edit.BeforeGeom : edit.AfterGeom);
            edit.Vm.Source = useBefore ? edit.BeforeSource : edit.AfterSource;
            RebuildElementControl(edit.Vm);
            SyncPhotoGeometry(new[] { edit.Vm });
        }

        void AddGlassFitRow(EditorElement vm, GlassOverlayElement glass)
        {
            var fits = Enum.GetValues<ImageFit>();
            var labels = new List<string> { GlassWholeCabinet };
            labels.AddRange(fits.Select(f => f.ToString()));
            var labelArray = labels.ToArray();
            var current = glass.Fit == null ? GlassWholeCabinet : glass.Fit.ToString();
            AddCombo("Fit", labelArray, current, picked =>
            {
                // Label 0 is the whole cabinet and label n is fits[n - 1]. For example, label 2
                // gives fits[1]. A pick at index 0, or one not found (-1), gives a null Fit,
                // meaning the whole cabinet.
                var index = Array.IndexOf(labelArray, picked);
                var chosen = index > 0 ? (ImageFit?)fits[index - 1] : null;
                CommitIf<GlassOverlayElement>(vm, s => s with { Fit = chosen });
            });
            AddHint("Whole cabinet stretches the picture over everything. Any other fit places it in this "
                + "overlay's own box, so a reflection can sit on one pane of glass.");
        }

        internal void SetGridSnap(bool on)
        {
            // The old value is read first. The grid is always redrawn, but the status message
            // appears only on an actual change.
            var changed = _gridSnap != on;
            _gridSnap = on;
            // The choice is kept in the saved settings too.
            if (_settings.SnapToGrid != on) { _settings.SnapToGrid = on; SaveSettings(); }
            DrawGrid();
            if (changed)
                StatusText.Text = on
                    ? "A drag will land on the 8 unit grid. The arrow keys "
                        + "still move by one unit, for placing something exactly."
                    : "The grid is off; a drag will land where you put it.";
        }

        void ResetGridLines() => _gridLines.Clear();

        internal void DrawGrid()
        {
            // The previous paths are removed first; otherwise each redraw would stack another grid
            // on the overlay.
            foreach (var line in _gridLines) EditOverlay.Children.Remove(line);
            _gridLines.Clear();

            var spacing = 8.0;
            var width = _workingManifest!.CanvasWidth;
            var height = _workingManifest.CanvasHeight;
            // The return comes after the clearing, so turning the grid off removes the lines.
            if (!_gridSnap || spacing <= 0 || width <= 0 || height <= 0) return;

            var plain = new GeometryGroup();
            var major = new GeometryGroup();
            // Using <= puts a line on the far edge when the size is a multiple of 8. A width of 64
            // gives 9 columns, 0 to 64, with the major lines at 0, 32 and 64.
            for (var column = 0; column * spacing <= width; column++)
            {
                var x = column * spacing;
                var target = column % 4 == 0 ? major : plain;
                target.Children.Add(new LineGeometry { StartPoint = new Point(x, 0), EndPoint = new Point(x, height) });
            }
            for (var row = 0; row * spacing <= height; row++)
            {
                var y = row * spacing;
                var target = row % 4 == 0 ? major : plain;
                target.Children.Add(new LineGeometry { StartPoint = new Point(0, y), EndPoint = new Point(width, y) });
            }

            AddGridPath(plain, GridColour);
            AddGridPath(major, GridMajorColour);
        }

        /// <summary>
        /// Each colour of gridlines is one path: two paths across the whole cabinet, however many
        /// divisions the canvas has.
        /// </summary>
        void AddGridPath(GeometryGroup lines, Color colour)
        {
            if (lines.Children.Count == 0) return;
            var path = new Path
            {
                Data = lines,
                Stroke = new SolidColorBrush(colour),
                StrokeThickness = EditorChromeScale,
                IsHitTestVisible = false,
            };
            // A ZIndex of -1 keeps the grid under overlay children at the default of 0.
            Canvas.SetZIndex(path, -1);
            EditOverlay.Children.Add(path);
            _gridLines.Add(path);
        }

        /// <summary>
        /// Ctrl+G groups the selection (or toggles George outside the editor) and Shift+Ctrl+G
        /// ungroups it.
        /// </summary>
        internal void RegisterGroupingAccelerators()
        {
            var group = new KeyboardAccelerator { Key = VirtualKey.G, Modifiers = VirtualKeyModifiers.Control };
            group.Invoked += OnGroupOrGeorgeAccelerator;
            RootGrid.KeyboardAccelerators.Add(group);
            AddKey(VirtualKey.G, VirtualKeyModifiers.Shift | VirtualKeyModifiers.Control, UngroupSelected);
        }

        void OnGroupOrGeorgeAccelerator(KeyboardAccelerator sender, KeyboardAcceleratorInvokedEventArgs args)
        {
            // Always consumed: ctrl+g with nothing selected must not fall through to whatever
            // else might react to the chord later.
            args.Handled = true;
            // The chord is already marked handled here, so it is swallowed while the machines
            // overlay is open.
            if (_host.MachinesOverlayOpen) return;
            if (_editMode)
            {
                // Not while typing into a text box.
                if (IsTextInputFocused()) return;
                GroupSelected();
            }
            else SetGeorge(!MenuGeorge.IsChecked);
        }

        internal HashSet<string>? GroupContaining(string id)
            => _groups.FirstOrDefault(g => g.Contains(id));

        internal void GroupSelected()
        {
            if (_selected.Count < 2)
            {
                StatusText.Text = "Select two or more elements to group";
                return;
            }
            var ids = _selected.Select(vm => vm.Id).ToHashSet();
            // Groups never share an element: the new members are taken out of every existing group
            // before the new group is added. This is why GroupContaining can return the first
            // match.
            foreach (var group in _groups) group.ExceptWith(ids);
            // Taking members out can leave an old group too small to be a group, so the groups are
            // pruned before the new one is added.
            PruneSmallGroups();
            _groups.Add(ids);
            StatusText.Text = $"Grouped {ids.Count} elements";
            UpdateGroupingMenuState();
        }

        internal void UngroupSelected()
        {
            var ids = _selected.Select(vm => vm.Id).ToHashSet();
            // Any group holding even one selected element is removed whole, along with its
            // unselected members.
            var removed = _groups.RemoveAll(group => group.Overlaps(ids));
            // Nothing was grouped, so the status and menus are left as they are.
            if (removed == 0) return;
            StatusText.Text = "Ungrouped";
            UpdateGroupingMenuState();
        }
    }
}
