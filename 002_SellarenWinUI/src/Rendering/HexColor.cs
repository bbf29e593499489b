using Microsoft.UI;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace Sellaren.WinUI.Rendering;

/// <summary>
/// Colour parsing: #RRGGBB and #AARRGGBB; anything else is the caller's fallback.
/// </summary>
internal static class HexColor
{
    /// <summary>
    /// Bare #RRGGBB / #AARRGGBB. "transparent" is fully transparent; anything
    /// unparseable comes back as the fallback.
    /// </summary>
    public static Color Parse(string? hex, Color fallback)
    {
        if (string.IsNullOrWhiteSpace(hex)) return fallback;
        // Matched case-insensitively, before any '#' is stripped.
        if (hex.Trim().Equals("transparent", StringComparison.OrdinalIgnoreCase)) return Color.FromArgb(0, 0, 0, 0);
        var s = hex.Trim().AsSpan();
        // The '#' is optional, so "FF0000" parses too; three-digit forms fall back.
        if (s.Length > 0 && s[0] == '#') s = s[1..];
        // Six digits keep full opacity; "#80FF0000" gives half-transparent red.
        byte a = 0xFF;
        byte r, g, b;
        if (s.Length == 8)
        {
            // A single bad digit returns the fallback, never a partial colour.
            if (!Hex(s[0], s[1], out a) || !Hex(s[2], s[3], out r) || !Hex(s[4], s[5], out g) || !Hex(s[6], s[7], out b))
                return fallback;
        }
        else if (s.Length == 6)
        {
            if (!Hex(s[0], s[1], out r) || !Hex(s[2], s[3], out g) || !Hex(s[4], s[5], out b))
                return fallback;
        }
        else return fallback;
        return Color.FromArgb(a, r, g, b);
    }

    public static SolidColorBrush Brush(string? hex, Color fallback)
        => new(Parse(hex, fallback));

    /// <summary>The colour as #AARRGGBB, the form <see cref="Parse"/> reads back.</summary>
    public static string ToHex(Color colour) => $"#{colour.A:X2}{colour.R:X2}{colour.G:X2}{colour.B:X2}";

    private static bool Hex(char hi, char lo, out byte value)
    {
        value = 0;
        if (!Nibble(hi, out var high) || !Nibble(lo, out var low)) return false;
        // 'A' and 'F' give 0xAF, 175.
        value = (byte)((high << 4) | low);
        return true;
    }

    private static bool Nibble(char c, out int value)
    {
        if (c >= '0' && c <= '9') { value = c - '0'; return true; }
        if (c >= 'a' && c <= 'f') { value = c - 'a' + 10; return true; }
        if (c >= 'A' && c <= 'F') { value = c - 'A' + 10; return true; }
        value = 0;
        return false;
    }
}
