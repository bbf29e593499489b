using System.Text.Json;

namespace Sellaren.WinUI;

/// <summary>
/// Remembers, per program, the files a person located for it when its own folder lacked them, so
/// the next build from that program finds them without asking again.
/// </summary>
/// <remarks>
/// The record is a JSON file in the data directory, keyed by the program's full path.
/// </remarks>
internal static class LocatedProgramFiles
{
    private const string FileName = "located-program-files.json";

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>The files located for <paramref name="programPath"/> by the name it gives them; empty when none were.</summary>
    public static IReadOnlyDictionary<string, string> For(string programPath, string? storePath = null) =>
        Load(storePath ?? DefaultPath()).GetValueOrDefault(Key(programPath))
        ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>Adds <paramref name="located"/> to what is remembered for <paramref name="programPath"/>.</summary>
    public static void Remember(string programPath, IReadOnlyDictionary<string, string> located, string? storePath = null)
    {
        if (located.Count == 0) return;
        string path = storePath ?? DefaultPath();
        // The whole file is read again just before writing, so other programs' entries are kept.
        var entries = Load(path);
        var key = Key(programPath);
        var files = new Dictionary<string, string>(entries.GetValueOrDefault(key) ?? [], StringComparer.OrdinalIgnoreCase);
        foreach (var (name, file) in located) files[name] = file;
        entries[key] = files;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllText(path, JsonSerializer.Serialize(entries, JsonOptions));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Losing the record only means the files are asked for again next time.
        }
    }

    private static string DefaultPath() => Path.Combine(SellarenStorage.DataDirectory, FileName);

    private static string Key(string programPath) => Path.GetFullPath(programPath).ToUpperInvariant();

    private static Dictionary<string, Dictionary<string, string>> Load(string path)
    {
        try
        {
            if (File.Exists(path))
                return JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(path)) ?? [];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            // An unreadable record counts as empty.
        }
        return [];
    }
}
