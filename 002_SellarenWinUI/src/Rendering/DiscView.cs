using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Sellaren.Layout;
using Windows.Foundation;
using Windows.UI;
using Path = Microsoft.UI.Xaml.Shapes.Path;

namespace Sellaren.WinUI.Rendering;

/// <summary>
/// One disc: its artwork turning under a fixed pointer, with the coloured wedges of
/// the lamps and the rim drawn over it, together as one element.
///
/// <see cref="DiscGeometry.AngleFor"/> turns the symbol under the pointer into the
/// angle the rotation transform is written with. Without artwork, a drawn face of
/// ticks and numbers stands in for it.
/// </summary>
internal sealed class DiscView
{
    /// <summary>The drawn stand-in face measures this many units across.</summary>
    const double FaceUnits = 200;
    const double LabelWidth = 30, LabelHeight = 18;

    private static readonly Color Black = Color.FromArgb(255, 0, 0, 0);

    /// <summary>The band round the disc.</summary>
    public const double Rim = 2;

    /// <summary>Everything, disc and overlay, at the size this returns from <see cref="Resize"/>.</summary>
    readonly Grid _disc;

    /// <summary>The wedges and the pointer: the parts with their own geometry.</summary>
    readonly Canvas _overlay;

    readonly Polygon _pointer;
    readonly Path[] _wedges;
    readonly SolidColorBrush[] _wedgeBrushes;
    /// <summary>
    /// Lamp positions are in slots and become angles only once SymbolCount is known, so the wedges
    /// stay unshaped until then.
    /// </summary>
    readonly double[] _wedgePositions;
    /// <summary>
    /// These record what was last written to each wedge. They start at the wedge's own opacity 0
    /// and colour black, so SetWedge writes only on a real change.
    /// </summary>
    readonly double[] _lastWedgeOpacity;
    readonly Color[] _lastWedgeColour;

    /// <summary>Present only when there is no artwork.</summary>
    readonly Canvas? _placeholder;

    readonly Brush _tickBrush;
    readonly Brush _labelBrush;
    readonly double _pointerDegrees;

    double _symbolUnderPointer;
    bool _pointerSuppressed;
    readonly RotateTransform _turn = new();
    /// <summary>
    /// NaN makes the first comparison in ApplyAngle false, so the first angle is always written,
    /// even 0.
    /// </summary>
    double _writtenAngle = double.NaN;

    /// <param name="wedgePositions">Where each lamp sits round the disc, in
    /// slots. Empty is no wedges at all.</param>
    public DiscView(ImageSource? picture, double pointerDegrees, bool runsAnticlockwise,
        Brush face, Brush rim, Brush pointer, Brush tick, Brush label,
        IReadOnlyList<double> wedgePositions)
    {
        ArgumentNullException.ThrowIfNull(wedgePositions);
        _pointerDegrees = pointerDegrees;
        RunsAnticlockwise = runsAnticlockwise;
        _tickBrush = tick;
        _labelBrush = label;

        // A transparent background, unlike a null one, leaves the grid itself hit-testable while
        // every child opts out.
        _disc = new Grid
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
            Background = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0))
        };

        // Children stack in order: face, turning artwork, fixed wedges and pointer, then the rim
        // on top.
        _disc.Children.Add(new Ellipse { Fill = face, IsHitTestVisible = false });

        // The part that turns: the artwork, or the drawn face standing in for it.
        Grid spinner = new()
        {
            RenderTransformOrigin = new Point(0.5, 0.5),
            RenderTransform = _turn,
            IsHitTestVisible = false
        };

        if (picture is not null)
        {
            spinner.Children.Add(new Image { Source = picture, Stretch = Stretch.Uniform });
        }
        else
        {
            _placeholder = new Canvas { Width = FaceUnits, Height = FaceUnits };
            spinner.Children.Add(new Viewbox { Stretch = Stretch.Uniform, Child = _placeholder });
        }

        _disc.Children.Add(spinner);

        // The overlay sits outside the turning grid, so the wedges and pointer stay put while the
        // artwork turns under them.
        _overlay = new Canvas { IsHitTestVisible = false };

        // One wedge per lamp. Off until the slot count and sizes are known.
        _wedgePositions = wedgePositions.ToArray();
        _wedges = new Path[_wedgePositions.Length];
        _wedgeBrushes = new SolidColorBrush[_wedgePositions.Length];
        _lastWedgeOpacity = new double[_wedgePositions.Length];
        _lastWedgeColour = new Color[_wedgePositions.Length];
        for (int i = 0; i < _wedges.Length; i++)
        {
            _wedgeBrushes[i] = new SolidColorBrush(Black);
            _lastWedgeColour[i] = Black;
            _wedges[i] = new Path
            {
                Fill = _wedgeBrushes[i],
                Opacity = 0,
                IsHitTestVisible = false
            };
            _overlay.Children.Add(_wedges[i]);
        }

        // Last, so the pointer is over the wedges.
        _pointer = new Polygon
        {
            Fill = pointer,
            IsHitTestVisible = false
        };
        _overlay.Children.Add(_pointer);

        _disc.Children.Add(_overlay);

        _disc.Children.Add(new Ellipse
        {
            Stroke = rim,
            StrokeThickness = Rim,
            IsHitTestVisible = false
        });
    }

    /// <summary>The disc and its overlay, sized to fill a square.</summary>
    public FrameworkElement Root => _disc;

    public bool RunsAnticlockwise { get; }
    public int SymbolCount { get; private set; }
    public double Side { get; private set; }

    public void SetSymbolCount(int symbolCount)
    {
        if (symbolCount < 1 || symbolCount == SymbolCount)
            return;

        SymbolCount = symbolCount;
        // The face and wedges take the new slot size before the angle is rewritten.
        BuildPlaceholder();
        LayOutGlass();

        // The angle did not change and the turn back to it would otherwise be
        // skipped; the geometry just did, and under the new slot size it is wrong.
        _writtenAngle = double.NaN;
        ApplyAngle();
    }

    /// <summary>Fit the disc inside whatever the stage has left. Returns whether anything changed.</summary>
    public bool Resize(double availableWidth, double availableHeight)
    {
        // Layout can offer unbounded space, and neither that nor NaN gives a size to fit.
        if (!double.IsFinite(availableWidth) || !double.IsFinite(availableHeight))
            return false;

        double side = DiscGeometry.Side(availableWidth, availableHeight, Rim);
        // A side under 1 keeps the previous size. A change under half a unit is ignored, so small
        // layout jitter does not rebuild the wedges.
        if (side < 1 || Math.Abs(side - Side) < 0.5)
            return false;

        Side = side;
        _disc.Width = side;
        _disc.Height = side;
        _overlay.Width = side;
        _overlay.Height = side;

        // Only the fixed parts need rebuilding. The rotation turns about the spinner's centre at
        // any size, so the angle stays valid.
        LayOutGlass();
        return true;
    }

    /// <summary>
    /// Where the disc stands and what is under its pointer. Idempotent, so a
    /// position can be pushed every frame and the transform is written once.
    /// </summary>
    public void Show(double symbolUnderPointer)
    {
        _symbolUnderPointer = symbolUnderPointer;
        ApplyAngle();
    }

    public void SuppressPointer(bool suppressed)
    {
        if (suppressed == _pointerSuppressed)
            return;

        _pointerSuppressed = suppressed;
        _pointer.Opacity = suppressed ? 0 : 1;
    }

    /// <summary>Draw one lamp's wedge in this colour and at this brightness. Ignored for an index out of range.</summary>
    public void SetWedge(int index, Color colour, double opacity)
    {
        // The unsigned cast turns a negative index into a large one, so one test rejects both
        // ends.
        if ((uint)index >= (uint)_wedges.Length)
            return;

        // Writing only on change keeps per-frame calls from touching the brush or element when
        // nothing moved.
        if (colour != _lastWedgeColour[index])
        {
            _lastWedgeColour[index] = colour;
            _wedgeBrushes[index].Color = colour;
        }

        if (opacity != _lastWedgeOpacity[index])
        {
            _lastWedgeOpacity[index] = opacity;
            _wedges[index].Opacity = opacity;
        }
    }

    /// <summary>
    /// The angle of a point over the disc, clockwise from dead ahead.
    /// </summary>
    public double AngleAt(Point point)
    {
        // This uses the laid-out size, so before the first layout the centre is taken to be the
        // top-left corner.
        double dx = point.X - _disc.ActualWidth / 2;
        double dy = point.Y - _disc.ActualHeight / 2;
        // Atan2 gets dx as its y argument and -dy as its x, giving 0 straight up and growing
        // clockwise with y pointing down. A point right of centre gives 90, one below gives 180.
        return DiscGeometry.Normalise(Math.Atan2(dx, -dy) * 180 / Math.PI);
    }

    void ApplyAngle()
    {
        if (SymbolCount < 1)
            return;

        double angle = DiscGeometry.AngleFor(_pointerDegrees, RunsAnticlockwise, _symbolUnderPointer, SymbolCount);
        // Differences under a ten-thousandth of a degree count as no change, so pushing the same
        // position every frame writes nothing.
        if (Math.Abs(angle - _writtenAngle) < 0.0001)
            return;

        _writtenAngle = angle;
        _turn.Angle = angle;
    }

    void LayOutGlass()
    {
        // Before the first Resize there is no size to lay anything out against.
        if (Side < 1)
            return;

        double half = Side / 2;
        Point centre = new(half, half);

        // The pointer reaches in at least 6 units, or 14% of the radius on a larger disc, with 0.6
        // of that to each side. For example, side 200 gives radius 100, depth 14 and half-width
        // 8.4.
        double taper = Math.Max(6, half * 0.14);
        double width = taper * 0.6;

        // Along the pointer and to each side of it.
        Point forward = Direction(_pointerDegrees);
        // This is forward turned a quarter turn clockwise, the line the pointer's base spreads
        // along.
        Point side = new(-forward.Y, forward.X);

        Point tip = At(centre, forward, half);

        // The base lies on the rim and the point reaches inward by the taper, so the pointer aims
        // at the centre.
        _pointer.Points = new PointCollection
        {
            At(centre, forward, half - taper),
            new Point(tip.X + side.X * width, tip.Y + side.Y * width),
            new Point(tip.X - side.X * width, tip.Y - side.Y * width)
        };

        // The pointer needs only the size; the wedges also need the slot count.
        if (SymbolCount < 1)
            return;

        // Each wedge covers half a slot either side of its lamp's angle.
        double span = DiscGeometry.SlotDegrees(SymbolCount) / 2;

        for (int i = 0; i < _wedges.Length; i++)
        {
            double degrees = DiscGeometry.LampSlotDegrees(_pointerDegrees, _wedgePositions[i], SymbolCount);
            PathFigure figure = new()
            {
                StartPoint = centre,
                IsClosed = true,
                IsFilled = true
            };

            figure.Segments.Add(new LineSegment
            {
                Point = At(centre, Direction(degrees - span), half)
            });
            // The arc runs clockwise from one edge to the other. Past 180 degrees it must be told
            // to take the long way, or the short arc is drawn instead.
            figure.Segments.Add(new ArcSegment
            {
                Point = At(centre, Direction(degrees + span), half),
                Size = new Size(half, half),
                SweepDirection = SweepDirection.Clockwise,
                IsLargeArc = span * 2 > 180
            });

            PathGeometry wedge = new();
            wedge.Figures.Add(figure);
            // Wedge geometry is rebuilt only on a resize or a new slot count, never per frame.
            _wedges[i].Data = wedge;
        }
    }

    /// <summary>One tick and its number per symbol, where there is no artwork.</summary>
    void BuildPlaceholder()
    {
        if (_placeholder is null)
            return;

        // Clearing first makes a new count replace the old ticks rather than add to them.
        _placeholder.Children.Clear();

        Point centre = new(FaceUnits / 2, FaceUnits / 2);
        double slot = DiscGeometry.SlotDegrees(SymbolCount);

        for (int i = 0; i < SymbolCount; i++)
        {
            double degrees = DiscGeometry.PrintedSlotDegrees(i, RunsAnticlockwise, SymbolCount);
            // Each tick marks the boundary half a slot past its symbol's angle, and the label sits
            // at the symbol's angle itself.
            Point direction = Direction(degrees + slot / 2);

            // The face's radius is 100 units, so ticks run from 80 to 97, inside the edge.
            Point near = At(centre, direction, 80);
            Point far = At(centre, direction, 97);

            Line tick = new() { X1 = near.X, Y1 = near.Y, X2 = far.X, Y2 = far.Y };
            tick.Stroke = _tickBrush;
            tick.StrokeThickness = 1.5;
            _placeholder.Children.Add(tick);

            Point mid = At(centre, Direction(degrees), 80);
            TextBlock label = new()
            {
                Text = i.ToString(CultureInfo.InvariantCulture),
                Width = LabelWidth,
                Height = LabelHeight,
                FontSize = 13,
                TextAlignment = TextAlignment.Center,
                Foreground = _labelBrush,
                RenderTransform = new RotateTransform
                {
                    Angle = degrees,
                    CenterX = LabelWidth / 2,
                    CenterY = LabelHeight / 2
                }
            };
            // The label is placed by its centre, the point its rotation turns about, so each
            // number turns in place centred on radius 80.
            Canvas.SetLeft(label, mid.X - LabelWidth / 2);
            Canvas.SetTop(label, mid.Y - LabelHeight / 2);
            _placeholder.Children.Add(label);
        }
    }

    /// <param name="degrees">Clockwise from dead ahead.</param>
    static Point Direction(double degrees)
    { double r = degrees * Math.PI / 180; return new Point(Math.Sin(r), -Math.Cos(r)); }

    static Point At(Point centre, Point direction, double distance)
        => new(centre.X + direction.X * distance, centre.Y + direction.Y * distance);

}
