namespace Sellaren.Layout.Import;

using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>The import record embedded in an imported layout.</summary>
/// <remarks>
/// Stored inside the manifest's <c>ExtensionData</c> under <see cref="Key"/>.
/// A layout without it is simply one that did not come from a file.
/// </remarks>
public sealed record LegacySource
{
    /// <summary>The <c>ExtensionData</c> key. The one place it is spelled out.</summary>
    public const string Key = "legacySource";

    /// <summary>The bare file name.</summary>
    [JsonPropertyName("fileName")]
    public string FileName { get; init; } = string.Empty;

    /// <summary>The size the file had when this layout came from it.</summary>
    [JsonPropertyName("length")]
    public long Length { get; init; }

    /// <summary>The modification time. With <see cref="Length"/>, the cheap answer to "did it change".</summary>
    [JsonPropertyName("lastWriteUtc")]
    public DateTime LastWriteUtc { get; init; }

    /// <summary>SHA-256 of the file, hex. What breaks the tie once size and time agree.</summary>
    /// <remarks>Written once and then left alone: <see cref="Changed"/> hashes the file again, this does not.</remarks>
    [JsonPropertyName("sha256")]
    public string? Sha256 { get; init; }

    /// <summary>
    /// Takes the identity of a file as it stands now.
    /// </summary>
    /// <remarks>
    /// Reads it whole, to hash it.
    /// </remarks>
    public static LegacySource Capture(string path)
    {
        // Capture reads the size, the time and the whole file to hash it, so the file must exist
        // and be readable.
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        var file = new FileInfo(path);

        return new LegacySource
        {
            FileName = file.Name,
            Length = file.Length,
            LastWriteUtc = file.LastWriteTimeUtc,
            Sha256 = HashOf(path),
        };
    }

    /// <summary>Whether the file on disk is no longer the one this layout came from.</summary>
    /// <remarks>
    /// Size and time first, the hash only when the size matches but the time does not.
    /// </remarks>
    public bool Changed(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        var file = new FileInfo(path);

        // Same size and same time count as unchanged without reading the file. A content edit that
        // keeps both goes unseen.
        if (file.Length == Length && file.LastWriteTimeUtc == LastWriteUtc)
        {
            return false;
        }

        // A size difference is proof enough, so no hash is read. With no stored hash, the tie
        // cannot be broken and the file counts as changed.
        if (file.Length != Length || Sha256 is null)
        {
            return true;
        }

        // Reached only when the size matches and the time does not, as after a copy or touch.
        // Identical content then reads as unchanged. Case is ignored because hex may be stored in
        // either case.
        return !string.Equals(HashOf(path), Sha256, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Reads the record back out of a manifest.
    /// </summary>
    /// <returns>
    /// Null when the layout did not come from a file, or when the record is
    /// not one this code wrote.
    /// </returns>
    /// <remarks>
    /// Anything that does not parse reads as "unknown", never as a fault.
    /// </remarks>
    public static LegacySource? Read(LayoutManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);

        // No extension data, or no entry under the key, means the layout did not come from a file.
        if (manifest.ExtensionData is null || !manifest.ExtensionData.TryGetValue(Key, out var element))
        {
            return null;
        }

        try
        {
            // A JSON null stored under the key also comes back as null.
            return element.Deserialize<LegacySource>(LayoutJson.Options);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Returns the manifest with this record written into it, replacing whatever was there.</summary>
    public LayoutManifest WriteTo(LayoutManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);

        // Copies into a new dictionary so that the incoming manifest's dictionary is never written
        // to. A `with` copy alone would share it.
        var extension = manifest.ExtensionData is null
            ? new Dictionary<string, JsonElement>(StringComparer.Ordinal)
            : new Dictionary<string, JsonElement>(manifest.ExtensionData, StringComparer.Ordinal);

        // Replaces any earlier record under the key and keeps every other entry.
        extension[Key] = JsonSerializer.SerializeToElement(this, LayoutJson.Options);

        return manifest with { ExtensionData = extension };
    }

    /// <summary>The file's SHA-256, as hex.</summary>
    private static string HashOf(string path)
    {
        using var stream = File.OpenRead(path);

        // Uppercase hex, 64 characters.
        return Convert.ToHexString(SHA256.HashData(stream));
    }
}
