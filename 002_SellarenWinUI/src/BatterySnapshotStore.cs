using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Sellaren.WinUI;

/// <summary>
/// File-pair persistence for <see cref="BatterySnapshot"/>s: each snapshot is two files
/// in &lt;battery dir&gt;/snapshots/ — the raw <c>.nvram</c> bytes beside a tiny
/// <c>.json</c> sidecar holding the name, capture time and counters.
/// </summary>
internal static class BatterySnapshotStore
{
    private const string Subfolder = "snapshots";
    private const string PayloadExtension = ".nvram";

    /// <summary>The folder a battery's snapshots live in.</summary>
    public static string DirectoryFor(string batteryPath) =>
        RollbackPointStore.DirectoryFor(batteryPath, Subfolder);

    /// <summary>Lists the snapshots newest-first.</summary>
    public static IReadOnlyList<BatterySnapshot> List(string batteryPath)
    {
        var entries = RollbackPointStore.List(DirectoryFor(batteryPath), PayloadExtension,
            static json => JsonSerializer.Deserialize<Sidecar>(json, JsonOptions));

        var snapshots = new List<BatterySnapshot>(entries.Count);
        foreach (var (id, dataPath, metadataPath, sidecar) in entries)
            snapshots.Add(new BatterySnapshot(id, sidecar.Name, sidecar.CapturedUtc, dataPath, metadataPath));

        // Newest first, because b is compared to a. List.Sort is not stable, so snapshots with
        // equal capture times may come back in any order.
        snapshots.Sort(static (a, b) => b.CapturedUtc.CompareTo(a.CapturedUtc));
        return snapshots;
    }

    /// <summary>Allocates a new snapshot id in the battery's snapshot folder and writes its sidecar.</summary>
    public static BatterySnapshot Create(string batteryPath, string name, SnapshotStats? stats)
    {
        var directory = DirectoryFor(batteryPath);
        // UTC, so list order does not shift with time-zone or daylight-saving changes.
        var captured = DateTime.UtcNow;
        var (id, dataPath, metadataPath) = RollbackPointStore.AllocateId(directory, PayloadExtension);
        // A null name throws here; surrounding whitespace is dropped before saving.
        var snapshot = new BatterySnapshot(id, name.Trim(), captured, dataPath, metadataPath);

        // Only the sidecar is written here; the caller must write the battery bytes to
        // BatteryPath.
        WriteSidecar(snapshot, stats);
        return snapshot;
    }

    /// <summary>Reads a snapshot's saved counters, or null if absent or damaged.</summary>
    public static SnapshotStats? ReadStats(BatterySnapshot snapshot)
    {
        try
        {
            var sidecar = JsonSerializer.Deserialize<Sidecar>(File.ReadAllText(snapshot.MetadataPath), JsonOptions);
            // A sidecar whose JSON is just "null" deserializes to null, giving null stats.
            return sidecar?.Stats;
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
        catch (JsonException) { return null; }
    }

    /// <summary>Renames in place; returns the updated descriptor. Only the sidecar changes —
    /// the payload file and its id stay, and the raw bytes are never touched.</summary>
    public static BatterySnapshot Rename(BatterySnapshot snapshot, string newName)
    {
        var renamed = snapshot with { Name = newName.Trim() };
        // Counters are carried over from the old sidecar. If that sidecar is missing or
        // unreadable, ReadStats gives null and the renamed sidecar is written without counters.
        WriteSidecar(renamed, ReadStats(snapshot));
        return renamed;
    }

    /// <summary>Deletes both files.</summary>
    public static void Delete(BatterySnapshot snapshot) =>
        RollbackPointStore.Delete(snapshot.BatteryPath, snapshot.MetadataPath);

    private static void WriteSidecar(BatterySnapshot snapshot, SnapshotStats? stats)
    {
        var sidecar = new Sidecar
        {
            Name = snapshot.Name,
            CapturedUtc = snapshot.CapturedUtc,
            Stats = stats,
        };
        Sellaren.Core.Storage.AtomicFile.WriteAllText(
            snapshot.MetadataPath, JsonSerializer.Serialize(sidecar, JsonOptions));
    }

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    /// <summary>The sidecar's shape.</summary>
    private sealed class Sidecar
    {
        /// <summary>
        /// Defaults to empty so a sidecar missing Name never yields a null name.
        /// </summary>
        public string Name { get; set; } = string.Empty;
        public DateTime CapturedUtc { get; set; }
        public SnapshotStats? Stats { get; set; }
    }
}
