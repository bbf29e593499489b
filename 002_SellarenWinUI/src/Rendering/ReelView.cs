using System.Runtime.InteropServices.WindowsRuntime;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Sellaren.Core.Reels;
using Sellaren.Core.Render;
using Sellaren.Layout;
using Windows.Foundation;
using Windows.UI;
using Point = Windows.Foundation.Point;
namespace Sellaren.WinUI.Rendering;

/// <summary>A reel drawn for the cabinet and the editor preview: a strip of symbol slots around
/// a centre slot over the payline, a stacked band image, or a disc. <see cref="Update"/> moves it
/// along its travel by the reel's position.</summary>
internal sealed class ReelView
{
    static readonly Brush PlaceholderFill = new SolidColorBrush(Windows.UI.Color.FromArgb(0xFF, 0x2A, 0x2A, 0x2A));
    static readonly Brush PlaceholderStroke = new SolidColorBrush(Windows.UI.Color.FromArgb(0xFF, 0x55, 0x55, 0x55));
    static readonly Brush PlaceholderText = new SolidColorBrush(Windows.UI.Color.FromArgb(0xFF, 0xB0, 0xB0, 0xB0));
    static readonly Windows.UI.Color ScrimBlack = Windows.UI.Color.FromArgb(0xFF, 0x00, 0x00, 0x00);

    const double PeekDecayPerFrame = 0.8;
    const double PeekRestThreshold = 0.5;
    const double SpinStepThreshold = 0.75;

    readonly int _reelIndex;
    readonly Stretch _symbolStretch;
    readonly double _symbolsInView;
    readonly bool _showPositionLabels;
    double _symbolWidth, _symbolHeight;
    readonly bool _horizontal;
    double _pitch, _centreSlotStart;
    DiscView? _disc;
    int _discRows;

    readonly int _centreSlot;
    readonly Grid[] _slots;
    readonly Image[] _slotImages;
    readonly Grid[] _slotPlaceholders;
    readonly Ellipse[] _placeholderDiscs;
    readonly TextBlock[] _placeholderLabels;
    readonly LayoutDocument _document;
    readonly ReelBands _bands;
    readonly Func<EditorSettings>? _settingsProvider;
    readonly BitmapImage?[] _lastImages;
    readonly bool[] _hasImageSlot;
    readonly int[] _lastLabelSymbols;
    Rectangle[]? _backlightScrims;
    SolidColorBrush[]? _scrimBrushes;
    double[]? _lastScrimOpacity;
    Windows.UI.Color[]? _lastScrimColours;
    double[]? _rowPositions;
    RowPatch[]? _rowPatches;
    (double First, double Last) _rowSpan;
    bool[]? _rowLit;
    readonly Canvas _strip;
    readonly TranslateTransform _stripTranslate;
    double _lastStripAlong = double.NaN;
    double _lastOverlayAlong = double.NaN;
    readonly ReelSettleBounce _settleBounce = new ReelSettleBounce();
    Image[]? _litShadings;
    Rectangle[]? _edgeScrims;
    double _peekSteps;
    bool _dragHeld;
    bool _spinning;
    bool _hasLastPosition;
    double _lastPosition;

    double _offOpacity = BacklightOffOpacity;

    public Canvas Canvas { get; }

    public double SymbolOffset { get; set; }
    public int BandStart { get; set; }
    public bool Reversed { get; set; }

    public bool CanDrag => !_spinning;

    public void BeginDrag() => _dragHeld = true;

    public void DragBy(double deltaPixels)
    {
        if (!_dragHeld)
            return;
        // Converts pixels to steps: steps per symbol over the pitch. With 96 steps, 16 symbols and
        // a 50 px pitch that is 0.12 steps per pixel, so a 25 px drag peeks 3 steps, half a
        // symbol.
        _peekSteps += deltaPixels * ((double)_bands.StepsPerRevolution / _bands.SymbolsPerReel / _pitch);
        double limit = _bands.StepsPerRevolution;
        // The peek is held within one revolution either way, however far the pointer travels.
        _peekSteps = Math.Clamp(_peekSteps, -limit, limit);
    }

    /// <summary>Drops the drag hold; the peek then decays back to rest in <see cref="Update"/>.</summary>
    public void EndDrag() => _dragHeld = false;

    public bool IsHorizontal => _horizontal;
    public IReadOnlyDictionary<int, string>? SymbolTheme { get; init; }

    Microsoft.UI.Xaml.Media.ImageSource? _bandSource;
    Image[]? _bandCopies;
    double[]? _lastBandTops;
    Canvas? _inkLayer;
    Canvas[]? _glowRows;
    TranslateTransform[]? _overlayTranslates;

    public Microsoft.UI.Xaml.Media.ImageSource? BandImage
    {
        get => _bandSource;
        init
        {
            _bandSource = value;
            if (value is not null && !_showPositionLabels)
                BuildBandStrip(value);
        }
    }

    /// <summary>The band artwork source an <c>artwork="band"</c> reel uses, or null for a reel
    /// that paints its symbols itself.</summary>
    public static Microsoft.UI.Xaml.Media.ImageSource? BandFor(ReelElement reel, LayoutDocument document) =>
        reel.Artwork is ReelArtwork.Band ? document.BandImage(reel.BandImage) : null;

    public ReelView(LayoutDocument document, ReelBands bands, int reelIndex, double width, double height,
        double symbolsInView, Stretch symbolStretch, bool showPositionLabels,
        Func<EditorSettings>? settingsProvider = null, ReelOrientation orientation = ReelOrientation.Vertical)
    {
        _document = document;
        _bands = bands;
        _settingsProvider = settingsProvider;
        _horizontal = orientation is ReelOrientation.Horizontal;
        // Math.Clamp throws when min exceeds max, so bands must hold at least one reel.
        _reelIndex = Math.Clamp(reelIndex, 0, bands.ReelCount - 1);
        _symbolStretch = symbolStretch;
        // At least one symbol in view keeps the pitch no larger than the reel.
        _symbolsInView = Math.Max(1, symbolsInView);
        _showPositionLabels = showPositionLabels;
        Canvas = new Canvas();
        _stripTranslate = new TranslateTransform();
        _strip = new Canvas { RenderTransform = _stripTranslate };
        Canvas.Children.Add(_strip);
        ApplyBounds(width, height);

        // Two spare slots on each side of the visible half cover the sub-symbol scroll and
        // SymbolOffset. For 3 symbols in view, half is ceil(1.5) + 2 = 4, giving 9 slots with the
        // centre slot at index 4.
        int half = (int)Math.Ceiling(_symbolsInView / 2.0) + 2;
        _slots = new Grid[(2 * half) + 1];
        _slotImages = new Image[_slots.Length];
        _slotPlaceholders = new Grid[_slots.Length];
        _placeholderDiscs = new Ellipse[_slots.Length];
        _placeholderLabels = new TextBlock[_slots.Length];
        _centreSlot = half;

        _lastImages = new BitmapImage[_slots.Length];
        _hasImageSlot = new bool[_slots.Length];
        _lastLabelSymbols = new int[_slots.Length];
        // A sentinel so the first pass writes every placeholder label.
        for (int i = 0; i < _slots.Length; i++)
            _lastLabelSymbols[i] = int.MinValue;
        for (int i = 0; i < _slots.Length; i++)
        {
            var image = new Image { Stretch = _symbolStretch, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            var disc = new Ellipse { Fill = PlaceholderFill, Stroke = PlaceholderStroke, StrokeThickness = 1, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            var label = new TextBlock { Foreground = PlaceholderText, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            var placeholder = new Grid { Visibility = Visibility.Collapsed };
            placeholder.Children.Add(disc);
            placeholder.Children.Add(label);
            var slot = new Grid();
            slot.Children.Add(image);
            slot.Children.Add(placeholder);
            Canvas.SetLeft(slot, 0);
            _slots[i] = slot;
            _slotImages[i] = image;
            _slotPlaceholders[i] = placeholder;
            _placeholderDiscs[i] = disc;
            _placeholderLabels[i] = label;
            _strip.Children.Add(slot);
        }
        SizeSlots();
    }

    public void Resize(double width, double height)
    {
        ApplyBounds(width, height);
        SizeSlots();
        SizeBandStrip();
        SizeBacklightScrims();
        SizeDisc();
        // The last position is replayed so the strip, band and overlays take the new pitch at
        // once.
        if (_hasLastPosition)
            Update(Reversed ? -_lastPosition : _lastPosition, 0, 0);
    }

    /// <summary>Sets up one backlight per row lamp on the view and registers an updater that
    /// lights each row from the cabinet frame.</summary>
    public static void WireRowBacklights(ReelElement reel, ReelView view,
        ICollection<Action<Cabinet.CabinetFrame>> updaters)
    {
        if (reel.RowLampSpan is not { } span)
            return;
        // The same list feeds both the backlights and the updater, so row i agrees between them.
        var rows = RowsOf(reel);
        if (rows.Count == 0)
            return;
        view.EnableRowBacklights(
            rows.Select(r => r.Position).ToArray(), span, view._document.Image(reel.LitRowShading), reel.UnlitDim,
            rows.Select(r => r.Patch).ToArray());
        updaters.Add(snapshot =>
        {
            for (int i = 0; i < rows.Count; i++)
            {
                // The wash, when present, takes priority over the binding.
                var (_, lamp, wash, _) = rows[i];
                if (wash is not null)
                {
                    // A washed row paints its colour weighted by its lamps' brightness.
                    for (int c = 0; c < wash.Lamps.Length; c++)
                    {
                        // Every lamp's level and colour are filled in before the wash is read.
                        wash.Levels[c] = snapshot.LampBrightness(wash.Lamps[c]);
                        wash.SetLedColour(c, snapshot);
                    }
                    double level = wash.Read(out var colour);
                    view.SetRowBacklight(i, level > 0, colour);
                }
                else
                    view.SetRowBacklight(i, lamp is null
                        ? true
                        : lamp.IsNamed || lamp.IsLed
                            ? snapshot.LampLevel(lamp) > 0
                            : CabinetRenderHelpers.IsLatchLit(snapshot.Lamps, lamp.Port, lamp.Mask));
            }
        });
    }

    /// <summary>One entry per lamp: its position off the payline in symbols, its binding, its
    /// wash when it paints a colour, and the patch of the row it lights.</summary>
    static List<(double Position, LampBinding? Lamp, RowWash? Wash, RowPatch Patch)> RowsOf(ReelElement reel)
    {
        bool spinner = reel.Style == ReelStyle.Spinner;
        var rows = new List<(double Position, LampBinding? Lamp, RowWash? Wash, RowPatch Patch)>();
        if (reel.RowLights is { } lights)
        {
            foreach (var light in lights)
            {
                // A lamp without a grid lights its whole row.
                if (light.Grid is not { } grid)
                {
                    // Plain lamps on non-LED bindings stay on/off; others paint a colour.
                    rows.Add((light.Position, light.Lamp, !light.IsPlain || light.Lamp.IsLed ? RowWash.For(light) : null, RowPatch.Whole));
                    continue;
                }
                // A grid lamp lights one patch per cell; a spinner takes only the first cell,
                // across the whole row.
                var cells = light.GridCellLamps();
                for (int c = 0; c < (spinner ? 1 : cells.Count); c++)
                {
                    var cell = cells[c];
                    // Unbound cells are skipped, so only bound cells become rows.
                    if (cell is null)
                        continue;
                    var wash = light.LitColour is null ? null : RowWash.For(new ReelRowLamp { Lamp = cell, LitColour = light.LitColour });
                    rows.Add((light.Position, cell, wash,
                        spinner ? RowPatch.Whole : RowPatch.ForCell(c, grid.Columns, grid.DrawnRows)));
                }
            }
        }
        else if (reel.RowLamps is { } lamps)
        {
            // Positions centre on the payline; a lamp left unbound reads as lit.
            for (int i = 0; i < lamps.Count; i++)
                rows.Add((i - (lamps.Count - 1) / 2.0, lamps[i], null, RowPatch.Whole));
        }
        return rows;
    }

    /// <summary>The disc a spinner-style reel presents, with one wedge per row lamp; null for
    /// any other style.</summary>
    public static DiscView? DiscFor(ReelElement reel, LayoutDocument document)
    {
        if (reel.Style != ReelStyle.Spinner)
            return null;
        var rows = RowsOf(reel);
        return new DiscView(document.Image(reel.DiscImage), reel.DiscPointerDegrees, reel.DiscAnticlockwise,
            HexColor.Brush(reel.WindowColour, Windows.UI.Color.FromArgb(255, 5, 7, 12)),
            HexColor.Brush(reel.FrameColour, Windows.UI.Color.FromArgb(255, 58, 85, 128)),
            reel.ShowPayline != false
                ? HexColor.Brush(reel.PaylineColour, Windows.UI.Color.FromArgb(255, 90, 141, 242))
                : new SolidColorBrush(Windows.UI.Color.FromArgb(0, 0, 0, 0)),
            new SolidColorBrush(Windows.UI.Color.FromArgb(255, 0x55, 0x55, 0x55)),
            new SolidColorBrush(Windows.UI.Color.FromArgb(255, 0xB0, 0xB0, 0xB0)),
            rows.Select(r => r.Position).ToArray());
    }

    /// <summary>Shows a disc reel in place of the strip, centred in the reel's bounds.</summary>
    public DiscView? Disc
    {
        get => _disc;
        init
        {
            _disc = value;
            if (value is null)
                return;
            // The disc is the reel's whole presentation: its slot strip and any band strip copies
            // are hidden behind it.
            foreach (var slot in _slots)
                slot.Visibility = Visibility.Collapsed;
            foreach (var copy in _bandCopies ?? [])
                copy.Visibility = Visibility.Collapsed;
            Canvas.Children.Add(value.Root);
            value.SetSymbolCount(_bands.SymbolsPerReel);
            SizeDisc();
            value.Show(0);
        }
    }

    void SizeDisc()
    {
        if (_disc is null)
            return;
        _disc.Resize(Canvas.Width, Canvas.Height);
        // The disc is square with the side it reports, centred in the reel's bounds.
        Canvas.SetLeft(_disc.Root, (Canvas.Width - _disc.Side) / 2);
        Canvas.SetTop(_disc.Root, (Canvas.Height - _disc.Side) / 2);
    }

    /// <remarks>positions is each lamp's distance from the payline in symbols. span is the lit
    /// band; with an explicit unlit level, edge scrims darken the reel past it. patches, when any
    /// is not whole, fit each row's scrim to its own cell.</remarks>
    public void EnableRowBacklights(IReadOnlyList<double> positions, (double First, double Last) span,
        Microsoft.UI.Xaml.Media.ImageSource? litShading = null, double? unlitDim = null, IReadOnlyList<RowPatch>? patches = null)
    {
        int rows = positions.Count;
        // Backlights are set up once; a second call, or one with no rows, does nothing.
        if (_backlightScrims is not null || _discRows > 0 || rows <= 0)
            return;
        // Lit shading covers whole rows, so it is dropped once any row lights only a cell.
        if (patches is not null && patches.Any(patch => patch != RowPatch.Whole))
        {
            _rowPatches = patches.ToArray();
            litShading = null;
        }
        _offOpacity = Math.Clamp(unlitDim ?? BacklightOffOpacity, 0, 1);
        if (_disc is not null)
        {
            _discRows = rows;
            return;
        }
        _rowPositions = positions.ToArray();
        _rowSpan = span;
        _backlightScrims = new Rectangle[rows];
        _scrimBrushes = new SolidColorBrush[rows];
        _lastScrimOpacity = new double[rows];
        _lastScrimColours = new Windows.UI.Color[rows];
        // Rows start lit, matching scrims that start clear at opacity 0.
        _rowLit = Enumerable.Repeat(true, rows).ToArray();
        // The artwork's own lit shading, one layer per row, under the scrims.
        if (litShading is not null)
        {
            _litShadings = new Image[rows];
            for (int i = 0; i < rows; i++)
            {
                _litShadings[i] = new Image { Source = litShading, Stretch = Stretch.Fill, IsHitTestVisible = false };
                Canvas.Children.Add(_litShadings[i]);
            }
        }
        for (int i = 0; i < rows; i++)
        {
            _scrimBrushes[i] = new SolidColorBrush(ScrimBlack);
            _lastScrimColours[i] = ScrimBlack;
            _backlightScrims[i] = new Rectangle
            {
                Fill = _scrimBrushes[i],
                Opacity = 0,
                IsHitTestVisible = false
            };
            Canvas.Children.Add(_backlightScrims[i]);
        }
        // Past the lit span, a reel with an explicit off level is darkened at that level.
        if (unlitDim is not null)
        {
            _edgeScrims = [Scrim(_offOpacity), Scrim(_offOpacity)];
            Canvas.Children.Add(_edgeScrims[0]);
            Canvas.Children.Add(_edgeScrims[1]);
        }
        SizeBacklightScrims();
    }

    static Rectangle Scrim(double opacity) => new()
    {
        Fill = new SolidColorBrush(ScrimBlack),
        Opacity = opacity,
        IsHitTestVisible = false
    };

    const double BacklightOffOpacity = 0.62;

    public void SetRowBacklight(int row, bool lit, Windows.UI.Color wash = default)
    {
        // A disc reel keeps only a row count, so rows beyond it are ignored like rows on a reel
        // with no backlights.
        bool onDisc = _disc is not null && row >= 0 && row < _discRows;
        if (!onDisc && (_backlightScrims is null || _lastScrimOpacity is null || _scrimBrushes is null
            || _lastScrimColours is null || _rowLit is null || row < 0 || row >= _backlightScrims.Length))
            return;
        // The editor setting overrides the lamp state before anything is drawn.
        var mode = _settingsProvider?.Invoke().ReelLamps;
        if (mode is ReelLampsMode.AlwaysLit)
            lit = true;
        else if (mode is ReelLampsMode.AlwaysOff)
            lit = false;
        // A lit row with a wash shows the wash colour at full alpha, with the wash's alpha as the
        // scrim opacity; A = 128 gives about 0.5. A lit row without a wash clears the scrim to 0.
        // An unlit row is black at the off level.
        var colour = lit && wash.A > 0 ? Windows.UI.Color.FromArgb(255, wash.R, wash.G, wash.B) : ScrimBlack;
        double opacity = lit && wash.A > 0 ? wash.A / 255.0 : lit ? 0.0 : _offOpacity;
        if (onDisc)
        {
            _disc!.SetWedge(row, colour, opacity);
            return;
        }
        // A row's glow layer shows only while its lamp is lit.
        if (_rowLit![row] != lit)
        {
            _rowLit[row] = lit;
            if (_glowRows is not null)
                _glowRows[row].Visibility = lit ? Visibility.Visible : Visibility.Collapsed;
        }
        if (colour != _lastScrimColours![row])
        {
            _lastScrimColours[row] = colour;
            _scrimBrushes![row].Color = colour;
        }
        // An unchanged opacity returns before the lit shading is touched, so the shading follows
        // lit only when the scrim opacity changes.
        if (opacity == _lastScrimOpacity![row])
            return;
        _lastScrimOpacity[row] = opacity;
        _backlightScrims![row].Opacity = opacity;
        if (_litShadings is not null)
            _litShadings[row].Opacity = lit ? 1 : 0;
    }

    void SizeBacklightScrims()
    {
        if (_backlightScrims is null || _rowPositions is null)
            return;
        for (int i = 0; i < _backlightScrims.Length; i++)
        {
            // A position of 0 puts the row on the centre slot; each unit moves it one pitch along
            // travel.
            double centre = _centreSlotStart + _rowPositions[i] * _pitch;
            RowPatch patch = _rowPatches is not null && i < _rowPatches.Length ? _rowPatches[i] : RowPatch.Whole;
            Place(_backlightScrims[i], centre, _pitch, patch);
            if (_litShadings is not null)
                Place(_litShadings[i], centre, _pitch);
        }
        if (_edgeScrims is not null)
        {
            double reelLength = _horizontal ? Canvas.Width : Canvas.Height;
            // The lit band runs from the start of the first row's cell to the end of the last
            // row's. With a 100 px centre start, a 50 px pitch and a span of (-1, 1), it covers 50
            // to 200. The edge scrims fill 0 to 50 and 200 to the reel's end.
            double lit = _centreSlotStart + _rowSpan.First * _pitch;
            double litEnd = _centreSlotStart + (_rowSpan.Last + 1) * _pitch;
            // Max(0, …) keeps a span that reaches past either end from giving a negative length.
            Place(_edgeScrims[0], 0, Math.Max(0, lit));
            Place(_edgeScrims[1], litEnd, Math.Max(0, reelLength - litEnd));
        }
    }

    void Place(FrameworkElement element, double start, double length)
    {
        element.Width = _horizontal ? length : _symbolWidth;
        element.Height = _horizontal ? _symbolHeight : length;
        Canvas.SetLeft(element, _horizontal ? start : 0);
        Canvas.SetTop(element, _horizontal ? 0 : start);
    }

    // A cell's edges split the full symbol evenly, rounded independently from the two
    // ends, so neighbouring cells share their joint exactly.
    void Place(FrameworkElement element, double start, double length, RowPatch patch)
    {
        if (patch == RowPatch.Whole)
        {
            Place(element, start, length);
            return;
        }
        var rect = PatchRect(start, length, patch);
        element.Width = rect.Width;
        element.Height = rect.Height;
        Canvas.SetLeft(element, rect.X);
        Canvas.SetTop(element, rect.Y);
    }

    /// <summary>The window a layer occupies when it covers one grid cell of a row: the cell's
    /// column and row spans, rounded edge by edge so paired lamps meet exactly.</summary>
    Rect PatchRect(double start, double length, RowPatch patch)
    {
        double left = _horizontal ? start : 0;
        double top = _horizontal ? 0 : start;
        double full = _horizontal ? length : _symbolWidth;
        double whole = _horizontal ? _symbolHeight : length;
        if (patch == RowPatch.Whole)
            return new Rect(left, top, full, whole);
        var (column, columnLength) = RowPatch.Span(patch.Column, patch.Columns, full);
        var (row, rowLength) = RowPatch.Span(patch.Row, patch.Rows, whole);
        // Each edge is rounded on its own, so one cell's right edge and the next cell's left edge
        // round to the same pixel and no seam or overlap shows.
        double x0 = Math.Round(left + column), x1 = Math.Round(left + column + columnLength);
        double y0 = Math.Round(top + row), y1 = Math.Round(top + row + rowLength);
        return new Rect(x0, y0, x1 - x0, y1 - y0);
    }

    /// <summary>Repositions an element along the reel's travel. The band strip's copies are
    /// plain positioned images, so they take Canvas's Left/Top directly.</summary>
    void SetAlong(UIElement element, double start)
    {
        if (_horizontal)
            Canvas.SetLeft(element, start);
        else
            Canvas.SetTop(element, start);
    }

    /// <summary>Sizes the symbols and pitch along the reel's travel axis, centres the middle
    /// slot in the window, and clips the reel to its bounds.</summary>
    void ApplyBounds(double width, double height)
    {
        if (_horizontal)
        {
            _symbolWidth = width / _symbolsInView;
            _symbolHeight = height;
            _pitch = _symbolWidth;
            // The centre slot is centred in the window. For a 300 px vertical reel with 3 in view,
            // the pitch is 100 and the centre slot starts at 100.
            _centreSlotStart = (width - _pitch) / 2;
        }
        else
        {
            _symbolWidth = width;
            _symbolHeight = height / _symbolsInView;
            _pitch = _symbolHeight;
            _centreSlotStart = (height - _pitch) / 2;
        }
        Canvas.Width = width;
        Canvas.Height = height;
        Canvas.Clip = new Microsoft.UI.Xaml.Media.RectangleGeometry { Rect = new Rect(0, 0, width, height) };
    }

    void SizeSlots()
    {
        if (_slots is null)
            return;
        bool naturalSize = _symbolStretch == Stretch.None;
        double placeholderSize = Math.Min(_symbolWidth, _symbolHeight) * 0.84;
        for (int i = 0; i < _slots.Length; i++)
        {
            var slot = _slots[i];
            slot.Width = _symbolWidth;
            slot.Height = _symbolHeight;
            // Each slot clips to its cell, so natural-size images larger than a symbol do not
            // spill into neighbours.
            slot.Clip = new Microsoft.UI.Xaml.Media.RectangleGeometry { Rect = new Rect(0, 0, _symbolWidth, _symbolHeight) };
            // Higher slot indices sit earlier along travel (above, or to the left). The next band
            // symbol is drawn before the centre one, and a positive translate carries it toward
            // the payline.
            SetAlong(slot, _centreSlotStart + (_centreSlot - i) * _pitch);
        }
        _strip.Width = Canvas.Width;
        _strip.Height = Canvas.Height;
        // The cached translate is cleared so the next Update re-applies it at the new pitch.
        _lastStripAlong = double.NaN;
        foreach (var image in _slotImages)
        {
            // NaN leaves the image at its natural size when the stretch is None.
            image.Width = naturalSize ? double.NaN : _symbolWidth;
            image.Height = naturalSize ? double.NaN : _symbolHeight;
        }
        foreach (var disc in _placeholderDiscs)
        {
            disc.Width = placeholderSize;
            disc.Height = placeholderSize;
        }
        foreach (var label in _placeholderLabels)
            label.FontSize = placeholderSize * 0.5;
    }

    /// <summary>Builds (or reuses) the opaque band's ink and glow bitmaps off the UI thread and
    /// shows them on the view. Reels without an opaque band, an unlit level, a band strip or
    /// a known band asset are left as they are.</summary>
    public static async Task WireOpaqueBandAsync(ReelElement reel, ReelView view, double? glowOpacity)
    {
        if (reel.OpaqueBand && reel.UnlitDim is { } dim && view._bandCopies is not null
            && view._disc is null && reel.BandImage is { } source && view._document.Assets.TryGetValue(source, out var encoded))
        {
            int stops = view._bands.SymbolsPerReel;
            bool glow = glowOpacity is > 0;
            // Reels sharing the artwork, level, stop count and glow share one build.
            string key = string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"{source}|{encoded.Length}|{dim:R}|{stops}|{glow}");
            if (!OpaqueBandBuilt.TryGetValue(key, out var built))
                OpaqueBandBuilt[key] = built = BuildOpaqueBandAsync(encoded, dim, stops, glow);
            // ShowOpaqueBand returns at once when the ink is already shown.
            if (await built is { } layers)
                view.ShowOpaqueBand(layers.Ink, layers.Glow, glowOpacity.GetValueOrDefault());
        }
    }

    /// <summary>One bitmap per distinct artwork and level, however many reels or copies use it.</summary>
    static readonly Dictionary<string, Task<(WriteableBitmap Ink, WriteableBitmap? Glow)?>> OpaqueBandBuilt =
        new(StringComparer.Ordinal);

    static async Task<(WriteableBitmap Ink, WriteableBitmap? Glow)?> BuildOpaqueBandAsync(byte[] encoded, double dim, int stops, bool glow)
    {
        // Only the decode runs on the pool. The bitmaps are made after the await, on the caller's
        // context, as WriteableBitmap is a UI object.
        var layers = await Task.Run(() => OpaqueBand.Build(encoded, dim, stops, glow));
        if (layers is null)
            return null;
        var ink = Bitmap(layers.Ink, layers.Width, layers.Height);
        var ember = layers.Glow is { } rgba ? Bitmap(rgba, layers.Width, layers.Height) : null;
        return (ink, ember);
    }

    static WriteableBitmap Bitmap(byte[] premultipliedBgra, int width, int height)
    {
        var wbmp = new WriteableBitmap(width, height);
        // The buffer must be premultiplied BGRA, four bytes per pixel, matching the width and
        // height given.
        using (var stream = wbmp.PixelBuffer.AsStream())
            stream.Write(premultipliedBgra, 0, premultipliedBgra.Length);
        wbmp.Invalidate();
        return wbmp;
    }

    /// <summary>Stacks copies back to back over the payline so the tiled source's seams fall
    /// off the visible window instead of crossing it.</summary>
    void BuildBandStrip(Microsoft.UI.Xaml.Media.ImageSource source)
    {
        int copies = ReelBandWrap.CopiesNeeded(_symbolsInView, _bands.SymbolsPerReel);
        _bandCopies = new Image[copies];
        _lastBandTops = new double[copies];
        // Copies go straight after the slot strip, so scrims, shadings and overlays added later
        // draw above them.
        int start = Canvas.Children.IndexOf(_strip) + 1;
        for (int i = 0; i < copies; i++)
        {
            _bandCopies[i] = new Image { Source = source, Stretch = Stretch.Fill };
            Canvas.SetLeft(_bandCopies[i], 0);
            Canvas.Children.Insert(start + i, _bandCopies[i]);
        }
        // The artwork run carries its own cells, so the printed slot renderings retreat behind
        // it exactly as a disc reel's do.
        foreach (var slot in _slots)
            slot.Visibility = Visibility.Collapsed;
        SizeBandStrip();
    }

    void SizeBandStrip()
    {
        if (_bandCopies is null || _lastBandTops is null)
            return;
        // One copy spans the whole band: pitch times symbols per reel.
        double length = _pitch * _bands.SymbolsPerReel;
        for (int i = 0; i < _bandCopies.Length; i++)
        {
            _bandCopies[i].Width = _horizontal ? length : _symbolWidth;
            _bandCopies[i].Height = _horizontal ? _symbolHeight : length;
            _lastBandTops[i] = double.NaN;
        }
        SizeOpaqueBand();
    }

    /// <summary>Sizes the opaque band's ink and glow layers to the band length, one image per
    /// copy laid back to back, and clips each glow row to its lamp's patch.</summary>
    void SizeOpaqueBand()
    {
        if (_inkLayer is null)
            return;
        double length = _pitch * _bands.SymbolsPerReel;
        foreach (var layer in OverlayLayers())
            for (int i = 0; i < layer.Children.Count; i++)
            {
                var image = (Image)layer.Children[i];
                image.Width = _horizontal ? length : _symbolWidth;
                image.Height = _horizontal ? _symbolHeight : length;
                SetAlong(image, i * length);
            }
        // Each glow row shows only over its own lamp's patch.
        if (_glowRows is not null && _rowPositions is not null)
            for (int i = 0; i < _glowRows.Length; i++)
            {
                double centre = _centreSlotStart + _rowPositions[i] * _pitch;
                _glowRows[i].Width = Canvas.Width;
                _glowRows[i].Height = Canvas.Height;
                // Each glow row spans the whole reel but is clipped to its lamp's patch, rounded
                // the same way as the scrims.
                _glowRows[i].Clip = new RectangleGeometry { Rect = PatchRect(centre, _pitch, _rowPatches is not null && i < _rowPatches.Length ? _rowPatches[i] : RowPatch.Whole) };
            }
        _lastOverlayAlong = double.NaN;
    }

    /// <summary>The ink layer, then the band layer inside each glow row.</summary>
    IEnumerable<Canvas> OverlayLayers()
    {
        if (_inkLayer is not null)
            yield return _inkLayer;
        foreach (var row in _glowRows ?? [])
            yield return (Canvas)row.Children[0];
    }

    /// <summary>Lays the opaque band's ink over the band strip and, when there is a glow and row
    /// lamps, one glow row per lamp, each showing while its lamp is lit. All layers ride the
    /// strip's travel.</summary>
    public void ShowOpaqueBand(Microsoft.UI.Xaml.Media.ImageSource ink, Microsoft.UI.Xaml.Media.ImageSource? glow, double glowOpacity)
    {
        if (_bandCopies is null || _disc is not null || _inkLayer is not null)
            return;
        List<TranslateTransform> translates = [];
        Canvas Layer(Microsoft.UI.Xaml.Media.ImageSource source)
        {
            var translate = new TranslateTransform();
            translates.Add(translate);
            var carrier = new Canvas { RenderTransform = translate, IsHitTestVisible = false };
            for (int i = 0; i < _bandCopies!.Length; i++)
                carrier.Children.Add(new Image { Source = source, Stretch = Stretch.Fill, IsHitTestVisible = false });
            return carrier;
        }
        _inkLayer = Layer(ink);
        // Added after any scrims, so the ink draws above them.
        Canvas.Children.Add(_inkLayer);
        // Glow rows need the row backlights to exist first, so EnableRowBacklights must run before
        // this for any glow to appear.
        if (glow is not null && _rowPositions is not null && _rowLit is not null && glowOpacity > 0)
        {
            _glowRows = new Canvas[_rowPositions.Length];
            for (int i = 0; i < _glowRows.Length; i++)
            {
                _glowRows[i] = new Canvas
                {
                    Opacity = Math.Clamp(glowOpacity, 0, 1),
                    IsHitTestVisible = false,
                    Visibility = _rowLit[i] ? Visibility.Visible : Visibility.Collapsed
                };
                _glowRows[i].Children.Add(Layer(glow));
                Canvas.Children.Add(_glowRows[i]);
            }
        }
        _overlayTranslates = translates.ToArray();
        SizeOpaqueBand();
        if (_hasLastPosition)
            Update(Reversed ? -_lastPosition : _lastPosition, 0, 0);
    }

    void PlaceBandStrip(double fraction)
    {
        if (_bandCopies is null || _lastBandTops is null)
            return;
        double symbolLength = _pitch * _bands.SymbolsPerReel;
        // The band start and symbol offset shift where the band's first cell falls relative to the
        // payline.
        double stripTop = ReelBandWrap.StripTop(fraction, _pitch, _bands.SymbolsPerReel, _centreSlotStart, SymbolOffset + BandStart);
        for (int i = 0; i < _bandCopies.Length; i++)
        {
            double along = stripTop + i * symbolLength;
            if (along != _lastBandTops[i])
            {
                _lastBandTops[i] = along;
                SetAlong(_bandCopies[i], along);
            }
        }
        // Overlay images sit at multiples of the band length inside their carriers. One translate
        // by stripTop lines every layer up with the copies at stripTop plus i lengths.
        if (_overlayTranslates is not null && stripTop != _lastOverlayAlong)
        {
            _lastOverlayAlong = stripTop;
            foreach (var translate in _overlayTranslates)
                (_horizontal ? (Action<double>)(v => translate.X = v) : v => translate.Y = v)(stripTop);
        }
    }

    /// <summary>Moves the strip along travel by the spin's position, which can run a
    /// full revolution and more past zero with the tail's overshoot. A reversed reel
    /// travels the mirror of the machine's motion, so its displayed travel is negated.</summary>
    public void Update(double position, double velocityStepsPerSec, double deltaSeconds)
    {
        if (Reversed)
        {
            position = -position;
            velocityStepsPerSec = -velocityStepsPerSec;
        }
        var settings = _settingsProvider?.Invoke();
        double curved = position;
        // Replays from Resize and ShowOpaqueBand pass zero seconds, so they also reset the bounce
        // instead of advancing it.
        if (settings?.ReelSettleBounce == true && deltaSeconds > 0)
            curved = _settleBounce.Apply(position, velocityStepsPerSec, settings.ReelSettleBounceAmount / 100.0,
                deltaSeconds);
        else
            _settleBounce.Reset();
        double cycle = _bands.StepsPerRevolution;
        if (_hasLastPosition)
        {
            // The step is wrapped into half a revolution so crossing zero reads as a small move.
            // With 96 steps, going from 95 to 1 gives -94, corrected to +2.
            double step = curved - _lastPosition;
            if (step > cycle / 2)
                step -= cycle;
            else if (step < -cycle / 2)
                step += cycle;
            // A step past the threshold in one tick means the reel is spinning; a spin cancels
            // any drag peek.
            _spinning = Math.Abs(step) > SpinStepThreshold;
            if (_spinning)
            {
                _peekSteps = 0;
                _dragHeld = false;
            }
        }
        _lastPosition = curved;
        _hasLastPosition = true;

        // The decay is per call, not per second, so its speed follows the update rate. A 6-step
        // peek falls below 0.5 after 12 calls (6 × 0.8^12 ≈ 0.41) and then snaps to rest. Replays
        // with zero seconds decay it too.
        if (!_dragHeld && _peekSteps != 0)
        {
            _peekSteps *= PeekDecayPerFrame;
            if (Math.Abs(_peekSteps) < PeekRestThreshold)
                _peekSteps = 0;
        }

        double fraction = _bands.BandFraction(curved + _peekSteps);
        if (_disc is not null)
        {
            _disc.Show(fraction);
            // The pointer is hidden while the disc is peeked off its rest.
            _disc.SuppressPointer(_peekSteps != 0);
            return;
        }
        if (_bandCopies is not null)
        {
            PlaceBandStrip(fraction);
            return;
        }
        // Should BandFraction land on SymbolsPerReel itself, clamping keeps centre a valid index.
        // Sub then reaches 1, and the shift of one pitch puts symbol 0 on the payline.
        int centre = (int)Math.Min(fraction, _bands.SymbolsPerReel - 1);
        double sub = fraction - centre;
        for (int slot = 0; slot < _slots.Length; slot++)
        {
            // C# % keeps the dividend's sign, so the count is added and the modulo taken again.
            // With centre 0, centre slot 4 and 16 symbols, slot 0 gives -4, then 12.
            int symbol = ((centre - _centreSlot + slot) % _bands.SymbolsPerReel + _bands.SymbolsPerReel) % _bands.SymbolsPerReel;
            var sym = _bands.SymbolAt(_reelIndex, symbol);
            BitmapImage? image;
            if (_showPositionLabels)
                image = null;
            else if (SymbolTheme is not null && SymbolTheme.TryGetValue((int)sym, out var themed))
                image = _document.Image(themed);
            else
                image = _document.ReelImage((int)sym);
            var target = _slotImages[slot];
            // A null image is a real cached state, the same as the array's initial value, so a
            // separate flag marks slots already set.
            bool changedImage = !_hasImageSlot[slot] || image != _lastImages[slot];
            if (changedImage)
            {
                _lastImages[slot] = image;
                _hasImageSlot[slot] = true;
                target.Source = image;
                target.Visibility = image is null ? Visibility.Collapsed : Visibility.Visible;
                _slotPlaceholders[slot].Visibility = image is null ? Visibility.Visible : Visibility.Collapsed;
            }
            int labelValue = _showPositionLabels ? symbol : (int)sym;
            if (image is null && labelValue != _lastLabelSymbols[slot])
            {
                _lastLabelSymbols[slot] = labelValue;
                // Position labels show the two-digit band index (7 gives "07"); otherwise the
                // symbol number counts from 1 (symbol 0 gives "1").
                _placeholderLabels[slot].Text = _showPositionLabels ? symbol.ToString("00") : ((int)sym + 1).ToString();
            }
        }
        // The whole strip moves by the sub-symbol fraction plus the fixed symbol offset, in
        // pixels.
        double along = (sub + SymbolOffset) * _pitch;
        if (along != _lastStripAlong)
        {
            _lastStripAlong = along;
            if (_horizontal)
                _stripTranslate.X = along;
            else
                _stripTranslate.Y = along;
        }
    }
}
