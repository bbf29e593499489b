using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Sellaren.Layout;
using Windows.Foundation;

namespace Sellaren.WinUI.Controls;

public sealed partial class CabinetView : UserControl
{
    public CabinetView()
    {
        InitializeComponent();
        // The handlers added here reach ContentRoot and ZoomTransform, which exist only after
        // InitializeComponent has run.
        InitialiseZoom();
    }

    internal Canvas CabinetCanvasElement => CabinetCanvas;
    internal Grid ContentRootElement => ContentRoot;

    private Brush? _canvasBackground;
    private bool _suppressCanvasBackground;

    /// <summary>
    /// While true the mounting surface is transparent, so the edit layer alone
    /// occupies the tile. The play layer can only hit‑test the union of its
    /// elements, so hover must be the edit layer's responsibility.
    ///
    /// Alpha 0, rather than simply owning no background: <see cref="Panel"/>
    /// only runs hit testing when its interior is hittable, and a panel with no
    /// background is not. A null brush there stopped pointer events reaching
    /// the elements' own background panels.
    /// </summary>
    internal bool SuppressCanvasBackground
    {
        get => _suppressCanvasBackground;
        set
        {
            _suppressCanvasBackground = value;
            // The stored background is left alone, so turning suppression off puts the wallpaper
            // brush back.
            CabinetCanvas.Background = value ? new SolidColorBrush(Microsoft.UI.Colors.Transparent) : _canvasBackground;
        }
    }

    /// <summary>
    /// Wallpaper owner only. Keeping the rule here means the rest of the app
    /// does not have to remember which views suppress it.
    /// </summary>
    internal void SetCanvasBackground(Brush? brush)
    {
        _canvasBackground = brush;
        // While suppressed, the brush is only remembered; the SuppressCanvasBackground setter
        // applies it once suppression ends.
        if (!_suppressCanvasBackground) CabinetCanvas.Background = brush;
    }
    internal Canvas GlowOverlayElement => GlowOverlay;
    internal Canvas EditOverlayElement => EditOverlay;
    internal Canvas PlayResizeOverlayElement => PlayResizeOverlay;
    /// <summary>
    /// Sizes the design space to the elements (or to the whole canvas), so
    /// the backdrop and every overlay line up with the canvas.
    /// </summary>
    /// <param name="contentTopOverride">
    /// A screen band the play layer must own above the design's own top. An
    /// edit surface leaves it null (its design space is just what's drawn); a
    /// play control passes it, or the band would be painted over the designed
    /// elements.
    /// </param>
    internal void FitToContentBounds(LayoutManifest manifest, double? contentTopOverride = null)
    {
        // A background node or an explicit FitsCanvas makes the design space the whole canvas,
        // whatever the elements cover.
        bool fitsCanvas =
            manifest.Nodes.Any(n => n.Role == NodeRole.Background) ||
            manifest.FitsCanvas == true;
        // A manifest with no elements (an empty new form) has no data bounds
        // -- fall back to the canvas rather than an inverted box.
        double contentX, contentY, contentMaxX, contentMaxY;
        if (manifest.Elements.Count == 0 || fitsCanvas)
        {
            contentX = 0;
            contentY = 0;
            contentMaxX = manifest.CanvasWidth;
            contentMaxY = manifest.CanvasHeight;
        }
        else
        {
            // Seeded with the extremes so the first element sets every bound; the branch runs only
            // with at least one element.
            contentX = double.MaxValue; contentY = double.MaxValue;
            contentMaxX = double.MinValue; contentMaxY = double.MinValue;
            foreach (LayoutElement element in manifest.Elements)
            {
                contentX = Math.Min(contentX, element.X);
                contentY = Math.Min(contentY, element.Y);
                contentMaxX = Math.Max(contentMaxX, element.X + element.Width);
                contentMaxY = Math.Max(contentMaxY, element.Y + element.Height);
            }
        }

        // The reserved band can only raise the top, never lower it: contentY 40 with reservedTop
        // 10 gives 10, so the height grows by 30.
        if (contentTopOverride is { } reservedTop)
            contentY = Math.Min(contentY, reservedTop);

        ContentRoot.Width = contentMaxX - contentX;
        ContentRoot.Height = contentMaxY - contentY;
        // Only an explicit FitsCanvas clips; a background node alone sizes to the canvas without
        // clipping.
        ContentRoot.Clip = manifest.FitsCanvas == true
            ? new RectangleGeometry { Rect = new Rect(0, 0, contentMaxX - contentX, contentMaxY - contentY) }
            : null;

        // All four canvases get an identical shift, each with its own transform instance, so they
        // stay aligned. Elements starting at (50, 20) get a shift of (-50, -20), putting the
        // leftmost element at 0.
        Func<Transform?> translate = () => contentX != 0 || contentY != 0
            ? new TranslateTransform { X = -contentX, Y = -contentY }
            : null;
        CabinetCanvas.RenderTransform = translate();
        GlowOverlay.RenderTransform = translate();
        EditOverlay.RenderTransform = translate();
        PlayResizeOverlay.RenderTransform = translate();
    }

    // ── Zoom / pan ─────────────────────────────────────────────────────────
    //
    // `ContentRoot` stays its true design-space size and a CompositeTransform
    // scales and offsets it, so nothing else in the chain moves: the overlay
    // canvases and every element keep their real positions. The view clips
    // itself to its bounds, so content scaled past the frame -- or panned
    // clear of it -- stays inside the frame.

    private const double MinZoom = 1.0;
    private const double MaxZoom = 8.0;
    private double _zoom = 1.0;
    private double _panX;
    private double _panY;
    private bool _panning;
    private uint _panPointerId;
    private Point _lastPanRootPos;

    /// <summary>
    /// Whether the editor currently owns left drags -- i.e. has a tool armed
    /// or already has an element selected. While it does, left drags edit and
    /// only middle drag pans; otherwise left drag pans too.
    /// </summary>
    public bool EditModeActive { get; set; }
    /// <summary>
    /// Optional: asks the hosting editor whether its element can still grow.
    /// While a host is set and the view is at 100%, scrolling down is left to
    /// the host, and scrolling up is too while this returns true.
    /// `CabinetView` owns no element geometry itself.
    /// </summary>
    public Func<bool>? HostCanGrow { get; set; }
    /// <summary>
    /// Optional: asks the hosting editor whether a double click should keep
    /// the current zoom and pan instead of resetting -- e.g. while a drag edit
    /// is in progress.
    /// </summary>
    public Func<bool>? KeepZoomOnDoubleTap { get; set; }

    /// <summary>1.0 = fit; values up to <see cref="MaxZoom"/> magnify.</summary>
    public double UserZoom => _zoom;
    /// <summary>
    /// <see cref="UserZoom"/> as a whole percent -- what the preview's zoom
    /// label shows.
    /// </summary>
    public int ZoomPercent => (int)Math.Round(_zoom * 100);
    /// <summary>Fires after the zoom or pan changes, `sender` being this view.</summary>
    public event Action<CabinetView>? ZoomChanged;

    private void InitialiseZoom()
    {
        // handledEventsToo, so the wheel still zooms over content that handles it.
        AddHandler(PointerWheelChangedEvent, new PointerEventHandler(OnZoomWheel), handledEventsToo: true);
        // handledEventsToo: the embedded editor's content (element bodies,
        // overlays) handles its own pointer events, which would otherwise
        // starve this view's pan on any element.
        AddHandler(PointerPressedEvent, new PointerEventHandler(OnZoomPointerPressed), handledEventsToo: true);
        AddHandler(PointerMovedEvent, new PointerEventHandler(OnZoomPointerMoved), handledEventsToo: true);
        AddHandler(PointerReleasedEvent, new PointerEventHandler(OnZoomPointerReleased), handledEventsToo: true);
        AddHandler(PointerCaptureLostEvent, new PointerEventHandler(OnZoomPointerReleased), handledEventsToo: true);
        AddHandler(DoubleTappedEvent, new DoubleTappedEventHandler(OnZoomDoubleTapped), handledEventsToo: true);
        // Keep the clip matching the view's size.
        SizeChanged += (_, _) => UpdateClip();
    }

    public void ResetZoom()
    {
        _zoom = 1.0; _panX = 0; _panY = 0;
        CommitTransform();
        ZoomChanged?.Invoke(this);
    }

    /// <summary>
    /// Zoom to <paramref name="percent"/> of the frame fit, pivoting on the
    /// centre of the visible frame -- the preview zoom menu's levels. Clamps
    /// to the same limits as the mouse wheel.
    /// </summary>
    public void SetZoomPercent(double percent)
        => ApplyZoom(percent / 100.0, CentreDesignPoint());

    /// <summary>
    /// Starts a pan with the pointer of <paramref name="e"/>, for a host that
    /// has decided the press should pan. Returns false at the fit, where
    /// there is nothing to pan.
    /// </summary>
    public bool TryBeginEditorPan(PointerRoutedEventArgs e)
    {
        if (_zoom <= 1.0) return false;
        _panning = true;
        _panPointerId = e.Pointer.PointerId;
        _lastPanRootPos = e.GetCurrentPoint(this).Position;
        // Capture keeps moves arriving once the pointer leaves the view; the release handler ends
        // it.
        CapturePointer(e.Pointer);
        return true;
    }

    private void OnZoomWheel(object sender, PointerRoutedEventArgs e)
    {
        int delta = e.GetCurrentPoint(this).Properties.MouseWheelDelta;
        if (delta == 0) return;
        // At 100% with a host, the wheel keeps its old meaning: scrolling
        // down is left to the host, and so is scrolling up while the host's
        // element can still grow. The event stays unhandled for the host.
        Func<bool>? canGrow = HostCanGrow;
        if (canGrow != null && _zoom <= 1.0)
        {
            // A negative delta is scrolling down. Returning without setting Handled leaves the
            // event for the host.
            if (delta < 0 || canGrow()) return;
        }

        // Each 120-unit notch multiplies the zoom by 1.2: one notch up from 1.0 gives 1.2, two
        // give 1.44. The pivot is taken in ContentRoot's own coordinates.
        double target = _zoom * Math.Pow(1.2, delta / 120.0);
        ApplyZoom(target, e.GetCurrentPoint(ContentRoot).Position);
        e.Handled = true;
    }

    private void OnZoomPointerPressed(object sender, PointerRoutedEventArgs e)
    {
        if (_zoom <= 1.0) return;            // at fit there is nothing to pan
        var pp = e.GetCurrentPoint(this).Properties;
        bool middle = pp.IsMiddleButtonPressed;
        // A left drag pans only when no tool owns the editor's left drags --
        // with a tool armed or an element selected that gesture belongs to
        // the edit pipeline.
        bool leftPan = pp.IsLeftButtonPressed && !EditModeActive && !e.Handled;
        if (!middle && !leftPan) return;

        _panning = true;
        _panPointerId = e.Pointer.PointerId;
        _lastPanRootPos = e.GetCurrentPoint(this).Position;
        CapturePointer(e.Pointer);
        e.Handled = true;
    }

    private void OnZoomPointerMoved(object sender, PointerRoutedEventArgs e)
    {
        // Only the pointer that started the pan moves it.
        if (!_panning || e.Pointer.PointerId != _panPointerId) return;
        double fit = FitScale();
        // Before sizing, the fit is 0; the move is skipped but still marked handled so content
        // does not react mid-pan.
        if (fit > 0)
        {
            var pos = e.GetCurrentPoint(this).Position;
            // The Viewbox scales ContentRoot by the fit, so screen pixels are divided back into
            // design units. At fit 1.5, a 30-pixel drag moves the pan by 20.
            _panX += (pos.X - _lastPanRootPos.X) / fit;
            _panY += (pos.Y - _lastPanRootPos.Y) / fit;
            _lastPanRootPos = pos;
            ClampPan();
            CommitTransform();
            ZoomChanged?.Invoke(this);
        }
        e.Handled = true;
    }

    private void OnZoomPointerReleased(object sender, PointerRoutedEventArgs e)
    {
        if (!_panning) return;
        _panning = false;
        // This handler also receives PointerCaptureLost, so losing capture ends the pan too.
        ReleasePointerCapture(e.Pointer);
        e.Handled = true;
    }

    private void OnZoomDoubleTapped(object sender, DoubleTappedRoutedEventArgs e)
    {
        // With no KeepZoomOnDoubleTap set, a double tap resets. At the fit it does nothing and
        // leaves the event unhandled.
        if (_zoom > 1.0 && KeepZoomOnDoubleTap?.Invoke() != true)
        {
            ResetZoom();
            e.Handled = true;
        }
    }

    private void ApplyZoom(double target, Point pivot)
    {
        // Clamp first so the pivot math uses the zoom that is actually applied. Going from 1 to 2
        // at pivot (100, 50) moves the pan by (-100, -50), and the point stays at screen 100.
        double clamped = Math.Clamp(target, MinZoom, MaxZoom);
        // Keep the content point under the pivot stationary:
        // screen = pan + zoom * p, so pan += p * (zOld - zNew).
        _panX += pivot.X * (_zoom - clamped);
        _panY += pivot.Y * (_zoom - clamped);
        _zoom = clamped;
        // The clamp can shift the pivot point when zooming near an edge.
        ClampPan();
        CommitTransform();
        ZoomChanged?.Invoke(this);
    }

    private void ClampPan()
    {
        double w = ContentRoot.Width, h = ContentRoot.Height;
        // Until the content is sized its Width and Height are NaN; skip the
        // clamp then.
        if (double.IsNaN(w) || double.IsNaN(h) || w <= 0 || h <= 0) return;
        // Content spans [pan, pan + zoom * size]; keep it covering the frame.
        _panX = Math.Clamp(_panX, w * (1 - _zoom), 0);
        _panY = Math.Clamp(_panY, h * (1 - _zoom), 0);
    }

    private void CommitTransform()
    {
        ZoomTransform.ScaleX = _zoom;
        ZoomTransform.ScaleY = _zoom;
        ZoomTransform.TranslateX = _panX;
        ZoomTransform.TranslateY = _panY;
    }

    /// <summary>
    /// Screen pixels per design unit right now -- the frame fit times the
    /// user zoom. Pointer delta math divides by this while zoomed.
    /// </summary>
    public double PixelsPerDesignUnit => FitScale() * _zoom;

    private double FitScale()
    {
        double w = ContentRoot.Width, h = ContentRoot.Height;
        double availW = ActualWidth, availH = ActualHeight;
        // NaN until sized -- the same NaN-safe checks ClampPan uses.
        if (double.IsNaN(w) || double.IsNaN(h) || w <= 0 || h <= 0
            || availW <= 0 || availH <= 0) return 0;
        // A uniform Viewbox uses the smaller ratio: an 800x300 view with 400x200 content gives
        // min(2, 1.5) = 1.5.
        return Math.Min(availW / w, availH / h);
    }

    /// <summary>The design point at the middle of the visible frame.</summary>
    private Point CentreDesignPoint()
    {
        double w = ContentRoot.Width, h = ContentRoot.Height;
        // Before sizing, the origin serves as the pivot. Otherwise, width 400, pan -200 and zoom 2
        // give x = (200 + 200) / 2 = 200.
        if (double.IsNaN(w) || double.IsNaN(h) || _zoom <= 0) return new Point(0, 0);
        return new Point((w / 2 - _panX) / _zoom, (h / 2 - _panY) / _zoom);
    }

    /// <summary>
    /// Keeps content magnified past the fit from drawing outside the view.
    /// </summary>
    private void UpdateClip() => Clip = new RectangleGeometry
    {
        Rect = new Rect(0, 0, ActualWidth, ActualHeight),
    };
}
