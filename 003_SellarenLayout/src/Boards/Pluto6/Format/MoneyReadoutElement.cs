namespace Sellaren.Layout.Boards.Pluto6.Format
{
    using System.Text.Json.Serialization;

    /// <summary>
    /// A text readout that shows a money or counter value on the cabinet layout.
    /// </summary>
    public sealed record MoneyReadoutElement : LayoutElement
    {
        /// <summary>
        /// Gets the value source the readout displays.
        /// </summary>
        public MoneyReadoutSource Source { get; init; }

        /// <summary>
        /// Gets the font size.
        /// </summary>
        public double FontSize { get; init; } = 24;

        /// <summary>
        /// Gets the typeface family.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? FontFamily { get; init; }

        /// <summary>
        /// Gets the text colour.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? Colour { get; init; }

        /// <summary>
        /// Gets the horizontal alignment.
        /// </summary>
        public TextAlign Align { get; init; } = TextAlign.Centre;

        /// <summary>
        /// Gets the optional opaque background colour behind the text.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? BackgroundColour { get; init; }

        /// <summary>
        /// Gets the optional border colour around the readout.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string? BorderColour { get; init; }

        /// <summary>
        /// Gets the border line thickness.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public double BorderThickness { get; init; }

        /// <summary>
        /// Gets the background corner-rounding radius.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public double CornerRadius { get; init; }
    }
}
