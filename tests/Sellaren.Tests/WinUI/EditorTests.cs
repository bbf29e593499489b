/*
 * Covers helpers the editor relies on: pruning bundle assets on save, turning a typed name into a
 * layout file name, writing profile corrections for a bundle's program, the electromechanical
 * circuit editor with undo and text save, resting a stopped reel's drawn position, and reading a
 * chaser lamp. The correction test loads the shared static App.ProfileHeals list and must empty it
 * again afterwards, because other tests see the same state.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Sellaren.Core.Boards.Electromech.Circuit;
using Sellaren.Core.Boards.Electromech.Netlist;
using Sellaren.Core.Reels;
using Sellaren.Layout;
using Sellaren.Layout.Editing;
using Sellaren.WinUI;
using Sellaren.WinUI.Rendering;
using Xunit;

namespace Sellaren.Tests.WinUI;

public class EditorTests
{
    [Fact]
    public void ASaveKeepsOnlyThePicturesTheLayoutNamesOrItsBoardImplies()
    {
        var manifest = new LayoutManifest
        {
            Id = "L1",
            Name = "Test",
            Elements = [new StaticImageElement { Id = "a", Image = "assets/used.png" }],
            ReelTheme = new Dictionary<int, string> { [3] = "assets/band.png" },
        };
        var assets = new Dictionary<string, byte[]>
        {
            ["assets/used.png"] = [1], ["assets/band.png"] = [2], ["assets/stale.png"] = [3], ["assets/board.png"] = [4],
        };

        // Assets are kept when an element or the reel theme names them or the predicate claims
        // them for the board, and the one stale picture is counted in dropped.
        var kept = AssetPruner.Prune(manifest, assets, out var dropped, path => path == "assets/board.png");

        Assert.Equal(["assets/band.png", "assets/board.png", "assets/used.png"], kept.Keys.Order());
        Assert.Equal(1, dropped);
        // Surrounding spaces and the .sellaren extension are stripped, while a path separator or a
        // reserved device name such as CON gives null.
        Assert.Equal("My layout", LayoutFileName.Resolve("  My layout.sellaren "));
        Assert.Null(LayoutFileName.Resolve("a/b"));
        Assert.Null(LayoutFileName.Resolve("CON"));
    }

    [Fact]
    public void KeepingLayoutFixesWritesTheCorrectionsForItsProgramIntoTheBundle()
    {
        var rom = Encoding.ASCII.GetBytes("a program of the test's own");
        var sha = Convert.ToHexString(SHA256.HashData(rom)).ToLowerInvariant();
        // The entry is keyed by the lowercase hex SHA-256 of the program bytes, so it matches only
        // the game.rom written below.
        App.ProfileHeals.Load($$$"""{"entries": [{"sha256": "{{{sha}}}", "set": {"dip.hasDataPak": true}}]}""");
        var path = Path.Combine(Path.GetTempPath(), $"heal-{Guid.NewGuid():N}.sellaren");
        try
        {
            LayoutBundleWriter.WriteFile(new LayoutBundle(new LayoutManifest { Id = "L1", Name = "Healed", Board = "electrocoin" },
                roms: new Dictionary<string, byte[]> { ["game.rom"] = rom }) { ProfileJson = """{"dip": {}}""" }, path);

            // A layout id that differs from the bundle's L1 is refused with a reason.
            Assert.False(BundleProfileHealWriter.TryWrite(path, "another", out _, out var refused));
            Assert.NotNull(refused);
            Assert.True(BundleProfileHealWriter.TryWrite(path, "L1", out var written, out _));

            var profile = JsonNode.Parse(LayoutBundleReader.ReadFile(path).ProfileJson!)!;
            Assert.True(profile["dip"]!["hasDataPak"]!.GetValue<bool>());
            // The returned bundle's profile is exactly what now sits in the file.
            Assert.Equal(written!.ProfileJson, LayoutBundleReader.ReadFile(path).ProfileJson);
        }
        finally
        {
            File.Delete(path);
            App.ProfileHeals.Load("""{"entries": []}""");
        }
    }

    [Fact]
    public void TheCircuitEditorWiresPartsUndoesAndSavesTextThatReadsBack()
    {
        var editor = new EmCircuitEditor(EmNetlist.Read(Encoding.UTF8.GetBytes("Lamp L1 \"A\" \"B\"\n")));
        var relay = editor.Add("Relay", null);
        var lamp = editor.Find("L1")!;

        editor.Connect(editor.Pins(lamp)[0], editor.Pins(relay)[1]);
        // Pin paths number from 1, so the lamp's first pin and the relay's second pin share one
        // net.
        Assert.Equal(["L1.Pin 1", "Relay1.Pin 2"], editor.NetOf("L1.Pin 1")!.Nodes.Select(n => n.Path).Order());
        // The new relay draws a warning, not an error, from Check.
        Assert.Contains(editor.Check(), issue => !issue.IsError && issue.Path == "Relay1");
        // The cam is added before its pattern is rejected, which is why Cam1 appears among the
        // saved parts.
        Assert.Throws<FormatException>(() => editor.SetCamPattern(editor.Add("Cam", null), "90-10"));

        var saved = EmNetlist.Read(editor.Save());
        Assert.Equal(["Cam1", "L1", "Relay1"], saved.Parts.Select(p => p.Name).Order());
        // Two undos reach back past the connection, leaving L1.Pin 1 in no net while the editor
        // stays dirty.
        editor.Undo();
        editor.Undo();
        Assert.Null(editor.NetOf("L1.Pin 1"));
        Assert.True(editor.Dirty);
    }

    [Fact]
    public void AReelThatHasStoppedIsDrawnOnItsNearestStop()
    {
        var detent = new ReelRestDetent();
        // One reel of 20 symbols at 4 steps each gives an 80-step band.
        detent.Configure(ReelBands.Placeholder(1, symbols: 20, stepsPerSymbol: 4));
        var drawn = new[] { 13.6 };

        detent.Apply(0, [14], drawn);
        // At 30,000 the position is unchanged but the drawn value is not yet touched. By 70,000 it
        // is replaced by the stop at 16.
        detent.Apply(30_000, [14], drawn);
        Assert.Equal(13.6, drawn[0]);
        detent.Apply(70_000, [14], drawn);
        Assert.Equal(16, drawn[0]);
        drawn[0] = 15.2;
        // A new position restarts the wait, so 15.2 is drawn as given.
        detent.Apply(80_000, [15], drawn);
        Assert.Equal(15.2, drawn[0]);
    }

    [Fact]
    public void AChaserLampWithoutBlendChannelsLightsOnItsChase()
    {
        // A step time of 1e9 milliseconds keeps the chase from advancing during the test, and with
        // no blend channels the read is 2.
        var lamp = new LampElement { Id = "c", Lamp = new LampBinding(0, 0), Chaser = new LampChaser { Step = 1, StepMilliseconds = 1e9 } };
        // The frame carries eight zero lamp bytes and otherwise empty state.
        var frame = new Sellaren.Cabinet.CabinetFrame(0, new Sellaren.Core.Boards.CabinetSnapshot(0, new byte[8], [], "", 0, []),
            1, [], 0, 0, null, null, null, null, null, false, false);

        Assert.Equal(2, LampPieces.Read(lamp, frame, LampPieces.BlendReader.For(lamp, default), null!));
    }
}
