/*
 * Draws one window of a level-driven dot grid from the snapshot, as round or square dots on a
 * fixed canvas that a Viewbox stretches. The element chooses which grid in the snapshot to read
 * and the first column and row of the window. Each dot's fill is a brush mixed from a palette
 * colour toward the unlit colour by the dot's level. Brushes are cached per colour and level pair,
 * and each dot is repainted only when that pair changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Sellaren.Cabinet;
using Sellaren.Core.Boards;
using Sellaren.Layout;
using Windows.UI;

namespace Sellaren.WinUI.Rendering;

/// <summary>
/// A rectangular dot grid: alpha displays, promo panels and LED matrices,
/// always level-driven.
/// </summary>
internal sealed class DotGridDisplayVisual : IBoardVisual
{
    static readonly Color DefaultLit = Color.FromArgb(255, 0xFF, 0x00, 0x00);
    static readonly Color DefaultUnlit = Color.FromArgb(255, 0x00, 0x00, 0x00);
    static readonly Color DefaultGlass = Color.FromArgb(255, 0x00, 0x00, 0x00);

    readonly DotGridDisplayElement _element;
    readonly Color[] _lit;
    readonly Color _unlit;
    readonly Shape[] _dots;
    readonly int[] _last;
    readonly Dictionary<int, SolidColorBrush> _brushes = [];

    public DotGridDisplayVisual(DotGridDisplayElement element)
    {
        ArgumentNullException.ThrowIfNull(element);
        _element = element;

        IReadOnlyList<string>? palette = element.Palette;
        // A non-empty palette gives one lit colour per palette index. Otherwise the single
        // LitColour becomes index 0.
        _lit = palette is { Count: > 0 }
            ? palette.Select(c => HexColor.Parse(c, DefaultLit)).ToArray()
            : [HexColor.Parse(element.LitColour, DefaultLit)];
        _unlit = HexColor.Parse(element.UnlitColour, DefaultUnlit);

        int columns = Math.Max(0, element.Columns);
        int rows = Math.Max(0, element.Rows);
        Canvas canvas = new()
        {
            Width = Math.Max(1, element.NaturalWidth),
            Height = Math.Max(1, element.NaturalHeight),
            Background = HexColor.Brush(element.GlassColour, DefaultGlass)
        };

        _dots = new Shape[columns * rows];
        double size = Math.Max(0.5, element.DotSize);

        for (int row = 0; row < rows; row++)
        for (int column = 0; column < columns; column++)
        {
            (double left, double top) = element.DotOrigin(column, row);
            Shape shape = element.RoundDots
                ? new Ellipse { Width = size, Height = size, Fill = Brush(0, 0) }
                : new Rectangle { Width = size, Height = size, Fill = Brush(0, 0) };

            Canvas.SetLeft(shape, left);
            Canvas.SetTop(shape, top);
            canvas.Children.Add(shape);
            // Dots are stored row by row, so dot i sits at column i % columns and row i / columns,
            // which Update relies on.
            _dots[row * columns + column] = shape;
        }

        // The zeroed signatures match the Brush(0, 0) every dot starts with, so a dot that stays
        // dark is never repainted.
        _last = new int[_dots.Length];
        Viewbox box = new() { Child = canvas, Stretch = Stretch.Fill, IsHitTestVisible = false };
        AutomationProperties.SetName(box, element.Name ?? "Dot grid display");
        Visual = box;
    }

    public FrameworkElement Visual { get; }

    public void Update(CabinetFrame frame)
    {
        IReadOnlyList<DotGridState> grids = frame.Snapshot.DotGrids;
        // A grid index outside the snapshot's list leaves grid null, and then every dot reads as
        // level 0.
        DotGridState? grid = _element.Grid >= 0 && _element.Grid < grids.Count
            ? grids[_element.Grid] : null;
        int columns = Math.Max(0, _element.Columns);

        for (int i = 0; i < _dots.Length; i++)
        {
            // With zero columns there are no dots, so the loop never reaches this modulo by zero.
            int column = _element.FirstColumn + i % columns;
            int row = _element.FirstRow + i / columns;
            int level = grid?.Level(column, row) ?? 0;
            // A dark dot is forced to colour 0 so all dark dots share one signature. A colour past
            // the palette is clamped to its last entry.
            int colour = level == 0 ? 0 : Math.Min(grid?.Colour(column, row) ?? 0, _lit.Length - 1);
            // Colour goes above the low eight bits that hold the level, for example colour 2 at
            // level 128 gives 2 * 256 + 128 = 640.
            int signature = colour << 8 | level;

            if (_last[i] == signature)
                continue;

            _last[i] = signature;
            _dots[i].Fill = Brush(colour, level);
        }
    }

    /// <summary>
    /// Level 255 gives the palette colour and level 0 gives the unlit colour. With the defaults,
    /// red at level 128 is 0 + 255 * 128 / 255 = 128.
    /// </summary>
    SolidColorBrush Brush(int colour, int level)
    {
        byte Mix(byte on, byte off) => (byte)(off + (on - off) * level / 255);

        int key = colour << 8 | level;
        if (_brushes.TryGetValue(key, out SolidColorBrush? brush))
            return brush;

        Color hue = _lit[colour];
        brush = new SolidColorBrush(Color.FromArgb(255,
            Mix(hue.R, _unlit.R), Mix(hue.G, _unlit.G), Mix(hue.B, _unlit.B)));
        _brushes[key] = brush;
        return brush;
    }
}
