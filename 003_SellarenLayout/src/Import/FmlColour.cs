using System.Globalization;

namespace Sellaren.Layout.Import;

/// <summary>
/// The colour conventions of an FML file.
/// </summary>
/// <remarks>
/// Colours are TColor-encoded: red in the low byte, then green, then blue,
/// the reverse of the order CSS writes them in.
/// </remarks>
public static class FmlColour
{
    /// <summary>The alpha byte of an opaque packed ARGB colour.</summary>
    public const uint AlphaMask = 0xFF000000;

    /// <summary>The face behind LED digits where the file gives none: black.</summary>
    public const uint Background0 = 0x000000;

    /// <summary>A lit LED segment where the file gives no colour: the red of <see cref="SegmentLedStyle.Red"/>.</summary>
    public const uint Lamp = 0xFF3B1E;

    /// <summary>An unlit LED segment where the file gives no colour, the dark of the same preset.</summary>
    public const uint LampOff = 0x3A1410;

    /// <summary>
    /// A Delphi TColor value as a manifest colour, or null for a value that
    /// is not a colour (a system colour is negative).
    /// </summary>
    public static string? FromTColor(long bgr)
    {
        // Negative values (system colours) and values wider than 24 bits are not colours.
        if (bgr < 0 || bgr > 0x00FFFFFF)
        {
            return null;
        }

        // For example, 0x0000FF is red and becomes "#FFFF0000"; alpha is always opaque.
        long r = bgr & 0xFF;
        long g = (bgr >> 8) & 0xFF;
        long b = (bgr >> 16) & 0xFF;
        return string.Create(
            CultureInfo.InvariantCulture,
            $"#FF{r:X2}{g:X2}{b:X2}");
    }

    /// <summary>
    /// A packed ARGB colour as a manifest colour.
    /// </summary>
    public static string FromColour32(uint argb)
        => string.Create(CultureInfo.InvariantCulture, $"#{argb:X8}");
}
