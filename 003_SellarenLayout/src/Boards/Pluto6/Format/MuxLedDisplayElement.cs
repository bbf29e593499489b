namespace Sellaren.Layout.Boards.Pluto6.Format
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Text.Json.Serialization;

    /// <summary>
    /// A multiplexed LED display element. Each digit declares a binding key per segment
    /// (see <see cref="MuxLedDigit"/>); <see cref="TryParseCell"/> decodes <c>cell:&lt;row&gt;:&lt;column&gt;</c> keys.
    /// </summary>
    public sealed record MuxLedDisplayElement : LayoutElement
    {
        /// <summary>The number of addressable segments per digit.</summary>
        public const int SegmentsPerDigit = 8;

        /// <summary>
        /// Gets the per-digit segment binding declarations. The position in this list is the digit index, so a
        /// five-element list declares five digits.
        /// </summary>
        public IReadOnlyList<MuxLedDigit> Digits { get; init; } = Array.Empty<MuxLedDigit>();

        /// <summary>
        /// Gets the colour of the opaque glass rectangle behind the unlit segments.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? GlassColour { get; init; }

        /// <summary>
        /// Gets the colour of the border drawn around the glass rectangle.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? BorderColour { get; init; }

        /// <summary>
        /// Gets the colour of the glow drawn behind each lit segment.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? GlowColour { get; init; }

        /// <summary>
        /// Gets the corner radius of the opaque glass rectangle.
        /// </summary>
        public double CornerRadius { get; init; } = 4;

        /// <summary>
        /// Parses a <c>cell:&lt;row&gt;:&lt;column&gt;</c> key.
        /// </summary>
        /// <param name="binding">The binding key.</param>
        /// <param name="row">The decoded row.</param>
        /// <param name="column">The decoded column.</param>
        /// <returns><see langword="true"/> when the key matches and both coordinates are non-negative integers.</returns>
        public static bool TryParseCell(string binding, out int row, out int column)
        {
            // Both out values must be assigned before the early return. When the method returns
            // false, row may still hold a parsed value, so callers should rely only on the return
            // value.
            row = 0;
            column = 0;

            // The prefix match ignores case, so "CELL:1:2" is accepted as well.
            if (binding == null || !binding.StartsWith("cell:", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            // Exactly three parts are required, so "cell:1:2:3" and "cell:1" are rejected.
            // NumberStyles.None accepts digits only, so a sign, whitespace, an empty part or a
            // value above int.MaxValue makes parsing fail.
            var parts = binding.Split(':');
            return parts.Length == 3
                && int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out row)
                && int.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out column);
        }
    }
}
