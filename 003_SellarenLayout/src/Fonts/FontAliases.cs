using System;
using System.Collections.Generic;

namespace Sellaren.Layout.Fonts;

/// <summary>
/// Legacy Windows dialog font names and the families they stand for.
/// </summary>
public static class FontAliases
{
    /// <summary>The spellings this engine remaps, keyed by the name a layout uses.</summary>
    private static readonly Dictionary<string, string> Aliases = new(StringComparer.OrdinalIgnoreCase)
    {
        ["MS Sans Serif"] = "Microsoft Sans Serif",
        ["MS Shell Dlg"] = "Microsoft Sans Serif",
        ["MS Shell Dlg 2"] = "Tahoma",
    };

    /// <summary>The family an aliased name stands for; any other name is returned unchanged.</summary>
    public static string Resolve(string? family) =>
        family is not null && Aliases.TryGetValue(family.Trim(), out var resolved) ? resolved : family!;
}
