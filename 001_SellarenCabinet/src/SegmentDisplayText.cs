using Sellaren.Core.Devices.SegmentDisplays;
using Sellaren.Layout;

namespace Sellaren.Cabinet;

/// <summary>
/// Reads a segment device's text out of its channel the way a display placed on it with a layout element
/// draws the glyphs it spells: the element's digits, its decimal point, its digit order. A display with no
/// element to be read through can only say what its channel holds, byte by byte, and
/// <see cref="Numbered"/> is that reading.
/// </summary>
public static class SegmentDisplayText
{
    /// <summary>The point size a display draws at when its element does not size it.</summary>
    public const double DefaultFontSize = 34;

    /// <summary>The family a display draws with when its element does not name one.</summary>
    public const string DefaultFontFamily = "Cascadia Mono";

    /// <summary>
    /// Whether an element asks for its text to be drawn: it names a typeface or a positive size.
    /// </summary>
    public static bool DrawsAsText(SegmentDisplayElement element)
    {
        ArgumentNullException.ThrowIfNull(element);

        // A size of zero or less on its own does not count as asking.
        return element.FontSize is > 0 || !string.IsNullOrWhiteSpace(element.FontFamily);
    }

    /// <summary>The point size an element draws at, or the default when it names none.</summary>
    public static double FontSizeOf(SegmentDisplayElement element)
    {
        ArgumentNullException.ThrowIfNull(element);

        return element.FontSize is { } size && size > 0 ? size : DefaultFontSize;
    }

    /// <summary>The family an element draws with, or the default when it names none.</summary>
    public static string FontFamilyOf(SegmentDisplayElement element)
    {
        ArgumentNullException.ThrowIfNull(element);

        return string.IsNullOrWhiteSpace(element.FontFamily) ? DefaultFontFamily : element.FontFamily!;
    }

    /// <summary>What an element's glyphs read as, in the element's digit order.</summary>
    public static string Text(ReadOnlySpan<byte> channel, SegmentDisplayElement element)
    {
        ArgumentNullException.ThrowIfNull(element);

        // When the offset falls outside the channel, no digits are read.
        if (element.DigitOffset < 0 || element.DigitOffset >= channel.Length)
            return element.Placeholder ?? string.Empty;

        // At least one digit is read, even when Digits is zero or negative.
        var digits = Math.Max(1, element.Digits);
        var text = new System.Text.StringBuilder(digits * 2);

        for (var i = 0; i < digits; i++)
        {
            // Reversed order reads from the far end. With 4 digits, i = 0 reads DigitOffset + 3.
            var offset = element.DigitOffset + (element.ReverseDigits ? digits - 1 - i : i);

            // Digits that run past the channel's end decode the default pattern instead of
            // throwing.
            var pattern = offset < channel.Length ? SegmentOrder.FromCabinetOrder(channel[offset]) : default;

            text.Append(SegmentGlyphs.Decode(pattern));

            // DecimalDigit counts from 1 in output order, so 2 puts a point after the second
            // glyph. Only one point is added even when both conditions hold.
            if (SegmentGlyphs.HasDecimalPoint(pattern) || i + 1 == element.DecimalDigit)
                text.Append('.');
        }

        return text.ToString();
    }

    /// <summary>A channel laid out cell by cell, for a machine with no element to be read through.</summary>
    public static string Numbered(ReadOnlySpan<byte> channel)
    {
        var text = new System.Text.StringBuilder(channel.Length * 8);

        for (var i = 0; i < channel.Length; i++)
        {
            var pattern = SegmentOrder.FromCabinetOrder(channel[i]);

            // Three spaces separate cells, for example "0:[8]   1:[8.]".
            if (i > 0)
                text.Append("   ");

            text.Append(i).Append(":[").Append(SegmentGlyphs.Decode(pattern));

            if (SegmentGlyphs.HasDecimalPoint(pattern))
                text.Append('.');

            text.Append(']');
        }

        return text.ToString();
    }
}
