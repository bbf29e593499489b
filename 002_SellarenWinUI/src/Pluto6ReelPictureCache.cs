namespace Sellaren.WinUI;

/// <summary>The reel pictures of one cabinet, keyed by symbol key. Entries remember
/// the theme asset they were read from so a theme change can replace exactly those
/// cached images.</summary>
internal sealed class Pluto6ReelPictureCache<TPicture> where TPicture : class
{
    /// <summary>
    /// A null picture is a cached miss, not an absent entry. Keys compare without case.
    /// </summary>
    private readonly Dictionary<string, (string Asset, TPicture? Picture)> _pictures = new(StringComparer.OrdinalIgnoreCase);
    private Dictionary<string, string> _theme;

    /// <summary>
    /// Copies the map so later edits to the caller's dictionary do not reach the cache.
    /// </summary>
    public Pluto6ReelPictureCache(IReadOnlyDictionary<string, string>? theme) => _theme = Copy(theme);

    public IReadOnlyDictionary<string, string> Theme => _theme;

    public bool TryGet(string key, out TPicture? picture)
    {
        if (_pictures.TryGetValue(key, out var cached)) { picture = cached.Picture; return true; }
        picture = null;
        return false;
    }

    public void Put(string key, string asset, TPicture? picture) => _pictures[key] = (asset, picture);

    /// <summary>Replaces the theme map and discards only the cached pictures whose key or
    /// asset changed; returns the keys discarded.</summary>
    public IReadOnlyList<string> UseTheme(IReadOnlyDictionary<string, string>? theme)
    {
        var incoming = Copy(theme);
        var changed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Covers the union of old and new keys, so added, removed and remapped keys all count. For
        // example, "1:BAR" mapped first to a.png and then to b.png is marked changed.
        foreach (var key in _theme.Keys.Concat(incoming.Keys))
        {
            _theme.TryGetValue(key, out var before);
            incoming.TryGetValue(key, out var after);
            if (!string.Equals(before, after, StringComparison.Ordinal)) changed.Add(key);
        }
        _theme = incoming;
        // The theme is replaced even when nothing changed.
        if (changed.Count == 0) return [];
        var removed = _pictures
            .Where(pair => changed.Contains(pair.Key) || changed.Contains(pair.Value.Asset))
            .Select(pair => pair.Key)
            .ToArray();
        foreach (var key in removed) _pictures.Remove(key);
        return removed;
    }

    private static Dictionary<string, string> Copy(IReadOnlyDictionary<string, string>? theme)
    {
        var copy = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // A null theme becomes empty. Keys that differ only in case collapse, and the last one
        // wins.
        foreach (var (key, asset) in theme ?? new Dictionary<string, string>()) copy[key] = asset;
        return copy;
    }
}
