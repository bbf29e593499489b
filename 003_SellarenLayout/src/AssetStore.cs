namespace Sellaren.Layout;

using System.IO;

/// <summary>
/// Project media, keyed by the file's path under assets/ and deduplicated by the SHA-256 of its
/// contents.
/// </summary>
public sealed class AssetStore
{
    private const string Folder = "assets/";

    private readonly Dictionary<string, byte[]> _assets;
    /// <summary>
    /// Case-insensitive, so upper-case hex keys would match too.
    /// </summary>
    private readonly Dictionary<string, string> _pathByHash = new(StringComparer.OrdinalIgnoreCase);

    public AssetStore(Dictionary<string, byte[]> assets)
    {
        // The caller's dictionary is kept as is, so Add writes new media into it.
        _assets = assets ?? throw new ArgumentNullException(nameof(assets));

        // If two stored files have identical bytes, the one enumerated last owns the hash.
        foreach (var (asset, bytes) in _assets) { _pathByHash[AssetHash.Sha256Hex(bytes)] = asset; }
    }

    /// <summary>Adopt <paramref name="bytes"/> as media, unless a byte-identical asset is already
    /// present: returns the path either way. New files land under assets/ with collisions resolved
    /// by appending -1, -2, ...</summary>
    public string Add(byte[] bytes, string suggestedFileName)
    {
        ArgumentNullException.ThrowIfNull(bytes);
        ArgumentException.ThrowIfNullOrWhiteSpace(suggestedFileName);

        var hash = AssetHash.Sha256Hex(bytes);
        // Returns the existing path even when the suggested name differs, and stores nothing new.
        if (_pathByHash.TryGetValue(hash, out var existing)) { return existing; }

        var path = UniquePath(suggestedFileName);
        _assets[path] = bytes;
        _pathByHash[hash] = path;
        return path;
    }

    private string UniquePath(string suggestedFileName)
    {
        // Any directory in the suggested name is dropped.
        var file = Path.GetFileName(suggestedFileName);
        var stem = Path.GetFileNameWithoutExtension(file);
        var extension = Path.GetExtension(file);
        var candidate = Folder + file;

        for (var number = 1; _assets.ContainsKey(candidate);)
        {
            // For example, "logo.png" already taken becomes "assets/logo-1.png", then "-2", and so
            // on.
            candidate = $"{Folder}{stem}-{number++}{extension}";
        }

        return candidate;
    }
}
