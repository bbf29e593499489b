using System.Reflection;
using Sellaren.Cabinet;
using Sellaren.Core.Money;
using Sellaren.Core.Sound;
using Sellaren.Layout;
using Sellaren.Layout.Boards.Mpu2;
using Sellaren.Layout.Bundles;
using Sellaren.WinUI;
using Xunit;

namespace Sellaren.Tests.Host;

/// <summary>
/// The window's MPU2 machine over the starter layout File ▸ New from ROM makes: its money slots,
/// its autoplay seat and the mechanical noises the host mixes in.
/// </summary>
public sealed class MachineMoneyAndSoundTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("sellaren-money-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private LayoutBundle Bundle()
    {
        var program = Path.Combine(_dir, "game.bin");
        File.WriteAllBytes(program, [.. Enumerable.Range(0, 4096).Select(i => (byte)(i * 13))]);
        var (starter, _) = ProgramLayouts.For("mpu2")!.StarterFor(program, new ProgramLayoutContext(_dir, _dir));
        var path = Path.Combine(_dir, "game.sellaren");
        LayoutBundleWriter.WriteFile(starter, path);
        return LayoutBundleReader.ReadFile(path);
    }

    private EmulatorHost Open(LayoutBundle? bundle = null)
    {
        bundle ??= Bundle();
        var set = Mpu2BoardSet.Load(bundle);
        return BoardHost.Create(new CabinetHostRequest { Bundle = bundle, BatteryPath = Path.Combine(_dir, "battery.nvram") },
            set, [.. set.ProgramRom.SelectMany(f => f)]);
    }

    /// <summary>The mixer the host plays its mechanical noises through.</summary>
    private static MachineSoundMixer Mixer(EmulatorHost host) =>
        (MachineSoundMixer)typeof(EmulatorHost).GetField("_mixer", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(host)!;

    private static void Passes(EmulatorHost host, int count)
    {
        for (var pass = 0; pass < count; pass++) host.RunPass();
    }

    [Fact]
    public void EachCoinSlotOfTheLayoutPutsInItsOwnCoin()
    {
        var bundle = Bundle();
        using var host = Open(bundle);
        // The slots the window builds as coin buttons, each clicked once.
        var slots = bundle.Manifest.Elements.OfType<ButtonElement>().Where(CabinetRenderHelpers.IsCoinSlot).ToList();
        foreach (var slot in slots) Assert.True(host.InsertMoney(slot));
        host.RunPass();
        host.PublishFrame();

        Assert.True(host.TryCaptureSnapshot(out var frame));
        Assert.Equal((2, 60), (slots.Count, frame.CoinsInPence));
    }

    [Fact]
    public void AnAutoplaySeatStoppedOnItsLimitPlaysItsLimitAgainWhenEngagedAgain()
    {
        var bundle = Bundle();
        var set = Mpu2BoardSet.Load(bundle);
        bundle.ProfileJson = Mpu2BoardSet.ProfileJson(set.Profile with
        {
            Autoplay = new Mpu2AutoplayProfile
            {
                Credit = [0], Bank = [], CellBytes = 1, CreditUnitPence = 10,
                Start = 4, Holds = [], Coins = [new(1, 10)], PriceOfPlay = 10,
            },
        }, set.Name);
        using var host = Open(bundle);
        ((Sellaren.Core.Boards.Mpu2.Mpu2Board)host.Board).Ram[0] = 1;
        host.ApplyBoardSettings(new EditorSettings { StopAutoplayAfterGames = true, AutoplayGameLimit = 2 });

        foreach (var session in new[] { 2, 4 })
        {
            host.EngageAutoplay();
            Assert.True(host.AutoplayEngaged);
            for (var pass = 0; pass < 500 && host.AutoplayEngaged; pass++) host.RunPass();
            Assert.False(host.AutoplayEngaged);
            Assert.Equal(session, host.CaptureMeterState().GamesPlayed);
        }
    }

    [Fact]
    public void ARefusedCoinSoundsOnce()
    {
        using var host = Open();
        host.PublishFrame();

        // The starter's mech takes 10p and 50p; a pound coin comes back.
        Assert.False(host.InsertMoney(new ButtonElement { Coin = CoinDenomination.Pound }));
        host.RunPass();
        host.PublishFrame();

        Assert.Equal(1, Mixer(host).VoicesStarted);
    }

    [Fact]
    public void ANoiseMovesOnWhileTheSoundIsOffAndIsNotReplayedWhenItComesBack()
    {
        using var host = Open();
        host.PublishFrame();
        Assert.True(host.InsertMoney(new ButtonElement { Coin = CoinDenomination.FiftyPence }));
        host.RunPass();
        host.PublishFrame();
        var mixer = Mixer(host);
        Assert.Equal(1, mixer.VoicesStarted);

        host.SoundEnabled = false;
        Passes(host, 300);
        host.SoundEnabled = true;
        Passes(host, 50);

        // The coin's noise ran out while nothing was heard; no half of it plays afterwards.
        Assert.True(mixer.BuffersSuppressed > 0);
        Assert.Equal(0, mixer.BuffersMixed);
    }
}
