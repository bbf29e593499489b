namespace Sellaren.Layout.Boards.Pluto6.Format;

/// <summary>
/// Interns image bytes behind a content hash so a shared asset occupies the bundle once.
/// </summary>
/// <remarks>
/// The store owns its dictionary. Callers get back the path for the bytes they passed in, which
/// may be an existing entry rather than the suggested name - the caller references the returned
/// path and ignores the one they suggested.
/// </remarks>
public sealed class AssetStore
{
    /// <summary>
    /// The caller's dictionary itself, not a copy: Add writes into it.
    /// </summary>
    private readonly Dictionary<string, byte[]> _assets;
    /// <summary>
    /// Keys are lowercase SHA-256 hex, 64 characters.
    /// </summary>
    private readonly Dictionary<string, string> _pathByHash = new(StringComparer.OrdinalIgnoreCase);

    public AssetStore(Dictionary<string, byte[]> assets)
    {
        ArgumentNullException.ThrowIfNull(assets);
        _assets = assets;

        // If two existing paths hold identical bytes, the later one enumerated is the path
        // returned for them. Both stay in the assets.
        foreach (var (path, bytes) in _assets)
            _pathByHash[Sha256Hex(bytes)] = path;
    }

    /// <summary>Returns the path the bytes are stored under, deduplicating by content.</summary>
    /// <param name="suggestedFileName">Used when the bytes are new; uniquified if taken.</param>
    public string Add(byte[] bytes, string suggestedFileName)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        ArgumentException.ThrowIfNullOrWhiteSpace(suggestedFileName);

        var hash = Sha256Hex(bytes);
        // Identical bytes return the existing path, whatever name was suggested.
        if (_pathByHash.TryGetValue(hash, out var existing)) return existing;

        var path = UniquePath(suggestedFileName);
        _assets[path] = bytes;
        _pathByHash[hash] = path;
        return path;
    }

    public static string Sha256Hex(byte[] bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)).ToLowerInvariant();
    }

    private string UniquePath(string suggestedFileName)
    {
        // A path is not accepted as given: suggestedFileName may be a container's own ENTRY NAME,
        // and a '..' or '\'-laden one would otherwise land in the assets VERBATIM. Only its final
        // component is kept.
        var file = Path.GetFileName(suggestedFileName);
        // A name with no final component, such as "dir/", becomes "asset".
        if (file.Length == 0) file = "asset";

        var stem = Path.GetFileNameWithoutExtension(file);
        var extension = Path.GetExtension(file);
        var candidate = BundleEntries.AssetsFolder + file;

        var suffix = 1;
        // Checked with the dictionary's own comparer. If "reel.png" is taken this tries
        // "reel-1.png", then "reel-2.png".
        while (_assets.ContainsKey(candidate))
            candidate = $"{BundleEntries.AssetsFolder}{stem}-{suffix++}{extension}";

        return candidate;
    }
}
