/*
 * Converts a tile rectangle to and from the invariant-culture text X,Y,WIDTHxHEIGHT carried by the
 * window flag, so Format output parses back through TryParse.
 */
using System.Globalization;

namespace Sellaren.Layout.Boards.Pluto6.Format.Modes;

public static class ArcadeWindowArgument
{
    /// <summary>The role-modifier flag Player receives its tile through.</summary>
    public const string Flag = "--window";

    public static string Format(TileRect rect)
        => $"{rect.X.ToString(CultureInfo.InvariantCulture)},{rect.Y.ToString(CultureInfo.InvariantCulture)},"
            + $"{rect.Width.ToString(CultureInfo.InvariantCulture)}x{rect.Height.ToString(CultureInfo.InvariantCulture)}";

    public static bool TryParse(string? value, out TileRect rect)
    {
        // rect is left as default whenever false is returned.
        rect = default;
        if (string.IsNullOrWhiteSpace(value))
            return false;

        // Splitting on commas first still lets a negative position such as -10,20,800x600 parse,
        // because NumberStyles.Integer accepts a leading sign.
        var parts = value.Split(',');
        if (parts.Length != 3)
            return false;

        // Either case of the size separator is accepted, though Format writes lowercase.
        var size = parts[2].Split('x', 'X');
        if (size.Length != 2)
            return false;

        if (!int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var x)
            || !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var y)
            || !int.TryParse(size[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var width)
            || !int.TryParse(size[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var height))
        {
            return false;
        }

        // Position may be zero or negative but size must be positive, so 0,0,0x600 is rejected.
        if (width <= 0 || height <= 0)
            return false;

        rect = new TileRect(x, y, width, height);
        return true;
    }
}
