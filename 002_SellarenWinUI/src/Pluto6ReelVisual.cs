using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Sellaren.Cabinet;
using Sellaren.Cabinet.Boards.Pluto6.Engine;
using Sellaren.Cabinet.Boards.Pluto6;
using Sellaren.Core.Boards.Pluto6.Reels;
using Sellaren.Layout;
using Sellaren.Layout.Boards.Pluto6.Format;
using Sellaren.WinUI.Rendering;
using Windows.Foundation;
using Windows.UI;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using LayoutManifest = Sellaren.Layout.LayoutManifest;
using ReelRowLamp = Sellaren.Layout.ReelRowLamp;

namespace Sellaren.WinUI;

/// <summary>
/// One reel window, drawn either as a strip of symbol cells behind a clip or as a
/// <see cref="DiscView"/>. The reel position is smoothed, can be peeked by dragging,
/// settles with an optional bounce, and each row lamp drives a shade over its cell.
/// </summary>
internal sealed class Pluto6ReelVisual : IBoardVisual
{
    /// <summary>The unlit row shade's opacity, so a window with no lamp state still
    /// shows its rows shaded.</summary>
    const double UnlitShadeOpacity = 0.7058823529411765;

    /// <summary>The diagnostic readouts' font size and their gap below the window.</summary>
    const double ReadoutFontSize = 11;
    const double ReadoutGap = 4;
    readonly ReelElement _element;
    readonly Pluto6ReelArtwork _artwork;
    readonly double _symbolsInView;
    readonly double _symbolOffset;
    readonly Grid _viewport;
    readonly Border _frame;
    readonly Grid _clipHost;
    readonly RectangleGeometry _clip;
    readonly TranslateTransform _translate;
    readonly Border[] _cells;
    readonly Image[] _images;
    readonly string[] _rendered;
    readonly Border _payline;
    readonly List<RowShade> _shades = new();
    readonly Pluto6ReelSmoother _smoother = new();
    readonly ReelPeek _peek = new();
    readonly ReelSettleEffect _settle = new();
    readonly Pluto6ReelPresentation _presentation;
    readonly bool _paylineIsLine;
    readonly bool _paylineShown;
    readonly TextBlock? _stepReadout;
    readonly TextBlock? _homedReadout;
    readonly bool _horizontal;
    readonly bool _reversed;
    /// <summary>The disc drawing for a disc reel; <c>null</c> on a strip reel.</summary>
    readonly DiscView? _disc;
    /// <summary>What the gesture presses on: the disc when there is one, the frame otherwise.</summary>
    readonly FrameworkElement _grip;
    /// <summary>The symbol offset the disc was last shown at.</summary>
    double _discSymbol;

    ReelStripCatalog? _catalogue;
    /// <summary>The band pictures bought for this reel, with the catalogue they were
    /// bought against; <c>null</c> until the band has arrived.</summary>
    (ReelStripCatalog Catalogue, BitmapImage[] Pictures)? _band;
    /// <summary>Whether the band has been asked for, so it is asked for only once.</summary>
    bool _bandRequested;
    ReelSnapshot? _reel;
    double _cellHeight, _cellPitch, _scrollFraction;
    bool _paintNeeded;
    long _lastTicks;
    /// <summary>True once the parked view has been painted, until the reel is observed.</summary>
    bool _parked;
    /// <summary>The accepted <see cref="ReelSettleEffect"/> offset, in fractions of a cell.</summary>
    double _settleOffset;

    /// <summary>Where the pointer was last held along the reel: degrees on a disc,
    /// pixels along the travel axis on a strip.</summary>
    double _dragY;

    /// <summary>A pointer is held on the reel, so it is peeking.</summary>
    bool _dragging;

    /// <summary>What <see cref="SuppressPayline"/> last applied, so repeated calls are a
    /// comparison until the suppression changes.</summary>
    bool _paylineSuppressed;

    public Pluto6ReelVisual(ReelElement element, Pluto6ReelArtwork artwork,
        Pluto6ReelPresentation presentation, LayoutManifest? manifest = null)
    {
        ArgumentNullException.ThrowIfNull(element);
        ArgumentNullException.ThrowIfNull(artwork);
        ArgumentNullException.ThrowIfNull(presentation);
        _element = element;
        _artwork = artwork;
        _presentation = presentation;
        // Without a manifest the payline is a box.
        _paylineIsLine = manifest?.WinLineStyle == WinLineStyle.Line;
        // The payline is shown unless the element turns it off.
        _paylineShown = element.ShowPayline ?? true;
        _symbolsInView = ReelWindowElement.SnapSymbolsInView(element.SymbolsInView);
        // The offset stays within half a cell either way.
        _symbolOffset = Math.Clamp(element.SymbolOffset, -0.5, 0.5);
        _horizontal = element.Orientation == ReelOrientation.Horizontal;
        _reversed = element.Reversed;

        SolidColorBrush colourBrush = HexColor.Brush(element.WindowColour, WindowFallback);
        int cellCount = ReelWindowFit.CellCount(_symbolsInView);

        Panel stack = _horizontal
            ? new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Left }
            : new StackPanel();
        _translate = new TranslateTransform();
        stack.RenderTransform = _translate;

        Thickness edge = _horizontal
            ? new Thickness(0, 0, 1, 0)
            : new Thickness(0, 0, 0, 1);
        Stretch symbolFit = ToStretch(element.SymbolFit);
        _cells = new Border[cellCount];
        _images = new Image[cellCount];
        _rendered = new string[cellCount];
        for (int i = 0; i < cellCount; i++)
        {
            Image image = new() { Stretch = symbolFit };
            _images[i] = image;
            _cells[i] = new Border
            {
                Background = colourBrush,
                BorderBrush = new SolidColorBrush(CellEdge),
                BorderThickness = edge,
                Child = image,
            };
            stack.Children.Add(_cells[i]);
        }

        _clip = new RectangleGeometry();
        _clipHost = new Grid { Background = colourBrush, Clip = _clip };
        _clipHost.Children.Add(stack);
        AddRowShades(element);
        _payline = BuildPayline(element, _paylineIsLine, _paylineShown, Sellaren.Cabinet.Boards.Pluto6.Pluto6ReelWindow.WinLineThickness(manifest?.WinLineThickness), _horizontal);
        _clipHost.Children.Add(_payline);

        _frame = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            CornerRadius = new CornerRadius(element.CornerRadius ?? 8),
            BorderBrush = HexColor.Brush(element.FrameColour, FrameFallback),
            BorderThickness = new Thickness(2),
            Child = _clipHost,
        };

        _viewport = new Grid { HorizontalAlignment = HorizontalAlignment.Stretch, VerticalAlignment = VerticalAlignment.Stretch };
        if (element.Style == ReelStyle.Disc)
        {
            _disc = new DiscView(
                artwork.AssetPicture(element.DiscImage),
                element.DiscPointerDegrees,
                element.DiscAnticlockwise,
                colourBrush,
                HexColor.Brush(element.FrameColour, FrameFallback),
                _paylineShown ? HexColor.Brush(element.PaylineColour, PaylineFallback) : new SolidColorBrush(Color.FromArgb(0, 0, 0, 0)),
                new SolidColorBrush(CellEdge),
                new SolidColorBrush(Color.FromArgb(255, 0xC8, 0xC8, 0xC8)),
                _shades.Select(shade => shade.Position).ToArray());
            _viewport.Children.Add(_disc.Root);
        }
        else
        {
            _viewport.Children.Add(_frame);
        }
        // On a disc reel the frame is never added to the viewport, so the gesture has to attach to
        // the disc instead.
        _grip = _disc?.Root ?? _frame;
        _viewport.SizeChanged += (_, args) => Resize(args.NewSize.Width, args.NewSize.Height);

        if (element.ShowDiagnostics)
        {
            // The step counter and the "homed" line, stacked at the bottom of the
            // viewport and pushed below it by their own height plus a small gap. The
            // panel ignores hit testing, so a drag under it still reaches the reel.
            TranslateTransform below = new();
            StackPanel readouts = new()
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Bottom,
                IsHitTestVisible = false,
                RenderTransform = below,
            };
            // This tracks the panel's own height, so a change in the readout text still keeps the
            // readouts clear of the window.
            readouts.SizeChanged += (_, args) => below.Y = args.NewSize.Height + ReadoutGap;
            _stepReadout = ReadoutLine("step --");
            _homedReadout = ReadoutLine(
                Sellaren.Cabinet.Boards.Pluto6.Pluto6ReelWindow.HomedReadout(null));
            readouts.Children.Add(_stepReadout);
            readouts.Children.Add(_homedReadout);
            _viewport.Children.Add(readouts);
        }

        AttachPeek();
    }

    /// <summary>
    /// The peek drag: while the left button holds the reel, movement along the reel's
    /// own axis (or around the disc) shifts the displayed position, and releasing the
    /// pointer ends the peek.
    /// </summary>
    void AttachPeek()
    {
        _grip.PointerPressed += (_, args) =>
        {
            // A peek starts only with the left button, once a reel has been observed, and only if
            // the peek accepts it.
            if (!args.GetCurrentPoint(_grip).Properties.IsLeftButtonPressed || _reel == null || !_peek.Begin())
            {
                return;
            }
            _dragY = AlongTravel(args.GetCurrentPoint(_grip).Position);
            _dragging = _grip.CapturePointer(args.Pointer);
            // Capture can be refused. The peek that Begin accepted is then ended at once so it is
            // not left open without a drag.
            if (!_dragging)
            {
                _peek.End();
                return;
            }
            args.Handled = true;
        };
        _grip.PointerMoved += (_, args) =>
        {
            if (!_dragging || _reel is not { } reel)
            {
                return;
            }
            double along = AlongTravel(args.GetCurrentPoint(_grip).Position);
            if (_disc is { } disc)
            {
                // The angle change is folded into -180..180 so a hold that crosses
                // the wrap point does not count a whole revolution.
                double delta = Sellaren.Layout.DiscGeometry.Normalise(along - _dragY + 180) - 180;
                // On an anticlockwise disc the angle change is negated, so the peek moves with the
                // disc's own direction of travel.
                _peek.DragBy((disc.RunsAnticlockwise ? -1 : 1) * delta,
                    Sellaren.Layout.DiscGeometry.SlotDegrees(reel.SymbolCount), reel.StepsPerSymbol,
                    reel.SymbolCount * reel.StepsPerSymbol);
            }
            else
            {
                _peek.DragBy(along - _dragY, _cellPitch, reel.StepsPerSymbol,
                    reel.SymbolCount * reel.StepsPerSymbol);
            }
            _dragY = along;
            _paintNeeded = true;
            args.Handled = true;
        };
        void Release(object sender, PointerRoutedEventArgs args)
        {
            if (!_dragging)
            {
                return;
            }
            // Cleared before capture is released so that any capture-lost event this raises
            // returns at the guard rather than ending the peek a second time.
            _dragging = false;
            _grip.ReleasePointerCapture(args.Pointer);
            _peek.End();
            args.Handled = true;
        }
        _grip.PointerReleased += Release;
        _grip.PointerCanceled += Release;
        _grip.PointerCaptureLost += Release;
    }

    /// <summary>The pointer's position along the reel's travel: degrees on a disc,
    /// the travel axis coordinate on a strip.</summary>
    double AlongTravel(Point point) =>
        _disc != null ? _disc.AngleAt(point) : (_horizontal ? point.X : point.Y);

    static TextBlock ReadoutLine(string text) => new()
    {
        Text = text,
        FontSize = ReadoutFontSize,
        TextAlignment = TextAlignment.Center,
        Foreground = new SolidColorBrush(Color.FromArgb(255, 200, 200, 200)),
        IsHitTestVisible = false,
    };
    #region IBoardVisual
    public FrameworkElement Visual => _viewport;
    #endregion

    /// <summary>
    /// Advances the reel from the frame's board state: observes the reel's position,
    /// steps the smoother, peek and settle, repaints when needed, and updates the
    /// readouts and the row shades.
    /// </summary>
    public void Update(CabinetFrame frame)
    {
        // This runs every tick, even without board state. It does nothing once the view is parked
        // or a reel is known.
        PaintParkedBand();
        if (frame.BoardState is not Pluto6CabinetSnapshot snapshot)
        {
            return;
        }
        long now = Stopwatch.GetTimestamp();
        // The first tick after construction advances by 0, and a stall between ticks is capped at
        // 0.1 s, so the smoother and settle never jump by a long gap. For example, a 2 s stall
        // advances them by only 0.1 s.
        double elapsed = _lastTicks == 0
            ? 0
            : Math.Clamp((now - _lastTicks) / (double)Stopwatch.Frequency, 0, 0.1);
        _lastTicks = now;

        ReelSnapshot? reel = Pluto6ReelWindow.Find(
            Pluto6ReelWindow.ReelsFor(snapshot, _element.BoardIndex), _element.ReelIndex);
        if (reel != null)
        {
            Observe(reel);
        }
        if (_smoother.Advance(elapsed))
        {
            _paintNeeded = true;
        }
        if (_peek.Decay())
        {
            _paintNeeded = true;
        }
        // Band pictures only match the band's own catalogue, so that catalogue is preferred for
        // painting when there is one.
        if (_paintNeeded && _reel != null && _catalogue != null)
        {
            _paintNeeded = false;
            Paint(_band?.Catalogue ?? _catalogue, _reel);
        }

        UpdateSettle(elapsed);
        // This is given the reel found this frame. When it is missing, the readouts keep their
        // last text.
        UpdateReadouts(reel);
        UpdateShades(frame, snapshot);
    }

    void PaintParkedBand()
    {
        if (_parked || _reel != null)
        {
            return;
        }
        // ??= retries the lookup on every call until the artwork gives a catalogue.
        _catalogue ??= _artwork.CatalogueFor(_element.BoardIndex);
        RequestBand();
        if (_disc != null)
        {
            // A parked disc is shown at symbol 0 once its reel's symbol count is known.
            if (_catalogue?.TryGetReel(_element.ReelIndex, out ReelStripDefinition? definition) == true
                && definition?.Symbols is { Count: > 0 } run)
            {
                _disc.SetSymbolCount(run.Count);
                _discSymbol = 0;
                _parked = true;
                ApplyTranslate();
            }
            return;
        }
        ReelStripCatalog? catalogue = _band?.Catalogue ?? _catalogue;
        if (catalogue == null ||
            Pluto6ReelWindow.ParkedPaint(catalogue, _element.ReelIndex, _symbolsInView) is not { } parked)
        {
            return;
        }

        for (int i = 0; i < parked.Cells.Length; i++)
        {
            _images[i].Source = CellPicture(catalogue, _element.ReelIndex, parked.Cells[i]);
            _rendered[i] = parked.Cells[i];
        }
        _scrollFraction = parked.ScrollFraction;
        _parked = true;
        ApplyTranslate();
    }

    /// <summary>
    /// Drives <see cref="ReelSettleEffect"/> and accepts its offset for painting, so the
    /// strip returns exactly to rest once the bounce has died away.
    /// </summary>
    void UpdateSettle(double elapsed)
    {
        bool bounce = _presentation.SettleBounce;
        // With the bounce off, the settle is still advanced with an amount of 0, so it keeps
        // tracking the reel, while its offset is ignored.
        _settle.Advance(bounce ? _presentation.SettleAmount : 0, _presentation.StopFirmness, elapsed);
        double offset = bounce ? _settle.OffsetFraction : 0;
        // An exact comparison, so ApplyTranslate runs only while the offset moves, and stops once
        // it is back at 0.
        if (offset != _settleOffset)
        {
            _settleOffset = offset;
            ApplyTranslate();
        }
    }

    void UpdateReadouts(ReelSnapshot? reel)
    {
        if (_stepReadout == null || _homedReadout == null || reel == null)
        {
            return;
        }
        string steps = Pluto6ReelWindow.StepReadout(reel);
        if (_stepReadout.Text != steps)
        {
            _stepReadout.Text = steps;
        }
        string homed = Pluto6ReelWindow.HomedReadout(reel);
        if (_homedReadout.Text != homed)
        {
            _homedReadout.Text = homed;
            // The brush is replaced only when the homed text changes, not on every tick.
            _homedReadout.Foreground = new SolidColorBrush(reel.Homed
                ? Color.FromArgb(255, 0x6F, 0xD3, 0x8A)
                : Color.FromArgb(255, 0xE8, 0xB0, 0x4A));
        }
    }

    /// <summary>
    /// Takes in a reel snapshot once the catalogue can describe it, feeding its
    /// position to the smoother, peek and settle, and marking a repaint on change.
    /// </summary>
    void Observe(ReelSnapshot reel)
    {
        _catalogue ??= _artwork.CatalogueFor(_element.BoardIndex);
        RequestBand();
        // Until the catalogue exists and fits this snapshot, _reel stays null and the parked view
        // stays up.
        if (_catalogue == null || !Sellaren.Cabinet.Boards.Pluto6.Pluto6ReelWindow.BandFits(_catalogue, reel))
        {
            return;
        }
        // Worked example: 20 symbols at 4 steps per symbol is a tour of 80 steps.
        int stepsPerTour = reel.SymbolCount * reel.StepsPerSymbol;
        _smoother.Observe(reel.Position, stepsPerTour);
        _peek.Observe(reel.Position, stepsPerTour);
        _settle.Observe(reel.Position, stepsPerTour);
        // A repaint is marked only when the position or the reel's geometry changes. Smoother and
        // peek motion mark their own repaints in Update.
        if (_reel == null || _reel.Position != reel.Position ||
            _reel.SymbolCount != reel.SymbolCount || _reel.StepsPerSymbol != reel.StepsPerSymbol)
        {
            _paintNeeded = true;
        }
        _reel = reel;
        _parked = false;
    }

    /// <summary>
    /// Paints the reel at its drawn position plus the peek offset: on a disc by
    /// turning the disc, on a strip by refilling the cells whose symbol changed and
    /// shifting the strip by its scroll fraction.
    /// </summary>
    void Paint(ReelStripCatalog catalogue, ReelSnapshot reel)
    {
        // The peek's steps are added after the drawn position, so peeking shifts only what is
        // shown, never the smoother's own position.
        double position = Pluto6ReelWindow.DrawnPosition(catalogue, reel, _smoother.Displayed, _reversed)
            + _peek.Steps;
        if (_disc != null)
        {
            _disc.SetSymbolCount(catalogue.GetReel(reel.Index).SymbolCount);
            _discSymbol = Pluto6ReelWindow.DiscSymbol(catalogue, reel, position);
            ApplyTranslate();
            // The payline, and the disc's pointer, are hidden while the peek holds the reel away
            // from its real position.
            SuppressPayline(_peek.Displaced);
            return;
        }
        Pluto6ReelWindowPaint paint = Pluto6ReelWindow.Paint(catalogue, reel, position, _symbolsInView);

        for (int i = 0; i < paint.Cells.Length; i++)
        {
            string name = paint.Cells[i];
            // Only cells whose name changed get a new picture. A cleared (null) entry never
            // matches a name, so after Array.Clear every cell refills.
            if (!string.Equals(_rendered[i], name, StringComparison.Ordinal))
            {
                _images[i].Source = CellPicture(catalogue, reel.Index, name);
                _rendered[i] = name;
            }
        }
        _scrollFraction = paint.ScrollFraction;
        ApplyTranslate();
        SuppressPayline(_peek.Displaced);
    }

    /// <summary>Asks once for the band pictures of a strip reel with layout artwork and
    /// a band image; when they arrive the cells are stretched to fill and repainted.</summary>
    async void RequestBand()
    {
        if (_bandRequested || _catalogue == null || _disc != null ||
            _element.Artwork != ReelArtwork.Layout || _element.BandImage == null)
        {
            return;
        }
        // Set before the await, so calls made while the band is loading do not ask again. If no
        // band comes back, it is never asked for again.
        _bandRequested = true;
        if (await _artwork.BandFor(_element, _catalogue) is not { } band)
        {
            return;
        }
        _band = band;
        foreach (Image image in _images)
        {
            // Band pictures replace the element's symbol fit with Fill.
            image.Stretch = Stretch.Fill;
        }
        // Forget the rendered names so the next paint refills every cell.
        Array.Clear(_rendered);
        _parked = false;
        _paintNeeded = true;
        // With no reel observed yet, the parked view is repainted at once with the band. The reset
        // of _parked above lets PaintParkedBand run again.
        if (_reel == null)
        {
            PaintParkedBand();
        }
    }

    /// <summary>A cell's picture: the band's own when the cell name is a band index
    /// and the catalogue is the one the band was bought against, the artwork's
    /// otherwise.</summary>
    BitmapImage? CellPicture(ReelStripCatalog catalogue, int reel, string name)
    {
        // Band pictures are indexed against one catalogue instance, so a different catalogue, even
        // an equal one, always falls back to the artwork's picture.
        if (_band is { } owned && ReferenceEquals(catalogue, owned.Catalogue) &&
            int.TryParse(name, NumberStyles.None, CultureInfo.InvariantCulture, out int band) &&
            band >= 0 && band < owned.Pictures.Length)
        {
            return owned.Pictures[band];
        }
        return _artwork.PictureFor(catalogue, reel, name);
    }

    void SuppressPayline(bool suppress)
    {
        if (suppress == _paylineSuppressed)
        {
            return;
        }
        _paylineSuppressed = suppress;
        // Opacity, not visibility, so the layout is untouched.
        _payline.Opacity = suppress ? 0 : 1;
        _disc?.SuppressPointer(suppress);
    }

    /// <summary>
    /// Moves the strip (or turns the disc) to the current scroll fraction plus the
    /// settle offset.
    /// </summary>
    void ApplyTranslate()
    {
        // The sign follows _reversed so the bounce runs the same way as the drawn travel.
        double offset = Pluto6ReelWindow.SettleSign(_reversed) * _settleOffset;
        if (_disc != null)
        {
            _disc.Show(_discSymbol - offset);
            return;
        }
        double cells = Pluto6ReelWindow.StripOffsetCells(_scrollFraction + offset, _symbolsInView, _symbolOffset);
        double shift = cells * _cellPitch;
        if (_horizontal)
        {
            _translate.X = shift;
        }
        else
        {
            _translate.Y = shift;
        }
    }

    /// <summary>
    /// Sizes the frame, clip, cells, payline and row shades to the viewport.
    /// </summary>
    void Resize(double width, double height)
    {
        if (_disc != null)
        {
            _disc.Resize(width, height);
            PaintParkedBand();
            return;
        }
        double cellHeight = Sellaren.Cabinet.Boards.Pluto6.Pluto6ReelWindow.CellHeight(width, height, _symbolsInView, _horizontal);
        // Nothing to lay out before the viewport has a size, and nothing to change for
        // a sub-pixel difference.
        if (cellHeight < 1 || Math.Abs(cellHeight - _cellHeight) < 0.5)
        {
            return;
        }
        _cellHeight = cellHeight;
        // The pitch is the cell height times 10/7, rounded down. For example, 70 gives 100 and 50
        // gives 71.
        double pitch = Math.Floor(cellHeight * 1.4285714285714286);
        // Along the travel axis, one step of a cell is its width on a horizontal strip and its
        // height on a vertical one.
        _cellPitch = _horizontal ? pitch : cellHeight;
        // Worked example, vertical with 3 symbols in view and a cell height of 70: the inner area
        // is 100 wide by 210 tall.
        double innerLength = _horizontal ? pitch * _symbolsInView : pitch;
        double innerCross = _horizontal ? cellHeight : cellHeight * _symbolsInView;

        // The frame carries the extra pixel on each side for its border.
        _frame.Width = innerLength + 2;
        _frame.Height = innerCross + 2;
        _clipHost.Width = innerLength;
        _clipHost.Height = innerCross;
        _clip.Rect = new Rect(0, 0, innerLength, innerCross);
        if (!_paylineIsLine)
        {
            // Only the box payline is one cell tall. The line style keeps the thickness it was
            // built with.
            _payline.Height = cellHeight;
            if (_horizontal)
            {
                _payline.Width = pitch;
            }
        }
        for (int i = 0; i < _cells.Length; i++)
        {
            _cells[i].Width = pitch;
            _cells[i].Height = cellHeight;
            _images[i].Width = pitch;
            _images[i].Height = cellHeight;
        }
        foreach (RowShade shade in _shades)
        {
            shade.Host.Width = pitch;
            shade.Host.Height = cellHeight;
            TranslateTransform position = (TranslateTransform)shade.Host.RenderTransform;
            // Shades are centre-aligned, so Position counts cells from the window's centre. For
            // example, -1 is one cell above it on a vertical strip.
            position.X = _horizontal ? shade.Position * pitch : 0;
            position.Y = _horizontal ? 0 : shade.Position * cellHeight;
        }

        ApplyTranslate();
        // A resize changes the cell height, so the strip has to be repainted.
        _paintNeeded = true;
        PaintParkedBand();
    }

    /// <summary>
    /// Adds a shade for each of the reel's row lamps. A row lamp with a grid on a
    /// strip reel gets a grid of shades, one per lamp cell; otherwise the row gets a
    /// single shade.
    /// </summary>
    void AddRowShades(ReelElement element)
    {
        bool disc = element.Style == ReelStyle.Disc;
        foreach (ReelRowLamp row in element.EffectiveRowLamps)
        {
            // On a disc, a grid row falls through to a single shade, because the disc draws one
            // wedge per shade.
            if (row.Grid is { } grid && !disc)
            {
                Grid shades = new() { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Center, IsHitTestVisible = false, RenderTransform = new TranslateTransform() };
                for (int i = 0; i < grid.Columns; i++) shades.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                for (int i = 0; i < grid.DrawnRows; i++) shades.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
                _clipHost.Children.Add(shades);
                IReadOnlyList<LampBinding?> cells = row.GridCellLamps();
                // The index is the lamp cell's order within the grid. A null lamp leaves its grid
                // cell without a shade.
                for (int arrived = 0; arrived < cells.Count; arrived++)
                {
                    if (cells[arrived] is not { } lamp)
                    {
                        continue;
                    }
                    // Each grid cell gets its own wash, built from its lamp with the row's lit
                    // colour. Without a lit colour there is no wash, and the cell only fades.
                    RowWash? wash = row.LitColour == null ? null : RowWash.For(new ReelRowLamp { Lamp = lamp, LitColour = row.LitColour });
                    RowPatch patch = RowPatch.ForCell(arrived, grid.Columns, grid.DrawnRows);
                    Border shade = AddShade(row.Position, lamp, wash, shades);
                    Grid.SetColumn(shade, patch.Column);
                    Grid.SetRow(shade, patch.Row);
                }
                continue;
            }
            if (row.Grid != null)
            {
                // A grid row here gets one shade, and only when the grid's first cell has a lamp.
                // Its wash is built with the blend cleared.
                if (row.GridCellLamps()[0] != null)
                {
                    AddShade(row.Position, row.Lamp, row.LitColour == null ? null : RowWash.For(row with { Blend = null }), null);
                }
                continue;
            }
            if (row.IsPlain)
            {
                AddShade(row.Position, row.Lamp, null, null);
            }
            else
            {
                AddShade(row.Position, row.Lamp, RowWash.For(row), null);
            }
        }
    }

    /// <summary>
    /// One black shade, added to <paramref name="block"/> when given and otherwise to
    /// the clip host, where Resize sizes and places it over its cell.
    /// </summary>
    /// <param name="wash">Non-null where the shade takes a colour when lit.</param>
    Border AddShade(double position, LampBinding lamp, RowWash? wash, Grid? block)
    {
        SolidColorBrush brush = new(Color.FromArgb(255, 0x00, 0x00, 0x00));
        Border shade = new() { Background = brush, Opacity = UnlitShadeOpacity, IsHitTestVisible = false };
        if (block == null)
        {
            shade.VerticalAlignment = VerticalAlignment.Center;
            shade.HorizontalAlignment = HorizontalAlignment.Center;
            shade.RenderTransform = new TranslateTransform();
            _clipHost.Children.Add(shade);
        }
        else
        {
            block.Children.Add(shade);
        }
        // Grid cells share their block as Host, so Resize sizes the whole block to one cell and
        // the star rows and columns divide it.
        _shades.Add(new RowShade(shade, brush, position, lamp, wash, block ?? (FrameworkElement)shade));
        return shade;
    }

    /// <summary>
    /// Sets each shade's colour and opacity from its lamps' levels, passed through the
    /// presentation's row level curve. A lit wash blends from the unlit shade toward
    /// the wash colour; without a wash the shade fades out as the lamp lights.
    /// </summary>
    void UpdateShades(CabinetFrame frame, Pluto6CabinetSnapshot snapshot)
    {
        if (_shades.Count == 0)
        {
            return;
        }
        IReadOnlyDictionary<string, double> named =
            Sellaren.Cabinet.Boards.Pluto6.Pluto6ReelWindow.NamedLampsFor(snapshot, _element.BoardIndex);

        // The shade index doubles as the disc's wedge index. The wedges were built from _shades in
        // this same order.
        for (int i = 0; i < _shades.Count; i++)
        {
            RowShade shade = _shades[i];
            Color wash = default;
            double level;
            if (shade.Wash is { } blend)
            {
                for (int slot = 0; slot < blend.Lamps.Length; slot++)
                {
                    // The wash's level slots are refilled in lamp order before every Read.
                    blend.Levels[slot] = LevelOf(blend.Lamps[slot], frame, named);
                }
                level = blend.Read(out wash);
            }
            else
            {
                level = LevelOf(shade.Lamp, frame, named);
            }
            double gradual = _presentation.RowLevel(level);
            Color colour;
            double opacity;
            // A lit wash blends the opacity from the unlit value toward the wash's alpha, and
            // scales its colour by the level. For example, at a curved level of 0.5 with an opaque
            // wash, the opacity is about 0.853 and each channel is halved.
            if (wash.A > 0)
            {
                double washOpacity = wash.A / 255.0;
                opacity = UnlitShadeOpacity + (washOpacity - UnlitShadeOpacity) * gradual;
                colour = Color.FromArgb(
                    255,
                    (byte)(wash.R * gradual), (byte)(wash.G * gradual), (byte)(wash.B * gradual));
            }
            else
            {
                // Worked example: a level of 0.5 gives an opacity of about 0.353, and a fully lit
                // lamp gives 0, uncovering the cell.
                opacity = (1 - gradual) * UnlitShadeOpacity;
                colour = Color.FromArgb(255, 0x00, 0x00, 0x00);
            }
            if (_disc != null)
            {
                _disc.SetWedge(i, colour, opacity);
            }
            else
            {
                // Compared before each set, so an unchanged shade is not touched every tick.
                if (shade.Brush.Color != colour)
                {
                    shade.Brush.Color = colour;
                }
                if (shade.Shade.Opacity != opacity)
                {
                    shade.Shade.Opacity = opacity;
                }
            }
        }
    }

    /// <summary>A lamp's level: a named lamp's level clamped to 0..1 (0 when absent),
    /// otherwise 1 when the frame has it lit and 0 when not.</summary>
    static double LevelOf(LampBinding lamp, CabinetFrame frame, IReadOnlyDictionary<string, double> named)
    {
        if (lamp.Name is { } name)
        {
            // A name the snapshot lacks reads as unlit.
            return named.TryGetValue(name, out double level) ? Math.Clamp(level, 0, 1) : 0;
        }
        // Frame lamps are read as on or off only, with no partial levels.
        return frame.LampLevel(lamp) > 0 ? 1 : 0;
    }

    /// <summary>
    /// The payline: either a bordered box one cell tall, centred in the window, or a
    /// line across the window's centre.
    /// </summary>
    static Border BuildPayline(ReelElement element, bool isLine, bool shown, double thickness, bool horizontal)
    {
        Brush colour = HexColor.Brush(element.PaylineColour, PaylineFallback);
        SolidColorBrush clear = new(Color.FromArgb(0, 0, 0, 0));
        if (!isLine)
        {
            return new Border
            {
                VerticalAlignment = VerticalAlignment.Center,
                Background = clear,
                BorderBrush = colour,
                BorderThickness = new Thickness(shown ? thickness : 0),
                IsHitTestVisible = false,
            };
        }
        return new Border
        {
            VerticalAlignment = horizontal ? VerticalAlignment.Stretch : VerticalAlignment.Center,
            HorizontalAlignment = horizontal ? HorizontalAlignment.Center : HorizontalAlignment.Stretch,
            Height = horizontal ? double.NaN : thickness,
            Width = horizontal ? thickness : double.NaN,
            Background = shown ? colour : clear,
            IsHitTestVisible = false,
        };
    }

    /// <summary>
    /// Any other fit, including an unknown value, scales uniformly.
    /// </summary>
    static Stretch ToStretch(ReelSymbolFit fit) => fit switch
    {
        ReelSymbolFit.Cover => Stretch.UniformToFill,
        ReelSymbolFit.Fill => Stretch.Fill,
        ReelSymbolFit.Shrink => Stretch.None,
        _ => Stretch.Uniform,
    };

    /// <summary>Fallbacks, used only when a colour is missing.</summary>
    static readonly Color WindowFallback = Color.FromArgb(255, 5, 7, 12);
    static readonly Color FrameFallback = Color.FromArgb(255, 58, 85, 128);
    static readonly Color CellEdge = Color.FromArgb(255, 42, 58, 92);
    static readonly Color PaylineFallback = Color.FromArgb(255, 90, 141, 242);

    /// <summary>A reel row's shade and wash, kept together so the per-tick
    /// opacity and colour updates stay index-lockstep.</summary>
    sealed record RowShade(Border Shade, SolidColorBrush Brush, double Position, LampBinding? Lamp,
        RowWash? Wash, FrameworkElement Host);
}
