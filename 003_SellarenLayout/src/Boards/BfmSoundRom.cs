namespace Sellaren.Layout.Boards;

/// <summary>The title inside a BFM sound ROM, from its own bytes.</summary>
/// <remarks>
/// The banner begins at byte 4 with <c>PR</c>, four digits and a space, and runs for as long as
/// the bytes are printable ASCII, up to the longest title accepted.
/// </remarks>
public static class BfmSoundRom
{
    /// <summary>The banner's first byte.</summary>
    private const int TitleStart = 4;

    /// <summary>
    /// The banner's longest extent read, so that a ROM running straight on into other text is cut off.
    /// </summary>
    private const int LongestTitle = 64;

    /// <summary>The banner of a BFM sound ROM, or null when the bytes are not one.</summary>
    public static string? Title(ReadOnlySpan<byte> image)
    {
        // At least 12 bytes ensures indices 4 to 10 exist and one byte follows the space. An
        // example is "....PR1234 X".
        if (
            image.Length < 12
            || image[TitleStart] != (byte)'P'
            || image[5] != (byte)'R'
            || image[10] != (byte)' '
        )
        {
            return null;
        }

        // P, R, four digits and a space.
        for (var digit = 6; digit < TitleStart + 6; digit++)
        {
            // This checks bytes 6 to 9, the four digits between "PR" and the space.
            if (image[digit] is < (byte)'0' or > (byte)'9')
            {
                return null;
            }
        }

        // The banner ends where the printable run does.
        var end = TitleStart;
        // At most 64 bytes are read, from byte 4 up to byte 67.
        var limit = Math.Min(image.Length, TitleStart + LongestTitle);
        // Printable means space (0x20) through '~' (0x7E). The run stops at the first control byte
        // or byte 0x80 and above.
        while (end < limit && image[end] is >= (byte)' ' and < 0x7F)
        {
            end++;
        }

        // The title always starts with "PR" and four digits, since those bytes passed the checks
        // above. It is never empty after Trim.
        return System.Text.Encoding.ASCII.GetString(image.Slice(TitleStart, end - TitleStart)).Trim();
    }
}
