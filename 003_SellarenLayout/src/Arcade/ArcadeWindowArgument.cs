using System.Globalization;

namespace Sellaren.Layout.Arcade;

/// <summary>The cell an arcade child window is given on its command line: "X,Y,WxH", such as "10,20,640x480".</summary>
public static class ArcadeWindowArgument
{
    /// <summary>
    /// The cell the argument names. Either case of the size separator and negative positions are
    /// accepted, a zero or negative size is not; on failure <paramref name="cell"/> stays default.
    /// </summary>
    public static bool TryParse(string? value, out ArcadeCell cell)
    {
        cell = default;
        var parts = value?.Split(',');
        if (parts is not { Length: 3 } || parts[2].Split('x', 'X') is not { Length: 2 } size)
        {
            return false;
        }

        if (!int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var x)
            || !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var y)
            || !int.TryParse(size[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var width)
            || !int.TryParse(size[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out var height)
            || width <= 0 || height <= 0)
        {
            return false;
        }

        cell = new ArcadeCell(x, y, width, height);
        return true;
    }
}
