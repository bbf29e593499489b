/*
 * Turns hopper payout readings into an animated heap of coin images on a Canvas. Each snapshot's
 * cumulative coins paid are summed into pound and token totals. Any increase since the previous
 * snapshot is dropped into a CoinPile, which is stepped by wall-clock time and then reconciled
 * into a pool of CoinVisual children keyed by CoinBody. Coin artwork is decoded once from embedded
 * PNG resources into a static pixel cache, then darkened and weathered per element and split into
 * a disc bitmap and a spinning face bitmap. In Dispense finish, coins become tappable once the
 * pile is settled, and a falling total or Clear resets both the pile and the visuals.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Sellaren.Cabinet;
using Sellaren.Layout;
using Sellaren.Layout.Payout;
using Sellaren.WinUI.Rendering;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;
using Buffer = System.Buffer;

namespace Sellaren.WinUI;

internal sealed class PayoutChuteView : Canvas
{
    /// <summary>
    /// Odd face numbers index this array in LookFor; each key also forms the embedded resource
    /// suffix "Coins.{key}.png".
    /// </summary>
    private static readonly string[] PoundReverses =
        { "pound-arms", "pound-arms-worn", "pound-leek", "pound-shield" };

    private const string PoundHeads = "pound-heads";
    private static readonly string[] TokenFaces = { "token-eurocoin", "token-bellfruit" };

    /// <summary>
    /// Passed to CoinPile as its face count; LookFor reduces face numbers with modulo.
    /// </summary>
    private const int FaceCount = 8;

    /// <summary>
    /// Passed to CoinPile.Drop and compared with CoinBody.Kind; any kind other than TokenKind is
    /// drawn as a pound.
    /// </summary>
    private const int PoundKind = 0;
    private const int TokenKind = 1;

    /// <summary>
    /// Decoded premultiplied BGRA pixels per frame key, shared by every view and filled
    /// asynchronously by LoadRawAsync, so a key can be missing for a while after the first view is
    /// built.
    /// </summary>
    private static readonly Dictionary<string, (byte[] Pixels, int Width, int Height)> _raw =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Two stacked images: child 0 is the static disc and child 1 is the face drawn above it.
    /// </summary>
    private sealed class CoinVisual : Canvas
    {
        private readonly RotateTransform _spin = new();

        public CoinVisual(double size, CoinLook? look)
        {
            Width = size;
            Height = size;

            Children.Add(new Image { Width = size, Height = size, Source = look?.Disc });

            var face = new Image { Width = size, Height = size, Source = look?.Face };
            // The face is unsquashed vertically, rotated about the face ellipse centre and
            // squashed back, so the spin follows the flattened face ellipse; FaceSquash equals
            // FaceRadiusY / FaceRadiusX (0.3105 / 0.3809 ≈ 0.815).
            face.RenderTransformOrigin = new Windows.Foundation.Point(FaceCentreX, FaceCentreY);
            var transform = new TransformGroup();
            transform.Children.Add(new ScaleTransform { ScaleY = 1.0 / FaceSquash });
            transform.Children.Add(_spin);
            transform.Children.Add(new ScaleTransform { ScaleY = FaceSquash });
            face.RenderTransform = transform;
            Children.Add(face);

            // Only dispensed coins are made hit-testable, one coin at a time.
            IsHitTestVisible = false;
            // False while the artwork is still loading; Draw fills it in later through SetLook.
            HasLook = look is not null;
        }

        public bool HasLook { get; private set; }

        /// <summary>
        /// Relies on the child order set in the constructor.
        /// </summary>
        public void SetLook(CoinLook look)
        {
            ((Image)Children[0]).Source = look.Disc;
            ((Image)Children[1]).Source = look.Face;
            HasLook = true;
        }

        public double Angle
        {
            set => _spin.Angle = value;
        }

        /// <summary>
        /// Only called for Dispense finish, where coins can be tapped.
        /// </summary>
        public void UseHand()
        {
            ProtectedCursor = InputSystemCursor.Create(InputSystemCursorShape.Hand);
        }
    }

    /// <summary>
    /// Draw sizes each visual as the body diameter divided by this, so a radius of 12 gives a 24 /
    /// 0.765625 ≈ 31.3 pixel square.
    /// </summary>
    private const double FaceFraction = 0.765625;
    /// <summary>
    /// Face ellipse centre and radii as fractions of image width and height, shared by the CutFace
    /// mask and the rotation origin.
    /// </summary>
    private const double FaceCentreX = 0.498046875;
    private const double FaceCentreY = 0.469375;
    private const double FaceRadiusX = 0.380859375;
    private const double FaceRadiusY = 0.310546875;
    private const double FaceSquash = 0.8153846153846154;

    // Built looks per key and brightness/weathering step; cleared outright
    // once LookCacheCap is reached.
    private static readonly Dictionary<(string Key, int Brightness, int Weathering), CoinLook> _looks = new();
    private const int LookCacheCap = 32;

    /// <summary>
    /// Set before any load finishes and never reset, so only the first view starts loading and a
    /// missing resource is not looked up again.
    /// </summary>
    private static bool _rawLoadStarted;

    private readonly record struct CoinLook(WriteableBitmap Disc, WriteableBitmap Face);

    private readonly PayoutChuteElement _element;
    private readonly CoinPile _pile;
    /// <summary>
    /// Stopwatch ticks of the last Advance; zero means no frame yet, so the first Advance only
    /// records the time.
    /// </summary>
    private long _lastFrameTimestamp;
    /// <summary>
    /// Mirrors the hit-test state applied to all visuals, so newly created visuals inherit it.
    /// </summary>
    private bool _clickable;

    private DispatcherTimer? _previewTimer;

    private readonly Dictionary<CoinBody, CoinVisual> _visuals = new();

    // Cumulative coins already converted into bodies, per kind; -1 until the
    // first snapshot has been seen.
    private long _prevPound = -1;
    private long _prevToken = -1;

    public PayoutChuteView(PayoutChuteElement element)
    {
        _element = element;
        Background = null;
        IsHitTestVisible = true;

        EnsureCache();
        // Sizes are kept at least 1. The seed comes from the element Id, so the same element gets
        // the same seed on every build.
        _pile = new CoinPile(
            Math.Max(1, element.Width),
            Math.Max(1, element.Height),
            element.CoinDiameter,
            SeedFor(element.Id),
            element.Finish,
            FaceCount);

        if (element.ShowTray && element.Finish == PayoutChuteFinish.Dispense)
        {
            Children.Add(BuildTray(element));
        }

        // Runs once now because ActualWidth is zero before layout; Refit then falls back to the
        // element's size.
        SizeChanged += (_, _) => Refit();
        Refit();
    }

    private void Refit()
    {
        var width = ActualWidth > 0 ? ActualWidth : Math.Max(1, _element.Width);
        var height = ActualHeight > 0 ? ActualHeight : Math.Max(1, _element.Height);
        // Clips coins that fall or roll outside the view's bounds.
        Clip = new RectangleGeometry { Rect = new Windows.Foundation.Rect(0, 0, width, height) };
        _pile.Resize(width, height, _element.CoinDiameter);
    }

    // One shared, static read of every coin frame
    // (4 poundReverse + 1 poundHeads + 2 token).
    private static void EnsureCache()
    {
        if (_rawLoadStarted)
        {
            return;
        }

        _rawLoadStarted = true;

        var assembly = typeof(PayoutChuteView).Assembly;
        foreach (var key in AllKeys())
        {
            // Not awaited; views draw coins with null looks until each key reaches _raw.
            _ = LoadRawAsync(assembly, key);
        }
    }

    private static IEnumerable<string> AllKeys()
    {
        foreach (var r in PoundReverses) yield return r;
        yield return PoundHeads;
        foreach (var t in TokenFaces) yield return t;
    }

    private static async Task LoadRawAsync(Assembly asm, string key)
    {
        var suffix = $"Coins.{key}.png";
        // Matches by suffix, so any namespace prefix is accepted; the first match wins.
        var resource = Array.Find(
            asm.GetManifestResourceNames(),
            n => n.EndsWith(suffix, StringComparison.OrdinalIgnoreCase));
        if (resource is null)
        {
            return;
        }

        using var resourceStream = asm.GetManifestResourceStream(resource);
        if (resourceStream is null)
        {
            return;
        }

        // Read may return fewer bytes than asked, so it loops, stopping early at end of stream.
        var bytes = new byte[resourceStream.Length];
        var read = 0;
        while (read < bytes.Length)
        {
            var n = resourceStream.Read(bytes, read, bytes.Length - read);
            if (n == 0)
            {
                break;
            }

            read += n;
        }

        var stream = new InMemoryRandomAccessStream();
        var writer = new DataWriter(stream);
        writer.WriteBytes(bytes);
        await writer.StoreAsync();
        await writer.FlushAsync();
        // Detaching lets the stream outlive the writer; Seek(0) then rewinds it for the decoder.
        writer.DetachStream();

        stream.Seek(0);
        var decoder = await BitmapDecoder.CreateAsync(stream);
        // Premultiplied BGRA is the layout WriteableBitmap's PixelBuffer uses, so ToBitmap can
        // copy these bytes straight in.
        var data = await decoder.GetPixelDataAsync(
            BitmapPixelFormat.Bgra8,
            BitmapAlphaMode.Premultiplied,
            new BitmapTransform(),
            ExifOrientationMode.IgnoreExifOrientation,
            ColorManagementMode.DoNotColorManage);

        _raw[key] = (data.DetachPixelData(), (int)decoder.PixelWidth, (int)decoder.PixelHeight);
    }

    // Cached per key and brightness/weathering step (in twentieths).
    private CoinLook? GetLook(string key)
    {
        if (!_raw.TryGetValue(key, out var raw))
        {
            return null;
        }

        var b = Math.Clamp(_element.CoinBrightness ?? 1.0, 0.3, 1.0);
        var w = Math.Clamp(_element.Weathering ?? 0.0, 0.0, 1.0);
        var ck = ((int)Math.Round(b * 20), (int)Math.Round(w * 20));
        if (_looks.TryGetValue((key, ck.Item1, ck.Item2), out var cached))
        {
            return cached;
        }

        // The whole cache is dropped rather than evicted; visuals already built keep their
        // bitmaps.
        if (_looks.Count >= LookCacheCap)
        {
            _looks.Clear();
        }

        var (pixels, width, height) = raw;
        var disc = BuildLook(pixels, width, height, b, w);
        var look = new CoinLook(
            ToBitmap(disc, width, height),
            ToBitmap(CutFace(disc, width, height), width, height));
        _looks[(key, ck.Item1, ck.Item2)] = look;
        return look;
    }

    /// <summary>
    /// Even pound faces show heads; odd faces 1, 3, 5, 7 pick PoundReverses[0..3]. Token face 0
    /// picks TokenFaces[0] and face 1 picks TokenFaces[1].
    /// </summary>
    private CoinLook? LookFor(CoinBody coin)
    {
        if (coin.Kind != TokenKind)
        {
            return GetLook(coin.Face % 2 == 0
                ? PoundHeads
                : PoundReverses[(coin.Face / 2) % PoundReverses.Length]);
        }

        return GetLook(TokenFaces[coin.Face % TokenFaces.Length]);
    }

    // Darkens by brightness, then greys, darkens, greens and speckles the
    // coin in proportion to its weathering.
    private static byte[] BuildLook(byte[] source, int width, int height, double brightness, double weathering)
    {
        // Works on a copy so the shared raw pixels stay unchanged.
        var bytes = new byte[source.Length];
        Buffer.BlockCopy(source, 0, bytes, 0, source.Length);

        // With weathering 0.5: keepColour 0.3, worn 0.85 and patina 0.125.
        var k = weathering;
        var keepColour = 0.6 * k;
        var worn = 1.0 - 0.3 * k;
        var patina = 0.25 * k;

        // Untouched settings (brightness 1, no weathering) return the plain copy.
        if (brightness < 1 || k > 0)
        {
            for (var i = 0; i < bytes.Length; i += 4)
            {
                var a = bytes[i + 3];
                // Fully transparent pixels are skipped.
                if (a == 0)
                {
                    continue;
                }

                var b = bytes[i] * brightness;
                var g = bytes[i + 1] * brightness;
                var r = bytes[i + 2] * brightness;

                if (k > 0)
                {
                    // Luminance with Rec. 601 weights, listed in B, G, R order to match the byte
                    // layout.
                    var mixGray = 0.114 * b + 0.587 * g + 0.299 * r;
                    b += (mixGray - b) * keepColour;
                    g += (mixGray - g) * keepColour;
                    r += (mixGray - r) * keepColour;
                    b *= worn;
                    g *= worn;
                    r *= worn;
                    // Tint targets are scaled by alpha so premultiplied channels stay within
                    // alpha.
                    b += (0.3 * a - b) * patina;
                    g += (0.38 * a - g) * patina;
                    r += (0.45 * a - r) * patina;

                    // Deterministic per-pixel speckle, independent of the frame's content.
                    var col = (i >> 2) % width;
                    var row = (i >> 2) / width;
                    var spot = unchecked((uint)(col * 73856093 ^ row * 19349663));
                    if ((spot & 7) == 0)
                    {
                        var speckle = 1.0 - 0.45 * k * ((spot >> 3 & 3) / 3.0);
                        b *= speckle;
                        g *= speckle;
                        r *= speckle;
                    }
                }

                // Clamping keeps rounding and the tint from wrapping past a byte.
                bytes[i] = (byte)Math.Clamp(b, 0, 255);
                bytes[i + 1] = (byte)Math.Clamp(g, 0, 255);
                bytes[i + 2] = (byte)Math.Clamp(r, 0, 255);
            }
        }

        return bytes;
    }

    // Keeps only the face ellipse inside the disc, with a softened edge.
    private static byte[] CutFace(byte[] source, int width, int height)
    {
        var bytes = new byte[source.Length];
        Buffer.BlockCopy(source, 0, bytes, 0, source.Length);

        // The edge fades over 2 / ry of normalised distance, about two pixels vertically. On a
        // 512-high image ry ≈ 159, and a pixel at distance 0.995 keeps 0.005 / 0.0126 ≈ 40%.
        // Scaling all four channels keeps the values premultiplied.
        var cx = FaceCentreX * width;
        var cy = FaceCentreY * height;
        var rx = FaceRadiusX * width;
        var ry = FaceRadiusY * height;
        var fringe = 2.0 / ry;
        for (var i = 0; i < bytes.Length; i += 4)
        {
            if (bytes[i + 3] == 0)
            {
                continue;
            }

            var col = (i >> 2) % width;
            var row = (i >> 2) / width;
            var dx = (col - cx) / rx;
            var dy = (row - cy) / ry;
            var dist = Math.Sqrt(dx * dx + dy * dy);
            if (dist >= 1)
            {
                bytes[i] = bytes[i + 1] = bytes[i + 2] = bytes[i + 3] = 0;
                continue;
            }

            var keep = Math.Min(1, (1 - dist) / fringe);
            if (keep >= 1)
            {
                continue;
            }

            bytes[i] = (byte)(bytes[i] * keep);
            bytes[i + 1] = (byte)(bytes[i + 1] * keep);
            bytes[i + 2] = (byte)(bytes[i + 2] * keep);
            bytes[i + 3] = (byte)(bytes[i + 3] * keep);
        }

        return bytes;
    }

    /// <summary>
    /// Expects px to hold width × height × 4 bytes.
    /// </summary>
    private static WriteableBitmap ToBitmap(byte[] px, int width, int height)
    {
        var bitmap = new WriteableBitmap(width, height);
        using (var stream = bitmap.PixelBuffer.AsStream())
        {
            stream.Write(px, 0, px.Length);
        }

        // Without Invalidate the written pixels are not shown.
        bitmap.Invalidate();
        return bitmap;
    }

    public void OnSnapshot(CabinetFrame snap) => OnPayouts(snap.Payouts);

    /// <summary>
    /// Readings are cumulative: coins of 100 pence or more count as pound, all others as tokens.
    /// </summary>
    public void OnPayouts(IReadOnlyList<HopperReading>? payouts)
    {
        if (payouts is null)
        {
            // Idle: keep stepping the pile without clearing it.
            Advance();
            return;
        }

        long pound = 0;
        long token = 0;
        foreach (var reading in payouts)
        {
            if (reading.PencePerCoin >= 100)
            {
                pound += reading.CoinsPaid;
            }
            else
            {
                token += reading.CoinsPaid;
            }
        }

        // The first snapshot only sets the baseline, so coins paid before the view existed do not
        // fall.
        if (_prevPound < 0)
        {
            _prevPound = pound;
            _prevToken = token;
            return;
        }

        // A lower total in either kind means the counters restarted, so the heap is emptied.
        if (pound < _prevPound || token < _prevToken)
        {
            _prevPound = pound;
            _prevToken = token;
            ClearHeap();
            return;
        }

        // Previous 10 pound and 0 token, now 13 and 2: drops 3 pounds and 2 tokens.
        var dPound = pound - _prevPound;
        var dToken = token - _prevToken;
        _prevPound = pound;
        _prevToken = token;

        if (dPound > 0)
        {
            _pile.Drop((int)Math.Min(dPound, int.MaxValue), PoundKind);
        }

        if (dToken > 0)
        {
            _pile.Drop((int)Math.Min(dToken, int.MaxValue), TokenKind);
        }

        Advance();
    }

    /// <summary>
    /// Returns the steps the pile took and redraws only when it moved.
    /// </summary>
    private int Advance()
    {
        var timestamp = Stopwatch.GetTimestamp();
        var previous = _lastFrameTimestamp;
        _lastFrameTimestamp = timestamp;
        if (previous == 0)
        {
            return 0;
        }

        // Elapsed time in seconds is ticks divided by Stopwatch.Frequency.
        var stepped = _pile.Advance((timestamp - previous) / (double)Stopwatch.Frequency);
        if (stepped > 0)
        {
            Draw();
        }

        return stepped;
    }

    // Preview: drops sample coins and animates them on a timer until the
    // pile has been idle for a while.
    public void Preview()
    {
        _pile.Drop(10, PoundKind);

        _previewTimer ??= CreatePreviewTimer();
        // Resets the clock so the first tick does not include the gap since the last Advance.
        _lastFrameTimestamp = Stopwatch.GetTimestamp();
        if (!_previewTimer.IsEnabled)
        {
            _previewTimer.Start();
        }
    }

    public void Clear()
    {
        _previewTimer?.Stop();
        ClearHeap();
    }

    private DispatcherTimer CreatePreviewTimer()
    {
        // About 60 ticks a second. The timer stops after more than 30 ticks in a row with no step
        // and nothing pending, roughly half a second.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(16) };
        var idle = 0;
        timer.Tick += (_, _) =>
        {
            if (Advance() > 0 || _pile.Pending > 0)
            {
                idle = 0;
                return;
            }

            if (++idle > 30)
            {
                timer.Stop();
            }
        };

        return timer;
    }

    // Reconcile into a reused visual pool — no per-frame allocation.
    private void Draw()
    {
        var coins = _pile.Coins;
        foreach (var coin in coins)
        {
            if (!_visuals.TryGetValue(coin, out var visual))
            {
                // LookFor may return null while the artwork loads; the branch below retries it.
                visual = new CoinVisual(coin.Radius * 2 / FaceFraction, LookFor(coin));
                if (_element.Finish == PayoutChuteFinish.Dispense)
                {
                    visual.Tapped += OnCoinTapped;
                    visual.UseHand();
                    // New visuals take the current clickable state; SetClickable only changes it
                    // on a transition.
                    visual.IsHitTestVisible = _clickable;
                }

                _visuals[coin] = visual;
                Children.Add(visual);
            }
            else if (!visual.HasLook && LookFor(coin) is { } look)
            {
                visual.SetLook(look);
            }

            // Centres the visual on the body.
            SetLeft(visual, coin.X - visual.Width / 2);
            SetTop(visual, coin.Y - visual.Height / 2);
            visual.Angle = coin.Angle;
            visual.Opacity = coin.Alpha;
            // Coins lower on screen draw above higher ones; the tray sits at -10000 beneath them
            // all.
            SetZIndex(visual, (int)coin.Y);
        }

        // The removal pass runs only when the pool outnumbers the bodies.
        if (_visuals.Count > coins.Count)
        {
            var keep = new HashSet<CoinBody>(coins);
            // Iterates over a copy because entries are removed inside the loop.
            foreach (var pair in new List<KeyValuePair<CoinBody, CoinVisual>>(_visuals))
            {
                if (keep.Contains(pair.Key))
                {
                    continue;
                }

                pair.Value.Tapped -= OnCoinTapped;
                Children.Remove(pair.Value);
                _visuals.Remove(pair.Key);
            }
        }

        SetClickable(_pile.IsSettled);
    }

    private void SetClickable(bool on)
    {
        // Skips the walk over every visual when nothing changed, which is most frames.
        if (on == _clickable)
        {
            return;
        }

        _clickable = on;
        foreach (var visual in _visuals.Values)
        {
            visual.IsHitTestVisible = on;
        }
    }

    private void OnCoinTapped(object sender, TappedRoutedEventArgs args)
    {
        // The pile decides whether the heap may be cleared; if it refuses, the coins stay and the
        // tap is not handled.
        if (!_pile.TryClear())
        {
            return;
        }

        RemoveCoinVisuals();
        args.Handled = true;
    }

    private void ClearHeap()
    {
        _pile.Reset();
        RemoveCoinVisuals();
    }

    private void RemoveCoinVisuals()
    {
        foreach (var visual in _visuals.Values)
        {
            visual.Tapped -= OnCoinTapped;
            Children.Remove(visual);
        }

        _visuals.Clear();
        // Resetting lets the next visuals start unclickable until the pile settles again.
        _clickable = false;
    }

    private static Border BuildTray(PayoutChuteElement element)
    {
        // 28% of the height, kept within 12–40: height 100 gives 28, height 200 gives 40.
        var trayHeight = Math.Clamp(element.Height * 0.28, 12, 40);
        var tray = new Border
        {
            Width = Math.Max(1, element.Width),
            Height = trayHeight,
            Background = HexColor.Brush(
                element.TrayColour,
                Windows.UI.Color.FromArgb(85, 16, 16, 16)),
            BorderBrush = new SolidColorBrush(Windows.UI.Color.FromArgb(128, 128, 128, 128)),
            BorderThickness = new Microsoft.UI.Xaml.Thickness(2, 0, 2, 2),
            CornerRadius = new Microsoft.UI.Xaml.CornerRadius(0, 0, 8, 8),
            IsHitTestVisible = false,
        };

        SetLeft(tray, 0);
        SetTop(tray, Math.Max(0, element.Height - trayHeight));
        SetZIndex(tray, -10000);
        return tray;
    }

    /// <summary>
    /// Multiplies by 31 and adds each character, starting from 17; "A" gives 17 × 31 + 65 = 592. A
    /// zero result becomes 1.
    /// </summary>
    private static int SeedFor(string id)
    {
        var hash = 17;
        foreach (var c in id)
        {
            hash = unchecked((hash * 31) + c);
        }

        return hash == 0 ? 1 : hash;
    }
}
