/*
 * Exercises stores kept in the data folder, which each test points at a fresh temporary folder
 * through the data-dir environment variable. Battery snapshots and save states are created,
 * listed, renamed and deleted along with their stats sidecars. The crash breadcrumb sweeps
 * finished sessions' files and writes its own. Editor settings are read from hand-written JSON and
 * saved back.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Sellaren.WinUI;
using Xunit;

namespace Sellaren.Tests.Windows;

/// <summary>Stores that live in the data folder, pointed at a temporary one through SELLAREN_DATA_DIR.</summary>
public sealed class DataFolderTests : IDisposable
{
    /// <summary>
    /// The earlier value is captured before the constructor overwrites it, so Dispose can restore
    /// it, null included.
    /// </summary>
    private readonly string? _was = Environment.GetEnvironmentVariable(PortableMode.DataDirEnvVar);
    private readonly string _data = Directory.CreateTempSubdirectory("sellaren-windows-").FullName;

    public DataFolderTests() => Environment.SetEnvironmentVariable(PortableMode.DataDirEnvVar, _data);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable(PortableMode.DataDirEnvVar, _was);
        Directory.Delete(_data, recursive: true);
    }

    [Fact]
    public void SnapshotsListNewestFirstOnlyWithTheirBytesAndKeepCountersThroughARename()
    {
        var battery = Path.Combine(_data, "game.nv");
        // Names are trimmed, so " first " lists as first.
        var older = BatterySnapshotStore.Create(battery, " first ", new SnapshotStats { GamesPlayed = 3, WinningsTenP = 120 });
        File.WriteAllBytes(older.BatteryPath, [1]);
        // The pause lets the two snapshots sort apart for newest-first order.
        Thread.Sleep(20);
        var newer = BatterySnapshotStore.Create(battery, "second", null);
        File.WriteAllBytes(newer.BatteryPath, [2]);
        // A snapshot whose battery file is never written is left out of the list.
        BatterySnapshotStore.Create(battery, "no bytes", null);

        Assert.Equal(["second", "first"], BatterySnapshotStore.List(battery).Select(s => s.Name));
        Assert.StartsWith(Path.Combine(_data, "snapshots", "game"), older.MetadataPath);

        // Renaming trims the new name and keeps the stats.
        var renamed = BatterySnapshotStore.Rename(older, "kept ");
        Assert.Equal(3, BatterySnapshotStore.ReadStats(renamed)!.GamesPlayed);
        BatterySnapshotStore.Delete(newer);
        Assert.Equal(["kept"], BatterySnapshotStore.List(battery).Select(s => s.Name));
        Assert.Equal([1], File.ReadAllBytes(renamed.BatteryPath));
    }

    [Fact]
    public void SaveStatesCarryTheirStatsAndARenameWithoutASidecarFallsBackToTheState()
    {
        var battery = Path.Combine(_data, "game.nv");
        var state = SaveStateStore.Create(battery, "spin", "abc", "Standard", 7, new SnapshotStats { GamesPlayed = 4, WinningsTenP = 125 });
        File.WriteAllBytes(state.StatePath, [1]);

        var listed = Assert.Single(SaveStateStore.List(battery));
        Assert.Equal((4, 125L, "abc", 7L), (listed.GamesPlayed, listed.WinningsTenP, listed.RomSha, listed.SpinIndex));
        // WinningsTenP counts tenpences, so 125 shows as £12.50.
        Assert.Contains("games 4   won £12.50", new SaveStateRow(listed).Detail);

        // With the sidecar deleted, the rename still finds the profile name from the state itself.
        File.Delete(state.MetadataPath);
        var renamed = SaveStateStore.Rename(state, " again ");
        Assert.Equal(("again", "Standard"), (SaveStateStore.ReadInfo(renamed)!.Name, SaveStateStore.ReadInfo(renamed)!.ProfileName));
        SaveStateStore.Delete(renamed);
        Assert.Empty(SaveStateStore.List(battery));
    }

    [Fact]
    public void TheBreadcrumbSweepsFinishedSessionsAndSignsOffClean()
    {
        // The first pid from 4,000,000 up that Probe reports as having no process is used for a
        // finished session.
        int dead = Enumerable.Range(4_000_000, 1000).First(pid => SessionBreadcrumbFiles.Probe(pid) is null);
        var finished = Path.Combine(_data, SessionBreadcrumbFiles.FileName(dead));
        File.WriteAllText(finished, JsonSerializer.Serialize(
            new BreadcrumbSession(BreadcrumbSession.CleanExit, dead, "", "", "", 0, [])));
        // A half-written .tmp beside that file is swept as well.
        File.WriteAllText(finished + ".tmp", "{");

        // Start removes the dead session's files and writes this process's own breadcrumb with the
        // status running.
        CrashBreadcrumb.Start();
        var own = Path.Combine(_data, SessionBreadcrumbFiles.FileName(Environment.ProcessId));
        Assert.Equal("running", (string?)JsonNode.Parse(File.ReadAllText(own))!["Status"]);
        Assert.False(File.Exists(finished));
        Assert.False(File.Exists(finished + ".tmp"));

        CrashBreadcrumb.MarkCleanExit();
        Assert.Equal(BreadcrumbSession.CleanExit, (string?)JsonNode.Parse(File.ReadAllText(own))!["Status"]);
    }

    [Fact]
    public void SettingsReadCommentsAndCamelCaseEnumsKeepDefaultsAndDropRetiredValues()
    {
        // The reader accepts a comment and a trailing comma, reads camelCase enum names and
        // ignores the unknown retired key.
        var settings = JsonSerializer.Deserialize<EditorSettings>("""
            { // written by hand
              "visualEffectsQuality": "reduced", "reelLamps": "alwaysOff", "masterVolume": 40, "retired": 1,
            }
            """, EditorSettings.JsonOptions)!;
        Assert.Equal((VisualEffectsQuality.Reduced, ReelLampsMode.AlwaysOff, 40), (settings.VisualEffectsQuality, settings.ReelLamps, settings.MasterVolume));
        // Properties the JSON leaves out keep their defaults.
        Assert.True(settings.ShowToolbar);

        settings.RememberActiveSkin("L1", "night");
        var saved = JsonSerializer.Serialize(settings, EditorSettings.JsonOptions);
        Assert.Contains("\"reelLamps\": \"alwaysOff\"", saved);
        // The unknown key is not written back.
        Assert.DoesNotContain("retired", saved);
        Assert.Equal("night", JsonSerializer.Deserialize<EditorSettings>(saved, EditorSettings.JsonOptions)!.ActiveSkinFor("L1"));
        // Skin choices are keyed by layout id without regard to case, and null forgets the choice.
        settings.RememberActiveSkin("l1", null);
        Assert.Null(settings.ActiveSkinFor("L1"));
    }
}
