namespace Sellaren.Layout.Boards.Pluto6.Format
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// The per-segment binding declarations for a single digit of a <see cref="MuxLedDisplayElement"/>.
    ///
    /// The segment index is the position in <see cref="Segments"/>. Empty strings indicate segments that don't
    /// drive anything.
    /// </summary>
    public sealed record MuxLedDigit
    {
        /// <summary>
        /// Gets the binding key declared for each segment in this digit. Empty strings are legal and indicate a
        /// segment with no binding.
        /// </summary>
        public IReadOnlyList<string> Segments { get; init; } = Array.Empty<string>();

        /// <summary>
        /// Looks up the segment binding at the given 0-based position, or <see langword="null"/> if the segment is
        /// empty or out of range.
        /// </summary>
        /// <param name="segment">0-based segment index.</param>
        /// <returns>The binding key, or <see langword="null"/>.</returns>
        public string? Segment(int segment)
        {
            // An out-of-range or negative index returns null instead of throwing, so callers can
            // probe any segment position.
            if (segment < 0 || segment >= this.Segments.Count)
            {
                return null;
            }

            var name = this.Segments[segment];
            // Both null and empty entries map to null, so callers test for a single "unbound"
            // value.
            return string.IsNullOrEmpty(name) ? null : name;
        }
    }
}
