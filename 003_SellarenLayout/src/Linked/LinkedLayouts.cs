/*
 * Resolves the linked-layout provider for a board name from a fixed, case-sensitive table; the
 * bundle overload reads the name from its manifest and defers to the string lookup.
 */
using System;
using System.Collections.Frozen;
using Sellaren.Layout.Boards.Electrocoin;
using Sellaren.Layout.Boards.Pluto6.Linked;

namespace Sellaren.Layout.Linked;

public static class LinkedLayouts
{
    private static readonly FrozenDictionary<string, ILinkedLayouts> Boards =
        new System.Collections.Generic.Dictionary<string, ILinkedLayouts>(StringComparer.Ordinal)
        {
            ["electrocoin"] = new ElectrocoinLinkedLayouts(), ["pluto6"] = new Pluto6LinkedLayouts()
        }.ToFrozenDictionary(StringComparer.Ordinal);

    /// <summary>
    /// Lookup is ordinal, so "Pluto6" misses; null or unknown names return null.
    /// </summary>
    public static ILinkedLayouts? For(string board)
        => board is not null && Boards.TryGetValue(board, out var layouts) ? layouts : null;

    public static ILinkedLayouts? For(LayoutBundle bundle)
    {
        ArgumentNullException.ThrowIfNull(bundle);
        return For(bundle.Manifest.Board);
    }
}
