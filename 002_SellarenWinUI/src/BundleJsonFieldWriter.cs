/*
 * Edits entries inside a zip bundle by opening the temporary path that AtomicFile.Update hands to
 * its callback, in zip update mode, and rewriting only the named entries. Write parses one JSON
 * entry, lets the caller's delegate change the tree, and reserializes it indented.
 * WriteTextEntries swaps several entries for given text after checking that all of them exist.
 * Both turn the exceptions they catch into a false result instead of throwing.
 */
using System.IO.Compression;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Sellaren.Core.Storage;

namespace Sellaren.WinUI;

/// <summary>
/// Read-modify-write of JSON entries inside a .sellaren zip, preserving every other entry, through an atomic file
/// update. Returns false if an entry is absent or unreadable, the mutation declines, or the write fails.
/// </summary>
internal static class BundleJsonFieldWriter
{
    /// <summary>
    /// An empty dictionary succeeds without opening the file; mutationFailure is captured by the
    /// callback so that a missing entry can be reported through reason after Update returns.
    /// </summary>
    internal static bool WriteTextEntries(string bundlePath, IReadOnlyDictionary<string, string> replacements, out string reason)
    {
        reason = "";
        if (replacements.Count == 0)
        {
            return true;
        }
        string? mutationFailure = null;
        try
        {
            var ok = AtomicFile.Update(bundlePath, tmpPath =>
            {
                using var stream = File.Open(tmpPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                using var archive = new ZipArchive(stream, ZipArchiveMode.Update);
                // Every name is resolved before any entry is replaced, so a missing one returns
                // false before the archive is touched; the case-insensitive dictionary matches
                // FindEntry's lookup.
                var entries = new Dictionary<string, ZipArchiveEntry>(StringComparer.OrdinalIgnoreCase);
                foreach (var entryName in replacements.Keys)
                {
                    var entry = FindEntry(archive, entryName);
                    if (entry is null)
                    {
                        mutationFailure = $"{entryName} is missing";
                        return false;
                    }
                    entries.Add(entryName, entry);
                }
                foreach (var (entryName, text) in replacements)
                {
                    ReplaceEntry(archive, entries[entryName], text);
                }
                return true;
            });
            if (!ok)
            {
                // A false from Update with no recorded missing entry gets the generic reason.
                reason = mutationFailure ?? "the profile members could not be replaced";
            }
            return ok;
        }
        catch (UnauthorizedAccessException) { reason = "access was denied"; return false; }
        catch (InvalidDataException) { reason = "the bundle is not a valid zip file"; return false; }
        catch (IOException) { reason = "the file is read-only or in use"; return false; }
        catch (NotSupportedException) { reason = "the file path is not supported"; return false; }
    }
    public static bool Write(string bundlePath, string entryName, JavaScriptEncoder? encoder, Func<JsonNode, bool> mutate)
    {
        try
        {
            return AtomicFile.Update(bundlePath, tmpPath =>
            {
                using var stream = File.Open(tmpPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                using var archive = new ZipArchive(stream, ZipArchiveMode.Update);
                if (FindEntry(archive, entryName) is not { } entry)
                {
                    return false;
                }

                // Malformed text makes Parse throw JsonException, caught below; a document that is
                // the literal null parses to null and declines.
                var root = JsonNode.Parse(ReadText(entry));
                if (root is null)
                {
                    return false;
                }

                if (!mutate(root))
                {
                    return false;
                }

                // A null encoder gives System.Text.Json's default escaping; callers pass a relaxed
                // encoder to change that.
                ReplaceEntry(archive, entry, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true, Encoder = encoder }));
                return true;
            });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or JsonException)
        {
            return false;
        }
    }
    public static ZipArchiveEntry? FindEntry(ZipArchive archive, string entryName)
    {
        // First case-insensitive match on the full path; if two entries share a name, only the
        // first is ever read or replaced.
        return archive.Entries.FirstOrDefault(e => string.Equals(e.FullName, entryName, StringComparison.OrdinalIgnoreCase));
    }
    public static string ReadText(ZipArchiveEntry entry)
    {
        // Decoded as UTF-8 unless a byte-order mark names another encoding.
        using var reader = new StreamReader(entry.Open(), Encoding.UTF8, detectEncodingFromByteOrderMarks: true);
        return reader.ReadToEnd();
    }
    public static void ReplaceEntry(ZipArchive archive, ZipArchiveEntry entry, string text)
    {
        var fullName = entry.FullName;
        // Replacement is delete then create under the same full name, so the entry is recompressed
        // at Optimal; the text is written as UTF-8 without a byte-order mark.
        entry.Delete();
        using var stream = archive.CreateEntry(fullName, CompressionLevel.Optimal).Open();
        using var writer = new StreamWriter(stream, new UTF8Encoding(false));
        writer.Write(text);
    }
}
