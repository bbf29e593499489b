/*
 * For community station cabinets only, adds two red ellipses to the canvas: a beacon above the
 * artwork and a glow over the Machine No panel. Each ellipse gets an updater registered under its
 * own fixed key. On every frame, an ellipse is shown only while its flag is set on the Electrocoin
 * frame, and it blinks between full and 0.18 opacity by EmulatedUs. Add returns the beacon's top
 * Y, or null for any other host. The roundel glow is skipped when the artwork has no matching
 * image.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Sellaren.Cabinet;
using Sellaren.Cabinet.Boards.Electrocoin;
using Sellaren.Layout;

namespace Sellaren.WinUI.Rendering;

/// <summary>
/// Feature feedback for a community station cabinet that belongs to no artwork element:
/// a red beacon above the cabinet and a red glow over its roundel.
/// </summary>
internal static class OsrFeatureOverlay
{
    /// <summary>
    /// These keys are fixed, and assignment replaces the list held under a key. Calling Add again
    /// with the same dictionary therefore leaves one updater per overlay instead of stacking them.
    /// </summary>
    private const string StrobeKey = "__osr_feature_strobe__";
    private const string RoundelGlowKey = "__osr_feature_roundel_glow__";

    /// <summary>The beacon's canvas Y, for the layout to keep clear of its column.</summary>
    public static double? Add(
        Canvas canvas,
        IDictionary<string, List<Action<CabinetFrame>>> updaters,
        ElectrocoinCabinet host,
        LayoutManifest manifest)
    {
        // A null result tells the caller there is no beacon to keep clear.
        if (!host.IsOxoCommunityStation)
        {
            return null;
        }

        var beaconY = AddFeatureStrobe(canvas, updaters, manifest);
        AddFeatureRoundelGlow(canvas, updaters, manifest);
        return beaconY;
    }

    /// <summary>Strobes a red light above the cabinet while the station feature is active,
    /// centred on the canvas.</summary>
    private static double AddFeatureStrobe(
        Canvas canvas,
        IDictionary<string, List<Action<CabinetFrame>>> updaters,
        LayoutManifest manifest)
    {
        // The beacon is 5% of the canvas width, clamped to 24–56. An 800-wide canvas gives 40, a
        // 300-wide canvas gives 24, and a 2000-wide canvas gives 56.
        var sizeEstimate = Math.Clamp(manifest.CanvasWidth * 0.05, 24, 56);
        // With no elements, topmost equals the size, so the anchor becomes max(0, −8), which is 0.
        var topmost = manifest.Elements.Count > 0
            ? manifest.Elements.Min(e => e.Y)
            : sizeEstimate;

        // Above the top element, unless the header leaves no room.
        var anchorY = Math.Max(0, topmost - 8 - sizeEstimate);

        // The beacon starts collapsed and transparent, so nothing shows until a frame arrives with
        // the feature active.
        var strobe = new Ellipse
        {
            Width = sizeEstimate,
            Height = sizeEstimate,
            Fill = new RadialGradientBrush
            {
                GradientStops =
                {
                    new GradientStop
                    {
                        Color = ColorHelper.FromArgb(255, 255, 100, 84),
                        Offset = 0,
                    },
                    new GradientStop
                    {
                        Color = ColorHelper.FromArgb(255, 224, 16, 0),
                        Offset = 0.55,
                    },
                    new GradientStop
                    {
                        Color = ColorHelper.FromArgb(255, 96, 0, 0),
                        Offset = 1,
                    },
                },
            },
            Stroke = new SolidColorBrush(ColorHelper.FromArgb(255, 42, 0, 0)),
            StrokeThickness = 1,
            IsHitTestVisible = false,
            Opacity = 0,
            Visibility = Microsoft.UI.Xaml.Visibility.Collapsed,
        };
        // This centres the beacon horizontally on the canvas.
        Canvas.SetLeft(strobe, (manifest.CanvasWidth - sizeEstimate) / 2);
        Canvas.SetTop(strobe, anchorY);
        // This z-index keeps the beacon above the roundel glow, which uses 999.
        Canvas.SetZIndex(strobe, 1000);
        canvas.Children.Add(strobe);

        updaters[StrobeKey] =
        [
            snapshot =>
            {
                // The property pattern also rejects a null result, which hides the beacon.
                var featureFrame = snapshot.Electrocoin();
                if (featureFrame is not { StationFeatureActive: true })
                {
                    // Visibility is compared before it is set, so property writes happen only on a
                    // change and not on every frame.
                    if (strobe.Visibility != Microsoft.UI.Xaml.Visibility.Collapsed)
                    {
                        strobe.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
                    }
                    return;
                }
                if (strobe.Visibility != Microsoft.UI.Xaml.Visibility.Visible)
                {
                    strobe.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
                }

                // Integer division switches phase every 125,000 units of EmulatedUs. For example,
                // 250,000 gives 2, which is even, so the beacon is on; 375,000 gives 3, so it is
                // dimmed. The blink follows EmulatedUs, not the refresh rate.
                var on = (snapshot.EmulatedUs / 125_000) % 2 == 0;
                strobe.Opacity = on ? 1.0 : 0.18;
            },
        ];

        return anchorY;
    }

    /// <summary>Glows red across the cabinet's roundel while the feature asks for it,
    /// centred on the artwork's own Machine No. panel.</summary>
    private static void AddFeatureRoundelGlow(
        Canvas canvas,
        IDictionary<string, List<Action<CabinetFrame>>> updaters,
        LayoutManifest manifest)
    {
        // This takes the first static image whose name starts with "Machine No" by ordinal
        // comparison. An image with a null name does not match.
        var anchor = manifest.Elements.OfType<StaticImageElement>()
            .FirstOrDefault(e => e.Name?.StartsWith("Machine No", StringComparison.Ordinal) == true);
        if (anchor == null)
        {
            return;
        }

        // The glow's diameter is 1.9 times the panel's larger side, so a 40×30 panel gets a
        // 76-wide glow that spills past its edges.
        var size = Math.Max(anchor.Width, anchor.Height) * 1.9;
        var anchorCenterX = anchor.X + anchor.Width / 2;
        var anchorCenterY = anchor.Y + anchor.Height / 2;

        var glow = new Ellipse
        {
            Width = size,
            Height = size,
            Fill = new RadialGradientBrush
            {
                GradientStops =
                {
                    new GradientStop
                    {
                        // The gradient's stops run from partly transparent at the centre to fully
                        // transparent at the rim, so the glow fades into the artwork.
                        Color = ColorHelper.FromArgb(136, 255, 40, 24),
                        Offset = 0,
                    },
                    new GradientStop
                    {
                        Color = ColorHelper.FromArgb(170, 224, 16, 0),
                        Offset = 0.5,
                    },
                    new GradientStop
                    {
                        Color = ColorHelper.FromArgb(0, 96, 0, 0),
                        Offset = 1,
                    },
                },
            },
            IsHitTestVisible = false,
            Opacity = 0,
            Visibility = Microsoft.UI.Xaml.Visibility.Collapsed,
        };
        // This centres the glow on the panel's centre. With X 100, width 40 and size 76, the left
        // edge is 120 − 38, which is 82.
        Canvas.SetLeft(glow, anchorCenterX - size / 2);
        Canvas.SetTop(glow, anchorCenterY - size / 2);
        Canvas.SetZIndex(glow, 999);
        canvas.Children.Add(glow);

        updaters[RoundelGlowKey] =
        [
            snapshot =>
            {
                var featureFrame = snapshot.Electrocoin();
                if (featureFrame is not { FeatureRoundelGlow: true })
                {
                    if (glow.Visibility != Microsoft.UI.Xaml.Visibility.Collapsed)
                    {
                        glow.Visibility = Microsoft.UI.Xaml.Visibility.Collapsed;
                    }
                    return;
                }
                if (glow.Visibility != Microsoft.UI.Xaml.Visibility.Visible)
                {
                    glow.Visibility = Microsoft.UI.Xaml.Visibility.Visible;
                }

                // The glow uses the same phase test as the beacon, so the two blink in step when
                // both are active.
                var on = (snapshot.EmulatedUs / 125_000) % 2 == 0;
                glow.Opacity = on ? 1.0 : 0.18;
            },
        ];
    }
}
