/*
 * Checks a font family name against a fixed set of families installed on Windows. The check
 * ignores case and surrounding spaces, and a null family is never a match. For example, " arial "
 * matches "Arial". A family that is not in the set returns false, even when it is installed on the
 * machine.
 */
namespace Sellaren.Layout.Fonts;

/// <summary>The font families every Windows PC has, which a layout never needs to carry.</summary>
public static class StockWindowsFonts
{
    /// <summary>
    /// OrdinalIgnoreCase makes "segoe ui" match "Segoe UI". Each family appears once as a full
    /// family name, so "Segoe" on its own does not match.
    /// </summary>
    private static readonly HashSet<string> Families = new(StringComparer.OrdinalIgnoreCase)
    {
        "Arial", "Arial Black", "Bahnschrift", "Calibri", "Cambria", "Cambria Math", "Candara", "Cascadia Code",
        "Cascadia Mono", "Comic Sans MS", "Consolas", "Constantia", "Corbel", "Courier New", "Ebrima",
        "Franklin Gothic Medium", "Gabriola", "Gadugi", "Georgia", "Impact", "Ink Free", "Javanese Text",
        "Leelawadee UI", "Lucida Console", "Lucida Sans Unicode", "Malgun Gothic", "Marlett", "Microsoft Himalaya",
        "Microsoft JhengHei", "Microsoft New Tai Lue", "Microsoft PhagsPa", "Microsoft Sans Serif", "Microsoft Tai Le",
        "Microsoft YaHei", "Microsoft Yi Baiti", "MingLiU-ExtB", "Mongolian Baiti", "MS Gothic", "MV Boli",
        "Myanmar Text", "Nirmala UI", "Palatino Linotype", "Segoe MDL2 Assets", "Segoe Fluent Icons", "Segoe Print",
        "Segoe Script", "Segoe UI", "Segoe UI Emoji", "Segoe UI Historic", "Segoe UI Symbol", "Segoe UI Variable",
        "SimSun", "Sitka", "Sylfaen", "Symbol", "Tahoma", "Times New Roman", "Trebuchet MS", "Verdana", "Webdings",
        "Wingdings", "Yu Gothic",
    };

    /// <summary>Whether the family ships with Windows.</summary>
    public static bool Contains(string? family) => family is not null && Families.Contains(family.Trim());
}
