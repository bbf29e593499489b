namespace Sellaren.Layout.Boards.Pluto6.Format
{
    using System;
    using System.Collections.Generic;
    using System.Text;
    using System.Text.Json.Serialization;

    /// <summary>
    /// A seven-segment LED display element. The host supplies a list of characters; the element slices the
    /// characters it needs using <see cref="DigitOffset"/> and <see cref="DigitCount"/>.
    /// </summary>
    public sealed record LedDisplayElement : LayoutElement
    {
        /// <summary>
        /// Gets the number of character cells the element displays. Defaults to four.
        /// </summary>
        public int Digits { get; init; } = 4;

        /// <summary>
        /// Gets the offset into the supplied digit list at which this element's characters start.
        ///
        /// Default of 0 and a <see langword="null"/> <see cref="DigitCount"/> means "take the whole supplied list".
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public int DigitOffset { get; init; }

        /// <summary>
        /// Gets the number of characters to read after <see cref="DigitOffset"/>. Leave <see langword="null"/> to take
        /// the rest of the supplied list.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public int? DigitCount { get; init; }

        /// <summary>
        /// Gets the placeholder used before a real number has been bound.
        /// </summary>
        public string Placeholder { get; init; } = "----";

        /// <summary>
        /// Gets the glyph font size.
        /// </summary>
        public double FontSize { get; init; } = 34;

        /// <summary>
        /// Gets the typeface family name.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? FontFamily { get; init; }

        /// <summary>
        /// Gets the spacing between adjacent glyphs.
        /// </summary>
        public int CharacterSpacing { get; init; } = 120;

        /// <summary>
        /// Gets the colour of the opaque glass rectangle behind the glyphs.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? GlassColour { get; init; }

        /// <summary>
        /// Gets the colour of the border drawn around the glass rectangle.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? BorderColour { get; init; }

        /// <summary>
        /// Gets the colour of the glow drawn behind lit segments.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? GlowColour { get; init; }

        /// <summary>
        /// Gets the corner radius of the opaque glass rectangle.
        /// </summary>
        public double CornerRadius { get; init; } = 4;

        /// <summary>
        /// Returns the characters of <paramref name="digits"/> that this element renders, applying
        /// <see cref="DigitOffset"/> and <see cref="DigitCount"/>. Both are clamped to the supplied list, so
        /// characters outside it are omitted.
        /// </summary>
        /// <param name="digits">The full digit list supplied by the host.</param>
        /// <returns>The slice this element will render.</returns>
        public string Slice(IReadOnlyList<string> digits)
        {
            ArgumentNullException.ThrowIfNull(digits);

            // A negative offset reads from the first character. An offset at or past the end of
            // the list gives an empty slice rather than throwing.
            var start = Math.Clamp(this.DigitOffset, 0, digits.Count);
            // Count is clamped so that start + count never passes the end of the list. For
            // example, with six digits, DigitOffset 4 and DigitCount 5, the slice is characters 4
            // and 5. A negative DigitCount yields an empty string.
            var count = Math.Clamp(this.DigitCount ?? (digits.Count - start), 0, digits.Count - start);
            // This shortcut covers the default settings and any settings that clamp to the full
            // list. An empty list also lands here and returns an empty string.
            if (start == 0 && count == digits.Count)
            {
                return string.Concat(digits);
            }

            var sb = new StringBuilder();
            // The loop needs no bounds check because the clamping above keeps every index inside
            // the list.
            for (var index = start; index < start + count; index++)
            {
                sb.Append(digits[index]);
            }

            return sb.ToString();
        }
    }
}
