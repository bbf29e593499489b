namespace Sellaren.Core.Boards.Electrocoin;

/// <summary>
/// The seven-segment digits the games write, in the cabinet's segment order: segment a is bit 6
/// down to segment g in bit 0, so 0x7E is "0". A game shows its alarms with a "P".
/// </summary>
public static class ElectrocoinSegments
{
    /// <summary>The alarm glyph, "P".</summary>
    public const byte AlarmGlyph = 0x67;

    private static readonly byte[] Digits = [0x7E, 0x30, 0x6D, 0x79, 0x33, 0x5B, 0x5F, 0x70, 0x7F, 0x73];

    /// <summary>The character a digit's segments show: '0' to '9', ' ' for a dark digit, 'P' for the alarm glyph, '-' for g alone, '?' otherwise.</summary>
    public static char DecodeDigit(byte segments)
    {
        // The decimal point (bit 7) is not part of the character.
        var glyph = (byte)(segments & 0x7F);
        if (glyph == 0) return ' ';
        int digit = Array.IndexOf(Digits, glyph);
        if (digit >= 0) return (char)('0' + digit);
        return glyph switch
        {
            AlarmGlyph => 'P',
            0x01 => '-',
            _ => '?',
        };
    }

    /// <summary>Whether any digit of a display shows the alarm glyph.</summary>
    public static bool HasAlarmGlyph(ReadOnlySpan<byte> digits)
    {
        foreach (var d in digits)
            if ((d & 0x7F) == AlarmGlyph) return true;
        return false;
    }
}
