using System.Text.Json;
using System.Text.Json.Nodes;

namespace Sellaren.WinUI.Migration;

/// <summary>
/// The settings files an import reads and merges: EFME's and PFME's carried over SELLAREN's own,
/// a value at a time, nested sections merged key by key.
/// </summary>
internal static class LegacyImportSettingsMerge
{
    private static readonly JsonDocumentOptions ReadOptions = new()
    {
        CommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };

    private static readonly JsonSerializerOptions WriteOptions = new() { WriteIndented = true };

    /// <summary>The settings file at <paramref name="path"/>, or null when it is missing, unreadable or not a JSON object.</summary>
    public static JsonObject? Read(string path)
    {
        try
        {
            return JsonNode.Parse(File.ReadAllText(path), documentOptions: ReadOptions) as JsonObject;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// EFME's settings as SELLAREN names them. EFME wrote the same file SELLAREN reads, so every
    /// value keeps its name; a value SELLAREN no longer reads is dropped at its next save.
    /// </summary>
    public static JsonObject EfmeUnderSellarenNames(JsonObject efme) => (JsonObject)efme.DeepClone();

    /// <summary>
    /// Writes every value of <paramref name="source"/> into <paramref name="target"/>: a section
    /// both hold is merged key by key, any other value replaces SELLAREN's. A key that
    /// <paramref name="protectedKeys"/> holds at the same place keeps the value already written.
    /// </summary>
    public static void Into(JsonObject target, JsonObject source, JsonObject? protectedKeys)
    {
        foreach (var (key, value) in source.ToList())
        {
            JsonNode? kept = protectedKeys?[key];
            if (value is JsonObject section && target[key] is JsonObject existing)
            {
                Into(existing, section, kept as JsonObject);
            }
            else if (protectedKeys is null || !protectedKeys.ContainsKey(key))
            {
                target[key] = value?.DeepClone();
            }
        }
    }

    /// <summary>Drops a log folder that lies inside EFME's own data folder: SELLAREN logs into its own.</summary>
    public static void ClearLogFolderInside(JsonObject merged, string? efmeDataDir)
    {
        if (efmeDataDir is not null
            && merged["logging"] is JsonObject logging
            && logging["directory"] is JsonValue value
            && value.TryGetValue(out string? folder)
            && !string.IsNullOrWhiteSpace(folder)
            && LegacyImporter.IsInside(folder, efmeDataDir))
        {
            logging.Remove("directory");
        }
    }

    /// <summary>The merged settings as the file's text.</summary>
    public static string ToText(JsonObject merged) => merged.ToJsonString(WriteOptions);
}
