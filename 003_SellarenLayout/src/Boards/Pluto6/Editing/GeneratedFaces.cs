/*
 * Searches a directory for a generated .pfme layout manifest whose single ROM, mapped under the
 * root, hashes to the given SHA-256, and returns that manifest's path or null. The blocked and
 * unmeasured subfolders are searched before the directory itself, so a match there is returned
 * first. Candidates that are unreadable, bind more than one ROM or point at a missing ROM file are
 * skipped.
 */
using Sellaren.Core.Boards.Pluto6;

namespace Sellaren.Layout.Boards.Pluto6.Editing;

using Sellaren.Layout.Boards.Pluto6.Format;

public static class GeneratedFaces
{
    public static string? FindSingleBoardFace(string root, string directory, string sha256)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        ArgumentException.ThrowIfNullOrWhiteSpace(sha256);
        if (!Directory.Exists(directory))
            return null;

        string[] folders =
        [
            Path.Combine(directory, "blocked"),
            Path.Combine(directory, "unmeasured"),
            directory,
        ];
        foreach (var path in folders.Where(Directory.Exists).SelectMany(static folder => Directory.EnumerateFiles(folder, "*.pfme")))
        {
            try
            {
                var manifest = LayoutBundleReader.ReadManifestFile(path);
                // Only manifests binding exactly one ROM can be a single board's face.
                if (manifest.Roms.Count != 1 || manifest.Roms.FirstOrDefault() is not { } rom)
                    continue;
                var cabinetRom = Path.Combine(root, Pluto6Repository.MapRelative(rom.Path));
                // Case is ignored because Convert.ToHexString emits uppercase hex while the
                // caller's hash may be lowercase.
                if (File.Exists(cabinetRom)
                    && string.Equals(FileSha256(cabinetRom), sha256, StringComparison.OrdinalIgnoreCase))
                {
                    return path;
                }
            }
            catch (Exception ex) when (ex is IOException or InvalidDataException or System.Text.Json.JsonException
                or UnsupportedSchemaVersionException or UnsupportedFeatureException or ArgumentException or NotSupportedException)
            {
                // A corrupt generated candidate is not this ROM's face; keep searching the directory deterministically.
            }
        }

        return null;
    }

    /// <summary>
    /// Streams the file through SHA-256 and returns 64 uppercase hex characters.
    /// </summary>
    public static string FileSha256(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream));
    }
}
