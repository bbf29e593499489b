namespace Sellaren.Core.Devices.SegmentDisplays;

/// <summary>
/// What a frame-order seven-segment code (segment a in bit 0 up to g in bit
/// 6, the decimal point in bit 7) shows, as a character.
/// </summary>
public static class SegmentGlyphs
{
    private const byte Point = 0x80;

    private static readonly Dictionary<byte, char> Glyphs = new()
    {
        [0x00] = ' ',
        [0x3F] = '0', [0x06] = '1', [0x5B] = '2', [0x4F] = '3', [0x66] = '4',
        [0x6D] = '5', [0x7D] = '6', [0x07] = '7', [0x7F] = '8', [0x6F] = '9',
        [0x7C] = 'b', [0x27] = '7', [0x67] = '9',
        [0x77] = 'A', [0x39] = 'C', [0x5E] = 'd', [0x79] = 'E', [0x71] = 'F', [0x3D] = 'G',
        [0x76] = 'H', [0x1E] = 'J', [0x38] = 'L', [0x54] = 'n', [0x5C] = 'o', [0x73] = 'P',
        [0x50] = 'r', [0x78] = 't', [0x3E] = 'U', [0x1C] = 'u', [0x6E] = 'Y',
        [0x40] = '-', [0x08] = '_', [0x48] = '=', [0x01] = '~', [0x63] = '°',
    };

    /// <summary>The character a code shows, ignoring its decimal point; '?' for a pattern that is no character.</summary>
    public static char Decode(byte code) => Glyphs.TryGetValue((byte)(code & ~Point), out var glyph) ? glyph : '?';

    /// <summary>Whether a code lights its decimal point.</summary>
    public static bool HasDecimalPoint(byte code) => (code & Point) != 0;
}
