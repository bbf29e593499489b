namespace Sellaren.Layout.Editing;

using System.Collections.Immutable;
using System.Linq;

/// <summary>
/// Reading and writing the individual segments of a seven-segment digit.
/// </summary>
/// <remarks>
/// A digit has eight cells: the seven segments of the figure and then the point, so a cell by its index is a
/// segment by its name.
/// </remarks>
public static class LampSegmentDigits
{
    /// <summary>What each segment is called, by its index.</summary>
    public static System.Collections.Generic.IReadOnlyList<string> SegmentNames { get; } = new[]
    {
        "Segment a", "Segment b", "Segment c", "Segment d", "Segment e", "Segment f", "Segment g", "Point",
    }.ToImmutableArray();

    /// <summary>The binding on one segment, or <c>null</c> when it is unbound or <paramref name="segment"/> is out of range.</summary>
    public static LampBinding Segment(LampSegmentDigit digit, int segment)
    {
        System.ArgumentNullException.ThrowIfNull(digit);
        // A digit may hold fewer than eight segments, and reading past its end gives null.
        if (segment < 0 || segment >= digit.Segments.Count)
        {
            return null;
        }

        return digit.Segments[segment];
    }

    /// <summary>
    /// The digits with one segment bound to <paramref name="binding"/>, or unbound when that is empty.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<LampSegmentDigit> WithSegment(
        System.Collections.Generic.IReadOnlyList<LampSegmentDigit> digits,
        int digit,
        int segment,
        LampBinding binding)
    {
        System.ArgumentNullException.ThrowIfNull(digits);
        // The segment index is checked against the eight cells, not the digit's current count, so
        // a short digit can still gain a segment.
        if (digit < 0 || digit >= digits.Count || segment < 0 || segment >= 8)
        {
            return digits;
        }

        // A binding with an empty name is stored as null, so it unbinds the segment just as null
        // does.
        LampBinding bound = binding is { Name.Length: 0 } ? null : binding;
        // The segments are rebuilt as exactly eight. A short list is padded with null, and
        // anything past the eighth is dropped.
        LampBinding[] segments = new LampBinding[8];
        for (var index = 0; index < segments.Length; index++)
        {
            segments[index] = Segment(digits[digit], index);
        }

        segments[segment] = bound;
        // Only the one digit is replaced, in a copy of the list.
        LampSegmentDigit[] changed = [.. digits];
        changed[digit] = digits[digit] with { Segments = segments };
        return changed;
    }
}
