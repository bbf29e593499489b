/*
 * Covers start-up. It parses command-line flags into a LaunchRequest and decides which key chords
 * run in kiosk mode or while the machines overlay is open. It also routes start files to the
 * layout reader, a board's starter or the identification prompt, and saves an opened layout so its
 * programs, profile and unrelated entries survive. Temporary folders hold the files each test
 * makes and are deleted in finally blocks.
 */
using System.Text;
using Sellaren.Layout;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Editing;
using Sellaren.Layout.Import;
using Sellaren.WinUI;
using Sellaren.WinUI.Rendering;
using Xunit;

namespace Sellaren.Tests.WinUI;

public class LaunchTests
{
    [Fact]
    public void LaunchFlagsTakeTheFirstGoodValueAndARejectedValueIsReadAsAFlag()
    {
        // Flag names match regardless of case, and the first --sound value that parses is kept
        // while later ones are ignored.
        var request = LaunchArguments.Parse(
            [@"C:\Layouts\Club.sellaren", "--KIOSK", "--sound", "yes", "--autoplay", "--sound", "OFF", "--sound", "on", "--stats"]);

        Assert.Equal(new LaunchRequest(true, null, true, false, null, null), request);
        // When the word after --sound is itself a flag, it is not taken as the value but read as
        // that flag, so kiosk is still set.
        Assert.Equal(new LaunchRequest(true, null, false, null, null, null), LaunchArguments.Parse(["--sound", "--kiosk"]));
        Assert.Equal(new LaunchRequest(false, null, true, null, null, null), LaunchArguments.Parse(["--skin", "--george"]));
        // An unrecognised window value gives back the shared None instance itself, not just an
        // equal record, even with a layout path present.
        Assert.Same(LaunchRequest.None, LaunchArguments.Parse(["--window", "nonsense", "a.sellaren"]));
    }

    [Fact]
    public void KioskRunsOnlyItsOwnChordsAndTheMachinesOverlayOnlyABareEscape()
    {
        const int keyO = 79, escape = 27;
        // In kiosk mode only the kiosk's own chord runs, and Control with O, which runs outside
        // kiosk, is held back.
        Assert.True(AppChordGate.Runs(80, KioskChords.Control, kioskMode: true, machinesOverlayOpen: false));
        Assert.False(AppChordGate.Runs(keyO, KioskChords.Control, kioskMode: true, machinesOverlayOpen: false));
        // A bare Escape still runs while the overlay is open, even in kiosk mode.
        Assert.True(AppChordGate.Runs(escape, 0, kioskMode: true, machinesOverlayOpen: true));

        Assert.True(AppChordGate.Runs(keyO, KioskChords.Control, kioskMode: false, machinesOverlayOpen: false));
        // With the overlay open outside kiosk, ordinary chords and Escape with Shift are blocked;
        // only a bare Escape gets through.
        Assert.False(AppChordGate.Runs(keyO, KioskChords.Control, kioskMode: false, machinesOverlayOpen: true));
        Assert.False(AppChordGate.Runs(escape, KioskChords.Shift, kioskMode: false, machinesOverlayOpen: true));
        Assert.True(AppChordGate.Runs(escape, 0, kioskMode: false, machinesOverlayOpen: true));
    }

    [Fact]
    public void StartArgumentsRouteALayoutToTheReaderAndAProgramNoBoardTakesToTheWindow()
    {
        string root = Directory.CreateTempSubdirectory("sellaren-start-").FullName;
        try
        {
            string layout = Path.Combine(root, "Club.sellaren");
            string unknown = Path.Combine(root, "mystery.bin");
            string gam = Path.Combine(root, "other.gam");
            LayoutBundleWriter.WriteFile(new LayoutBundle(new LayoutManifest { Id = "L1", Name = "Club" }, null, null), layout);
            File.WriteAllBytes(unknown, [1, 2, 3, 4]);
            // The game file is Latin-1 text with CRLF lines and names a board that no layout
            // provider knows.
            File.WriteAllText(gam, "System NOSUCHBOARD\r\nROM game.p1\r\n", Encoding.Latin1);
            File.WriteAllText(gam + ".txt", "not a program");

            // A layout is openable and read straight away; it is never taken for a program.
            Assert.True(ImportPlatforms.IsOpenable(layout));
            // A layout opens as itself and is not wrapped as a program.
            Assert.False(ImportPlatforms.SelfContainsOnOpen(layout));
            Assert.Equal("L1", ImportPlatforms.ReadFile(layout).Manifest.Id);
            Assert.False(OpenRouting.IsProgram(layout));
            // A layout gives no unsupported reason. In the lookup further down, gone.bin is
            // missing, the layout and the .txt are not program images, and the identifier lambda
            // recognises nothing, so the four-byte file is the one the window asks about.
            Assert.Null(ProgramLayouts.UnsupportedReason(layout));

            // A game file naming a board nobody has is refused with a reason; a missing file is passed over.
            Assert.Contains("NOSUCHBOARD", ProgramLayouts.UnsupportedReason(gam));
            // The window asks about the first existing program image no board takes.
            Assert.Equal(unknown, OpenRouting.UnidentifiedProgramArgument(
                [Path.Combine(root, "gone.bin"), layout, gam + ".txt", unknown], _ => null));
            // MPU6 starts from its own images only; a .p1 or .hex goes on to identification.
            Assert.Equal("mpu6", OpenRouting.StarterBoardFor(Path.Combine(root, "game.bin"))?.BoardKey);
            Assert.NotEqual("mpu6", OpenRouting.StarterBoardFor(Path.Combine(root, "game.p1"))?.BoardKey);
            Assert.NotEqual("mpu6", OpenRouting.StarterBoardFor(Path.Combine(root, "game.hex"))?.BoardKey);
        }
        finally
        {
            Directory.Delete(root, recursive: true);
        }
    }

    [Fact]
    public void ASavedLayoutCarriesTheOpenedDocumentsProgramProfileAndOtherEntries()
    {
        string root = Directory.CreateTempSubdirectory("sellaren-save-").FullName;
        try
        {
            string opened = Path.Combine(root, "Opened.sellaren");
            string saved = Path.Combine(root, "Saved.sellaren");
            LayoutBundleWriter.WriteFile(new LayoutBundle(new LayoutManifest { Id = "L1", Name = "Opened" },
                roms: new Dictionary<string, byte[]> { ["game.rom"] = [9, 8, 7] }) { ProfileJson = """{"dip": {}}""" }
                .WithOtherEntries(new Dictionary<string, byte[]> { ["notes/readme.txt"] = [1] }), opened);

            // Open as the start does, then save an edited manifest the way MainWindow.WriteBundle does.
            var document = LayoutDocument.Load(ImportPlatforms.ReadFile(opened), new HardwareCatalogue(), Path.Combine(root, "cache"));
            // Only the name changes, through a record copy, so every other manifest field carries
            // across.
            var edited = document.Manifest with { Name = "Edited" };
            var pruned = AssetPruner.Prune(edited, document.Assets, out _, _ => false);
            // Rebuild takes the pruned assets from the edit and everything else straight from the
            // opened document, which is how the program, profile and notes entry survive the save.
            LayoutBundleWriter.WriteFile(LayoutBundle.Rebuild(edited, pruned, document.Roms, document.ProfileJson,
                document.VariantProfiles, document.OtherEntries), saved);

            var back = LayoutBundleReader.ReadFile(saved);
            Assert.Equal("Edited", back.Manifest.Name);
            Assert.Equal([9, 8, 7], back.Roms["game.rom"]);
            Assert.Equal("""{"dip": {}}""", back.ProfileJson);
            Assert.Equal([1], back.OtherEntries["notes/readme.txt"]);
        }
        finally
        {
            Directory.Delete(root, recursive: true);
        }
    }
}
