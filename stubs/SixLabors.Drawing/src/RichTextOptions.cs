// Replaces SixLabors.ImageSharp.Drawing (not served): the text options DrawText takes. Laid out
// by SixLabors.Fonts exactly as TextMeasurer measures them.
using SixLabors.Fonts;

namespace SixLabors.ImageSharp.Drawing.Processing;

/// <summary>How a run of text is placed: its font, origin, alignment and wrapping.</summary>
public class RichTextOptions : TextOptions
{
    /// <summary>Options for text in <paramref name="font"/>.</summary>
    public RichTextOptions(Font font)
        : base(font)
    {
    }
}
