using Sellaren.Layout.Bundles;
using Sellaren.Tests.Electrocoin;
using Sellaren.WinUI;
using Xunit;

namespace Sellaren.Tests.WinUI;

/// <summary>A ROM's settled profile across the relaunch, and factory reset.</summary>
public class FilesAndSettingsTests
{
    // New from ROM settles a profile for a ROM nothing installed knows and relaunches on the
    // ROM; the relaunched start-up build (which cannot profile) takes the one remembered for it.
    // MainWindow's start-up needs a window, so this drives ProgramChoices and the start-up context
    // through the board's own starter build.
    [Fact]
    public void TheRelaunchRebuildsARomsStarterFromTheProfileSettledForIt()
    {
        var dir = Directory.CreateTempSubdirectory("sellaren-remembered-").FullName;
        var rom = ElectrocoinBoardTests.Rom(0x33);
        var program = Path.Combine(dir, "game.rom");
        File.WriteAllBytes(program, rom);
        var store = Path.Combine(dir, "program-choices.json");
        var json = ElectrocoinBoardTests.ProfileJson(ElectrocoinBoardTests.Sha(rom));

        ProgramChoices.RememberProfile(program, json, store);
        var (starter, _) = ProgramLayouts.For("electrocoin")!.StarterFor(program,
            new ProgramLayoutContext(dir, dir, MainWindow.RememberedProfile(program, store)));

        Assert.Equal(json, starter.ProfileJson);
    }
}
