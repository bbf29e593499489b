using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using Sellaren.Core.Boards.Electrocoin;
using Sellaren.Core.Storage;

namespace Sellaren.WinUI;

/// <summary>
/// Rewrites the ROM profile bundled in an Electrocoin ROM bundle, so edited
/// profile settings travel with the ROM dump.
///
/// The <c>profile.json</c> entry is written in place under the same name.
/// The first save keeps the original profile as a second entry; "Revert to
/// original" restores that one.
/// </summary>
internal static class RomProfileWriter
{
    /// <summary>
    /// This entry exists once a first save has happened. SaveProfile never overwrites it, so it
    /// keeps the profile as first found.
    /// </summary>
    private const string OriginalSnapshotName = "profile.original.json";

    private static readonly UTF8Encoding Utf8NoBom = new(false);

    /// <summary>
    /// Rewrites <paramref name="profile"/> into <paramref name="bundlePath"/>
    /// and mirrors the result to the canonical file under the sibling
    /// <c>Layouts</c> directory, if one resolves.
    ///
    /// The rewrite goes through <see cref="AtomicFile.Update"/>, so a failure
    /// leaves the original bundle untouched. A profile that would no longer
    /// round-trip through the loader is refused up front rather than written.
    /// Returns true on success.
    /// </summary>
    public static bool SaveProfile(string bundlePath, RomProfile profile, string sha)
    {
        try
        {
            string json = RomProfileJson.Serialize(profile, sha);
            // Refuse to write a bundle the load pipeline would reject.
            RomProfileJson.Deserialize(json);

            // The callback edits the copy at tmpPath, never bundlePath directly.
            bool edited = AtomicFile.Update(bundlePath, tmpPath =>
            {
                using var fs = File.Open(tmpPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                using var zip = new ZipArchive(fs, ZipArchiveMode.Update);
                // Matched case-insensitively. A bundle without profile.json is left as is and the
                // save reports false.
                var current = zip.Entries.FirstOrDefault(
                    e => string.Equals(e.FullName, "profile.json", StringComparison.OrdinalIgnoreCase));
                if (current is null)
                {
                    return false;
                }

                bool hasOriginal = zip.Entries.Any(
                    e => string.Equals(e.FullName, OriginalSnapshotName, StringComparison.OrdinalIgnoreCase));
                if (!hasOriginal)
                {
                    // The source stream is read fully and closed before the snapshot entry is
                    // created, so only one entry stream is open at a time.
                    byte[] snapshot;
                    using (var src = current.Open())
                    using (var copy = new MemoryStream())
                    {
                        src.CopyTo(copy);
                        snapshot = copy.ToArray();
                    }

                    using var dst = zip.CreateEntry(OriginalSnapshotName, CompressionLevel.Optimal).Open();
                    dst.Write(snapshot, 0, snapshot.Length);
                }

                // Keeps the stored name's exact casing, since the lookup ignored case.
                string entryName = current.FullName;
                // Entries cannot be rewritten in place, so the old one is deleted and a new one
                // created under the same name. Deleting first avoids two entries with that name.
                current.Delete();
                using var writer = zip.CreateEntry(entryName, CompressionLevel.Optimal).Open();
                // UTF-8 without a BOM, the same encoding the revert path decodes with.
                using var text = new StreamWriter(writer, Utf8NoBom);
                text.Write(json);
                return true;
            });
            if (!edited)
            {
                return false;
            }

            // The mirror runs only after the bundle is committed; a failure there does not change
            // the result.
            TryWriteCanonical(bundlePath, json, profile.Name);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
            or InvalidDataException or JsonException)
        {
            return false;
        }
    }

    /// <summary>Whether <paramref name="bundlePath"/> still holds its first-save original.</summary>
    public static bool HasOriginalSnapshot(string bundlePath)
    {
        try
        {
            // Read-only and sharing read access, so other readers are not blocked.
            using var fs = File.Open(bundlePath, FileMode.Open, FileAccess.Read, FileShare.Read);
            using var zip = new ZipArchive(fs, ZipArchiveMode.Read);
            return zip.Entries.Any(
                e => string.Equals(e.FullName, OriginalSnapshotName, StringComparison.OrdinalIgnoreCase));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            return false;
        }
    }

    /// <summary>
    /// Restores the bundle's first-save original over <c>profile.json</c>
    /// (the snapshot entry is kept, so a later edit still has the original
    /// to go back to), and mirrors the restored profile to the canonical file.
    /// Returns the restored profile, or null when there is no original to
    /// restore, no <c>profile.json</c> entry, or the rewrite fails.
    /// </summary>
    public static RomProfile? RevertProfile(string bundlePath, string sha)
    {
        try
        {
            RomProfile? restored = null;
            string? json = null;
            bool reverted = AtomicFile.Update(bundlePath, tmpPath =>
            {
                using var fs = File.Open(tmpPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                using var zip = new ZipArchive(fs, ZipArchiveMode.Update);
                var snapshot = zip.Entries.FirstOrDefault(
                    e => string.Equals(e.FullName, OriginalSnapshotName, StringComparison.OrdinalIgnoreCase));
                if (snapshot is null)
                {
                    return false;
                }

                byte[] bytes;
                using (var src = snapshot.Open())
                using (var copy = new MemoryStream())
                {
                    src.CopyTo(copy);
                    bytes = copy.ToArray();
                }

                json = Utf8NoBom.GetString(bytes);
                // Validated before profile.json is touched. A snapshot that no longer loads throws
                // JsonException, and the revert returns null.
                restored = RomProfileJson.Deserialize(json);

                var current = zip.Entries.FirstOrDefault(
                    e => string.Equals(e.FullName, "profile.json", StringComparison.OrdinalIgnoreCase));
                if (current is null)
                {
                    return false;
                }

                string entryName = current.FullName;
                current.Delete();
                using var dst = zip.CreateEntry(entryName, CompressionLevel.Optimal).Open();
                // The original bytes are copied verbatim, not re-serialized.
                dst.Write(bytes, 0, bytes.Length);
                return true;
            });
            // restored and json are set only when the callback got past deserialization.
            if (!reverted || restored is null || json is null)
            {
                return null;
            }

            TryWriteCanonical(bundlePath, json, restored.Name);
            return restored;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException
            or InvalidDataException or JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Mirrors the profile to <c>profiles/&lt;name&gt;.profile.json</c> under
    /// the resolved Layouts directory. Failures are swallowed: the bundle is
    /// already committed.
    /// </summary>
    private static void TryWriteCanonical(string bundlePath, string json, string name)
    {
        try
        {
            string? layouts = ResolveLayoutsDirectory(bundlePath);
            if (layouts is null)
            {
                return;
            }

            string profilesDir = Path.Combine(layouts, "profiles");
            // Only a plain file name is mirrored; a name carrying directory parts is skipped.
            if (string.IsNullOrEmpty(name) || Path.GetFileName(name) != name)
            {
                return;
            }
            // Creates profiles on first use; an existing directory is fine.
            Directory.CreateDirectory(profilesDir);
            AtomicFile.WriteAllText(Path.Combine(profilesDir, name + ".profile.json"), json, Utf8NoBom);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException)
        {
        }
    }

    /// <summary>
    /// Walks up from the bundle's directory to the first directory named
    /// <c>Layouts</c>; when there is no Layouts ancestor, falls back to the
    /// bundle's own directory.
    /// </summary>
    private static string? ResolveLayoutsDirectory(string bundlePath)
    {
        try
        {
            for (string? dir = Path.GetDirectoryName(bundlePath); !string.IsNullOrEmpty(dir); dir = Path.GetDirectoryName(dir))
            {
                if (string.Equals(Path.GetFileName(dir), "Layouts", StringComparison.OrdinalIgnoreCase))
                {
                    return dir;
                }

                // Stops when the parent would be no shorter, so the walk ends at the root.
                string? parent = Path.GetDirectoryName(dir);
                if (parent is null || parent.Length >= dir.Length)
                {
                    break;
                }
            }

            // Without a Layouts ancestor, the mirror goes to a profiles folder beside the bundle.
            return Path.GetDirectoryName(bundlePath);
        }
        catch (IOException)
        {
            // A null result skips the mirror.
            return null;
        }
        catch (ArgumentException)
        {
            return null;
        }
    }
}
