using System.Text.Json;

namespace Sellaren.WinUI;

/// <summary>
/// Remembers, per game build, the board the cabinet is dressed as and the settings profile chosen for it.
/// </summary>
/// <remarks>
/// The record is a JSON file in the data directory, keyed by the program's full path.
/// </remarks>
internal static class ProgramChoices
{
    private const string FileName = "program-choices.json";

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>
    /// The board remembered for <paramref name="programPath"/>, or null when none is.
    /// </summary>
    public static string? Board(string programPath, string? storePath = null)
        => Load(storePath ?? DefaultPath()).GetValueOrDefault(Key(programPath))?.Board;

    /// <summary>
    /// The profile remembered for <paramref name="programPath"/>, as JSON, or null when none is.
    /// </summary>
    public static string? ProfileJson(string programPath, string? storePath = null)
        => Load(storePath ?? DefaultPath()).GetValueOrDefault(Key(programPath))?.ProfileJson;

    /// <summary>
    /// Records the board chosen for <paramref name="programPath"/>, leaving its profile alone.
    /// </summary>
    public static void RememberBoard(string programPath, string boardKey, string? storePath = null)
        => Update(programPath, storePath, entry => entry with { Board = boardKey });

    /// <summary>
    /// Records the profile chosen for <paramref name="programPath"/>, leaving its board alone.
    /// </summary>
    public static void RememberProfile(string programPath, string profileJson, string? storePath = null)
        => Update(programPath, storePath, entry => entry with { ProfileJson = profileJson });

    private static void Update(string programPath, string? storePath, Func<Entry, Entry> change)
    {
        string path = storePath ?? DefaultPath();
        // The whole file is read again just before writing, so other programs' entries are kept.
        Dictionary<string, Entry> entries = Load(path);
        string key = Key(programPath);
        // A new entry starts with both fields null, so each Remember call sets one field and keeps
        // the other.
        entries[key] = change(entries.GetValueOrDefault(key) ?? new Entry());

        try
        {
            // Creates the data folder if it is missing; does nothing when it exists.
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // Rewrites the whole record each time.
            File.WriteAllText(path, JsonSerializer.Serialize(entries, JsonOptions));
        }
        catch (IOException)
        {
            // Losing the record only means the choice is asked for again next time.
        }
        catch (UnauthorizedAccessException)
        {
            // Same as above.
        }
    }

    private static string DefaultPath() => Path.Combine(SellarenStorage.DataDirectory, FileName);

    /// <summary>
    /// Uppercased so paths differing only in case share one entry; the dictionaries then compare
    /// keys ordinally.
    /// </summary>
    private static string Key(string programPath) => Path.GetFullPath(programPath).ToUpperInvariant();

    private static Dictionary<string, Entry> Load(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                var entries = JsonSerializer.Deserialize<Dictionary<string, Entry>>(File.ReadAllText(path), JsonOptions);
                if (entries != null)
                    return new Dictionary<string, Entry>(entries, StringComparer.Ordinal);
            }
        }
        catch (IOException)
        {
            // An unreadable record means nothing is remembered.
        }
        catch (UnauthorizedAccessException)
        {
            // Same as above.
        }
        catch (JsonException)
        {
            // A torn write leaves the record empty; the next choice rewrites the whole file.
        }

        // A missing file, or a file holding JSON null, gives an empty record.
        return new Dictionary<string, Entry>(StringComparer.Ordinal);
    }

    private sealed record Entry(string? Board = null, string? ProfileJson = null);
}
