using System.Diagnostics.CodeAnalysis;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Sellaren.Core.Boards.Pluto6.Content;
using Sellaren.Core.Boards.Pluto6.State;

namespace Sellaren.Core.Boards.Pluto6.Programs;

/// <summary>
/// The program records a build knows, by image digest, in three layers: those shipped with the
/// build (<c>Assets/Programs</c>), those mined for the user (kept in the Pluto 6 data folder),
/// and those the open layout carries. A layout's record wins over the user's, which wins over the
/// shipped one. Published corrections are applied to records read from disk.
/// </summary>
public sealed class ProgramRecordStore
{
    private readonly object _gate = new();
    private readonly Dictionary<string, ProgramRecord> _layout = new(StringComparer.OrdinalIgnoreCase);
    private Dictionary<string, ProgramRecord>? _shipped;
    private Dictionary<string, ProgramRecord>? _user;
    private ContentHotfixTable? _hotfixes;

    /// <summary>The store the program shares.</summary>
    public static ProgramRecordStore Default { get; } = new();

    /// <summary>The record in force for an image.</summary>
    public bool TryGet(string sha256, [NotNullWhen(true)] out ProgramRecord? record)
    {
        lock (_gate)
        {
            record = null;
            return !string.IsNullOrEmpty(sha256)
                && (_layout.TryGetValue(sha256, out record)
                    || User().TryGetValue(sha256, out record)
                    || Shipped().TryGetValue(sha256, out record));
        }
    }

    /// <summary>The record shipped with the build for an image, whatever overlays it.</summary>
    public bool TryGetShipped(string sha256, [NotNullWhen(true)] out ProgramRecord? record)
    {
        lock (_gate)
        {
            record = null;
            return !string.IsNullOrEmpty(sha256) && Shipped().TryGetValue(sha256, out record);
        }
    }

    /// <summary>Whether the build ships a record for an image.</summary>
    public bool CarriesShipped(string sha256) => TryGetShipped(sha256, out _);

    /// <summary>Keeps a record for the user, on disk, so later runs know the program.</summary>
    /// <exception cref="InvalidDataException">The record does not validate.</exception>
    public void SaveUser(ProgramRecord record)
    {
        ProgramRecordValidation.Validate(record);
        lock (_gate)
        {
            var folder = UserFolder();
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, FileName(record.Sha256)),
                ProgramRecordJson.Serialize(record), new UTF8Encoding(false));
            User()[record.Sha256] = record;
        }
    }

    /// <summary>Lays a record over the others as the open layout's own.</summary>
    public void SaveLayout(ProgramRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        lock (_gate)
        {
            _layout[record.Sha256] = record;
        }
    }

    /// <summary>Replaces the layout layer with the records a layout carries; the first of a digest wins.</summary>
    public void UseLayoutRecords(IEnumerable<ProgramRecord> records)
    {
        ArgumentNullException.ThrowIfNull(records);
        lock (_gate)
        {
            _layout.Clear();
            foreach (var record in records)
            {
                _layout.TryAdd(record.Sha256, record);
            }
        }
    }

    /// <summary>Takes the layout's record for an image away; false when there was none.</summary>
    public bool RemoveLayoutRecord(string sha256)
    {
        lock (_gate)
        {
            return _layout.Remove(sha256);
        }
    }

    /// <summary>The corrections to apply to records read from disk; null for none.</summary>
    public void UseHotfixes(ContentHotfixTable? table)
    {
        lock (_gate)
        {
            _hotfixes = table;
            _shipped = null;
            _user = null;
        }
    }

    /// <summary>Drops the hand-set alignment of one reel from the record in force, laid as the layout's.</summary>
    public void ForgetHandSetAlignment(string sha256, int romReelIndex)
    {
        if (TryGet(sha256, out var record) && ProgramRecordOverlay.HasHandSetAlignment(record, romReelIndex))
        {
            SaveLayout(record with
            {
                HandSetAlignments = [.. record.HandSetAlignments!.Where(alignment => alignment.RomReelIndex != romReelIndex)],
            });
        }
    }

    private static string FileName(string sha256) => sha256[..Math.Min(16, sha256.Length)].ToUpperInvariant() + ".json";

    private static string UserFolder() => Path.Combine(Pluto6DataDirectory.Resolve(), "programs");

    private Dictionary<string, ProgramRecord> Shipped()
        => _shipped ??= Read(Path.Combine(AppContext.BaseDirectory, "Assets", "Programs"));

    private Dictionary<string, ProgramRecord> User() => _user ??= Read(UserFolder());

    /// <summary>Every record in a folder, corrected; a file that will not read is passed over.</summary>
    private Dictionary<string, ProgramRecord> Read(string folder)
    {
        var records = new Dictionary<string, ProgramRecord>(StringComparer.OrdinalIgnoreCase);
        if (!Directory.Exists(folder))
        {
            return records;
        }

        foreach (var file in Directory.EnumerateFiles(folder, "*.json").Order(StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                var text = File.ReadAllText(file);
                if (_hotfixes is { Count: > 0 } hotfixes && JsonNode.Parse(text) is JsonObject root)
                {
                    hotfixes.Apply(root, ContentHotfixKind.ProgramRecord, root["sha256"]?.GetValue<string>());
                    text = root.ToJsonString();
                }

                var record = ProgramRecordJson.Deserialize(text);
                ProgramRecordValidation.Validate(record);
                records.TryAdd(record.Sha256, record);
            }
            catch (Exception error) when (error is JsonException or InvalidDataException or IOException
                or UnauthorizedAccessException or InvalidOperationException)
            {
                // One unreadable record must not hide the others.
            }
        }

        return records;
    }
}
