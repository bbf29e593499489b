/*
 * Reads an FML record's specific properties into a dot alpha display element, clamping each number
 * to a fixed range and forcing every colour the record supplies to full opacity.
 */
namespace Sellaren.Layout.Import;

/// <summary>The FML dot alpha display: its dot sizes, brightness, gaps and colours.</summary>
public static class FmlDotAlpha
{
    /// <summary>
    /// Each value is clamped after it is read, so a stored dot width of 40 becomes 32 and a
    /// negative brightness becomes 0.
    /// </summary>
    public static DotAlphaDisplayElement Element(FmlRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        return new DotAlphaDisplayElement
        {
            Name = "Dot alpha display",
            DotWidth = (int)Math.Clamp(record.SpecificInt(1, 2), 1, 32),
            DotHeight = (int)Math.Clamp(record.SpecificInt(2, 2), 1, 32),
            Brightness = (int)Math.Clamp(record.SpecificInt(3, 31), 0, 31),
            CharacterGap = (int)Math.Clamp(record.SpecificInt(4, 2), 0, 64),
            DotGap = (int)Math.Clamp(record.SpecificInt(8, 1), 0, 32),
            LitColour = record.SpecificColour(5) is { } lit ? Opaque(lit) : null,
            UnlitColour = record.SpecificColour(6) is { } unlit ? Opaque(unlit) : null,
            GlassColour = record.SpecificColour(7) is { } glass ? Opaque(glass) : null,
        };
    }

    /// <summary>
    /// Setting the top byte to 0xFF turns 0x00123456 into 0xFF123456 before conversion.
    /// </summary>
    private static string Opaque(uint argb) => FmlColour.FromColour32(argb | 0xFF000000u);
}
