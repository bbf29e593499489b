namespace Sellaren.WinUI;

using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Microsoft.Win32;
using Windows.ApplicationModel.DataTransfer;
using Windows.Foundation;
using Windows.Graphics;
using Windows.System;
using Windows.UI;
using Sellaren.Layout.Editing;
using WinRT.Interop;
using Sellaren.WinUI.Controls;
using Sellaren.WinUI.Rendering;

internal sealed partial class LayoutDesigner
{
    // --- Per-widget editing panel --------------------------------------------

    /// Add a combo over the given items; a pick applies on selection change.
    private void AddCombo<T>(string header, IEnumerable<T> items, T current, Action<T> onPick)
        where T : notnull
    {
        var c = new ComboBox { Header = header };
        c.ItemsSource = items.Cast<object>().ToList();
        // SelectedItem is set before SelectionChanged is hooked, so showing the current value
        // never calls onPick.
        c.SelectedItem = current;
        c.HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch;
        var combo = c;
        // Holds the last applied value, so re-picking the same item, or a change back to an equal
        // value, does not call onPick again.
        T last = current;
        combo.SelectionChanged += (_, _) =>
        {
            // While _suppressPropertyPanel is set, changes are ignored and last is left as it was.
            if (!_suppressPropertyPanel && combo.SelectedItem is T v && !EqualityComparer<T>.Default.Equals(v, last))
            {
                last = v;
                onPick(v);
            }
        };
        ToolTipService.SetToolTip(combo, header);
        PropertyHost.Children.Add(combo);
    }

    /// Add a single-line text editor bound directly to the current value (edits commit on focus loss).
    private void AddTextEditor(string header, string value, Action<string> commit)
    {
        // A null value shows and compares as an empty string.
        var original = value ?? string.Empty;
        var box = new TextBox { Header = header, Text = original };
        box.LostFocus += (_, _) =>
        {
            // Only a changed text commits, and original then moves to it, so focusing in and out
            // again without typing commits nothing.
            if (_suppressPropertyPanel || box.Text == original) return;
            original = box.Text;
            commit(box.Text);
        };
        ToolTipService.SetToolTip(box, header);
        PropertyHost.Children.Add(box);
    }

    /// Colour editor: hex TextBox plus a swatch+WinUI picker that round-trips the
    /// picker's exact ARGB hex into the TextBox on close — picked colours come back
    /// through the identical commit path as hand-typed hex, so there is no drift.
    private void AddColourEditor(string header, string value, Action<string> commit)
    {
        var original = value ?? string.Empty;
        var black = Color.FromArgb(255, 0, 0, 0);

        // The hex TextBox (the bound edit, committed on focus loss like the rest).
        var box = new TextBox { Header = header, Text = original };
        var swatch = new Rectangle
        {
            Width = 30,
            Height = 30,
            RadiusX = 3,
            RadiusY = 3,
            StrokeThickness = 1,
            Stroke = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["ControlElevationBorderBrush"],
            Fill = HexColor.Brush(original, black),
        };
        var button = new Button { Content = swatch, Padding = new Thickness(3), VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Bottom };
        ToolTipService.SetToolTip(button, "Pick a colour");
        var picker = new ColorPicker
        {
            IsAlphaEnabled = true,
            ColorSpectrumShape = ColorSpectrumShape.Ring,
            IsColorChannelTextInputVisible = true,
            IsHexInputVisible = true,
            Color = HexColor.Parse(original.Length == 0 ? "#FF000000" : original, black),
        };
        var flyout = new Flyout { Content = picker };
        button.Flyout = flyout;
        // While the flyout is open the picker owns focus; holding the box's shared
        // commit off then means one commit at close instead of per-drag.
        flyout.Opening += (_, _) => BeginFlyoutHold();
        // Dragging in the picker only updates the box text and swatch; the commit waits for the
        // flyout to close.
        picker.ColorChanged += (_, _) =>
        {
            if (_suppressPropertyPanel) return;
            var hex = HexColor.ToHex(picker.Color);
            box.Text = hex;
            // A hex that yields no brush shows a transparent swatch instead of leaving the cast
            // with null.
            swatch.Fill = HexColor.Brush(hex, black) ?? new SolidColorBrush(Microsoft.UI.Colors.Transparent);
        };
        flyout.Closed += (_, _) =>
        {
            // The hold is released before the suppression check, so every Opening hold is paired
            // with a release.
            EndFlyoutHold();
            if (_suppressPropertyPanel) return;
            var hex = HexColor.ToHex(picker.Color);
            box.Text = hex;
            // Setting original to the committed hex means the box's later LostFocus sees no change
            // and does not commit the same colour twice.
            original = hex;
            commit(hex);
        };
        box.LostFocus += (_, _) =>
        {
            if (_suppressPropertyPanel || box.Text == original) return;
            original = box.Text;
            commit(box.Text);
        };

        var wrap = new Grid { ColumnSpacing = 6 };
        wrap.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        wrap.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(box, 0);
        Grid.SetColumn(button, 1);
        wrap.Children.Add(box);
        wrap.Children.Add(button);
        PropertyHost.Children.Add(wrap);
    }

    /// Add an integer editor using the WinUI <see cref="NumberBox"/> (up/down arrows), bound to the
    /// specific property live-edit when the value changes.
    private void AddIntEditor(string header, int value, Action<int> commit)
    {
        var box = new NumberBox
        {
            Header = header,
            Value = value,
            SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact,
            SmallChange = 1,
            LargeChange = 8,
        };
        // A cleared NumberBox reports NaN, which is skipped rather than committed.
        box.ValueChanged += (_, args) =>
        {
            if (_suppressPropertyPanel || double.IsNaN(args.NewValue)) return;
            // Math.Round uses banker's rounding here: 2.5 commits 2, 3.5 commits 4.
            commit((int)Math.Round(args.NewValue));
        };
        ToolTipService.SetToolTip(box, header);
        PropertyHost.Children.Add(box);
    }

    /// Add a continuous slider editor over an arbitrary range, bound to the
    /// specific property's live-edit, with a live value readout beside its header.
    private void AddSliderEditor(string header, double value, double min, double max, double step, Action<double> commit)
    {
        var valueText = new TextBlock
        {
            Text = FormatSliderValue(value),
            MinWidth = 42,
            TextAlignment = Microsoft.UI.Xaml.TextAlignment.Right,
            VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center,
            Foreground = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["TextSecondaryBrush"],
        };
        var slider = new Slider
        {
            Minimum = min,
            Maximum = max,
            StepFrequency = step,
            Value = value,
            IsThumbToolTipEnabled = false,
            VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center,
        };
        // Drag lifecycle: the press is observed even when the Slider handles it,
        // and the drag ends on release or lost capture, whichever comes first.
        var dragging = false;
        var committed = value;
        // handledEventsToo is true because the Slider marks the press handled itself, and this
        // handler would otherwise never run.
        slider.AddHandler(UIElement.PointerPressedEvent, new PointerEventHandler((_, e) =>
        {
            // A suppressed press returns before dragging is set, so ValueChanged keeps committing
            // normally.
            if (_suppressPropertyPanel) return;
            dragging = true;
            if (slider.CapturePointer(e.Pointer))
            {
                committed = slider.Value;
                commit(slider.Value);
            }
        }), true);
        // Release and lost capture can both arrive for one drag; the second EndDrag finds Value
        // equal to committed and commits nothing.
        void EndDrag()
        {
            dragging = false;
            if (slider.Value != committed)
            {
                committed = slider.Value;
                commit(slider.Value);
            }
        }
        slider.PointerCaptureLost += (_, _) => EndDrag();
        // Release outside the thumb (a track click still drags it) or off the slider.
        slider.AddHandler(UIElement.PointerReleasedEvent, new PointerEventHandler((_, _) => EndDrag()), true);
        slider.ValueChanged += (_, _) =>
        {
            // The readout updates on every change, including during a drag and while suppressed.
            valueText.Text = FormatSliderValue(slider.Value);
            // During a drag the per-step commits are skipped; EndDrag commits the final value
            // once.
            if (_suppressPropertyPanel || dragging || slider.Value == committed) return;
            committed = slider.Value;
            commit(slider.Value);
        };
        var label = new TextBlock
        {
            Text = header,
            Foreground = (Brush)Microsoft.UI.Xaml.Application.Current.Resources["TextSecondaryBrush"],
        };
        var wrap = new Grid { ColumnSpacing = 6 };
        wrap.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        wrap.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        wrap.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        wrap.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Grid.SetColumn(label, 0);
        Grid.SetColumn(valueText, 1);
        Grid.SetRow(slider, 1);
        Grid.SetColumnSpan(slider, 2);
        wrap.Children.Add(label);
        wrap.Children.Add(valueText);
        wrap.Children.Add(slider);
        ToolTipService.SetToolTip(wrap, header);
        PropertyHost.Children.Add(wrap);
    }

    /// <summary>
    /// Up to two decimals, trailing zeros dropped, in the current culture: 3 shows "3", 0.5 shows
    /// "0.5", 1.256 shows "1.26".
    /// </summary>
    private static string FormatSliderValue(double value) => value.ToString("0.##");

    /// Add a boolean checkbox editor bound to the current value.
    private void AddCheckEditor(string header, bool value, Action<bool> commit)
    {
        // IsChecked is set before Checked and Unchecked are hooked, so the initial value does not
        // commit.
        var check = new CheckBox { Content = header, IsChecked = value };
        check.Checked += (_, _) => { if (!_suppressPropertyPanel) commit(true); };
        check.Unchecked += (_, _) => { if (!_suppressPropertyPanel) commit(false); };
        ToolTipService.SetToolTip(check, header);
        PropertyHost.Children.Add(check);
    }

    /// Buttons for previewing and clearing payout coins dropped into the tray.
    private void AddPayoutPreviewButton(EditorElement vm)
    {
        var button = new Button { Content = "Preview (drop 10 coins)" };
        button.Click += (_, _) => DropPreviewCoins(vm);
        ToolTipService.SetToolTip(button, "Drop 10 coins into this tray to preview the animation");
        var clear = new Button { Content = "Clear" };
        clear.Click += (_, _) => ClearPreviewCoins();
        ToolTipService.SetToolTip(clear, "Remove the previewed coins from this tray");
        var row = new StackPanel { Orientation = Microsoft.UI.Xaml.Controls.Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 6, 0, 0) };
        row.Children.Add(button);
        row.Children.Add(clear);
        PropertyHost.Children.Add(row);
    }

    // --- Resize handles and their drags --------------------------------------

    /// Build the eight grip handles as children of the shared overlay: corners
    /// (diagonal resize) and edge midpoints (single-axis resize), each with its
    /// resize cursor. They stay hidden until a selection is made (<see cref="UpdateHandles"/>).
    internal void CreateHandles()
    {
        var fill = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 240, 180, 41));
        var stroke = new SolidColorBrush(Windows.UI.Color.FromArgb(255, 21, 17, 11));
        // One grip per Handle value; UpdateHandles indexes _handles by every value, so each must
        // be created here.
        foreach (var handle in Enum.GetValues<MainWindow.Handle>())
        {
            var face = new Microsoft.UI.Xaml.Shapes.Rectangle { Fill = fill, Stroke = stroke, StrokeThickness = 1 };
            var grip = NewGrip(face, CursorForHandle(handle), OverlayHandleZIndex);
            // The Tag tells the shared pointer handlers which grip they came from.
            grip.Tag = handle;
            grip.PointerPressed += OnHandlePressed;
            grip.PointerMoved += OnHandleMoved;
            grip.PointerReleased += OnHandleReleased;
            // Lost capture ends the drag through the release handler, so a drag cannot stay live
            // after capture goes.
            grip.PointerCaptureLost += OnHandleReleased;
            EditOverlay.Children.Add(grip);
            _handles[handle] = grip;
        }
    }

    /// Build a grip: the <paramref name="face"/> sized to a square CENTRED in a
    /// larger transparent hit-test pad, the pad being the <see cref="CursorHandle"/>'s
    /// content. The handle shows the given cursor and starts collapsed.
    private static CursorHandle NewGrip(Microsoft.UI.Xaml.Shapes.Shape face, InputSystemCursorShape cursor, int zIndex)
    {
        face.Width = HandleSize;
        face.Height = HandleSize;
        face.HorizontalAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Center;
        face.VerticalAlignment = Microsoft.UI.Xaml.VerticalAlignment.Center;
        // A Transparent background, unlike none, takes hit-testing, so the whole pad around the
        // small face reacts to the pointer.
        var pad = new Microsoft.UI.Xaml.Controls.Grid { Background = Transparent };
        pad.Children.Add(face);
        var grip = new CursorHandle
        {
            Width = HandleHitSize,
            Height = HandleHitSize,
            HorizontalContentAlignment = Microsoft.UI.Xaml.HorizontalAlignment.Stretch,
            VerticalContentAlignment = Microsoft.UI.Xaml.VerticalAlignment.Stretch,
            Visibility = Microsoft.UI.Xaml.Visibility.Collapsed,
            Content = pad,
        };
        grip.SetCursor(cursor);
        Microsoft.UI.Xaml.Controls.Canvas.SetZIndex(grip, zIndex);
        return grip;
    }

    /// Centre a grip on an overlay-pixel point (<paramref name="centreX"/>,
    /// <paramref name="centreY"/>) and show it. <paramref name="size"/> and
    /// <paramref name="hit"/> are passed in already scaled, and
    /// <paramref name="scale"/> (see <see cref="EditorChromeScale"/>) sets the
    /// face's stroke thickness.
    private static void PlaceGrip(CursorHandle grip, double centreX, double centreY, double size, double hit, double scale)
    {
        grip.Width = hit;
        grip.Height = hit;
        // Matches the pad and single face built by NewGrip; content of any other shape gets only
        // the outer size and position.
        if (grip.Content is Microsoft.UI.Xaml.Controls.Grid pad
            && pad.Children is { Count: 1 } children
            && children[0] is Microsoft.UI.Xaml.Shapes.Shape mark)
        {
            mark.Width = size;
            mark.Height = size;
            mark.StrokeThickness = scale;
        }
        // Offsets by half the hit size so the pad's centre lands on the point: hit 16 at (100, 50)
        // gives left 92, top 42.
        Microsoft.UI.Xaml.Controls.Canvas.SetLeft(grip, centreX - hit / 2);
        Microsoft.UI.Xaml.Controls.Canvas.SetTop(grip, centreY - hit / 2);
        grip.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
    }

    /// The resize cursor a grip shows: corners are the diagonal arrows, edge midpoints
    /// the single-axis arrows.
    private static InputSystemCursorShape CursorForHandle(MainWindow.Handle handle) => handle switch
    {
        MainWindow.Handle.NW or MainWindow.Handle.SE => InputSystemCursorShape.SizeNorthwestSoutheast,
        MainWindow.Handle.NE or MainWindow.Handle.SW => InputSystemCursorShape.SizeNortheastSouthwest,
        MainWindow.Handle.N or MainWindow.Handle.S => InputSystemCursorShape.SizeNorthSouth,
        _ => InputSystemCursorShape.SizeWestEast,
    };

    /// The selection's enclosing box (the layout space <see cref="EditorElement.X"/> /
    /// <see cref="EditorElement.Y"/> mirror), or null when there is nothing resizable selected (no
    /// selection, or a member locked).
    private ElementBounds? ResizableBox()
    {
        // One locked member blocks resizing of the whole selection.
        if (_selected.Count == 0 || _selected.Any(vm => vm.IsLocked))
            return null;
        var boxes = _selected
            .Select(vm => new ElementBounds(vm.X, vm.Y, vm.Width, vm.Height)).ToList();
        return ProportionalResize.Enclosing(boxes);
    }

    /// Reposition the eight grips on the selection's enclosing box and show them,
    /// or hide them all when nothing resizable is selected. Cheap enough (a handful
    /// of canvas-position writes) to run on every selection and resize-preview change.
    internal void UpdateHandles()
    {
        // Runs before the early return, so it runs even when the grips are hidden.
        UpdateLampSpotEditing();
        if (ResizableBox() is not { } box)
        {
            foreach (var grip in _handles.Values)
                grip.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
            return;
        }

        // Grips keep a constant screen size under zoom: the glyph size, its stroke
        // and the hit pad are all scaled by the chrome scale.
        double scale = EditorChromeScale;
        double size = HandleSize * scale;
        double hit = EditorChrome.GripPad(size, HandleHitSize * scale, box.Width, box.Height);

        void Place(MainWindow.Handle handle, double cx, double cy) => PlaceGrip(_handles[handle], cx, cy, size, hit, scale);

        double left = box.X, top = box.Y, width = box.Width, height = box.Height;
        // For a box at (10, 20) sized 100 x 40: N sits at (60, 20), E at (110, 40), SE at (110,
        // 60).
        Place(MainWindow.Handle.NW, left, top);
        Place(MainWindow.Handle.N, left + width / 2, top);
        Place(MainWindow.Handle.NE, left + width, top);
        Place(MainWindow.Handle.E, left + width, top + height / 2);
        Place(MainWindow.Handle.SE, left + width, top + height);
        Place(MainWindow.Handle.S, left + width / 2, top + height);
        Place(MainWindow.Handle.SW, left, top + height);
        Place(MainWindow.Handle.W, left, top + height / 2);
    }

    /// Begin a resize drag on whichever grip was pressed: capture the pointer,
    /// remember the selection's enclosing box as the original box and each
    /// member's geometry, then drive the drag from <see cref="OnHandleMoved"/>.
    private void OnHandlePressed(object sender, PointerRoutedEventArgs e)
    {
        if (!_editMode || sender is not CursorHandle grip || grip.Tag is not MainWindow.Handle handle) return;
        // Checked again at press time, so a selection that became locked or empty after the grips
        // were placed starts no drag.
        if (ResizableBox() is not { } box) return;     // no resizable selection
        _resizing = true;
        _resizeHandle = handle;
        _resizeStartPointer = e.GetCurrentPoint(EditOverlay).Position;
        // The start box and each member's start geometry are kept, so every move is computed from
        // the start and small steps do not accumulate.
        _resizeStartBox = box;
        _resizeMembers = _selected
            .Select(vm => (vm, new ElementBounds(vm.X, vm.Y, vm.Width, vm.Height), Capture(vm)))
            .ToArray();
        // Capture keeps moves arriving after the pointer leaves the small grip.
        grip.CapturePointer(e.Pointer);
        e.Handled = true;
    }

    /// Track a resize drag: a corner scales the selection's enclosing box by both
    /// pointer axes; an edge-midpoint grip scales it by one axis alone, the other
    /// edges pinned. Shift inverts <c>_maintainAspect</c> for the drag. The members
    /// are then placed into the resized box.
    private void OnHandleMoved(object sender, PointerRoutedEventArgs e)
    {
        if (!_resizing) return;
        Point now = e.GetCurrentPoint(EditOverlay).Position;
        // Shift is read on every move, so pressing or releasing it mid-drag switches aspect
        // keeping at once.
        bool shift = (e.KeyModifiers & VirtualKeyModifiers.Shift) != 0;

        ElementBounds original = _resizeStartBox;
        // Corners set two flags and edge midpoints one; an axis with neither flag keeps its
        // original edges.
        ElementBounds resized = ResizeDrag.Apply(original,
            west: _resizeHandle is MainWindow.Handle.NW or MainWindow.Handle.SW or MainWindow.Handle.W,
            east: _resizeHandle is MainWindow.Handle.NE or MainWindow.Handle.E or MainWindow.Handle.SE,
            north: _resizeHandle is MainWindow.Handle.N or MainWindow.Handle.NE or MainWindow.Handle.NW,
            south: _resizeHandle is MainWindow.Handle.SE or MainWindow.Handle.S or MainWindow.Handle.SW,
            now.X - _resizeStartPointer.X, now.Y - _resizeStartPointer.Y,
            minimumSize: 8, keepAspect: shift ^ _maintainAspect);

        PlaceMembers(resized);
        e.Handled = true;
    }
}
