namespace Sellaren.Cabinet;

public static partial class LampBlendMixer
{
    /// <summary>
    /// Mixes the lines as light adds: each colour counts by its line's level. The group is as
    /// bright as its brightest line, and its colour is the straight colour at that brightness, so
    /// a red line alone at half level still mixes to full red at brightness 0.5, and red and green
    /// both fully lit mix to yellow.
    /// </summary>
    public static Mixed Mix(ReadOnlySpan<Line> lines)
    {
        double brightness = 0, a = 0, r = 0, g = 0, b = 0;
        foreach (var line in lines)
        {
            var level = Math.Clamp(line.Level, 0, 1);
            brightness = Math.Max(brightness, level);
            a += line.Colour.A * level;
            r += line.Colour.R * level;
            g += line.Colour.G * level;
            b += line.Colour.B * level;
        }

        // Nothing lit mixes to transparent black.
        if (brightness <= 0) return new Mixed(0, default);
        return new Mixed(brightness, new Argb(Channel(a / brightness), Channel(r / brightness), Channel(g / brightness), Channel(b / brightness)));
    }

    /// <summary>Which lines are lit: bit n for line n, as a group's colour table is indexed.</summary>
    private static int LitMask(ReadOnlySpan<Line> lines)
    {
        var mask = 0;
        // Only the first 31 lines fit the mask; a table holds far fewer combinations.
        for (var i = 0; i < lines.Length && i < 31; i++)
        {
            if (lines[i].Level > 0) mask |= 1 << i;
        }
        return mask;
    }
}
