using System.Globalization;

namespace Sellaren.Layout.Import;

/// <summary>
/// Seven-segment LED digit blocks.
/// </summary>
/// <remarks>
/// <para>Each digit of the block becomes its own <see cref="SegmentDisplayElement"/> on the channel and digit offset the
/// board gives its lamp. The group's size is <c>2 * (sqrt(X*X/4 + Y*Y/4) + 0.5)</c>, and its placement is half that size
/// less half its own total; the record's width and height scale it.</para>
/// <para>Sixteen-segment displays, turning and per-segment lamps (record's specific \[10\], \[18\], \[27\]) are not
/// modelled; a note records a block that has them.</para>
/// </remarks>
public static class FmlSevenSegmentBlock
{
    /// <summary>The maximum digits in the grid.</summary>
    public const int Slots = 48;

    /// <summary>
    /// Builds one element per digit that is enabled, has a lamp index and maps to a board channel.
    /// It returns an empty list when the digit width or height is not positive.
    /// </summary>
    public static IReadOnlyList<SegmentDisplayElement> Convert(FmlRecord record, IFmlBoardBinding board, FmlImportReport report)
    {
        ArgumentNullException.ThrowIfNull(record);
        ArgumentNullException.ThrowIfNull(board);
        ArgumentNullException.ThrowIfNull(report);
        // Rows and columns are held to 1..48, so a missing or zero count still gives one digit.
        int rows = (int)Math.Clamp(record.SpecificInt(20, 1), 1, Slots);
        int columns = (int)Math.Clamp(record.SpecificInt(21, 1), 1, Slots);
        double digitW = record.SpecificInt(25, 24);
        double digitH = record.SpecificInt(26, 32);
        double spaceW = record.SpecificInt(23, 0);
        double spaceH = record.SpecificInt(22, 0);
        if (digitW <= 0 || digitH <= 0)
        {
            return Array.Empty<SegmentDisplayElement>();
        }

        if (record.SpecificInt(10) != 0 || record.SpecificInt(18) != 0 || HasSegmentLamps(record))
        {
            report.Note(string.Create(CultureInfo.InvariantCulture, $"seven-segment block at {record.Offset:X}: sixteen segments, a turn or per-segment lamps are not modelled; drawn as plain seven-segment LED digits"));
        }
        double totalW = columns * digitW + (columns - 1) * spaceW;
        double totalH = rows * digitH + (rows - 1) * spaceH;
        // Example: one 24x32 digit gives sqrt(144 + 256) = 20 and size 2 * 20.5 = 41. That places
        // it at 20 - 12 = 8 across and 20 - 16 = 4 down.
        int size = (int)Math.Round(2 * (Math.Sqrt(totalW * totalW / 4 + totalH * totalH / 4) + 0.5));
        int offsetX = size / 2 - (int)totalW / 2;
        int offsetY = size / 2 - (int)totalH / 2;
        // Word 4 scales the width and word 3 the height against the square size; a zero or
        // negative word leaves that axis unscaled.
        double scaleX = record.Int(4) > 0 ? record.Int(4) / (double)size : 1;
        double scaleY = record.Int(3) > 0 ? record.Int(3) / (double)size : 1;
        // A zero byte at a digit's index disables that digit; digits past the end of these bytes
        // stay enabled.
        var disabled = record.Specific.TryGetValue(19, out object? disabledValue) && disabledValue is byte[] raw
            ? raw
            : Array.Empty<byte>();

        var elements = new List<SegmentDisplayElement>();
        // Even a 48x48 grid yields at most 48 digits, numbered row by row.
        for (int number = 0; number < rows * columns && number < Slots; number++)
        {
            if (number < disabled.Length && disabled[number] == 0)
            {
                continue;
            }

            // A digit with no lamp entry, or a negative one, is not drawn.
            if (number >= record.LampList.Count || record.LampList[number] < 0)
            {
                continue;
            }

            // Skips a lamp that the board gives no channel and offset for.
            if (board.Digit(record.LampList[number]) is not (int channel, int offset))
            {
                continue;
            }

            int row = number / columns, column = number % columns;
            double x = offsetX + column * (digitW + spaceW), y = offsetY + row * (digitH + spaceH);
            elements.Add(new SegmentDisplayElement
            {
                Name = string.Create(CultureInfo.InvariantCulture, $"Digit {record.LampList[number]}"),
                Channel = channel,
                Digits = 1,
                DigitOffset = offset,
                Bezel = false,
                X = record.Int(1) + x * scaleX,
                Y = record.Int(2) + y * scaleY,
                Width = digitW * scaleX,
                Height = digitH * scaleY,
                BackgroundColour = FmlColour.FromColour32((record.SpecificColour(5) ?? FmlColour.Background0) | FmlColour.AlphaMask),
                LitColour = FmlColour.FromColour32((record.SpecificColour(6) ?? FmlColour.Lamp) | FmlColour.AlphaMask),
                UnlitColour = FmlColour.FromColour32((record.SpecificColour(7) ?? FmlColour.LampOff) | FmlColour.AlphaMask),
            });
        }

        return elements;
    }

    /// <summary>True if any digit in the block carries a per-segment lamp index.</summary>
    private static bool HasSegmentLamps(FmlRecord record)
    {
        if (!record.Specific.TryGetValue(27, out object? value) || value is not byte[] raw)
        {
            return false;
        }

        // Only whole four-byte entries are read; any non-negative entry counts as a lamp.
        for (int i = 0; i + 4 <= raw.Length; i += 4)
        {
            if (BitConverter.ToInt32(raw, i) >= 0)
            {
                return true;
            }
        }

        return false;
    }
}
