using Sellaren.Core.Boards.Electrocoin;
using Sellaren.Tests.Electrocoin;
using Sellaren.WinUI;
using Sellaren.WinUI.PacDrive;
using Xunit;

namespace Sellaren.Tests.Host;

/// <summary>
/// The Electrocoin cabinet the window opens (CabinetHosts "electrocoin"), over a made-up program
/// whose profile names a credit cell, a spin trigger at $8012 and a start lamp on port 5 bit 3.
/// </summary>
public sealed class ElectrocoinPlayTests : IDisposable
{
    private const ushort CreditCell = 0x8010;
    private const ushort SpinCell = 0x8012;

    private readonly string _dir = Directory.CreateTempSubdirectory("sellaren-electrocoin-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private EmulatorHost Open()
    {
        var rom = ElectrocoinBoardTests.Rom(0x11);
        var profile = RomProfileJson.Deserialize(ElectrocoinBoardTests.ProfileJson(ElectrocoinBoardTests.Sha(rom)))!;
        profile = profile with
        {
            GeorgeCells = profile.GeorgeCells with { SpinTrigger = SpinCell },
            Lamps = profile.Lamps with { Start = new LampAddress(5, 3) },
        };
        return CabinetHosts.Create("electrocoin", new CabinetHostRequest
        {
            GameRom = rom, Profile = profile, BatteryPath = Path.Combine(_dir, "battery.nvram"),
        });
    }

    private static Machine MachineOf(EmulatorHost host) => (Machine)host.Board;

    /// <summary>Passes until the machine's clock has moved on by <paramref name="ms"/>.</summary>
    private static void RunFor(EmulatorHost host, long ms, Action? eachPass = null)
    {
        var until = MachineOf(host).ElapsedMs + ms;
        while (MachineOf(host).ElapsedMs < until)
        {
            host.RunPass();
            eachPass?.Invoke();
        }
    }

    [Fact]
    public void GeorgeWithTheCabinetsStartJitterPressesStartAgainAndAgain()
    {
        using var host = Open();
        var machine = MachineOf(host);
        machine.WriteMemory(CreditCell, 5);
        host.EngageAutoplay();
        Assert.True(host.AutoplayEngaged);

        var presses = 0;
        var down = false;
        RunFor(host, 20_000, () =>
        {
            var now = (machine.Switches(0) & 0x20) != 0;
            if (now && !down) presses++;
            down = now;
        });

        // A press and its rest take 240 ms, and the jitter adds up to 350 ms more: some 35 to 80
        // presses in 20 s.
        Assert.InRange(presses, 25, 85);
    }

    [Fact]
    public void RewindingToAGameThePlayedRingHoldsIsASuccess()
    {
        using var host = Open();
        var machine = MachineOf(host);
        // Past the meters' boot settle, the start lamp prompts a game and the reels spin and stop.
        RunFor(host, 2_500);
        machine.Peripherals.Lamps[5] |= 0x08;
        RunFor(host, 100);
        machine.WriteMemory(SpinCell, 0xFF);
        RunFor(host, 100);
        machine.WriteMemory(SpinCell, 0x00);
        RunFor(host, 100);

        Assert.Null(host.RewindToGame(1));
        // The ring's own refusal still comes through.
        Assert.Contains("holds 1 game", host.RewindToGame(2));
    }

    [Fact]
    public void ThePacDriveSourceLightsTheStartOutputFromTheMachinesLamp()
    {
        using var host = Open();
        var source = host.CreatePacDriveSource()!;
        var slots = PacDriveOutput.DefaultSlots();
        Assert.Null(source.OutputMask(slots));

        MachineOf(host).Peripherals.Lamps[5] |= 0x08;
        host.RunPass();
        host.PublishFrame();

        Assert.Equal((ushort)(1 << Array.IndexOf(slots, PacDriveLampId.Start)), source.OutputMask(slots));
    }
}
