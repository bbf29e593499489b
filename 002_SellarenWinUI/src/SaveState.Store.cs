using System.Globalization;
using System.Text.Json;
using Sellaren.Core.Storage;

namespace Sellaren.WinUI;

/// <summary>
/// Metadata sidecar for one save state on a battery (<c>savestates/</c> subfolder of that battery's
/// rollback directory), written beside its <c>.efms</c> capsule.
/// </summary>
internal sealed class SaveStateInfo
{
    public string Name { get; set; } = string.Empty;
    public DateTime CapturedUtc { get; set; }

    /// <summary>Hash of the ROM image recorded at capture.</summary>
    public string? RomSha { get; set; } = string.Empty;

    public string ProfileName { get; set; } = string.Empty;
    public long SpinIndex { get; set; }
    public SnapshotStats? Stats { get; set; }
}

/// <summary>A listed save state: the state, its name, when it was captured, and a short readout.</summary>
internal sealed class SaveStateRow : IRollbackRow<SaveState>
{
    public SaveStateRow(SaveState state)
    {
        State = state;
        // Local time and current culture are for display only.
        Captured = state.CapturedUtc.ToLocalTime().ToString("ddd d MMM yyyy, HH:mm", CultureInfo.CurrentCulture);
        // WinningsTenP counts tenths of a pound, so dividing by 10.0 gives pounds, e.g. 125 shows
        // as £12.50.
        Detail = $"{state.ProfileName}   games {state.GamesPlayed}   won £{state.WinningsTenP / 10.0:0.00}";
    }

    /// <summary>The underlying state.</summary>
    public SaveState State { get; }

    /// <summary>The state, for the per-battery list viewmodel's <c>IRollbackRow&lt;T&gt;</c> shape.</summary>
    public SaveState Item => State;

    public string Id => State.Id;
    public string Name => State.Name;
    public string Detail { get; }
    public string Captured { get; }
}

/// <summary>
/// Save-state capsules for one battery: directory placement, listing,
/// creation, relabelling, removal.
/// </summary>
internal static class SaveStateStore
{
    private const string Subfolder = "savestates";
    private const string PayloadExtension = ".efms";

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public static string DirectoryFor(string batteryPath) => RollbackPointStore.DirectoryFor(batteryPath, Subfolder);

    /// <summary>
    /// Tuple items go to ToSaveState in its parameter order, so Item4 (the parsed sidecar) comes
    /// second. The list is newest first by CapturedUtc, not by the local display string.
    /// </summary>
    public static IReadOnlyList<SaveState> List(string batteryPath) =>
        RollbackPointStore.List(DirectoryFor(batteryPath), PayloadExtension, json => JsonSerializer.Deserialize<SaveStateInfo>(json, JsonOptions))
            .Select(e => ToSaveState(e.Item1, e.Item4, e.Item2, e.Item3))
            .OrderByDescending(s => s.CapturedUtc)
            .ToList();

    public static SaveState Create(string batteryPath, string name, string? romSha, string profileName, long spinIndex, SnapshotStats stats)
    {
        string directory = DirectoryFor(batteryPath);
        DateTime now = DateTime.UtcNow;
        (string id, string statePath, string metaPath) = RollbackPointStore.AllocateId(directory, PayloadExtension);
        SaveStateInfo info = new()
        {
            Name = name.Trim(),
            CapturedUtc = now,
            RomSha = romSha,
            ProfileName = profileName,
            SpinIndex = spinIndex,
            Stats = stats,
        };

        // Only the sidecar is written here; nothing in this method writes the capsule at
        // statePath. A failed sidecar write is swallowed, so a state is still returned.
        WriteSidecar(metaPath, info);

        return ToSaveState(id, info, statePath, metaPath);
    }

    /// <summary>Read a state's metadata sidecar; <c>null</c> when unreadable.</summary>
    public static SaveStateInfo? ReadInfo(SaveState state)
    {
        try
        {
            // A sidecar holding the JSON literal null deserializes to null, the same result as an
            // unreadable file.
            return JsonSerializer.Deserialize<SaveStateInfo>(File.ReadAllText(state.MetadataPath), JsonOptions);
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Change a state's name, leaving its capsule untouched.
    /// </summary>
    public static SaveState Rename(SaveState state, string newName)
    {
        // Missing sidecar falls back to what the state itself already carries.
        SaveStateInfo info = ReadInfo(state) ?? new SaveStateInfo
        {
            Name = newName.Trim(),
            CapturedUtc = state.CapturedUtc,
            RomSha = state.RomSha,
            ProfileName = state.ProfileName,
            SpinIndex = state.SpinIndex
        };

        // Also set when the sidecar was read, since the fallback is the only branch that already
        // took the new name. The fallback carries no Stats, so the rewritten sidecar then reports
        // 0 games and £0.00.
        info.Name = newName.Trim();
        WriteSidecar(state.MetadataPath, info);

        return ToSaveState(state.Id, info, state.StatePath, state.MetadataPath);
    }

    public static void Delete(SaveState state) => RollbackPointStore.Delete(state.StatePath, state.MetadataPath);

    /// <summary>
    /// A sidecar without Stats maps to 0 games played and 0 winnings rather than failing.
    /// </summary>
    private static SaveState ToSaveState(string id, SaveStateInfo info, string statePath, string metaPath)
    {
        SnapshotStats? stats = info.Stats;
        return new SaveState(
            id, info.Name, info.CapturedUtc, info.RomSha, info.ProfileName, info.SpinIndex,
            stats?.GamesPlayed ?? 0, stats?.WinningsTenP ?? 0L, statePath, metaPath);
    }

    /// <summary>
    /// IO and access failures are swallowed so saving or renaming still completes; the metadata may
    /// then be missing or stale.
    /// </summary>
    private static void WriteSidecar(string path, SaveStateInfo info)
    {
        try { AtomicFile.WriteAllText(path, JsonSerializer.Serialize(info, JsonOptions)); }
        catch (IOException) { /* never block an action on the sidecar */ }
        catch (UnauthorizedAccessException) { }
    }
}
