using System;

namespace Sellaren.Layout.Editing
{
    /// <summary>
    /// Building the element an extraction trace produces, and naming what a
    /// view may offer it as.
    /// </summary>
    public static class ExtractedElement
    {
        /// <summary>
        /// The smallest size, in element units, an extraction may have.
        /// </summary>
        public const double MinimumSize = 4.0;

        /// <summary>
        /// Whether an extraction of this kind takes a lit cut — lamps and
        /// buttons do, plain artwork does not.
        /// </summary>
        public static bool TakesLitCut(ExtractedKind kind) =>
            kind is ExtractedKind.Lamp or ExtractedKind.Button;

        /// <summary>
        /// What an extracted element of this kind is <i>called</i>.
        /// </summary>
        public static string Name(ExtractedKind kind) => kind switch
        {
            ExtractedKind.Lamp => "lamp",
            ExtractedKind.Button => "button",
            _ => "artwork"
        };

        /// <summary>
        /// What an extracted element of this kind still wants doing after
        /// it is placed. Plain artwork wants nothing.
        /// </summary>
        public static string NextStep(ExtractedKind kind) => kind switch
        {
            ExtractedKind.Lamp => "Assign its lamp bit and tune the glow.",
            ExtractedKind.Button => "Pick what it does from its properties.",
            _ => "It is plain artwork: nothing to wire."
        };

        /// <summary>
        /// The element an extraction produces: geometry from
        /// <paramref name="box"/>, the dark and lit images as written, and
        /// the photo anchor.
        /// </summary>
        public static LayoutElement Create(
            ExtractedKind kind, string darkPath, string litPath, ElementBounds box,
            PhotoAnchor anchor, int board = 0)
        {
            // Only the dark image is required; litPath may be null. In that case a lamp shows the
            // dark image when lit, a button keeps a null OnImage, and artwork never reads litPath
            // at all.
            ArgumentException.ThrowIfNullOrEmpty(darkPath);
            ArgumentNullException.ThrowIfNull(anchor);
            // Lamp bloom is half the box's shorter side, held to 6..32: 40x20 gives 10, 100x80
            // gives 32, 8x8 gives 6.
            LayoutElement element = kind switch
            {
                ExtractedKind.Lamp => new LampElement
                {
                    Name = "Extracted lamp",
                    OffImage = darkPath,
                    OnImage = litPath ?? darkPath,
                    BloomRadius = Math.Clamp(Math.Min(box.Width, box.Height) / 2.0, 6.0, 32.0)
                },
                ExtractedKind.Button => new ButtonElement
                {
                    Name = "Extracted button",
                    OffImage = darkPath,
                    OnImage = litPath
                },
                _ => new StaticImageElement
                {
                    Name = "Extracted artwork",
                    Image = darkPath
                }
            };
            // Geometry goes on after the kind-specific fields, and id, anchor and board are laid
            // on last. Board is therefore always written, as 0 unless the caller passes another.
            return box.ApplyTo(element) with { Id = ElementId.New(), PhotoAnchor = anchor, BoardIndex = board };
        }
    }
}
