namespace Sellaren.WinUI.Rendering;

using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using Sellaren.Cabinet;
using Sellaren.Layout;
using Windows.UI;

/// <summary>A dot-matrix display, one disk per pixel.</summary>
/// <remarks>
/// Each character has five columns of seven dots, with an eighth dot on the columns where the
/// element has a point.
/// </remarks>
internal sealed class DotMatrixDisplayVisual : IBoardVisual
{
    // The glass, lit and unlit colours used when the layout leaves them unset.
    private static readonly Color DefaultGlass = Color.FromArgb(255, 64, 10, 9);
    private static readonly Color DefaultLit = Color.FromArgb(255, 255, 19, 6);
    private static readonly Color DefaultUnlit = Color.FromArgb(255, 58, 9, 5);

    private readonly DotMatrixDisplayElement element;
    private readonly Brush lit;
    private readonly Brush unlit;

    /// <summary>Each column's dots, in row order, so the frame loop repaints without walking the tree.</summary>
    private readonly List<Ellipse[]> columns = [];

    /// <summary>The column masks already painted, to skip columns that did not change.</summary>
    private readonly int[] last;

    /// <summary>Builds the visual, one ellipse per dot, stretched to the printed display.</summary>
    /// <param name="element">Must not be <see langword="null"/>.</param>
    public DotMatrixDisplayVisual(DotMatrixDisplayElement element)
    {
        ArgumentNullException.ThrowIfNull(element);
        this.element = element;
        // Every dot shares these two brushes, so repainting only swaps brush references.
        this.lit = HexColor.Brush(element.LitColour, DefaultLit);
        this.unlit = HexColor.Brush(element.UnlitColour, DefaultUnlit);

        (double width, double height) = element.NaturalSize();
        Canvas board = new() { Width = width, Height = height, Background = HexColor.Brush(element.GlassColour, DefaultGlass) };
        // Five columns per character; a negative character count builds no columns rather than
        // throwing.
        int total = Math.Max(0, element.Characters) * 5;
        for (int index = 0; index < total; index++)
        {
            // A column with a point carries an eighth dot.
            int rows = element.HasPoint(index) ? 8 : 7;
            Ellipse[] column = new Ellipse[rows];
            for (int row = 0; row < rows; row++)
            {
                (double left, double top) = element.DotOrigin(index, row);
                Ellipse dot = new()
                {
                    Width = element.DotPitchX,
                    Height = element.DotPitchY,
                    Fill = this.unlit,
                };
                Canvas.SetLeft(dot, left);
                Canvas.SetTop(dot, top);
                board.Children.Add(dot);
                column[row] = dot;
            }

            this.columns.Add(column);
        }

        // Every mask starts at -1, which no byte can equal, so the first Update paints every
        // column.
        this.last = new int[total];
        Array.Fill(this.last, -1);

        // Uniform stretch scales the board to its slot without changing its shape; with
        // hit-testing off, pointer input passes to whatever lies beneath.
        this.Visual = new Viewbox
        {
            Child = board,
            Stretch = Stretch.Uniform,
            IsHitTestVisible = false,
        };
        AutomationProperties.SetName(this.Visual, element.Name ?? "Dot-matrix display");
    }

    /// <summary>Gets the visual to place under the screen glass.</summary>
    public FrameworkElement Visual { get; }

    /// <summary>Repaints the columns that changed since the last frame.</summary>
    /// <param name="frame">Must not be <see langword="null"/>.</param>
    public void Update(CabinetFrame frame)
    {
        byte[] shown = frame.Snapshot.DotColumns;
        for (int wing = 0; wing < this.columns.Count; wing++)
        {
            int index = this.element.FirstColumn + wing;
            // A column past either end of the snapshot reads as zero, so its dots stay unlit.
            int now = index >= 0 && index < shown.Length ? shown[index] : 0;
            if (this.last[wing] == now)
            {
                continue;
            }

            this.last[wing] = now;
            Ellipse[] column = this.columns[wing];
            for (int row = 0; row < column.Length; row++)
            {
                // Row r follows bit r: a mask of 5 lights rows 0 and 2, and bit 7 shows only on a
                // column with an eighth dot.
                column[row].Fill = (now & (1 << row)) != 0 ? this.lit : this.unlit;
            }
        }
    }
}
