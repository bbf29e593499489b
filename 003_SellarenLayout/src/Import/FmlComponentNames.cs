/*
 * Turns a component type code into a label for the import report: codes in the fixed table read as
 * their name followed by the code, for example "band reel (type 8)", and any other code, including
 * negative ones, reads as "type 2" or the like, formatted with the invariant culture.
 */
using System.Globalization;

namespace Sellaren.Layout.Import;

/// <summary>
/// The component types' native names, for the import report.
/// </summary>
public static class FmlComponentNames
{
    /// <summary>
    /// Several codes share one name, such as "video screen" for 15, 31, 33, 40 and 47, so only the
    /// code that Describe appends tells them apart. Codes missing from the table, such as 2, 23, 24
    /// and 32, get the bare form.
    /// </summary>
    private static readonly Dictionary<int, string> Names = new()
    {
        [1] = "background",
        [3] = "reel",
        [4] = "lamp",
        [5] = "button",
        [6] = "disc reel",
        [7] = "alpha display",
        [8] = "band reel",
        [9] = "frame",
        [10] = "label",
        [11] = "picture",
        [12] = "segment alpha display",
        [13] = "dot-matrix display",
        [14] = "seven-segment digit",
        [15] = "video screen",
        [16] = "dot matrix",
        [17] = "LCD matrix",
        [18] = "plain lamp",
        [19] = "dot alpha display",
        [20] = "switch",
        [21] = "LED dot matrix",
        [22] = "dot alpha display",
        [25] = "alpha display",
        [26] = "matrix alpha display",
        [27] = "picture",
        [28] = "seven-segment block",
        [29] = "block",
        [30] = "shape",
        [31] = "video screen",
        [33] = "video screen",
        [34] = "dot matrix",
        [35] = "plasma display",
        [36] = "colour LED",
        [38] = "RGB LED",
        [40] = "video screen",
        [41] = "prism lamp",
        [44] = "display",
        [45] = "flip reel",
        [46] = "dot matrix",
        [47] = "video screen",
    };

    /// <summary>The type's native name, where it has one.</summary>
    public static string Describe(int type)
        => Names.TryGetValue(type, out string? name)
            ? string.Create(CultureInfo.InvariantCulture, $"{name} (type {type})")
            : string.Create(CultureInfo.InvariantCulture, $"type {type}");
}
