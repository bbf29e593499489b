/*
 * Exercises writers that change one part of a saved .sellaren zip in place. The constructor writes
 * a fresh bundle for each test, with a layout, one asset, two roms and a profile holding a
 * non-ASCII note. Layout writers must set their keys and leave assets intact. Profile writers must
 * keep neighbouring members, add roms and decline writes they cannot place. Entry reads a JSON
 * entry straight from the zip, so the stored form can be checked and not only what the reader
 * makes of it.
 */
using System.IO.Compression;
using System.Text.Json.Nodes;
using Sellaren.Layout;
using Sellaren.WinUI;
using Xunit;

namespace Sellaren.Tests.Windows;

public sealed class BundleWriterTests : IDisposable
{
    private readonly string _path = Path.Combine(Path.GetTempPath(), $"writers-{Guid.NewGuid():N}.sellaren");

    public BundleWriterTests()
    {
        var manifest = new LayoutManifest
        {
            Id = "L1", Name = "Before", Board = "electrocoin", PercentLinkIndex = 3,
            Elements = [new ButtonElement { Id = "start", Key = new KeyChord(32) }],
        };
        LayoutBundleWriter.WriteFile(new LayoutBundle(manifest,
            assets: new Dictionary<string, byte[]> { ["assets/a.png"] = [1, 2] },
            roms: new Dictionary<string, byte[]> { ["game.rom"] = [7], ["old_snd.rom"] = [8] })
            { ProfileJson = """{"dip": {"hasDataPak": true}, "note": "é"}""" }, _path);
    }

    public void Dispose() => File.Delete(_path);

    private JsonNode Entry(string name)
    {
        using var archive = ZipFile.OpenRead(_path);
        return JsonNode.Parse(BundleJsonFieldWriter.ReadText(BundleJsonFieldWriter.FindEntry(archive, name)!))!;
    }

    [Fact]
    public void LayoutWritersSetTheirOwnKeysAndLeaveTheRestOfTheBundle()
    {
        // Each writer works on the file path, and the results of the calls stack.
        Assert.True(BundleManifestNameWriter.Write(_path, "Café"));
        Assert.True(BundleDipSwitchWriter.Write(_path, 0xc8));
        Assert.True(BundlePercentReportWriter.Write(_path, true));
        Assert.True(BundleRomVariantWriter.Write(_path, "v2"));
        Assert.True(BundleButtonKeyWriter.Write(_path, "main", "main", "start", new KeyChord(65, 2)));
        // When the first two names differ, the write is refused.
        Assert.False(BundleButtonKeyWriter.Write(_path, "other", "main", "start", null));

        var read = LayoutBundleReader.ReadFile(_path);
        Assert.Equal("Café", read.Manifest.Name);
        Assert.Equal((byte)0xc8, read.Manifest.DipSwitches);
        // The percent link index, which was 3, is gone after these writes.
        Assert.Null(read.Manifest.PercentLinkIndex);
        Assert.True(read.Manifest.ReportSelectedPercentage);
        Assert.Equal("v2", read.Manifest.SelectedRomVariantId);
        Assert.Equal(new KeyChord(65, 2), ((ButtonElement)read.Manifest.Elements.Single()).Key);
        Assert.Equal([1, 2], read.Assets["assets/a.png"]);
        // The stored JSON holds the dip switches as the hex string 0xc8, while the reader gives
        // the byte.
        Assert.Equal("0xc8", (string?)Entry("layout.json")["dipSwitches"]);

        // False and null remove their keys from layout.json rather than writing false or null
        // values.
        Assert.True(BundlePercentReportWriter.Write(_path, false));
        Assert.True(BundleRomVariantWriter.Write(_path, null));
        Assert.True(BundleButtonKeyWriter.Write(_path, "main", "main", "start", null));
        var cleared = Entry("layout.json");
        Assert.Null(cleared["reportSelectedPercentage"]);
        Assert.Null(cleared["selectedRomVariantId"]);
        Assert.Null(cleared["elements"]![0]!["key"]);
    }

    [Fact]
    public void ProfileWritersTouchOnlyTheirMembersAndDeclineWhatTheyCannotPlace()
    {
        Assert.True(BundleProfileTokenWriter.Write(_path, [true, false]));
        // The sound rom writer adds new.snd and names it in the profile, and old_snd.rom no longer
        // appears among the roms.
        Assert.True(BundleSoundRomWriter.Write(_path, "new.snd", [9]));
        var profile = Entry("profile.json");
        // The token flags land inside dip, next to the existing hasDataPak, and the é note
        // survives.
        Assert.Equal("[true,false]", profile["dip"]!["jackpotInTokens"]!.ToJsonString());
        Assert.True((bool)profile["dip"]!["hasDataPak"]!);
        Assert.Equal("é", (string?)profile["note"]);
        Assert.Equal("new.snd", (string?)profile["soundRom"]);
        var roms = LayoutBundleReader.ReadFile(_path).Roms;
        Assert.Equal(["game.rom", "new.snd"], roms.Keys.Order());

        // A missing entry stops a multi-entry write before anything is replaced.
        var replacements = new Dictionary<string, string> { ["profile.json"] = "{}", ["missing.json"] = "{}" };
        // All entries are checked first, so profile.json keeps its soundRom even though it was
        // listed for replacement.
        Assert.False(BundleJsonFieldWriter.WriteTextEntries(_path, replacements, out var reason));
        Assert.Equal("missing.json is missing", reason);
        Assert.Equal("new.snd", (string?)Entry("profile.json")["soundRom"]);

        Assert.True(BundleJsonFieldWriter.WriteTextEntries(_path, new Dictionary<string, string> { ["profile.json"] = "{}" }, out _));
        // Once the profile is an empty object, a one-flag token write is declined, and a file that
        // does not exist also gives false.
        Assert.False(BundleProfileTokenWriter.Write(_path, [true]));
        Assert.False(BundleDipSwitchWriter.Write(_path + ".absent", 1));
    }
}
