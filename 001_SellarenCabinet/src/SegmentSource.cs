using Sellaren.Core.Boards;

namespace Sellaren.Cabinet;

/// <summary>
/// Where one segment display's characters come from.
///
/// <para>By default the display's digits are the contiguous LED-bit range
/// <c>[Offset, Offset+Count)</c>, in reel order, put into cabinet order
/// through <c>SegmentOrder.ToCabinetOrder</c>.</para>
///
/// <para>When <see cref="LedsInCabinetOrder"/> is set, the bits
/// <c>[Offset, Offset+Count)</c> already hold the display's characters in
/// cabinet order and are copied as they stand.</para>
///
/// <para>When <see cref="AlphaFont"/> is set, the display shows the
/// snapshot's alpha text through that font instead of the LED bits.</para>
/// </summary>
/// <param name="Offset">First bit in the cabinet snapshot.</param>
/// <param name="Count">How many digit positions.</param>
/// <param name="AlphaFont">
/// A lamp font instead of the digits, for displays that carry text rather
/// than the reels' characters.
/// </param>
/// <param name="LedsInCabinetOrder">
/// The bits hold the display's characters in cabinet order.
/// </param>
/// <param name="Negate">The board drives the bits active-low, so each character read is inverted.</param>
public sealed record SegmentSource(
    int Offset,
    int Count,
    Func<string, byte[]>? AlphaFont = null,
    bool LedsInCabinetOrder = false,
    bool Negate = false)
{
    /// <summary>
    /// The font is checked first, so a source with both AlphaFont and LedsInCabinetOrder set reads
    /// the text and ignores the bits.
    /// </summary>
    public byte[] Read(CabinetSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        if (AlphaFont is not null)
        {
            // Null alpha text reaches the font as an empty string.
            return AlphaFont(snapshot.AlphaText ?? string.Empty);
        }

        if (LedsInCabinetOrder)
        {
            var characters = new byte[Count];
            // Positions past the end of the snapshot stay zero, so the result is always Count
            // long. Offset 10 and Count 4 over 12 LEDs give two copied bytes and two zeros.
            for (var index = 0; index < Count && Offset + index < snapshot.Leds.Length; index++)
            {
                characters[index] = snapshot.Leds[Offset + index];
            }

            return Negated(characters);
        }

        return Negated(Core.Devices.SegmentDisplays.SegmentOrder.ToCabinetOrder(snapshot.Leds, Offset, Count));
    }

    private byte[] Negated(byte[] characters)
    {
        if (Negate)
        {
            for (var index = 0; index < characters.Length; index++) characters[index] = (byte)~characters[index];
        }

        return characters;
    }
}
