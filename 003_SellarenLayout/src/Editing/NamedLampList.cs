namespace Sellaren.Layout.Editing;

/// <summary>
/// The named-lamp teaching list (G1.9.8): looked up by name rather than by address, narrowed
/// to what is lit enough to see, a double click that hands a lamp to the strip the artist is on.
/// No window knows any of this — it is here so the rule holds everywhere at once (G6.14).
/// </summary>
public static class NamedLampList
{
    /// <summary>
    /// The level a lamp must reach to count as lit (G1.9.8.5). 0.5 is halfway, where notabox
    /// itself draws "lit" (G1.x, LampState).
    /// </summary>
    public const double LitThreshold = 0.5;

    /// <summary>
    /// What the teaching list shows: named, optionally only what is on, optionally narrowed
    /// by what the person typed (G1.9.8.3), ordered by the given comparer or by name.
    /// A query that is null or empty filters nothing.
    ///
    /// <paramref name="handles"/> is how a query reaches a display name or an address. When
    /// it is absent — or answers nothing — only the name is searched (G1.9.8.6).
    /// </summary>
    public static IReadOnlyList<KeyValuePair<string, double>> Select(
        IReadOnlyDictionary<string, double> lamps,
        string? query,
        bool litOnly,
        IComparer<string>? order = null,
        Func<string, LampHandles?>? handles = null)
    {
        ArgumentNullException.ThrowIfNull(lamps);

        // The query is tested before the lit filter, and the rows are sorted last. With no
        // comparer, keys order ordinally without regard to case. litOnly keeps a level of exactly
        // 0.5.
        return lamps
            .Where(lamp => Matches(query, lamp.Key, handles))
            .Where(lamp => !litOnly || IsLit(lamp.Value))
            .OrderBy(lamp => lamp.Key, order ?? StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// The given rows narrowed by what was typed (G1.9.8.4), in the order they came in.
    /// <paramref name="handles"/> is optional, as in <see cref="Select"/>.
    /// </summary>
    public static IReadOnlyList<KeyValuePair<string, double>> Filter(
        IEnumerable<KeyValuePair<string, double>> rows,
        string? query,
        Func<string, LampHandles?>? handles = null)
    {
        ArgumentNullException.ThrowIfNull(rows);

        // No sorting and no lit filter here.
        return rows
            .Where(row => Matches(query, row.Key, handles))
            .ToList();
    }

    /// <summary>
    /// Whether a reference is what the artist typed (G1.9.8.6): the reference itself, the
    /// display name where there is one, and the address — also in its compact spelling, so
    /// "c46" finds "column 46, row 18, output line 6". An empty query matches everything.
    /// </summary>
    public static bool Matches(string? query, string reference, Func<string, LampHandles?>? handles = null)
    {
        ArgumentNullException.ThrowIfNull(reference);

        // Surrounding spaces are dropped, so a query of only spaces matches everything.
        var needle = query?.Trim() ?? string.Empty;
        // The reference is tried first, so handles is only called for rows whose own name does not
        // match.
        if (needle.Length == 0 || reference.Contains(needle, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // With no handles, or with handles returning null for this reference, the name is the only
        // thing searched.
        if (handles?.Invoke(reference) is not { } lamp)
        {
            return false;
        }

        if (lamp.DisplayName is { } shown && shown.Contains(needle, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        var address = lamp.Address;
        // With no address there is nothing further to search, so the lamp does not match.
        if (address is null or { Length: 0 })
        {
            return false;
        }

        if (address.Contains(needle, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Both sides reduced to the compact spelling: the words shortened to their letters and
        // everything but letters and digits dropped.
        var compact = CompactAddress(needle);
        return compact.Length >= 2 && CompactAddress(address).Contains(compact, StringComparison.Ordinal);
    }

    // "output line" is shortened before "row", whose letters it does not hold but would be
    // read wrongly if the words were taken apart first.
    private static string CompactAddress(string text)
        => new([.. text.ToLowerInvariant()
            .Replace("output line", "o", StringComparison.Ordinal)
            .Replace("column", "c", StringComparison.Ordinal)
            .Replace("row", "r", StringComparison.Ordinal)
            .Replace("bank", "b", StringComparison.Ordinal)
            .Where(char.IsLetterOrDigit)]);

    /// <summary>Lit means at or above <see cref="LitThreshold"/> (G1.9.7).</summary>
    public static bool IsLit(double level) => level >= LitThreshold;
}
