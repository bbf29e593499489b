namespace Sellaren.Cabinet;

/// <summary>
/// Mixes one overlap-blend group's dimmed colour lines into the single
/// straight colour one blend cell paints: the group's own table wins when
/// one of its lit mask combinations names a colour.
/// </summary>
public static partial class LampBlendMixer
{
    public readonly record struct Argb(byte A, byte R, byte G, byte B);

    /// <summary>One source's brightness and colour: several lines, or several
    /// cells of one line, may each light the same lamp.</summary>
    public readonly record struct Line(double Level, Argb Colour);

    public record struct Mixed(double Brightness, Argb Colour);

    /// <summary>
    /// Mixes <paramref name="lines"/>, then takes the colour the group's
    /// <paramref name="table"/> names for the lit mask, where it names one.
    /// </summary>
    public static Mixed Mix(ReadOnlySpan<Line> lines, ReadOnlySpan<Argb?> table)
    {
        // The mixed brightness is kept as is. The table can only replace the colour.
        Mixed mixed = Mix(lines);

        // A dark mix or an empty table keeps the mixed colour as it is.
        if (mixed.Brightness <= 0 || table.IsEmpty) return mixed;

        int mask = LitMask(lines);
        // A mask past the end of the table, or a null entry, keeps the mixed colour.
        Argb mixture = mask < table.Length && table[mask] is Argb named
            ? named
            : mixed.Colour;

        return mixed with { Colour = mixture };
    }

    /// <summary>
    /// Values above 255 clamp to 255, and fractions truncate, so 127.9 becomes 127.
    /// </summary>
    private static byte Channel(double value) => (byte)Math.Min(255, value);
}
