using Sellaren.Core.Boards.Electrocoin;
using Sellaren.Core.Boards.Electrocoin.Harness.Soak;
using Sellaren.Core.Soak;
using Sellaren.Layout.Boards.Electrocoin;
using Sellaren.Tests.Electrocoin;
using Xunit;

namespace Sellaren.Tests.Host;

/// <summary>
/// The soak dialog's Sniff run beneath its dispatcher: the machine BuildSoakMachine makes, played
/// by SoakRunner, and the report pair written from the result; Stop hands back what it has played.
/// </summary>
public class SoakRunTests
{
    /// <summary>The machine the soak dialog builds for a made-up program, and the program's SHA.</summary>
    private static (Machine Machine, string Sha) SoakMachine()
    {
        var rom = ElectrocoinBoardTests.Rom(0x11);
        var sha = ElectrocoinBoardTests.Sha(rom);
        var profile = RomProfileJson.Deserialize(ElectrocoinBoardTests.ProfileJson(sha))!;
        return (ElectrocoinBoardSet.FromRom("Soak", rom, null, profile).CreateMachine(ElectrocoinBoardOptions.Seeded(1)), sha);
    }

    [Fact]
    public void ShortSoakReportsItsFiguresAndWritesTheReportPair()
    {
        var (machine, sha) = SoakMachine();
        machine.DipSwitches.LoadByte(0x08);
        var seen = new List<SoakProgress>();

        var result = SoakRunner.Run(machine, sha, new SoakConfig { TargetSpins = 3, Seed = 1 }, seen.Add, CancellationToken.None);

        // A program that never starts a game stalls the soak, and the figures still come back.
        Assert.Equal((SoakOutcome.Fail, 0, 3, sha, 1UL), (result.Outcome, result.Spins, result.TargetSpins, result.RomSha, result.Seed));
        Assert.Equal((70 + 2 * 2, "10p"), (result.TargetPercent, result.PriceLabel));
        Assert.Contains("started no game", Assert.Single(result.Failures));
        Assert.Equal((0, 3, 74), (seen[^1].Spins, seen[^1].TargetSpins, seen[^1].TargetPercent));

        var dir = Directory.CreateTempSubdirectory("sellaren-soak-").FullName;
        try
        {
            var (report, data) = SoakReport.Write([result], Path.Combine(dir, "soak-results"), "20240501-120000");
            Assert.StartsWith($"FAIL  {sha}  seed 1", File.ReadAllText(report));
            Assert.Contains("\"Spins\": 0", File.ReadAllText(data));
        }
        finally
        {
            Directory.Delete(dir, recursive: true);
        }
    }

    [Fact]
    public void AStoppedSoakHandsBackItsPartialResult()
    {
        var (machine, sha) = SoakMachine();
        using var stop = new CancellationTokenSource();
        stop.Cancel();

        var result = SoakRunner.Run(machine, sha, new SoakConfig { TargetSpins = 3, Seed = 1 }, null, stop.Token);

        Assert.Equal((0, 3, sha), (result.Spins, result.TargetSpins, result.RomSha));
        Assert.Empty(result.Failures);
    }
}
