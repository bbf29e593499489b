using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Sellaren.Cabinet;
using Windows.UI;

namespace Sellaren.WinUI.Controls;

/// <summary>
/// The lamp grid: one square per lamp slot, laid out section by section
/// with row and column labels, so a cell's address reads the same here as on
/// the device.
///
/// Lit lamps turn amber from the byte frame passed to <see cref="Light"/>;
/// slots without a cell are skipped. Marking rings the cells a caller picks
/// and dims the rest. Cells drag (as a copy) onto editor bindings and lamp
/// rows in the properties.
///
/// One ScrollViewer holds all sections, labels included.
/// </summary>
public sealed class LampGridView : ContentControl
{
    private static readonly SolidColorBrush LitFill =
        new(Color.FromArgb(0xFF, 0xFF, 0xC2, 0x3B));
    private static readonly SolidColorBrush DarkFill =
        new(Color.FromArgb(0xFF, 0x2A, 0x26, 0x20));
    private static readonly SolidColorBrush UnusedRing =
        new(Color.FromArgb(0xFF, 0x4F, 0xC3, 0xF7));

    private LampGrid? _grid;
    /// <summary>
    /// Empty until Show runs, so Light, Mark and ClearMarks do nothing before then.
    /// </summary>
    private Border?[] _bySlot = [];
    private Brush?[] _edges = [];
    private byte[] _shown = [];
    private bool?[] _marks = [];

    public LampGridView()
    {
        IsTabStop = false;
        HorizontalContentAlignment = HorizontalAlignment.Stretch;
    }

    public event Action<LampGridCell, DragStartingEventArgs>? CellDragStarting;
    /// <summary>
    /// Raised after a cell drag finishes, whether it was dropped or dismissed;
    /// cell drags copy, so the cell is never cleared either way.
    /// </summary>
    public event Action<LampGridCell>? CellDropCompleted;
    /// <summary>
    /// Right-click menu request, so the copy readout lives with the grid
    /// instead of being duplicated in every tab's flyout.
    /// </summary>
    public event Action<LampGridCell, FrameworkElement, ContextRequestedEventArgs>? CellContextRequested;

    /// <summary>The grid the view is showing -- null until Show runs.</summary>
    public LampGrid? ShownGrid => _grid;

    public void Show(LampGrid grid, Func<LampGridCell, string?> nameOf)
    {
        ArgumentNullException.ThrowIfNull(grid);
        ArgumentNullException.ThrowIfNull(nameOf);
        _grid = grid;
        _bySlot = new Border[grid.SlotCount];
        _edges = new Brush[grid.SlotCount];
        // A fresh all-zero frame matches the DarkFill every new cell starts with; Light's diff
        // depends on _shown matching what is painted.
        _shown = new byte[grid.LitByteCount];
        _marks = new bool?[grid.SlotCount];
        // Reset before the sections are built, because BuildCell counts as it places each cell.
        CellCount = 0;

        var stack = new StackPanel { Spacing = 8 };
        foreach (LampGridSection section in grid.Sections)
            stack.Children.Add(BuildSection(section, nameOf));

        var scroll = new ScrollViewer
        {
            Content = stack,
            MaxHeight = 420,
            // Scroll bars appear only when the sections outgrow the view.
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollMode = ScrollMode.Auto,
        };
        Content = scroll;
    }

    /// <summary>Cells placed by the last Show.</summary>
    public int CellCount { get; private set; }

    /// <summary>
    /// One byte frame in, the changed cells repainted. Slots without a cell
    /// are skipped.
    /// </summary>
    public void Light(ReadOnlySpan<byte> lit)
    {
        // Bytes past LitByteCount are ignored. A shorter frame leaves the cells of the missing
        // bytes as they were.
        int n = Math.Min(lit.Length, _shown.Length);
        for (int b = 0; b < n; b++)
        {
            // XOR picks out the flipped bits: shown 0b0101 with lit 0b0110 gives 0b0011, so only
            // bits 0 and 1 repaint.
            int changed = lit[b] ^ _shown[b];
            if (changed == 0) continue;
            _shown[b] = lit[b];
            for (int bit = 0; bit < 8; bit++)
            {
                if ((changed & (1 << bit)) == 0) continue;
                // Bit 0 is the lowest slot of each byte: byte 2, bit 3 is slot 19.
                int slot = b * 8 + bit;
                // The last byte can carry more bits than there are slots.
                if (slot >= _bySlot.Length) continue;
                if (_bySlot[slot] is { } cell)
                    cell.Background = (lit[b] & (1 << bit)) != 0 ? LitFill : DarkFill;
            }
        }
    }

    /// <summary>
    /// Rings the cells <paramref name="isUnused"/> picks and dims the rest;
    /// returns how many were picked. All cells stay draggable.
    /// </summary>
    public int Mark(Func<LampGridCell, bool> isUnused)
    {
        ArgumentNullException.ThrowIfNull(isUnused);
        int n = 0;
        for (int slot = 0; slot < _bySlot.Length; slot++)
        {
            if (_bySlot[slot] is not { } cell) continue;
            // Tag holds the cell set in BuildCell.
            if (cell.Tag is not LampGridCell c) continue;
            bool unused = isUnused(c);
            SetMark(cell, slot, unused);
            if (unused) n++;
        }
        return n;
    }

    public void ClearMarks()
    {
        for (int slot = 0; slot < _bySlot.Length; slot++)
            if (_bySlot[slot] is { } cell) SetMark(cell, slot, null);
    }

    private FrameworkElement BuildSection(LampGridSection section, Func<LampGridCell, string?> nameOf)
    {
        // Dense grids (more than eight columns) use smaller cells and tighter
        // spacing.
        bool dense = section.Columns > 8;
        double size = dense ? 10 : 12;
        double gap = dense ? 2 : 4;

        var grid = new Grid { RowSpacing = gap, ColumnSpacing = gap };
        // The Auto column holds the row labels, so cells start at column 1. Row 0 likewise holds
        // the column labels, hence Rows + 1 rows.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        for (int c = 0; c < section.Columns; c++)
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(size) });
        for (int r = 0; r <= section.Rows; r++)
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        // Column labels over their cells.
        for (int c = 0; c < section.Columns; c++)
        {
            // ColumnLabels and RowLabels must be non-null and hold at least Columns and Rows
            // entries.
            var label = Axis(section.ColumnLabels![c], dense ? 8 : 9);
            // Centred over its cell; when the label is wider, it pokes evenly
            // over both neighbours rather than clipping into the cell.
            label.HorizontalAlignment = HorizontalAlignment.Center;
            Grid.SetColumn(label, c + 1);
            grid.Children.Add(label);
        }

        for (int r = 0; r < section.Rows; r++)
        {
            // Row label first, monospaced, so the labels line up.
            var evenLabel = Axis(section.RowLabels![r], 10);
            evenLabel.FontFamily = new FontFamily("Consolas");
            evenLabel.Margin = new Thickness(0, 0, 4, 0);
            Grid.SetRow(evenLabel, r + 1);
            grid.Children.Add(evenLabel);

            for (int c = 0; c < section.Columns; c++)
            {
                LampGridCell? cell = section.CellAt(r, c);
                // A missing cell leaves an empty square, so the grid positions still match the
                // device.
                if (cell == null) continue;
                var border = BuildCell(cell, nameOf(cell), size);
                Grid.SetRow(border, r + 1);
                Grid.SetColumn(border, c + 1);
                grid.Children.Add(border);
            }
        }

        // A section without a title needs no caption line.
        if (section.Title is not { } header) return grid;

        var frame = new StackPanel { Spacing = 2 };
        frame.Children.Add(new TextBlock
        {
            Text = header,
            FontSize = 11,
            Foreground = (Brush)Application.Current.Resources["TextSecondaryBrush"],
        });
        frame.Children.Add(grid);
        return frame;
    }

    private Border BuildCell(LampGridCell cell, string? name, double size)
    {
        // Named cells get a stronger edge than unnamed ones.
        Brush edge = name != null
            ? (Brush)Application.Current.Resources["TextSecondaryBrush"]
            : (Brush)Application.Current.Resources["PanelBorderBrush"];
        var border = new Border
        {
            Width = size,
            Height = size,
            CornerRadius = new CornerRadius(size / 4),
            Background = DarkFill,
            BorderBrush = edge,
            BorderThickness = new Thickness(1),
            // Without CanDrag the cell would start no drag at all.
            CanDrag = true,
            Tag = cell,
        };
        // The hover names the cell by its address, its name when it has one,
        // and its reference where that differs from the address.
        string address = name == null ? cell.Address : cell.Address + " - " + name;
        if (!string.Equals(cell.Reference, cell.Address, StringComparison.Ordinal))
            address += "\nReference " + cell.Reference;
        ToolTipService.SetToolTip(border,
            address + "\nDrag onto a lamp or button in the editor, or onto a lamp row in the properties. Right-click to copy.");
        // The handlers capture the cell itself, not its slot.
        border.DragStarting += (_, args) => CellDragStarting?.Invoke(cell, args);
        border.DropCompleted += (_, _) => CellDropCompleted?.Invoke(cell);
        border.ContextRequested += (sender, args) => CellContextRequested?.Invoke(cell, (FrameworkElement)sender, args);

        // A cell whose slot is past SlotCount is still shown and counted, but Light and Mark never
        // reach it.
        if (cell.Slot < _bySlot.Length)
        {
            _bySlot[cell.Slot] = border;
            _edges[cell.Slot] = edge;
        }
        CellCount++;
        return border;
    }

    private void SetMark(Border cell, int slot, bool? mark)
    {
        // Setting an unchanged mark is a no-op.
        if (slot >= _marks.Length || _marks[slot] == mark) return;
        _marks[slot] = mark;
        // Only false dims the cell. Null (cleared) and true stay at full opacity, and true also
        // gets the thicker ring.
        cell.Opacity = mark == false ? 0.3 : 1;
        // _edges keeps the named or unnamed edge, so clearing a mark restores it.
        cell.BorderBrush = mark == true ? UnusedRing : _edges[slot];
        cell.BorderThickness = new Thickness(mark == true ? 2 : 1);
    }

    private static TextBlock Axis(string text, double fontSize) => new()
    {
        Text = text,
        FontSize = fontSize,
        VerticalAlignment = VerticalAlignment.Center,
        Foreground = (Brush)Application.Current.Resources["TextSecondaryBrush"],
    };
}
