namespace Sellaren.Core.Boards.Pluto6.State;

/// <summary>
/// The glyphs a seven-segment digit shows. Segment a is bit 0 through segment g at bit 6; bit 7,
/// the decimal point, is not part of the glyph.
/// </summary>
public static class SevenSegmentFont
{
    private static readonly Dictionary<byte, char> Glyphs = new()
    {
        [0x00] = ' ', [0x3F] = '0', [0x06] = '1', [0x5B] = '2', [0x4F] = '3', [0x66] = '4',
        [0x6D] = '5', [0x7D] = '6', [0x07] = '7', [0x7F] = '8', [0x6F] = '9', [0x77] = 'A',
        [0x7C] = 'b', [0x39] = 'C', [0x5E] = 'd', [0x79] = 'E', [0x71] = 'F', [0x76] = 'H',
        [0x38] = 'L', [0x73] = 'P', [0x3E] = 'U', [0x50] = 'r', [0x54] = 'n', [0x5C] = 'o',
        [0x40] = '-', [0x08] = '_',
    };

    /// <summary>The glyph <paramref name="segments"/> draws, or <c>?</c> for a pattern that is no glyph.</summary>
    public static char Decode(byte segments)
        => Glyphs.TryGetValue((byte)(segments & 0x7F), out var glyph) ? glyph : '?';
}
