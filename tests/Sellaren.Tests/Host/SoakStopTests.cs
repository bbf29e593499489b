using Sellaren.Core.Boards.Electrocoin;
using Sellaren.Core.Boards.Electrocoin.Harness.Soak;
using Sellaren.Core.Soak;
using Sellaren.Layout.Boards.Electrocoin;
using Sellaren.Tests.Electrocoin;
using Xunit;

namespace Sellaren.Tests.Host;

/// <summary>The soak dialog's Stop: the run the dialog cancels hands back what it has played.</summary>
public class SoakStopTests
{
    [Fact]
    public void AStoppedSoakHandsBackItsPartialResult()
    {
        var rom = ElectrocoinBoardTests.Rom(0x11);
        var sha = ElectrocoinBoardTests.Sha(rom);
        var profile = RomProfileJson.Deserialize(ElectrocoinBoardTests.ProfileJson(sha))!;
        var machine = ElectrocoinBoardSet.FromRom("Soak", rom, null, profile).CreateMachine(ElectrocoinBoardOptions.Seeded(1));
        using var stop = new CancellationTokenSource();
        stop.Cancel();

        var result = SoakRunner.Run(machine, sha, new SoakConfig { TargetSpins = 3, Seed = 1 }, null, stop.Token);

        Assert.Equal((0, 3, sha), (result.Spins, result.TargetSpins, result.RomSha));
        Assert.Empty(result.Failures);
    }
}
