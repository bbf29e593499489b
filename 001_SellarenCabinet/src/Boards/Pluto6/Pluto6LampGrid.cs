/*
 * Builds the operator's lamp grid for a Pluto 6 board and fills the byte buffer that the grid's
 * cells are read from. Build combines a 64-cell output-line section and a 32-by-32 matrix section
 * into one LampGrid, and it takes cell names from the cabinet's lamp definitions when any are
 * given. Light writes each matrix row as four little-endian bytes, and then writes the output
 * lines as eight bytes straight after the 32 rows. The whole layout therefore fills 136 bytes.
 */
using System.Buffers.Binary;
using System.Globalization;
using Sellaren.Core.Boards.Pluto6.Devices;
using Sellaren.Core.Boards.Pluto6.Programs;
using Sellaren.Layout;

namespace Sellaren.Cabinet.Boards.Pluto6;

/// <summary>The Pluto 6 lamp drivers where the operator can see them: every
/// bit the scan drives and the output lines, ordered the way the program sees
/// them. A cell the operator named carries that name and is outlined with its
/// own address.</summary>
internal static class Pluto6LampGrid
{
    /// <summary>One slot per matrix cell.</summary>
    public const int MatrixSlots = 1024;

    /// <summary>
    /// Output line n takes slot 1024 + n, so there are 1088 slots in all.
    /// </summary>
    public const int SlotCount = MatrixSlots + 64;

    private const int LinesPerRow = 32;

    /// <summary>
    /// The output-line section comes before the matrix section. The title mentions outlines only
    /// when the dictionary has at least one entry.
    /// </summary>
    public static LampGrid Build(IReadOnlyDictionary<string, CabinetLampDefinition>? lamps) =>
        new(
            lamps is { Count: > 0 } ? "Every bit the lamp scan drives, and the output lines; outlined cells are named" : "Every bit the lamp scan drives, and the output lines",
            [OutputLines(lamps), Matrix(lamps)]);

    /// <summary>Lay the driven bits into the bytes the lamp outputs are read
    /// from.</summary>
    public static void Light(NamedLampLevels levels, Span<byte> lit)
    {
        ArgumentNullException.ThrowIfNull(levels);
        // Clearing first leaves any rows that are not supplied at zero. For example, with three
        // rows, bytes 12 to 127 read as unlit.
        lit.Clear();
        IReadOnlyList<uint> rows = levels.Rows;
        int count = Math.Min(rows.Count, LinesPerRow);
        // The loop stops after 32 rows or at the last whole four-byte group the buffer can hold,
        // so a 10-byte buffer takes only rows 0 and 1.
        for (int index = 0; index < count && index * 4 + 4 <= lit.Length; index++)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(lit.Slice(index * 4, 4), rows[index]);
        }

        // The output lines always start at byte 128, however many rows were written. They are
        // skipped when they are absent or when the buffer is shorter than 136 bytes.
        if (levels.OutputLines is { } hardware && LinesPerRow * 4 + 8 <= lit.Length)
        {
            BinaryPrimitives.WriteUInt64LittleEndian(lit.Slice(LinesPerRow * 4, 8), hardware.SeenHigh);
        }
    }

    private static LampGridSection OutputLines(IReadOnlyDictionary<string, CabinetLampDefinition>? lamps)
    {
        LampGridCell[] cells = new LampGridCell[64];
        for (int line = 0; line < cells.Length; line++)
        {
            (string Name, CabinetLampDefinition Lamp)? named = lamps is null ? null
                : MatrixLampBinding.NamedOnLine(lamps, new OutputLineAddress(line, false))
                    ?? MatrixLampBinding.NamedOnLine(lamps, new OutputLineAddress(line, true));
            // A named lamp on an active-low auxiliary line is shown on the inverted line.
            bool inverted = named?.Lamp.Auxiliary?.ActiveLow ?? false;
            // The inverted address is used only for a named active-low auxiliary lamp. An unnamed
            // line falls back to its plain slug as its name.
            string address = inverted
                ? new OutputLineAddress(line, true).Slug
                : new OutputLineAddress(line, false).Slug;
            string name = named?.Name ?? new OutputLineAddress(line, false).Slug;
            // The binding uses the cell's name, so a named line binds under the operator's name
            // and not under its address.
            cells[line] = new LampGridCell(
                MatrixSlots + line,
                name,
                LampBinding.Named(name),
                NamedLampLevels.LineAddress(line, inverted))
            {
                Name = Distinct(named, address),
                Alias = named is null ? null : address
            };
        }

        return new LampGridSection(
            "Output lines",
            ["0-31", "32-63"],
            Numbers(LinesPerRow),
            cells);
    }

    private static LampGridSection Matrix(IReadOnlyDictionary<string, CabinetLampDefinition>? lamps)
    {
        string[] groups = new string[LinesPerRow];
        LampGridCell[] cells = new LampGridCell[MatrixSlots];
        for (int column = 0; column < LinesPerRow; column++)
        {
            // Columns 0 to 15 are labelled by number. From 16 on, the label becomes b1-N; for
            // example, column 20 gives "b1-4".
            groups[column] = column < 16 ? column.ToString(CultureInfo.InvariantCulture)
                : string.Create(CultureInfo.InvariantCulture, $"b{column / 16}-{column % 16}");
            for (int line = 0; line < LinesPerRow; line++)
            {
                string address = LampAddress.FromMatrixIndex(column, line).Slug;
                var named = lamps is null ? null : MatrixLampBinding.NamedAt(lamps, column, line);
                string name = named?.Name ?? address;
                int slot = column * LinesPerRow + line;
                cells[slot] = new LampGridCell(
                    slot,
                    name,
                    LampBinding.Named(name),
                    NamedLampLevels.CellAddress(column, line))
                {
                    Name = Distinct(named, address),
                    Alias = named is not null && !string.Equals(named.Value.Name, address, StringComparison.OrdinalIgnoreCase)
                        ? address
                        : null
                };
            }
        }

        return new LampGridSection("Lamp matrix", groups, Numbers(LinesPerRow), cells);
    }

    /// <summary>The lamp's display name, when the name it was given is not
    /// its address.</summary>
    private static string? Distinct(
        (string Name, CabinetLampDefinition Lamp)? named,
        string address) =>
        named is not null && !string.Equals(named.Value.Name, address, StringComparison.OrdinalIgnoreCase)
            ? named.Value.Lamp.DisplayName
            : null;

    /// <summary>
    /// Both sections share these row labels, "0" through "31".
    /// </summary>
    private static string[] Numbers(int count)
    {
        return Enumerable.Range(0, count).Select(n => n.ToString(CultureInfo.InvariantCulture)).ToArray();
    }
}
