using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Sellaren.Core.Boards.Pluto6.Content;

/// <summary>What a correction is written against.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<ContentHotfixKind>))]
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
/// Published corrections to content: each names the kind and id of the document it is for and the
/// values it sets there, by JSON pointer (<c>/plugs/stakeKey</c>). A correction can never reach
/// a document other than the one its id names.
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
    /// to <paramref name="root"/>, creating the objects a pointer passes through. A value already
    /// as the correction says is not counted.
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
            var changed = 0;
            foreach (var (pointer, value) in entry.Set)
            {
                changed += Set(root, pointer, value) ? 1 : 0;
            }

            if (changed > 0)
            {
                applied += changed;
                fingerprints.Add(entry.Fingerprint);
            }
        }

        return new ContentHotfixResult(applied, fingerprints.Count == 0 ? null : string.Join('+', fingerprints));
    }

    /// <summary>
    /// The corrections a bundle's heals carry for <paramref name="board"/>: the array under that
    /// key of the heals document.
    /// </summary>
    /// <exception cref="JsonException">The document is not JSON, or an entry is malformed.</exception>
    public static ContentHotfixTable ParseHeals(string json, string board)
    {
        ArgumentNullException.ThrowIfNull(json);
        ArgumentNullException.ThrowIfNull(board);
        return JsonNode.Parse(json) is JsonObject root && root[board] is JsonArray entries
            ? new ContentHotfixTable(Read(entries))
            : Empty;
    }

    /// <summary>
    /// The corrections in <paramref name="file"/>, else in every <c>*.json</c> of
    /// <paramref name="folder"/> (name order), each file an array of corrections. A file that will
    /// not read is reported to <paramref name="log"/> and skipped. Null when there is neither.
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
                entries.AddRange(JsonNode.Parse(File.ReadAllText(path)) is JsonArray array
                    ? Read(array)
                    : throw new JsonException("a corrections file is an array of corrections"));
            }
            catch (Exception error) when (error is JsonException or IOException or UnauthorizedAccessException)
            {
                log?.Invoke($"Ignored the corrections in {Path.GetFileName(path)}: {error.Message}");
            }
        }

        return new ContentHotfixTable(entries);
    }

    private static List<Entry> Read(JsonArray array)
    {
        var entries = new List<Entry>(array.Count);
        foreach (var node in array)
        {
            var entry = node?.Deserialize<Wire>(Options)
                ?? throw new JsonException("A correction is null.");
            if (string.IsNullOrWhiteSpace(entry.Id) || entry.Set is not { Count: > 0 } set)
            {
                throw new JsonException("A correction names no document or sets nothing.");
            }

            var canonical = JsonSerializer.Serialize(entry, Options);
            var fingerprint = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(canonical)))[..12];
            entries.Add(new Entry(entry.Kind, entry.Id, [.. set.Select(pair => (pair.Key, pair.Value))], fingerprint));
        }

        return entries;
    }

    /// <summary>Sets one value by JSON pointer; true when it changed the document.</summary>
    private static bool Set(JsonObject root, string pointer, JsonNode? value)
    {
        var segments = pointer.TrimStart('/').Split('/')
            .Select(segment => segment.Replace("~1", "/").Replace("~0", "~"))
            .ToArray();
        JsonNode node = root;
        for (var index = 0; index < segments.Length - 1; index++)
        {
            node = node switch
            {
                JsonObject parent => parent[segments[index]] ??= new JsonObject(),
                JsonArray list when int.TryParse(segments[index], out var at) && at >= 0 && at < list.Count
                    => list[at] ?? throw new JsonException($"'{pointer}' passes through a null."),
                _ => throw new JsonException($"'{pointer}' does not lead anywhere in the document."),
            };
        }

        var last = segments[^1];
        var current = node switch
        {
            JsonObject parent => parent[last],
            JsonArray list when int.TryParse(last, out var at) && at >= 0 && at < list.Count => list[at],
            _ => throw new JsonException($"'{pointer}' does not lead anywhere in the document."),
        };
        if (JsonNode.DeepEquals(current, value))
        {
            return false;
        }

        var copy = value?.DeepClone();
        if (node is JsonObject target)
        {
            target[last] = copy;
        }
        else
        {
            ((JsonArray)node)[int.Parse(last)] = copy;
        }

        return true;
    }

    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);

    private sealed record Wire(ContentHotfixKind Kind, string Id, Dictionary<string, JsonNode?> Set);

    private sealed record Entry(ContentHotfixKind Kind, string Id, IReadOnlyList<(string Pointer, JsonNode? Value)> Set, string Fingerprint);
}
