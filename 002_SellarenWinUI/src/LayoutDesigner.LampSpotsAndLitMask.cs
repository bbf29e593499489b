using Microsoft.UI.Input;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using System.Globalization;
using System.Runtime.InteropServices.WindowsRuntime;
using Sellaren.WinUI.Controls;
using Sellaren.WinUI.Rendering;
using Sellaren.Layout;
using Sellaren.Layout.Editing;
using Windows.Foundation;
using Windows.System;

namespace Sellaren.WinUI;

internal sealed partial class LayoutDesigner
{
    private void ApplyLampLinePreview()
    {
        LinePreview preview = _host.LinePreview;

        LinePreview? previous = _previewTarget;
        // A changed host preview would otherwise leave the old one switched on, showing a stale
        // lamp.
        if (previous is not null && !ReferenceEquals(previous, preview))
        {
            previous.Set(editing: false, lampId: null, line: -1, allLines: false);
        }

        _previewTarget = preview;
        EditorElement? lamp = SelectedLinedLamp();
        if (lamp is not null)
        {
            preview.Set(editing: true, lampId: lamp.Id, line: _selectedLampLine, allLines: _previewAllLampLines);
        }
        else
        {
            // With no lined lamp selected, the preview stays on only in edit mode, with no owner
            // and no line picked.
            preview.Set(editing: _editMode, lampId: null, line: -1, allLines: false);
        }
    }

    /// <summary>The lamp being edited, with its model, when its spots can be drawn.</summary>
    private (EditorElement Vm, LampElement Lamp)? SpotEditingLamp()
    {
        EditorElement? vm = SelectedLinedLamp();
        // A locked lamp, or a source that is not a LampElement, has no spot marks.
        return vm is null || vm.IsLocked || vm.Source is not LampElement lamp ? null : (vm, lamp);
    }

    /// <summary>
    /// Starts at the first line when another lamp takes over the panel, and keeps the
    /// selected line within the lamp's line count.
    /// </summary>
    private void ClaimLampLines(string id, int count)
    {
        // The comparison is ordinal, so ids that differ only in case count as different lamps.
        if (!string.Equals(_lampLineOwner, id, StringComparison.Ordinal))
        {
            _lampLineOwner = id;
            _selectedLampLine = 0;
        }

        // Keeps the index in 0 to count - 1. For example, 5 with three lines becomes 2, and no
        // lines gives 0.
        _selectedLampLine = Math.Clamp(_selectedLampLine, 0, Math.Max(0, count - 1));
    }

    /// <remarks>
    /// Selects a lamp line, and scrolls its panel frame into view when <paramref name="bringIntoView" /> is set.
    /// </remarks>
    private void SelectLampLine(int index, bool bringIntoView)
    {
        _selectedLampLine = index;
        HighlightLampLineFrames();
        if (bringIntoView && index >= 0 && index < _lampLineFrames.Count)
        {
            _lampLineFrames[index].StartBringIntoView();
        }

        ApplyLampLinePreview();
        ArrangeLampSpots();
    }

    // ----- Lamp spots: the patch a line's picture shows -----

    /// <summary>
    /// Brings the panel's selected line, the line preview and the spot marks in line with
    /// the selected lamp.
    /// </summary>
    internal void UpdateLampSpotEditing()
    {
        EditorElement? selected = SelectedLinedLamp();
        if (selected is not null && selected.Source is LampElement selectedLamp)
        {
            ClaimLampLines(selected.Id, selectedLamp.Lines.Count);
        }

        // While a drag is showing a spot the model does not hold yet, the marks are left to it.
        ApplyLampLinePreview();
        if (!_spotDragging)
        {
            ArrangeLampSpots();
        }
    }

    /// <summary>Takes every spot mark off the overlay and hides both grips.</summary>
    private void RemoveLampSpots()
    {
        foreach (LampSpotAdorner adorner in _spotAdorners)
        {
            adorner.Remove();
        }

        _spotAdorners.Clear();
        // Clearing the owner makes SpotDrawingMatches fail, so the next arrange pass redraws.
        _spotAdornersLamp = null;

        // The grips live on the overlay only while the lamp is on it; once it is not, the
        // reference alone keeps them for the next lamp rather than vanishing them now.
        foreach (CursorHandle? grip in new[] { _spotRadiusGrip, _spotFeatherGrip })
        {
            if (grip?.Parent is Panel panel)
            {
                panel.Children.Remove(grip);
            }
            if (grip is not null)
            {
                grip.Visibility = Visibility.Collapsed;
            }
        }
    }

    /// <summary>Draws one mark for each of the lamp's lines, and the grips.</summary>
    private void DrawLampSpots()
    {
        RemoveLampSpots();

        if (SpotEditingLamp() is not (EditorElement editedVm, LampElement lamp))
        {
            return;
        }

        IReadOnlyList<LampPictureLine> lines = lamp.Lines;
        for (int line = 0; line < lines.Count; line++)
        {
            LampSpotAdorner adorner = new(line, SpotLabel(line, lines[line]), SpotDrawnZIndex, SpotPressZIndex);
            adorner.PressPatch.PointerPressed += OnSpotPressed;
            adorner.PressPatch.PointerMoved += OnSpotMoved;
            adorner.PressPatch.PointerReleased += OnSpotReleased;
            // A lost capture ends the drag just as a release does.
            adorner.PressPatch.PointerCaptureLost += OnSpotReleased;
            adorner.PressPatch.RightTapped += OnSpotRightTapped;
            adorner.AddTo(EditOverlay);

            _spotAdorners.Add(adorner);
        }

        // SpotDrawingMatches checks this id to tell whether the marks are still this lamp's.
        _spotAdornersLamp = editedVm.Id;

        // The two grips are made once and reused for every lamp.
        _spotRadiusGrip ??= NewSpotGrip(hollow: false, InputSystemCursorShape.SizeWestEast);
        _spotFeatherGrip ??= NewSpotGrip(hollow: true, InputSystemCursorShape.SizeNorthSouth);
        // RemoveLampSpots took both grips off any panel first, which matters because a XAML
        // element that still has a parent cannot be added to another panel.
        EditOverlay.Children.Add(_spotRadiusGrip);
        EditOverlay.Children.Add(_spotFeatherGrip);

        ArrangeLampSpots();
    }

    /// <summary>
    /// Places every mark and the selected line's grips from the model, a dragged line's
    /// spot standing in for its saved one.
    /// </summary>
    private void ArrangeLampSpots()
    {
        if (SpotEditingLamp() is not (EditorElement editedVm, LampElement lamp))
        {
            // No lamp whose spots can be edited: leftover marks would still answer presses
            // and draw, so they go, though not while a drag owns the overlay.
            if (!_spotDragging && (_spotAdorners.Count > 0 || _spotRadiusGrip?.Parent is not null))
            {
                RemoveLampSpots();
            }

            return;
        }

        IReadOnlyList<LampPictureLine> lines = lamp.Lines;
        // A mismatch redraws the marks; DrawLampSpots arranges them itself, so this pass stops
        // here.
        if (!SpotDrawingMatches(editedVm.Id, lines))
        {
            // The drawn marks belong to another lamp or other lines: redraw them, but not
            // in the middle of a drag.
            if (!_spotDragging)
            {
                DrawLampSpots();
            }

            return;
        }

        double overlayZoom = EditorChromeScale;
        double tolerance = SpotTolerance;
        Brush accent = (Brush)Application.Current.Resources["AccentBrush"];
        List<LampSpotShape?> shapes = SpotShapes(editedVm, lamp);
        for (int index = 0; index < _spotAdorners.Count; index++)
        {
            // The indexes line up because SpotDrawingMatches has just confirmed one mark per line,
            // and the shapes come from the same line list.
            _spotAdorners[index].Arrange(shapes[index], overlayZoom, tolerance, chosen: index == _selectedLampLine, accent);
        }

        if (_spotRadiusGrip is null || _spotFeatherGrip is null)
        {
            return;
        }

        // The selected line's patches are the ones the grips edit and the ones a press there
        // lands on, so the grips sit on the selected line's patches, wherever that line is.
        if (_selectedLampLine >= 0 && _selectedLampLine < shapes.Count && shapes[_selectedLampLine] is { } shape)
        {
            // Grip sizes follow the chrome scale. At a scale of 2, the dot is drawn at twice
            // HandleSize.
            double gripSize = HandleSize * overlayZoom;
            double hitSize = HandleHitSize * overlayZoom;
            (double X, double Y) radiusAt = LampSpotGeometry.RadiusHandle(shape, tolerance);
            (double X, double Y) featherAt = LampSpotGeometry.FeatherHandle(shape, tolerance);
            PlaceGrip(_spotRadiusGrip, radiusAt.X, radiusAt.Y, gripSize, hitSize, overlayZoom);
            PlaceGrip(_spotFeatherGrip, featherAt.X, featherAt.Y, gripSize, hitSize, overlayZoom);
        }
        else
        {
            _spotRadiusGrip.Visibility = Visibility.Collapsed;
            _spotFeatherGrip.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Whether the drawn marks still belong to this lamp and its lines (the same labels in
    /// the same order), with every mark and both grips still on the overlay.
    /// </summary>
    private bool SpotDrawingMatches(string id, IReadOnlyList<LampPictureLine> lines)
    {
        if (!string.Equals(_spotAdornersLamp, id, StringComparison.Ordinal) || _spotAdorners.Count != lines.Count)
        {
            return false;
        }

        // A grip taken off the overlay anywhere else forces a redraw.
        if (!ReferenceEquals(_spotRadiusGrip?.Parent, EditOverlay) || !ReferenceEquals(_spotFeatherGrip?.Parent, EditOverlay))
        {
            return false;
        }

        for (int index = 0; index < lines.Count; index++)
        {
            // Comparing labels catches lines that were reordered or renamed while the count stayed
            // the same.
            if (_spotAdorners[index].Label != SpotLabel(index, lines[index]) || !_spotAdorners[index].IsOn(EditOverlay))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>Each line's patches in the drawing's pixels, with the one a drag on that line is showing standing in its line's place.</summary>
    /// <remarks>
    /// A line with a mask or with no spot has none.
    /// </remarks>
    private List<LampSpotShape?> SpotShapes(EditorElement vm, LampElement lamp)
    {
        ElementBounds box = new(vm.X, vm.Y, vm.Width, vm.Height);
        List<LampSpotShape?> shapes = new();
        IReadOnlyList<LampPictureLine> lines = lamp.Lines ?? Array.Empty<LampPictureLine>();
        for (int index = 0; index < lines.Count; index++)
        {
            LampPictureLine line = lines[index];
            // The dragged spot replaces the model's only for the same view model instance and the
            // same line, so another lamp with equal lines is left alone.
            LampSpot? spot = _spotDragging && index == _spotDragLine && ReferenceEquals(vm, _spotDragVm)
                ? _spotDragNow
                : line.Spot;
            // A line with a non-empty mask, or with no spot, gets no shape. An empty mask counts
            // as no mask.
            shapes.Add(line.Mask is null or { Length: 0 } && spot is not null
                ? LampSpotGeometry.Shape(box, spot, PictureAspect(lamp, line))
                : null);
        }

        return shapes;
    }

    /// <summary>The width-to-height ratio of the picture a line lights through: its own, or the lamp's on picture.</summary>
    private double? PictureAspect(LampElement lamp, LampPictureLine line)
    {
        // The line's own on picture wins over the lamp's. An empty name counts as none.
        string? name = string.IsNullOrEmpty(line.OnImage) ? lamp.OnImage : line.OnImage;
        if (string.IsNullOrEmpty(name) || !_document.Assets.TryGetValue(name, out byte[]? bytes)
            || ImagePixelSize.TryRead(bytes) is not (int imageWidth, int imageHeight) || imageWidth <= 0 || imageHeight <= 0)
        {
            // This also covers a missing asset, unreadable bytes, and a zero width or height,
            // which keeps the division below from dividing by zero.
            return null; // no picture to measure
        }

        // For example, a 400 by 200 picture gives 2.0.
        return (double)imageWidth / imageHeight;
    }

    /// <summary>Names a line's spot for its mark.</summary>
    private static string SpotLabel(int index, LampPictureLine line)
    {
        string name = LampName(line.Lamp);
        // Numbers are one-based. For example, the third line with no lamp name reads "3".
        return string.IsNullOrEmpty(name) ? $"{index + 1}" : $"{index + 1}: {name}";
    }

    /// <summary>One of a lamp's two grips and its drag.</summary>
    /// <remarks>
    /// One of a lamp's two grips: a small accent dot above every mark, sized and placed by the arrange pass.
    /// </remarks>
    private CursorHandle NewSpotGrip(bool hollow, InputSystemCursorShape cursor)
    {
        var accent = (Brush)Application.Current.Resources["AccentBrush"];
        var surface = (Brush)Application.Current.Resources["CabinetBackgroundBrush"];

        // A dot with a ring of the other colour, so it reads over the accent patch
        // ring on the picture and over the lamp's own outline on a blank spot.
        Ellipse dot = new() { Fill = hollow ? surface : accent, Stroke = hollow ? accent : surface, StrokeThickness = 1 };
        CursorHandle grip = NewGrip(dot, cursor, SpotHandleZIndex);
        grip.Tag = hollow ? LampSpotPart.Feather : LampSpotPart.Radius;
        ToolTipService.SetToolTip(grip, hollow
            ? "Drag to soften or harden the edge: in towards the centre for a glow, out to the outer ring for a hard disc."
            : "Drag to make the patch bigger or smaller.");
        grip.PointerPressed += OnSpotPressed;
        grip.PointerMoved += OnSpotMoved;
        grip.PointerReleased += OnSpotReleased;
        grip.PointerCaptureLost += OnSpotReleased;
        grip.RightTapped += OnSpotRightTapped;
        return grip;
    }

    /// <summary>
    /// Starts dragging a line's spot when the press lands on one of its patches; otherwise
    /// hands the press to the lamp itself.
    /// </summary>
    private void OnSpotPressed(object sender, PointerRoutedEventArgs e)
    {
        if (!_editMode || _spotDragging || sender is not UIElement element
            || SpotEditingLamp() is not (EditorElement editVm, LampElement editLamp))
        {
            return;
        }

        // Only a left mouse press starts a drag.
        PointerPoint point = e.GetCurrentPoint(EditOverlay);
        // Only mouse presses are checked for the left button. Pen and touch presses always go on.
        if (e.Pointer.PointerDeviceType == PointerDeviceType.Mouse && !point.Properties.IsLeftButtonPressed)
        {
            return;
        }

        // Holding Shift, or extract mode, lets the press through to the lamp underneath.
        bool passThrough = _extractModeActive | (e.KeyModifiers & VirtualKeyModifiers.Shift) != 0;

        List<LampSpotShape?> shapes = SpotShapes(editVm, editLamp);

        LampSpotHit? hit = passThrough
            ? null
            : LampSpotGeometry.HitTest(shapes, _selectedLampLine, point.Position.X, point.Position.Y, SpotTolerance);

        // The hit must have a shape and a spot in the model as well. If either is missing, the
        // press falls through to the lamp.
        if (hit is not { } found || shapes[found.Line] is not { } shape || editLamp.Lines[found.Line].Spot is not { } spot)
        {
            // No spot here, so the click belongs to the lamp.
            if (_adornerById.TryGetValue(editVm.Id, out Rectangle? adorner))
            {
                // This forwards the press to the lamp's own outline, so selecting and moving
                // behave as if that outline had been pressed.
                OnAdornerPressed(adorner, e);
            }

            return;
        }

        // Pressing a line's patch selects that line.
        if (found.Line != _selectedLampLine)
        {
            // This runs before the drag fields are set, so the arrange pass inside SelectLampLine
            // can still redraw the marks if they are stale.
            SelectLampLine(found.Line, true);
        }

        _spotDragging = true;
        _spotDragMoved = false;
        _spotDragVm = editVm;
        _spotDragLine = found.Line;
        _spotDragPart = found.Part;
        _spotDragStart = spot;
        _spotDragNow = spot;
        _spotDragShape = shape;
        // The box is captured at press time, so the whole drag is measured against the bounds as
        // they were then.
        _spotDragBox = new ElementBounds(editVm.X, editVm.Y, editVm.Width, editVm.Height);
        _spotDragPress = point.Position;
        // Capture keeps the moves and the release coming here even after the pointer leaves the
        // patch or grip.
        element.CapturePointer(e.Pointer);
        e.Handled = true;
    }

    /// <summary>Shows a lamp's spot following the pointer; commits on release.</summary>
    private void OnSpotMoved(object sender, PointerRoutedEventArgs e)
    {
        if (!_spotDragging || _spotDragStart is not { } dragSpot
            || _spotDragVm is not EditorElement dragVm)
        {
            return;
        }

        Point pointerPoint = e.GetCurrentPoint(EditOverlay).Position;

        LampSpot? spot = LampSpotGeometry.Drag(dragSpot, _spotDragPart, _spotDragBox, _spotDragShape,
            (_spotDragPress.X, _spotDragPress.Y), (pointerPoint.X, pointerPoint.Y));
        e.Handled = true;
        // An unchanged spot skips the redraw, though the move is still marked handled.
        if (spot == _spotDragNow)
        {
            return;
        }

        _spotDragNow = spot;
        // Moved is set only once the spot really differs, so a jittery press that yields the same
        // spot still counts as a bare press.
        _spotDragMoved = true;

        // Redraw the marks with the dragged spot, and show it in the panel, the preview
        // and the status line.
        ArrangeLampSpots();
        ShowLampLineSpot(_spotDragLine, spot);
        _host.LinePreview.PreviewSpot(dragVm.Id, _spotDragLine, spot);
        StatusText.Text = $"Line {_spotDragLine + 1}: {DescribeSpot(spot)}";
    }

    /// <summary>Commits the lamp's new spot on release, or drops the drag if the pointer never moved.</summary>
    private void OnSpotReleased(object sender, PointerRoutedEventArgs e)
    {
        if (!_spotDragging)
        {
            return;
        }

        // The flag is cleared before the capture is released because releasing it raises
        // PointerCaptureLost, which is wired to this same handler; the flag makes that second call
        // return at once.
        _spotDragging = false;
        if (sender is UIElement element)
        {
            element.ReleasePointerCapture(e.Pointer);
        }

        EditorElement? vm = _spotDragVm;
        int line = _spotDragLine;
        LampSpot? spot = _spotDragNow;
        bool moved = _spotDragMoved;
        _spotDragVm = null;
        _spotDragStart = null;
        _spotDragNow = null;
        if (vm is not null)
        {
            // FinishSpot runs even for a bare press, so the preview always drops the dragged spot.
            _host.LinePreview.FinishSpot(vm.Id, line, spot);
        }

        e.Handled = true;
        // A null spot from the drag is never committed.
        if (!moved || spot is null || vm is null)
        {
            // The drag spot is already cleared here, so this arrange draws the model's spot again.
            ArrangeLampSpots(); // a bare press: the spot stays where it was
            return;
        }

        // Only the dragged line's spot changes.
        CommitLine(vm, line, source => source with { Spot = spot });
        ShowLampLineSpot(line, spot);
        StatusText.Text = $"Line {line + 1}: {DescribeSpot(spot)}";
    }

    /// <summary>Opens the lamp's own shortcut menu from a spot mark or grip.</summary>
    private void OnSpotRightTapped(object sender, RightTappedRoutedEventArgs e)
    {
        if (SpotEditingLamp() is (EditorElement editVm, _) && _adornerById.TryGetValue(editVm.Id, out Rectangle? adorner))
        {
            OnAdornerRightTapped(adorner, e);
        }
    }

    /// <summary>The spot in words, for the status line.</summary>
    private static string DescribeSpot(LampSpot spot)
    {
        IFormatProvider culture = CultureInfo.InvariantCulture;
        // The invariant culture always writes a dot for decimals. The format keeps up to three
        // places, so 0.12345 shows as 0.123 and 2 shows as 2.
        return string.Create(culture, $"across {spot.X:0.###}, down {spot.Y:0.###}, radius {spot.Radius:0.###}, feather {spot.Feather:0.###}.");
    }

    private LitMaskSettings GrabMaskSettings => new() { Threshold = _settings.LitMaskThreshold, Feather = _settings.LitMaskFeather };

    /// <summary>The lit and unlit picture of a lamp or button, neither id when it has none.</summary>
    private static (string? OnImage, string? OffImage) LitPair(LayoutElement element) => element switch
    {
        LampElement lamp => (lamp.OnImage, lamp.OffImage),
        ButtonElement button => (button.OnImage, button.OffImage),
        _ => (null, null),
    };

    /// <summary>The element with its on image replaced, or itself if it cannot take one.</summary>
    private static LayoutElement WithLit(LayoutElement element, string path) => element switch
    {
        LampElement lamp => lamp with { OnImage = path },
        ButtonElement button => button with { OnImage = path },
        _ => element,
    };

    /// <summary>
    /// The element with its on picture swapped for its masked one when "Mask the lit
    /// picture on grab" is on, the element has both pictures and the mask works.
    /// </summary>
    private async Task<(LayoutElement Element, string? MaskedSource)> MaskGrabbedLitAsync(LayoutElement source)
    {
        if (!_settings.MaskLitOnGrab)
        {
            return (source, null);
        }

        (string? lit, string? unlit) = LitPair(source);
        if (lit is null || unlit is null
            || !_document.Assets.TryGetValue(lit, out byte[]? litBytes) || litBytes is null
            || !_document.Assets.TryGetValue(unlit, out byte[]? unlitBytes) || unlitBytes is null)
        {
            return (source, null);
        }

        (string? maskedPath, string? maskedSource) = await MaskLitAsync(lit, litBytes, unlitBytes, GrabMaskSettings, false);
        // The masked source is returned even when no masked path came back and the element is kept
        // as it was.
        return (maskedPath is null ? source : WithLit(source, maskedPath), maskedSource);
    }

    /// <summary>The "Mask the lit picture..." row: keep the lit picture's changing part.</summary>
    private void AddLitMaskRow(EditorElement vm)
    {
        (string? onImage, string? offImage) = LitPair(vm.Source);
        if (onImage is null || offImage is null)
        {
            return;
        }

        var open = new Button { Content = "Mask the lit picture..." };
        open.Padding = new Thickness(8, 4, 8, 4);
        open.MinWidth = 0;
        ToolTipService.SetToolTip(open, "Keep only the part of the lit picture that changes when the lamp lights, so the unlit picture shows round the glow. Preview it, adjust it, or make the lit picture solid again.");
        open.Click += async (_, _) =>
        {
            // Disabled so a second click cannot open another dialog while this one is awaited.
            open.IsEnabled = false;
            try
            {
                await MaskLitPictureAsync(vm);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                StatusText.Text = "The lit picture could not be masked: " + ex.Message;
            }
            finally
            {
                open.IsEnabled = true;
            }
        };
        AddRow("Lit mask", open);
    }

    /// <summary>The name for a solid picture derived from a mask sidecar: the masked name without its "-litmask" suffix.</summary>
    private static string SolidFileName(string litPath)
    {
        string stem = System.IO.Path.GetFileNameWithoutExtension(Sellaren.Layout.Editing.LitMaskPicture.MaskedFileName(litPath));
        int suffix = "-litmask".Length;
        // For example, a masked name of "lamp-litmask.png" gives the stem "lamp-litmask", which
        // loses its last eight characters to become "lamp.png". The folder is dropped as well.
        return stem[..^suffix] + ".png";
    }

    /// <summary>One captioned picture in the dialog's two-picture comparison.</summary>
    private static StackPanel Captioned(string caption, FrameworkElement content)
    {
        var panel = new StackPanel { Spacing = 4 };
        panel.Children.Add(new TextBlock { Text = caption, FontSize = 12, Opacity = 0.8 });
        panel.Children.Add(new Border { Child = content, BorderThickness = new Thickness(1), BorderBrush = new SolidColorBrush(Microsoft.UI.Colors.Gray) });
        return panel;
    }

    /// <summary>Copies raw BGRA8 pixels into a WriteableBitmap of the same size.</summary>
    private static void Fill(WriteableBitmap bitmap, byte[] bgra)
    {
        using (Stream stream = bitmap.PixelBuffer.AsStream())
        {
            // The buffer must hold exactly width × height × 4 bytes in BGRA order.
            stream.Write(bgra, 0, bgra.Length);
        }

        // A WriteableBitmap does not redraw until it is invalidated.
        bitmap.Invalidate();
    }

    private void AddOptionalNumberEditor(string header, double? value, double step, Action<double?> commit)
    {
        var editor = new NumberBox
        {
            Header = header,
            // NaN shows the placeholder; the committed "default" case.
            Value = value ?? double.NaN,
            PlaceholderText = "default",
            SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact,
            SmallChange = step,
            LargeChange = step * 4,
        };
        editor.ValueChanged += (_, args) =>
        {
            // The handler is attached after the initial value is set, so it only sees later
            // changes. The flag stops commits while the panel itself is being filled.
            if (_suppressPropertyPanel)
            {
                return;
            }

            // Clearing the box gives NaN, which commits null and means "default".
            commit(double.IsFinite(args.NewValue) ? args.NewValue : null);
        };
        ToolTipService.SetToolTip(editor, header + ". Leave it blank for the default.");
        PropertyHost.Children.Add(editor);
    }
}
