/*
 * Adds glow halos around lamp and button elements when the editor settings enable visual effects
 * and lamp bloom. Lamp glows use a radial-gradient ellipse inside a Border placed behind the
 * content by WrapWithGlow. Button glows are stacked rounded-rectangle bands on a canvas layer.
 * Every attached glow is a GlowHandle kept in _handles, so the owner can move or remove all
 * handles belonging to one root element. The picture-cutting methods can later build a bitmap
 * sprite asynchronously and pass it to the handle's UseSprite, which swaps out the procedural
 * halo; the handle's intensity then scales whichever halo is shown.
 */
using System;
using System.Collections.Generic;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Microsoft.UI.Xaml.Shapes;
using Sellaren.Layout;

namespace Sellaren.WinUI.Rendering;

/// <summary>
/// Settings are read through a delegate on every query, so changed EditorSettings apply to the next
/// attach without rebuilding this object.
/// </summary>
internal sealed class CabinetEffects
{
    internal const double DefaultLampHaloOpacity = 0.85;

    internal const double DefaultLampBloomRadius = 14;

    internal const double DefaultButtonCornerRadius = 6;

    /// <summary>
    /// Serves as the ellipse's ScaleTransform factor and as the steepness of the band falloff in
    /// PopulateBands.
    /// </summary>
    private const double HaloScale = 2.3;

    private const int ButtonBandCount = 16;

    /// <summary>
    /// Turns a bloom radius into the pixel spread of bands and sprites on each side of the element;
    /// radius 14 gives 30.8.
    /// </summary>
    private const double ButtonSpreadFactor = 2.2;

    private readonly System.Func<EditorSettings> _settings;

    /// <summary>
    /// When this is absent or yields null, lamp sprites are placed in the glow host Border instead
    /// of on a canvas.
    /// </summary>
    private readonly System.Func<Canvas> _frontLayer;

    /// <summary>
    /// An explicit radius wins, even 0; otherwise an element with an on-image gets 0, which makes
    /// AttachButtonGlow return null, and any other element gets 14.
    /// </summary>
    internal static double EffectiveButtonBloomRadius(double? bloomRadius, bool hasOnImage) => bloomRadius ?? (hasOnImage ? 0 : DefaultLampBloomRadius);

    private readonly List<GlowHandle> _handles = [];

    internal CabinetEffects(System.Func<EditorSettings> settings, System.Func<Canvas> frontLayer = null)
    {
        _settings = settings;
        _frontLayer = frontLayer;
    }

    internal bool IsLampBloomEnabled => EffectsEnabled && _settings().LampBloom;

    /// <summary>
    /// Bloom intensity 20 yields 0.5, and 40 or more yields 1; null when bloom is off or intensity
    /// is not positive.
    /// </summary>
    internal double? ReelGlowOpacity
        => IsLampBloomEnabled && _settings().BloomIntensity > 0
            ? Math.Min(1.0, _settings().BloomIntensity / 40.0)
            : null;

    private bool EffectsEnabled => _settings().VisualEffectsQuality != VisualEffectsQuality.Off;

    /// <summary>
    /// The host is added before the content, so the Grid draws it underneath; it ignores hit
    /// testing so clicks reach the content.
    /// </summary>
    internal static Grid WrapWithGlow(FrameworkElement content, out Border glowHost)
    {
        glowHost = new()
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch,
            IsHitTestVisible = false,
        };
        Grid panel = new();
        panel.Children.Add(glowHost);
        panel.Children.Add(content);
        return panel;
    }

    internal GlowHandle AttachLampGlow(
        FrameworkElement root,
        FrameworkElement glowHost,
        UIElement maskSource,
        Windows.UI.Color glowColour,
        double radius,
        double opacity)
    {
        if (!IsLampBloomEnabled || radius <= 0)
        {
            return null;
        }

        // Opacity 0.85 at intensity 50 gives 0.425; an intensity above 100 can exceed 1, which the
        // handle constructor clamps.
        double scaled = opacity * (_settings().BloomIntensity / 100.0);
        return scaled <= 0 ? null : AttachGlow(root, glowHost, maskSource, glowColour, radius, scaled);
    }

    /// <summary>
    /// Draws a band ring on glowLayer around the given rectangle; returns null for a non-positive
    /// radius, width or height, or when the scaled opacity is zero.
    /// </summary>
    internal GlowHandle AttachButtonGlow(
        Canvas glowLayer,
        FrameworkElement root,
        double x,
        double y,
        double width,
        double height,
        double cornerRadius,
        Windows.UI.Color glowColour,
        double radius,
        double opacity)
    {
        if (!IsLampBloomEnabled || radius <= 0 || width <= 0 || height <= 0)
        {
            return null;
        }

        double scaled = opacity * (_settings().BloomIntensity / 100.0);
        if (scaled <= 0)
        {
            return null;
        }

        // The handle is registered before the halo is built, so RepositionForRoot and
        // DetachForRoot can always find it.
        GlowHandle handle = new(this, root, glowLayer, x, y, width, height, cornerRadius, glowColour, radius, scaled);
        _handles.Add(handle);
        handle.AttachWhenReady();
        return handle;
    }

    /// <summary>
    /// Sprite handles move their image and ring handles rebuild their bands; behind-halos sit in
    /// their Border and are left alone.
    /// </summary>
    internal void RepositionForRoot(FrameworkElement root, double x, double y, double width, double height)
    {
        foreach (GlowHandle handle in _handles)
        {
            if (handle.Root == root)
            {
                handle.Reposition(x, y, width, height);
            }
        }
    }

    internal void DetachForRoot(FrameworkElement root)
    {
        // Walks backwards so RemoveAt does not shift entries still to be visited; the handle is
        // not asked to remove itself because this loop does it.
        for (int index = _handles.Count - 1; index >= 0; index--)
        {
            if (_handles[index].Root == root)
            {
                _handles[index].Detach(removeFromOwner: false);
                _handles.RemoveAt(index);
            }
        }
    }

    internal void DetachAll()
    {
        // Iterates a snapshot, then clears the list in one step.
        foreach (GlowHandle handle in _handles.ToArray())
        {
            handle.Detach(removeFromOwner: false);
        }

        _handles.Clear();
    }

    /// <summary>
    /// Runs as fire-and-forget: the caller returns before the bitmap exists. Nothing happens
    /// without a handle, an on-image path found in assets, or a positive radius. The off-image is
    /// optional and stays null when missing.
    /// </summary>
    internal static async void CutHaloFromPicture(
        GlowHandle glow,
        LampElement element,
        System.Collections.Generic.IReadOnlyDictionary<string, byte[]> assets,
        double radius,
        Windows.UI.Color? tint)
    {
        if (glow is null || element.OnImage is not { Length: > 0 } onPath
            || !assets.TryGetValue(onPath, out byte[] onPng)
            || radius <= 0)
        {
            return;
        }

        byte[] offPng = null;
        if (element.OffImage is { Length: > 0 } offPath)
        {
            assets.TryGetValue(offPath, out offPng);
        }

        double spread = radius * ButtonSpreadFactor;
        // The lamp's cells, round shape and picture lines are passed so the sprite follows the
        // lamp's layout.
        WriteableBitmap halo = await BloomSprites.BuildAsync(onPath, onPng, element.Width, element.Height, spread, tint, element.Cells, element.Shape == LampShape.Round, offPng, element.OffImage, HaloLines(element, onPath, assets));
        if (halo is not null)
        {
            glow.UseSprite(halo, spread, new Windows.Foundation.Rect(element.X, element.Y, element.Width, element.Height));
        }
    }

    /// <summary>
    /// Same flow as the lamp version, but with no cells, no round shape and no picture lines.
    /// </summary>
    internal static async void CutButtonHaloFromPicture(
        GlowHandle glow,
        ButtonElement element,
        System.Collections.Generic.IReadOnlyDictionary<string, byte[]> assets,
        double radius,
        Windows.UI.Color? tint)
    {
        if (glow is null || element.OnImage is not { Length: > 0 } onPath
            || !assets.TryGetValue(onPath, out byte[] onPng)
            || radius <= 0)
        {
            return;
        }

        byte[] offPng = null;
        if (element.OffImage is { Length: > 0 } offPath)
        {
            assets.TryGetValue(offPath, out offPng);
        }

        double spread = radius * ButtonSpreadFactor;
        WriteableBitmap halo = await BloomSprites.BuildAsync(onPath, onPng, element.Width, element.Height, spread, tint, null, false, offPng, element.OffImage, null);
        if (halo is not null)
        {
            glow.UseSprite(halo, spread, new Windows.Foundation.Rect(element.X, element.Y, element.Width, element.Height));
        }
    }

    /// <summary>
    /// Returns null when there are no lines, or when any line names an on-image other than the halo
    /// picture. A line whose mask is missing from assets is skipped, a line with no mask is kept
    /// with null bytes, and null is returned if nothing is kept.
    /// </summary>
    private static System.Collections.Generic.List<(string, byte[], LampSpot)> HaloLines(
        LampElement element,
        string picturePath,
        System.Collections.Generic.IReadOnlyDictionary<string, byte[]> assets)
    {
        System.Collections.Generic.IReadOnlyList<LampPictureLine> lines = element.Lines;
        if (lines is null || lines.Count <= 0)
        {
            return null;
        }

        System.Collections.Generic.List<(string, byte[], LampSpot)> range = [];
        foreach (LampPictureLine line in lines)
        {
            if (line.OnImage is { Length: > 0 } lineOn && lineOn != picturePath)
            {
                return null;
            }

            byte[] mask = null;
            if (line.Mask is not { Length: > 0 } maskPath || assets.TryGetValue(maskPath, out mask))
            {
                range.Add((line.Mask, mask, line.Spot));
            }
        }

        return range.Count > 0 ? range : null;
    }

    private GlowHandle AttachGlow(
        FrameworkElement root,
        FrameworkElement glowHost,
        UIElement maskSource,
        Windows.UI.Color glowColour,
        double radius,
        double opacity)
    {
        // The front layer is fetched now, at attach time, not when the handle is built.
        Canvas frontLayer = _frontLayer?.Invoke();
        GlowHandle handle = new(this, root, glowHost, frontLayer, glowColour, radius, opacity);
        _handles.Add(handle);
        handle.AttachWhenReady();
        return handle;
    }

    /// <summary>
    /// The constructor used decides the halo kind: a non-null _glowLayer means a band ring,
    /// otherwise a Border host means a behind-halo.
    /// </summary>
    internal sealed class GlowHandle
    {
        private readonly CabinetEffects _owner;

        private readonly FrameworkElement _glowHost;

        private readonly Windows.UI.Color _glowColour;

        private readonly double _radius;

        private readonly double _targetOpacity;

        private readonly Canvas _glowLayer;

        private readonly Canvas _frontLayer;

        private Windows.Foundation.Rect _bounds;

        private readonly double _cornerRadius;

        /// <summary>
        /// Set only for a sprite placed on a canvas; Reposition checks it to choose sprite
        /// placement over rebuilding bands.
        /// </summary>
        private double _spriteSpread;

        private FrameworkElement _halo;

        /// <summary>
        /// Starts at 0, so a new halo stays invisible until SetLit or SetIntensity is called.
        /// </summary>
        private double _intensity;

        private bool _detached;

        /// <summary>
        /// Stays 1 for procedural halos, whose colours already include the target opacity; sprites
        /// set it to the target opacity instead.
        /// </summary>
        private double _haloOpacityScale = 1.0;

        internal GlowHandle(CabinetEffects owner, FrameworkElement root, FrameworkElement glowHost, Canvas frontLayer, Windows.UI.Color glowColour, double radius, double opacity)
        {
            _owner = owner;
            Root = root;
            _glowHost = glowHost;
            _frontLayer = frontLayer;
            _glowColour = glowColour;
            _radius = Math.Max(0, radius);
            _targetOpacity = Math.Clamp(opacity, 0, 1);
        }

        internal GlowHandle(CabinetEffects owner, FrameworkElement root, Canvas glowLayer, double x, double y, double width, double height, double cornerRadius, Windows.UI.Color glowColour, double radius, double opacity)
        {
            _owner = owner;
            Root = root;
            _glowLayer = glowLayer;
            _bounds = new Windows.Foundation.Rect(x, y, width, height);
            _cornerRadius = Math.Max(0, cornerRadius);
            _glowColour = glowColour;
            _radius = Math.Max(0, radius);
            _targetOpacity = Math.Clamp(opacity, 0, 1);
        }

        internal FrameworkElement Root { get; }

        /// <summary>
        /// Repeated calls are ignored once a halo exists.
        /// </summary>
        internal void AttachWhenReady()
        {
            if (_halo is not null)
            {
                return;
            }

            BuildHalo();
        }

        internal void SetLit(bool lit) => SetIntensity(lit ? 1 : 0);

        /// <summary>
        /// Ignored after Detach, so a sprite arriving late is dropped. With a canvas layer, the
        /// sprite replaces any ring and is positioned from bounds and spread. Without one, it fills
        /// the host Border.
        /// </summary>
        internal void UseSprite(Microsoft.UI.Xaml.Media.ImageSource halo, double spread, Windows.Foundation.Rect bounds)
        {
            if (_detached)
            {
                return;
            }

            Canvas layer = _glowLayer ?? _frontLayer;
            if (layer is not null)
            {
                if (_halo is not null && _glowLayer is not null)
                {
                    _glowLayer.Children.Remove(_halo);
                }

                if (_glowHost is Border holder)
                {
                    holder.Child = null;
                }

                _bounds = bounds;
                _spriteSpread = spread;
                _haloOpacityScale = _targetOpacity;
                Image image = new()
                {
                    Source = halo,
                    Stretch = Microsoft.UI.Xaml.Media.Stretch.Fill,
                    IsHitTestVisible = false,
                    Opacity = _intensity * _haloOpacityScale,
                };
                _halo = image;
                PlaceSprite(image);
                layer.Children.Add(image);
                return;
            }

            if (_glowHost is not Border hostBorder)
            {
                return;
            }

            // Moving the Border to the end of its panel draws it above its sibling content, so the
            // sprite shows over the picture.
            if (hostBorder.Parent is Panel parent)
            {
                int i = parent.Children.IndexOf(hostBorder);
                if (i >= 0 && i != parent.Children.Count - 1)
                {
                    parent.Children.RemoveAt(i);
                    parent.Children.Add(hostBorder);
                }
            }

            _haloOpacityScale = _targetOpacity;
            // The negative margin lets the sprite extend spread pixels beyond the Border on every
            // side.
            _halo = new Image
            {
                Source = halo,
                Stretch = Microsoft.UI.Xaml.Media.Stretch.Fill,
                Margin = new Thickness(-spread),
                IsHitTestVisible = false,
                Opacity = _intensity * _haloOpacityScale,
            };
            hostBorder.Child = _halo;
        }

        /// <summary>
        /// Intensity 0.5 on a sprite with target opacity 0.425 gives an opacity of 0.2125.
        /// </summary>
        internal void SetIntensity(double value)
        {
            _intensity = Math.Clamp(value, 0, 1);
            if (_halo is not null)
            {
                _halo.Opacity = _intensity * _haloOpacityScale;
            }
        }

        internal void Reposition(double x, double y, double width, double height)
        {
            if (_spriteSpread > 0 && _halo is Image sprite)
            {
                _bounds = new Windows.Foundation.Rect(x, y, width, height);
                PlaceSprite(sprite);
            }
            else if (_glowLayer is not null && _halo is Canvas ring)
            {
                PopulateBands(ring, x, y, width, height);
            }
        }

        /// <summary>
        /// Bounds 40×20 at (100,50) with spread 30.8 give a 101.6×81.6 image at (69.2,19.2).
        /// </summary>
        private void PlaceSprite(Image sprite)
        {
            sprite.Width = Math.Max(0, _bounds.Width + (2 * _spriteSpread));
            sprite.Height = Math.Max(0, _bounds.Height + (2 * _spriteSpread));
            Canvas.SetLeft(sprite, _bounds.X - _spriteSpread);
            Canvas.SetTop(sprite, _bounds.Y - _spriteSpread);
        }

        internal void Detach() => Detach(removeFromOwner: true);

        /// <summary>
        /// Runs only once; it empties the host Border and removes the halo from whichever layer
        /// holds it.
        /// </summary>
        internal void Detach(bool removeFromOwner)
        {
            if (_detached)
            {
                return;
            }

            _detached = true;
            if (_glowHost is Border holder)
            {
                holder.Child = null;
            }

            if (_halo is not null && _glowLayer is not null)
            {
                _glowLayer.Children.Remove(_halo);
            }

            if ((_halo is not null) && _frontLayer is not null)
            {
                _frontLayer.Children.Remove(_halo);
            }

            _halo = null;
            // False when the owner is already walking or clearing its list.
            if (removeFromOwner)
            {
                _owner._handles.Remove(this);
            }
        }

        private void BuildHalo()
        {
            if (_halo is not null)
            {
                return;
            }

            if (_glowLayer is not null)
            {
                BuildRing();
            }
            else if (_glowHost is Border border)
            {
                BuildBehindHalo(border);
            }
        }

        /// <summary>
        /// Alpha is strongest at the centre and falls to 0 at the rim; with A=255 and target 0.425
        /// the stops are 108, 54 and 0. The ellipse extends past the Border by the radius on each
        /// side, then is scaled 2.3 times about its centre.
        /// </summary>
        private void BuildBehindHalo(Border border)
        {
            byte edge = (byte)(_glowColour.A * _targetOpacity);
            byte middle = (byte)(edge * 0.5);
            RadialGradientBrush brush = new()
            {
                Center = new Windows.Foundation.Point(0.5, 0.5),
                GradientOrigin = new Windows.Foundation.Point(0.5, 0.5),
                RadiusX = 0.5,
                RadiusY = 0.5,
                MappingMode = Microsoft.UI.Xaml.Media.BrushMappingMode.RelativeToBoundingBox,
            };
            brush.GradientStops.Add(new GradientStop { Color = Windows.UI.Color.FromArgb(edge, _glowColour.R, _glowColour.G, _glowColour.B), Offset = 0.0 });
            brush.GradientStops.Add(new GradientStop { Color = Windows.UI.Color.FromArgb(middle, _glowColour.R, _glowColour.G, _glowColour.B), Offset = 0.5 });
            brush.GradientStops.Add(new GradientStop { Color = Windows.UI.Color.FromArgb(0, _glowColour.R, _glowColour.G, _glowColour.B), Offset = 1.0 });
            _halo = new Microsoft.UI.Xaml.Shapes.Ellipse
            {
                Fill = brush,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
                Margin = new Thickness(-_radius),
                IsHitTestVisible = false,
                Opacity = _intensity,
                RenderTransformOrigin = new Windows.Foundation.Point(0.5, 0.5),
                RenderTransform = new Microsoft.UI.Xaml.Media.ScaleTransform { ScaleX = HaloScale, ScaleY = HaloScale },
            };
            border.Child = _halo;
        }

        private void BuildRing()
        {
            if (_glowLayer is null)
            {
                return;
            }

            // The ring starts at the handle's current intensity, so it is hidden until lit.
            Canvas ring = new()
            {
                IsHitTestVisible = false,
                Opacity = _intensity,
            };
            PopulateBands(ring, _bounds.X, _bounds.Y, _bounds.Width, _bounds.Height);
            _halo = ring;
            _glowLayer.Children.Add(ring);
        }

        /// <summary>
        /// Each band is a stroked rounded rectangle set farther out with Gaussian-like fading
        /// alpha. For radius 14 with A=255 and target 0.425: spread 30.8, unit 1.925, stroke 4.62
        /// and base alpha 78. Band 0 (inset 2.31) gets alpha 75. Band 15 (inset 31.185) rounds to 0
        /// and is skipped.
        /// </summary>
        private void PopulateBands(Canvas host, double x, double y, double width, double height)
        {
            // Clearing first keeps repeated repositions from stacking bands.
            host.Children.Clear();
            // A floor of 1 keeps the spread positive, so the normalized inset never divides by
            // zero.
            double spread = Math.Max(1, _radius * ButtonSpreadFactor);
            double bandUnit = spread / ButtonBandCount;
            double bandWidth = bandUnit * 2.4;
            byte baseAlpha = (byte)(_glowColour.A * _targetOpacity * 0.72);
            double centreX = x + (width / 2);
            double centreY = y + (height / 2);
            for (int band = 0; band < ButtonBandCount; band++)
            {
                double inset = (bandWidth / 2) + (band * bandUnit);
                double normalized = inset / spread;
                double falloff = Math.Exp(-(normalized * HaloScale) * (normalized * HaloScale));
                byte alpha = (byte)(baseAlpha * falloff);
                if (alpha == 0)
                {
                    continue;
                }

                double outerWidth = width + (2 * inset);
                double outerHeight = height + (2 * inset);
                Rectangle strip = new()
                {
                    Width = outerWidth,
                    Height = outerHeight,
                    RadiusX = _cornerRadius + inset,
                    RadiusY = _cornerRadius + inset,
                    Stroke = new SolidColorBrush(Windows.UI.Color.FromArgb(alpha, _glowColour.R, _glowColour.G, _glowColour.B)),
                    StrokeThickness = bandWidth,
                    Fill = null,
                    IsHitTestVisible = false,
                };
                // Each band is centred on the element, so it grows outward equally on all sides.
                Canvas.SetLeft(strip, centreX - (outerWidth / 2));
                Canvas.SetTop(strip, centreY - (outerHeight / 2));
                host.Children.Add(strip);
            }
        }
    }
}
