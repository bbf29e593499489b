using System;

using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;

using Windows.Foundation;
using Windows.UI;

using Path = Microsoft.UI.Xaml.Shapes.Path;

namespace Sellaren.WinUI.Rendering;

/// <summary>
/// A seven-segment digit, built from seven polygons and a decimal point, with an optional glow drawn under whichever
/// segments are lit.
/// </summary>
/// <remarks>
/// A segment's glow is a stack of copies of its polygon, each pushed outward by <see cref="Dilate"/>, drawn widest first
/// and faintest first, with a hot core over the segment itself on top.
/// </remarks>
internal static class SegmentDigitView
{
    // Scales the 180-unit-tall glyph down to the slot's height
    private const Double DigitScale = 38.0 / 180.0;

    // The fixed slot every digit occupies, so a row of them always lines up
    private const Double SlotWidth = 24, SlotHeight = 38;

    // Where those coordinates start: far enough in that a segment's geometry and its glow (which grows outward from
    // the segment itself, not inward) both have room to be drawn without clipping
    private const Double Pad = 40;
    /// <summary>
    /// The glyph is 112 by 180 units, so 40 units of padding on each side gives 112 + 80 = 192 by
    /// 180 + 80 = 260. The widest glow layer, at 36, stays inside it.
    /// </summary>
    private const Double CanvasWidth = 192, CanvasHeight = 260;

    /// <summary>How far the hot core's colour is mixed toward white.</summary>
    private const Double HotCoreWhiteLerp = 0.35;

    /// <summary>
    /// Truncated to a byte, so 0.5 * 255 gives alpha 127.
    /// </summary>
    private const Double HotCoreAlpha = 0.5;

    // How far each glow layer reaches past the segment's outline, and how opaque that layer is
    private static readonly Double[] GlowOffsets = [3, 8, 15, 24, 36];
    /// <summary>
    /// Index-aligned with GlowOffsets, so both arrays must keep the same length.
    /// </summary>
    private static readonly Double[] GlowAlphas = [0.4, 0.26, 0.17, 0.1, 0.055];

    /// <summary>
    /// Flat x,y pairs in the glyph's own units, in the order A to G. That order indexes the model's
    /// brushes and SegmentsLit, and it fixes the child positions Update and SyncGlow address. Two
    /// segments have five vertices rather than six.
    /// </summary>
    private static readonly Double[][] Segments =
    [
        [25, 0,    87, 0,    100, 13,  87, 26,  25, 26,  12, 13 ],
        [88, 24,   112, 38,  112, 84,  99, 98,  86, 84,  86, 38 ],
        [88, 96,   112, 110, 112, 156, 99, 180, 86, 156, 86, 110],
        [25, 154,  87, 154,  100, 167, 87, 180, 25, 180, 12, 167],
        [0, 96,    26, 110,  26, 156,  13, 180, 0, 156           ],
        [0, 24,    26, 38,   26, 84,   13, 98,  0, 84            ],
        [25, 77,   87, 77,   100, 90,  87, 103, 25, 103, 12, 90  ],
    ];

    /// <summary>
    /// In glyph units before Pad, this is (107, 169).
    /// </summary>
    private static readonly Point DotCentre = new(x: 20 + 87, y: 24 + 145);
    private const Double DotRadius = 9;

    // Pure geometry, so built once rather than on every frame a digit's lit state changes
    private static readonly Double[][][] GlowSegments = BuildGlowSegments();

    /// <summary>
    /// Builds the digit's visual: every segment's polygon, the decimal point and, when the glow intensity is above zero,
    /// a glow layer under the lit segments, all inside a fixed 24 by 38 slot.
    /// </summary>
    public static UIElement Build(SegmentDigitViewModel model)
    {
        // Scaling is about the top-left corner. The negative margin, 40 * 38 / 180 ≈ 8.44, pulls
        // the padded canvas back so the glyph's own origin sits at the slot's corner.
        Grid digit = new()
        {
            Width = CanvasWidth,
            Height = CanvasHeight,
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            RenderTransform = new ScaleTransform { ScaleX = DigitScale, ScaleY = DigitScale },
            RenderTransformOrigin = new Point(0, 0),
            Margin = new Thickness(-Pad * DigitScale, -Pad * DigitScale, 0, 0)
        };

        Brush[] brushes = [model.A, model.B, model.C, model.D, model.E, model.F, model.G];
        for (Int32 i = 0; i < Segments.Length; ++i)
        {
            digit.Children.Add(Poly(Segments[i], brushes[i]));
        }

        // The dot is child 7, straight after the seven polygons, and Update finds it there.
        digit.Children.Add(new Path
        {
            Width = CanvasWidth,
            Height = CanvasHeight,
            Stretch = Stretch.None,
            Fill = model.Dp,
            IsHitTestVisible = false,
            Data = new EllipseGeometry { Center = new Point(DotCentre.X + Pad, DotCentre.Y + Pad), RadiusX = DotRadius, RadiusY = DotRadius }
        });

        // GlowIntensity is a percentage, so 50 gives half opacity. At zero or below no glow layer
        // is built and Tag stays unset, so Update never adds one later.
        Double glowLevel = model.GlowIntensity / 100.0;
        if (glowLevel > 0)
        {
            Grid glow = new()
            {
                Width = CanvasWidth,
                Height = CanvasHeight,
                IsHitTestVisible = false,
                Opacity = glowLevel
            };

            // Glow children 0 to 6 follow segment order and child 7 is the dot, which SyncGlow
            // relies on.
            for (Int32 i = 0; i < Segments.Length; ++i)
            {
                glow.Children.Add(SegmentGlowGroup(i, model.LitColor));
            }

            glow.Children.Add(DotGlowGroup(model.LitColor));

            // Added last, so it draws over the segment polygons. Tag lets Update find it without
            // searching the children.
            digit.Children.Add(glow);
            digit.Tag = glow;
            SyncGlow(glow, model);
        }

        Grid slot = new()
        {
            Width = SlotWidth,
            Height = SlotHeight,
            Margin = new Thickness(2, 0, 2, 0)
        };
        slot.Children.Add(digit);
        return slot;
    }

    /// <summary>Updates a digit Build previously produced for a different character, in place.</summary>
    public static void Update(UIElement view, SegmentDigitViewModel model)
    {
        // Only valid for the element Build returned: the slot's first child is the digit grid,
        // with the polygons at 0 to 6.
        Grid digit = (Grid)((Grid)view).Children[0];
        Brush[] brushes = [model.A, model.B, model.C, model.D, model.E, model.F, model.G];
        for (Int32 i = 0; i < brushes.Length; ++i)
        {
            ((Polygon)digit.Children[i]).Fill = brushes[i];
        }

        ((Path)digit.Children[brushes.Length]).Fill = model.Dp;

        if (digit.Tag is Grid glow)
        {
            SyncGlow(glow, model);
        }
    }

    /// <summary>
    /// SegmentsLit needs at least seven entries.
    /// </summary>
    private static void SyncGlow(Grid glowLayer, SegmentDigitViewModel model)
    {
        for (Int32 i = 0; i < Segments.Length; ++i)
        {
            glowLayer.Children[i].Visibility = model.SegmentsLit[i] ? Visibility.Visible : Visibility.Collapsed;
        }

        glowLayer.Children[Segments.Length].Visibility = model.DpLit ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// One lit segment's halo: its dilated glow layers, widest first, followed by its hot core over the segment itself,
    /// so each later child draws on top of the earlier ones.
    /// </summary>
    private static Grid SegmentGlowGroup(Int32 segment, Color lit)
    {
        Grid group = new();
        // GlowOffsets ascends, so walking it backwards puts the widest, faintest layer at the
        // bottom.
        for (Int32 layer = GlowOffsets.Length - 1; layer >= 0; --layer)
        {
            group.Children.Add(Poly(GlowSegments[segment][layer], GlowBrush(lit, GlowAlphas[layer])));
        }

        group.Children.Add(Poly(Segments[segment], HotCoreBrush(lit)));
        return group;
    }

    private static Grid DotGlowGroup(Color lit)
    {
        Grid group = new();
        for (Int32 layer = GlowOffsets.Length - 1; layer >= 0; --layer)
        {
            group.Children.Add(DotPath(DotRadius + GlowOffsets[layer], GlowBrush(lit, GlowAlphas[layer])));
        }

        group.Children.Add(DotPath(DotRadius, HotCoreBrush(lit)));
        return group;
    }

    private static Path DotPath(Double radius, Brush fill) => new()
    {
        Width = CanvasWidth,
        Height = CanvasHeight,
        Stretch = Stretch.None,
        Fill = fill,
        IsHitTestVisible = false,
        Data = new EllipseGeometry { Center = new Point(DotCentre.X + Pad, DotCentre.Y + Pad), RadiusX = radius, RadiusY = radius }
    };

    private static SolidColorBrush GlowBrush(Color lit, Double alpha) => new(Color.FromArgb(
        (Byte)(alpha * 255),
        lit.R,
        lit.G,
        lit.B
    ));

    private static SolidColorBrush HotCoreBrush(Color lit) => new(Color.FromArgb(
        (Byte)(HotCoreAlpha * 255),
        LerpToWhite(lit.R),
        LerpToWhite(lit.G),
        LerpToWhite(lit.B)
    ));

    /// <summary>
    /// Channel 100 gives 100 + 155 * 0.35 = 154.25, truncated to 154. Channel 255 stays 255, so the
    /// result never exceeds a byte.
    /// </summary>
    private static Byte LerpToWhite(Byte channel) => (Byte)(channel + ((255 - channel) * HotCoreWhiteLerp));

    private static Double[][][] BuildGlowSegments()
    {
        Double[][][] dilated = new Double[Segments.Length][][];
        for (Int32 i = 0; i < Segments.Length; ++i)
        {
            dilated[i] = new Double[GlowOffsets.Length][];
            for (Int32 layer = 0; layer < GlowOffsets.Length; ++layer)
            {
                dilated[i][layer] = Dilate(Segments[i], GlowOffsets[layer]);
            }
        }

        return dilated;
    }

    /// <summary>
    /// Pushes every vertex along the bisector of its two edges' normals, far enough that each edge ends up
    /// <paramref name="d"/> further out, rather than scaling the shape about its centroid.
    /// </summary>
    private static Double[] Dilate(Double[] coords, Double d)
    {
        Int32 n = coords.Length / 2;
        Double signedArea = 0;
        for (Int32 i = 0; i < n; ++i)
        {
            Int32 j = (i + 1) % n;
            // This is the shoelace sum, twice the signed area. Only its sign is used, to learn
            // which way the vertices run.
            signedArea += (coords[2 * i] * coords[(2 * j) + 1]) - (coords[2 * j] * coords[(2 * i) + 1]);
        }

        // Flips the edge normals so they always point away from the interior whichever way the
        // vertices run, so a positive d grows the shape.
        Double sign = signedArea > 0 ? 1 : -1;
        Double[] expanded = new Double[coords.Length];

        for (Int32 i = 0; i < n; ++i)
        {
            Int32 prev = (i + n - 1) % n;
            Int32 next = (i + 1) % n;

            (Double inX, Double inY) = InwardNormal(prev, i);
            (Double outX, Double outY) = InwardNormal(i, next);

            Double bisectX = inX + outX;
            Double bisectY = inY + outY;
            Double bisectLen = Math.Sqrt((bisectX * bisectX) + (bisectY * bisectY));

            // Here the two edges fold back on each other and their normals cancel, so the vertex
            // moves along the incoming edge's normal alone.
            if (bisectLen < 1e-9)
            {
                expanded[2 * i] = coords[2 * i] + (inX * d);
                expanded[(2 * i) + 1] = coords[(2 * i) + 1] + (inY * d);
                continue;
            }

            bisectX /= bisectLen;
            bisectY /= bisectLen;
            // Dividing by the cosine of half the corner's turn puts both edges d further out. At a
            // right angle the vertex moves d * 1.414 along the bisector, and sharper corners move
            // further.
            Double scale = d / ((bisectX * inX) + (bisectY * inY));
            expanded[2 * i] = coords[2 * i] + (bisectX * scale);
            expanded[(2 * i) + 1] = coords[(2 * i) + 1] + (bisectY * scale);
        }

        return expanded;

        (Double, Double) InwardNormal(Int32 a, Int32 b)
        {
            Double dx = coords[2 * b] - coords[2 * a];
            Double dy = coords[(2 * b) + 1] - coords[(2 * a) + 1];
            // Consecutive vertices must differ, since a zero-length edge divides by zero here.
            Double len = Math.Sqrt((dx * dx) + (dy * dy));
            return (sign * dy / len, -sign * dx / len);
        }
    }

    private static Polygon Poly(Double[] coords, Brush fill)
    {
        PointCollection points = [];
        // A trailing unpaired coordinate is ignored.
        for (Int32 i = 0; i + 1 < coords.Length; i += 2)
        {
            points.Add(new Point(coords[i] + Pad, coords[i + 1] + Pad));
        }

        return new Polygon { Points = points, Fill = fill };
    }
}
