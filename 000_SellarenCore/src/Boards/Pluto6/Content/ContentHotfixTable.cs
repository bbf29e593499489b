using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Sellaren.Core.Boards.Pluto6.Content;

/// <summary>What a correction is written against.</summary>
public enum ContentHotfixKind
{
    /// <summary>A program record, keyed by its image digest.</summary>
    ProgramRecord,

    /// <summary>A layout this project maintains, keyed by its id.</summary>
    MaintainedLayout,
}

/// <summary>What applying corrections to one document did.</summary>
/// <param name="Applied">How many values the corrections changed.</param>
/// <param name="Fingerprint">The fingerprints of the corrections that changed something; null when none did.</param>
public readonly record struct ContentHotfixResult(int Applied, string? Fingerprint);

/// <summary>
/// Published corrections to content, in the form of the bundle heals table:
/// <code>{"entries": [{"sha256": "…", "board": "pluto6", "scope": "program",
///                     "set": {"plugs.stakeKey": 2}}]}</code>
/// Each entry names the document it is for - a program record by its image digest (scope
/// <c>program</c>), or a maintained layout by its id (scope <c>layout</c>, the id under
/// <c>id</c>) - and the values it sets there by dotted path. A correction can never reach a
/// document other than the one it names.
/// </summary>
public sealed class ContentHotfixTable
{
    private readonly IReadOnlyList<Entry> _entries;

    private ContentHotfixTable(IReadOnlyList<Entry> entries) => _entries = entries;

    /// <summary>No corrections.</summary>
    public static ContentHotfixTable Empty { get; } = new([]);

    /// <summary>How many corrections the table holds.</summary>
    public int Count => _entries.Count;

    /// <summary>
    /// Applies every correction of <paramref name="kind"/> for <paramref name="id"/> (ignoring case)
    /// to <paramref name="root"/>, making the objects a path passes through. A value already as the
    /// correction says is not counted.
    /// </summary>
    public ContentHotfixResult Apply(JsonObject root, ContentHotfixKind kind, string? id)
    {
        ArgumentNullException.ThrowIfNull(root);
        if (string.IsNullOrEmpty(id))
        {
            return default;
        }

        var applied = 0;
        var fingerprints = new List<string>();
        foreach (var entry in _entries.Where(entry => entry.Kind == kind
            && string.Equals(entry.Id, id, StringComparison.OrdinalIgnoreCase)))
        {
            var changed = entry.Set.Count(pair => Set(root, pair.Key, pair.Value));
            if (changed > 0)
            {
                applied += changed;
                fingerprints.Add(entry.Fingerprint);
            }
        }

        return new ContentHotfixResult(applied, fingerprints.Count == 0 ? null : string.Join('+', fingerprints));
    }

    /// <summary>The corrections a heals table carries for <paramref name="board"/> (an entry names its board, else Electrocoin's).</summary>
    /// <exception cref="JsonException">The text is not JSON, or an entry is malformed.</exception>
    public static ContentHotfixTable ParseHeals(string json, string board)
    {
        ArgumentNullException.ThrowIfNull(json);
        ArgumentNullException.ThrowIfNull(board);
        return new ContentHotfixTable(Read(JsonNode.Parse(json), entry => (Text(entry, "board") ?? "electrocoin") == board));
    }

    /// <summary>
    /// The corrections in <paramref name="file"/>, else in every <c>*.json</c> of
    /// <paramref name="folder"/> (name order), each a table of the heals form. A file that will
    /// not read is reported to <paramref name="log"/> and passed over. Null where there is neither.
    /// </summary>
    public static ContentHotfixTable? TryLoadFrom(string? file, Action<string>? log, string? folder)
    {
        string[] files = file is not null && File.Exists(file) ? [file]
            : folder is not null && Directory.Exists(folder)
                ? [.. Directory.EnumerateFiles(folder, "*.json").Order(StringComparer.OrdinalIgnoreCase)]
                : [];
        if (files.Length == 0 && (folder is null || !Directory.Exists(folder)))
        {
            return null;
        }

        var entries = new List<Entry>();
        foreach (var path in files)
        {
            try
            {
                entries.AddRange(Read(JsonNode.Parse(File.ReadAllText(path)), _ => true));
            }
            catch (Exception error) when (error is JsonException or IOException or UnauthorizedAccessException)
            {
                log?.Invoke($"Ignored the corrections in {Path.GetFileName(path)}: {error.Message}");
            }
        }

        return new ContentHotfixTable(entries);
    }

    private static List<Entry> Read(JsonNode? root, Func<JsonObject, bool> wanted)
    {
        if (root?["entries"] is not JsonArray array)
        {
            throw new JsonException("A corrections table needs an \"entries\" list.");
        }

        var entries = new List<Entry>(array.Count);
        foreach (var entry in array.OfType<JsonObject>().Where(wanted))
        {
            var kind = (Text(entry, "scope") ?? "program") switch
            {
                "program" => ContentHotfixKind.ProgramRecord,
                "layout" => ContentHotfixKind.MaintainedLayout,
                var other => throw new JsonException($"A correction's scope '{other}' is neither program nor layout."),
            };
            var id = kind == ContentHotfixKind.ProgramRecord ? Text(entry, "sha256") : Text(entry, "id");
            if (string.IsNullOrWhiteSpace(id) || entry["set"] is not JsonObject { Count: > 0 } set)
            {
                throw new JsonException("A correction names no document or sets nothing.");
            }

            var fingerprint = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(entry.ToJsonString())))[..16];
            entries.Add(new Entry(kind, id, [.. set.Select(pair => new KeyValuePair<string, JsonNode?>(pair.Key, pair.Value?.DeepClone()))], fingerprint));
        }

        return entries;
    }

    private static string? Text(JsonObject entry, string name)
        => entry[name] is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;

    /// <summary>Sets the value at a dotted path, making the objects on the way; false where it already held that value.</summary>
    private static bool Set(JsonObject root, string path, JsonNode? value)
    {
        var parts = path.Split('.');
        var current = root;
        foreach (var part in parts[..^1])
        {
            if (current[part] is not JsonObject next)
            {
                next = new JsonObject();
                current[part] = next;
            }

            current = next;
        }

        if (JsonNode.DeepEquals(current[parts[^1]], value))
        {
            return false;
        }

        current[parts[^1]] = value?.DeepClone();
        return true;
    }

    private sealed record Entry(ContentHotfixKind Kind, string Id, IReadOnlyList<KeyValuePair<string, JsonNode?>> Set, string Fingerprint);
}
