using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Sellaren.Core.Boards.Electrocoin;

/// <summary>
/// The published corrections table: verified fixes to bundles' profiles, each keyed on the
/// SHA-256 of the program it was proved against, so a fix can never reach another game. The
/// table is <see cref="FileName"/> in the Layouts folder:
/// <code>{"entries": [{"sha256": "…", "board": "electrocoin", "scope": "program",
///                     "set": {"georgeCells.bank": 35000, "hasDataPak": true}}]}</code>
/// Each <c>set</c> key is a dotted path into the profile; <c>board</c> and <c>scope</c> default to
/// <c>electrocoin</c> and <c>program</c>.
/// </summary>
public sealed class BundleProfileHeals
{
    /// <summary>The table's file name in the Layouts folder.</summary>
    public const string FileName = "corrections.json";

    private const string OwnBoard = "electrocoin";
    private readonly object _gate = new();
    private JsonObject? _table;
    private string? _json;

    /// <summary>Where messages about the table go; null drops them.</summary>
    public Action<string>? Log { get; set; }

    /// <summary>Whether corrections for boards other than Electrocoin apply too.</summary>
    public bool OtherBoardsEnabled { get; set; }

    /// <summary>Loads the table from the Layouts folder; false where there is none or it cannot be read, leaving no table.</summary>
    public bool TryLoadFromLayoutsFolder(string? layoutsFolder)
    {
        string? path = layoutsFolder is null ? null : Path.Combine(layoutsFolder, FileName);
        try
        {
            if (path is not null && File.Exists(path))
            {
                Load(File.ReadAllText(path));
                Log?.Invoke($"corrections: {EntryCount} entries from {path}");
                return true;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException or InvalidDataException)
        {
            Log?.Invoke($"corrections: {path} could not be read: {ex.Message}");
        }
        lock (_gate) { _table = null; _json = null; }
        return false;
    }

    /// <summary>Takes a table from its JSON text.</summary>
    /// <exception cref="InvalidDataException">The text is not a table: no <c>entries</c> list.</exception>
    public void Load(string json)
    {
        var root = JsonNode.Parse(json) as JsonObject;
        if (root?["entries"] is not JsonArray)
            throw new InvalidDataException("A corrections table needs an \"entries\" list.");
        lock (_gate) { _table = root; _json = json; }
    }

    /// <summary>How many entries the table holds.</summary>
    public int EntryCount
    {
        get { lock (_gate) return (_table?["entries"] as JsonArray)?.Count ?? 0; }
    }

    /// <summary>The table's JSON as loaded, or null where no table is loaded.</summary>
    public string? ToJson()
    {
        lock (_gate) return _json;
    }

    /// <summary>
    /// Writes every correction for the program <paramref name="sha256"/> on <paramref name="board"/>
    /// into <paramref name="root"/>; returns how many values changed. Other boards' corrections
    /// apply only while <see cref="OtherBoardsEnabled"/> is set.
    /// </summary>
    public int Apply(JsonObject root, string sha256, string board, string scope)
    {
        ArgumentNullException.ThrowIfNull(root);
        if (board != OwnBoard && !OtherBoardsEnabled) return 0;
        int writes = 0;
        foreach (var entry in EntriesFor(sha256, board, scope))
        {
            if (entry["set"] is not JsonObject set) continue;
            foreach (var (path, value) in set)
            {
                if (SetPath(root, path, value)) writes++;
            }
        }
        return writes;
    }

    /// <summary>
    /// A short, stable fingerprint of the corrections kept for the program <paramref name="sha256"/>,
    /// so a changed correction reads as new; null where the table has none for it.
    /// </summary>
    public string? EntryFingerprint(string sha256)
    {
        var entries = EntriesFor(sha256, board: null, scope: null).Select(e => e.ToJsonString()).ToList();
        if (entries.Count == 0) return null;
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("\n", entries)));
        return Convert.ToHexString(hash, 0, 8).ToLowerInvariant();
    }

    private List<JsonObject> EntriesFor(string sha256, string? board, string? scope)
    {
        lock (_gate)
        {
            if (_table?["entries"] is not JsonArray entries) return [];
            return entries.OfType<JsonObject>()
                .Where(e => string.Equals(Text(e, "sha256"), sha256, StringComparison.OrdinalIgnoreCase)
                            && (board is null || (Text(e, "board") ?? OwnBoard) == board)
                            && (scope is null || (Text(e, "scope") ?? "program") == scope))
                .Select(e => (JsonObject)e.DeepClone())
                .ToList();
        }
    }

    private static string? Text(JsonObject entry, string name)
        => entry[name] is JsonValue v && v.TryGetValue<string>(out var text) ? text : null;

    /// <summary>Sets the value at a dotted path, making the objects on the way; false where it already held that value.</summary>
    private static bool SetPath(JsonObject root, string path, JsonNode? value)
    {
        var parts = path.Split('.');
        JsonObject current = root;
        foreach (var part in parts[..^1])
        {
            if (current[part] is not JsonObject next)
            {
                next = new JsonObject();
                current[part] = next;
            }
            current = next;
        }
        var leaf = parts[^1];
        if (JsonNode.DeepEquals(current[leaf], value)) return false;
        current[leaf] = value?.DeepClone();
        return true;
    }
}
