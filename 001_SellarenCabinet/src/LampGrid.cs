using System.Globalization;
using Sellaren.Layout;
using Sellaren.Layout.Editing;

namespace Sellaren.Cabinet;

/// <summary>
/// A layout's lamps laid out as a grid of sections and cells.
///
/// <para>
/// Every cell carries a slot, its position in the board's lamp word
/// (port × 8 + bit).  Slots must be non-negative and unique across
/// the whole grid.  <see cref="ForLampBank"/> builds the plain grid
/// of ports and bits for a board with no authored layout.
/// </para>
/// </summary>
public sealed class LampGrid
{
    public LampGrid(string caption, IReadOnlyList<LampGridSection> sections)
        : this(caption, sections, false)
    {
    }

    LampGrid(string caption, IReadOnlyList<LampGridSection> sections, bool isLampBank)
    {
        ArgumentNullException.ThrowIfNull(caption);
        ArgumentNullException.ThrowIfNull(sections);

        Caption = caption;
        // Copies the list, so later changes to the caller's list do not change the grid.
        Sections = [.. sections];
        IsLampBank = isLampBank;

        var occupied = new HashSet<int>();
        var highest = -1;
        // Cells skips null entries through OfType, so only real cells are checked here.
        foreach (var cell in Cells)
        {
            if (cell.Slot < 0 || !occupied.Add(cell.Slot))
            {
                throw new ArgumentException(
                    $"Cell '{cell.Reference}' has slot {cell.Slot}, which is negative or taken.",
                    nameof(sections));
            }

            highest = Math.Max(highest, cell.Slot);
        }

        // For example, if the highest slot is 17, SlotCount is 18 and LitByteCount is 3. A grid
        // with no cells gets 0.
        SlotCount = highest + 1;
    }

    public string Caption { get; }

    public IReadOnlyList<LampGridSection> Sections { get; }

    /// <summary>Slots up to the highest any cell is published at — the bits the board's word must carry to answer for it.</summary>
    public int SlotCount { get; }

    /// <summary>The whole bytes a board's lamp word needs for this grid — a machine may publish fewer.</summary>
    public int LitByteCount => (SlotCount + 7) / 8;

    /// <summary>
    /// Whether this grid is the plain port × 8-bit bank: columns are the
    /// ports, rows are the register bits.
    /// </summary>
    public bool IsLampBank { get; }

    public IEnumerable<LampGridCell> Cells => Sections.SelectMany(section => section.Cells).OfType<LampGridCell>();

    /// <summary>
    /// The plain grid for a board publishing <paramref name="lampBytes"/>
    /// bytes of lamps: one column per port, one row per bit.
    /// </summary>
    public static LampGrid ForLampBank(int lampBytes)
    {
        // Zero is allowed and gives an empty bank with its own caption.
        ArgumentOutOfRangeException.ThrowIfNegative(lampBytes);

        var columnLabels = new string[lampBytes];
        // Each port's eight cells sit together at port × 8 + bit, so every cell's slot equals its
        // index.
        var cells = new LampGridCell[lampBytes * 8];
        for (var port = 0; port < lampBytes; port++)
        {
            // Port 10 is labelled "0x0A". The invariant culture keeps the label the same in any
            // locale.
            columnLabels[port] = string.Create(
                CultureInfo.InvariantCulture,
                $"0x{port:X2}");
            for (var bit = 0; bit < 8; bit++)
            {
                var address = LampDrop.AddressReference(port, bit);
                cells[port * 8 + bit] = new LampGridCell(
                    Slot: port * 8 + bit,
                    Reference: address,
                    Binding: new LampBinding(port, bit),
                    Address: address);
            }
        }

        // For 3 bytes the caption reads "Ports 0x00-0x02".
        var caption = lampBytes == 0
            ? "This machine publishes no lamps to show"
            : string.Create(
                CultureInfo.InvariantCulture,
                $"Ports 0x00-0x{lampBytes - 1:X2}, eight lines each");

        var section = new LampGridSection(null, columnLabels, BitLabels, cells);
        return new LampGrid(caption, [section], isLampBank: true);
    }

    /// <summary>Whether the lamp at a published slot is lit in a frame's lamp word.</summary>
    public static bool IsLit(ReadOnlySpan<byte> lit, int slot) =>
        slot >= 0 && slot / 8 < lit.Length && (lit[slot / 8] & (1 << (slot % 8))) != 0;

    /// <summary>Sets or clears one slot's bit in a lamp word; a slot outside the word is ignored.</summary>
    public static void SetLit(Span<byte> lit, int slot, bool on)
    {
        if (slot < 0 || slot / 8 >= lit.Length)
        {
            return;
        }

        if (on)
        {
            // For example, slot 9 is byte 1 with mask 0x02.
            lit[slot / 8] |= (byte)(1 << (slot % 8));
        }
        else
        {
            lit[slot / 8] &= (byte)~(1 << (slot % 8));
        }
    }

    /// <summary>
    /// Whether <paramref name="other"/> lays a layout out the same
    /// way — the same caption and sections, with the same rows, columns
    /// and cells.
    /// </summary>
    public bool SameShape(LampGrid? other)
    {
        if (other is null)
        {
            return false;
        }

        // The same instance needs no walk through its sections.
        if (ReferenceEquals(this, other))
        {
            return true;
        }

        if (!string.Equals(Caption, other.Caption, StringComparison.Ordinal)
            || Sections.Count != other.Sections.Count)
        {
            return false;
        }

        for (var index = 0; index < Sections.Count; index++)
        {
            // Sections are compared pairwise in order, so the same sections in a different order
            // do not match.
            if (!Sections[index].SameShape(other.Sections[index]))
            {
                return false;
            }
        }

        return true;
    }

    static readonly string[] BitLabels =
    [
        "0", "1", "2", "3", "4", "5", "6", "7",
    ];
}
