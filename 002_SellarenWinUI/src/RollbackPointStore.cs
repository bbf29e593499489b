using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Sellaren.WinUI;

/// <summary>
/// Storage helpers shared by the rollback-point kinds: directory resolution, the on-disk metadata
/// scan, id allocation and deletion.
/// </summary>
internal static class RollbackPointStore
{
    /// <summary>
    /// <c>data/&lt;subfolder&gt;/&lt;batteryName&gt;</c>, created on first use. Falls back to a fixed
    /// placeholder name when the battery path yields no file name.
    /// </summary>
    public static string DirectoryFor(string batteryPath, string subfolder)
    {
        var name = Path.GetFileNameWithoutExtension(batteryPath);
        // A path with no file-name part, such as one ending in a separator, falls back to
        // "battery".
        if (string.IsNullOrWhiteSpace(name)) name = "battery";
        var dir = Path.Combine(SellarenStorage.DataDirectory, subfolder, name);
        // Creating an existing directory does nothing, so this can run on every call.
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// Every readable metadata record in <paramref name="dir"/>, paired with the file stems. A
    /// metadata file with no payload sibling is skipped, as is anything whose JSON doesn't deserialize
    /// to a record. <paramref name="deserialize"/> is the caller's own record type's parser.
    /// </summary>
    public static List<(string Id, string PayloadPath, string MetaPath, TMeta Meta)> List<TMeta>(
        string dir, string payloadExtension, Func<string, TMeta?> deserialize) where TMeta : class
    {
        var items = new List<(string, string, string, TMeta)>();
        IEnumerable<string> metaFiles;
        // A missing or unreadable directory yields an empty list instead of an error.
        try { metaFiles = Directory.EnumerateFiles(dir, "*.json"); }
        catch (IOException) { return items; }
        catch (UnauthorizedAccessException) { return items; }

        foreach (var metaPath in metaFiles)
        {
            var id = Path.GetFileNameWithoutExtension(metaPath);
            var payloadPath = Path.Combine(dir, id + payloadExtension);
            // A point is listed only when both its metadata and payload files exist.
            if (!File.Exists(payloadPath)) continue;
            try
            {
                var meta = deserialize(File.ReadAllText(metaPath));
                if (meta is not null) items.Add((id, payloadPath, metaPath, meta));
            }
            catch (IOException) { /* half-written or removed mid-scan; skip it */ }
            catch (UnauthorizedAccessException) { /* skip */ }
            catch (JsonException) { /* corrupt metadata; skip */ }
        }
        return items;
    }

    /// <summary>
    /// Allocates a sortable id that doesn't collide with an existing file, returning its payload and
    /// metadata paths.
    /// </summary>
    public static (string Id, string PayloadPath, string MetaPath) AllocateId(
        string dir, string payloadExtension)
    {
        // Sortable timestamp keeps the list chronological; a suffix disambiguates if two land in the same millisecond.
        var stamp = DateTime.Now.ToString("yyyyMMdd-HHmmss-fff");
        var id = stamp;
        // Both files are checked, so a leftover half of an earlier point also blocks its id;
        // collisions try stamp-1, stamp-2 and so on.
        for (var n = 1; File.Exists(Path.Combine(dir, id + ".json")) ||
                        File.Exists(Path.Combine(dir, id + payloadExtension)); n++)
            id = stamp + "-" + n;

        return (id, Path.Combine(dir, id + payloadExtension), Path.Combine(dir, id + ".json"));
    }

    /// <summary>Best-effort removal of a point's payload and metadata.</summary>
    public static void Delete(string payloadPath, string metaPath)
    {
        // Payload goes first: if the metadata then can't be removed, List already skips the
        // orphan.
        TryDelete(payloadPath);
        TryDelete(metaPath);
    }

    private static void TryDelete(string path)
    {
        try { File.Delete(path); }
        catch (IOException) { /* Already gone, or locked: nothing sensible to do about it. */ }
        catch (UnauthorizedAccessException) { /* as above */ }
    }
}
