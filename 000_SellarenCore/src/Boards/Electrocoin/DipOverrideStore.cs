using System.Text.Json;
using Sellaren.Core.Storage;

namespace Sellaren.Core.Boards.Electrocoin;

/// <summary>
/// The operator's DIP relabellings, one a game, kept in one JSON file keyed by the game ROM's
/// SHA-256. An unreadable file reads as no relabellings.
/// </summary>
public sealed class DipOverrideStore(string path)
{
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    private readonly object _gate = new();

    /// <summary>The file the relabellings are kept in.</summary>
    public string Path { get; } = path ?? throw new ArgumentNullException(nameof(path));

    /// <summary>The relabelling of the game whose ROM hashes to <paramref name="romSha"/>, or null.</summary>
    public DipPlanOverride? Get(string? romSha)
    {
        if (string.IsNullOrEmpty(romSha)) return null;
        lock (_gate) return Read().GetValueOrDefault(romSha.ToLowerInvariant());
    }

    /// <summary>Keeps a game's relabelling; an empty one removes it.</summary>
    public void Set(string romSha, DipPlanOverride over)
    {
        ArgumentException.ThrowIfNullOrEmpty(romSha);
        ArgumentNullException.ThrowIfNull(over);
        lock (_gate)
        {
            var all = Read();
            if (over.IsEmpty) all.Remove(romSha.ToLowerInvariant());
            else all[romSha.ToLowerInvariant()] = over;
            Write(all);
        }
    }

    /// <summary>Forgets a game's relabelling.</summary>
    public void Clear(string romSha)
    {
        ArgumentException.ThrowIfNullOrEmpty(romSha);
        lock (_gate)
        {
            var all = Read();
            if (all.Remove(romSha.ToLowerInvariant())) Write(all);
        }
    }

    private Dictionary<string, DipPlanOverride> Read()
    {
        try
        {
            if (File.Exists(Path))
                return JsonSerializer.Deserialize<Dictionary<string, DipPlanOverride>>(File.ReadAllText(Path), Options)
                       ?? [];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
        return [];
    }

    private void Write(Dictionary<string, DipPlanOverride> all)
    {
        var folder = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(Path));
        if (folder is not null) Directory.CreateDirectory(folder);
        AtomicFile.WriteAllText(Path, JsonSerializer.Serialize(all, Options), new System.Text.UTF8Encoding(false));
    }
}
