using Sellaren.Layout;
using Xunit;

namespace Sellaren.Tests.Services;

/// <summary>
/// The one-window club's save as SaveClub does it, beneath the window: every node rebuilt from
/// its edited manifest over what it was loaded with, the stations under the master, and the file
/// read back into the station bundles the club's hosts start from.
/// </summary>
public class ClubSaveTests
{
    private static LayoutBundle Cabinet(string id) =>
        new(new LayoutManifest { Id = id, Name = id, DipSwitches = 0x01 }, roms: new() { [id + ".bin"] = [1, 2] }) { ProfileJson = "{}" };

    /// <summary>MainWindow.NodeBundle: the node as its file holds it, its manifest as edited.</summary>
    private static LayoutBundle Node(LayoutBundle loaded, LayoutManifest edited, IReadOnlyList<LayoutBundle>? stations) =>
        LayoutBundle.Rebuild(edited, loaded.Assets, loaded.Roms, loaded.ProfileJson, loaded.VariantProfiles, loaded.OtherEntries, stations);

    [Fact]
    public void ClubOfTwoStationsSavesItsEditsAndLoadsBack()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("sellaren-club-").FullName, "club.sellaren");
        try
        {
            LayoutBundleWriter.WriteFile(ClubAssembler.Build(Cabinet("master"), Cabinet("seat"), playerCount: 2, assignPlayerDips: false), path);
            var opened = LayoutBundleReader.ReadFile(path);
            Assert.Equal(2, opened.Nodes.Count);

            var stations = opened.Nodes.Select((n, i) => Node(n, n.Manifest with { Name = $"Seat {i + 1}" }, null)).ToList();
            LayoutBundleWriter.WriteFile(Node(opened, opened.Manifest with { Name = "Our club" }, stations), path);

            var back = LayoutBundleReader.ReadFile(path);
            Assert.Equal("Our club", back.Manifest.Name);
            Assert.Equal(opened.Manifest.Nodes.Select(n => n.EntryPrefix), back.Manifest.Nodes.Select(n => n.EntryPrefix));
            Assert.Equal(["Seat 1", "Seat 2"], back.Nodes.Select(n => n.Manifest.Name));
            Assert.Equal(opened.Nodes.Select(n => n.Manifest.Id), back.Nodes.Select(n => n.Manifest.Id));
            Assert.All(back.Nodes, n => Assert.Equal([1, 2], n.Roms["seat.bin"]));
        }
        finally
        {
            Directory.Delete(Path.GetDirectoryName(path)!, recursive: true);
        }
    }
}
