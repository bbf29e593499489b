using System;
using System.Globalization;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace Sellaren.Cabinet.Render;

/// <summary>
/// Parses the colours the layout manifest carries.
/// </summary>
/// <remarks>
/// <para>
/// Cabinet colour strings are written as <c>RRGGBB</c> or <c>AARRGGBB</c>, optionally
/// with a <c>#</c>, and unparseable text falls back to a caller-supplied colour. Keeping
/// that contract here means a bad colour string degrades a logo rather than throwing.
/// </para>
/// </remarks>
internal static class RenderColour
{
    /// <summary>
    /// Parses a colour string, returning <paramref name="fallback"/> when it cannot be read.
    /// </summary>
    /// <param name="hex">The colour text.</param>
    /// <param name="fallback">The colour used when the text is missing or malformed.</param>
    /// <returns>The parsed colour.</returns>
    public static Rgba32 Parse(string? hex, Rgba32 fallback)
    {
        return !TryParse(hex, out Rgba32 colour) ? fallback : colour;
    }

    /// <summary>
    /// Tries to parse a colour string.
    /// </summary>
    /// <param name="hex">The colour text.</param>
    /// <param name="colour">The parsed colour.</param>
    /// <returns><see langword="true"/> when the text parsed; otherwise <see langword="false"/>.</returns>
    public static bool TryParse(string? hex, out Rgba32 colour)
    {
        // The out value is transparent black on every failure path.
        colour = default;
        if (string.IsNullOrWhiteSpace(hex))
            return false;

        ReadOnlySpan<char> value = hex.AsSpan().Trim();

        // "transparent" is how the manifest fades a widget to nothing.
        if (value.Equals("transparent", StringComparison.OrdinalIgnoreCase))
        {
            // "transparent" is all four channels at zero.
            colour = default;
            return true;
        }

        // A lone "#" leaves an empty span, which the hex parse rejects.
        if (value.Length > 0 && value[0] == '#')
            value = value[1..];

        // The hex parse runs before the length check. More than 8 digits overflows a uint and
        // fails here; 7 digits parses but is rejected below.
        if (!uint.TryParse(value, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out uint packed))
            return false;

        switch (value.Length)
        {
            case 6:
                // Example: "FF8000" gives R 255, G 128, B 0 with full alpha.
                colour = new Rgba32((byte)(packed >> 16), (byte)(packed >> 8), (byte)packed, 0xFF);
                return true;

            case 8:
                // The leading byte is alpha. "80FF0000" is red at alpha 128.
                colour = new Rgba32(
                    (byte)(packed >> 16), (byte)(packed >> 8), (byte)packed, (byte)(packed >> 24));
                return true;

            default:
                return false;
        }
    }

    /// <summary>
    /// Converts a parsed colour to ImageSharp's <see cref="Color"/>.
    /// </summary>
    /// <param name="colour">The colour.</param>
    /// <returns>The ImageSharp colour.</returns>
    public static Color ToColor(Rgba32 colour) => Color.FromPixel(colour);

    /// <summary>
    /// Scales a colour's alpha by an opacity.
    /// </summary>
    /// <param name="colour">The colour.</param>
    /// <param name="opacity">The opacity, 0 to 1.</param>
    /// <returns>The faded colour.</returns>
    public static Rgba32 Fade(Rgba32 colour, double opacity)
    {
        // Example: alpha 200 at opacity 0.5 becomes 100. Opacity above 1 saturates at 255, and a
        // negative opacity gives 0.
        byte alpha = (byte)Math.Clamp(Math.Round(colour.A * opacity), 0, 255);
        return new Rgba32(colour.R, colour.G, colour.B, alpha);
    }
}
