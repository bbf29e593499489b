using System.Reflection;
using Sellaren.Cabinet;
using Sellaren.Core.Boards;
using Sellaren.Core.Money;
using Sellaren.Core.Sound;
using Sellaren.Layout;
using Sellaren.Layout.Boards.AceSys1;
using Sellaren.Layout.Boards.AceVideo;
using Sellaren.Layout.Boards.Mach2000;
using Sellaren.Layout.Boards.Mpu2;
using Sellaren.Layout.Boards.PclMaxi;
using Sellaren.Layout.Boards.Space;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Devices;
using Sellaren.WinUI;
using Xunit;

namespace Sellaren.Tests.Host;

/// <summary>The machine the window runs, over the starter layout the program builds for a small program (MPU2 unless a test names a board).</summary>
public sealed class HostTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("sellaren-host-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private string Battery => Path.Combine(_dir, "battery-mpu2.nvram");

    /// <summary>The layout File ▸ New from ROM makes of a program (4 KB of MPU2 by default), written out and read back.</summary>
    private LayoutBundle Bundle(string board = "mpu2", int size = 4096)
    {
        var program = Path.Combine(_dir, "game.bin");
        File.WriteAllBytes(program, [.. Enumerable.Range(0, size).Select(i => (byte)(i * 13))]);
        var (starter, _) = ProgramLayouts.For(board)!.StarterFor(program, new ProgramLayoutContext(_dir, _dir));
        var path = Path.Combine(_dir, "game.sellaren");
        LayoutBundleWriter.WriteFile(starter, path);
        return LayoutBundleReader.ReadFile(path);
    }

    /// <summary>The host the window builds over a bundle (the MPU2 starter unless given), on a battery of its board's own.</summary>
    private BoardHost Open(LayoutBundle? bundle = null)
    {
        bundle ??= Bundle();
        return BoardHost.Create(new CabinetHostRequest { Bundle = bundle, BatteryPath = Path.Combine(_dir, $"battery-{bundle.Manifest.Board}.nvram") },
            BoardSets.Load(bundle), bundle.Roms.Values.First());
    }

    /// <summary>A battery image of the board's size with every byte set, for the board to start on.</summary>
    private byte[] SeedBattery()
    {
        int size;
        using (var first = Open()) size = first.CaptureNvram().Nvram.Length;
        var image = Enumerable.Range(0, size).Select(i => (byte)(i % 251 + 1)).ToArray();
        File.WriteAllBytes(Battery, image);
        return image;
    }

    /// <summary>A starter whose profile lets autoplay play: the battery's first byte holds the credit in
    /// 10p units; a game is 10p, started on input 4.</summary>
    private LayoutBundle AutoplayBundle()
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
        return bundle;
    }

    /// <summary>The inputs a board reads closed.</summary>
    private static HashSet<int> Closed(IBoard board) =>
        [.. Enumerable.Range(0, board.SwitchColumns * 8).Where(i => (board.Switches(i / 8) & 1 << i % 8) != 0)];

    /// <summary>The mixer the host plays its mechanical noises through.</summary>
    private static MachineSoundMixer Mixer(EmulatorHost host) =>
        (MachineSoundMixer)typeof(EmulatorHost).GetField("_mixer", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(host)!;

    [Fact]
    public void RunsPausesResetsAndClearsRam()
    {
        var seeded = SeedBattery();
        using var host = Open();
        Assert.Equal(seeded, host.CaptureNvram().Nvram);

        host.Start();
        Assert.True(SpinWait.SpinUntil(() => host.TryCaptureSnapshot(out var frame) && frame.Snapshot.Cycles > 0, 5000));
        host.Paused = true;
        Assert.True(SpinWait.SpinUntil(() => host.TryCaptureSnapshot(out var frame) && frame.Paused, 5000));
        var held = host.CaptureNvram().Cycles;
        Thread.Sleep(100);
        Assert.Equal(held, host.CaptureNvram().Cycles);
        host.Paused = false;
        Assert.True(SpinWait.SpinUntil(() => host.CaptureNvram().Cycles > held, 5000));

        host.Reset();
        Assert.Equal(seeded, host.CaptureNvram().Nvram);
        host.ClearRamAndReset(reloadSetRam: false);
        Assert.All(host.CaptureNvram().Nvram, b => Assert.Equal(0, b));
    }

    [Fact]
    public void TakesTheCoinsItsMechTakesAndSavesTheBatteryItOwns()
    {
        byte[] left;
        using (var host = Open())
        {
            Assert.False(host.IsScratchSession);
            // The starter's mech takes 10p and 50p; a pound coin comes back.
            Assert.True(host.InsertMoney(new ButtonElement { Coin = CoinDenomination.FiftyPence }));
            Assert.False(host.InsertMoney(new ButtonElement { Coin = CoinDenomination.Pound }));
            host.RunPass();
            host.PublishFrame();
            Assert.True(host.TryCaptureSnapshot(out var frame));
            Assert.Equal(50, frame.CoinsInPence);
            Assert.Equal(1, frame.CoinsAccepted);
            Assert.Equal(1, frame.CoinsReturned);
            left = host.CaptureNvram().Nvram;
        }
        Assert.Equal(left, File.ReadAllBytes(Battery));
        using var next = Open();
        Assert.Equal(left, next.CaptureNvram().Nvram);
    }

    [Fact]
    public void EachStartersCoinsCloseTheInputsItsPanelReadsThemOnAndAreCounted()
    {
        foreach (var (board, size, coinOnInput) in new (string, int, Func<int, int?>)[]
        {
            ("acesys1", 0x10000, AceSys1Panel.CoinOnInput), ("acevideo", 0x4000, AceVideoPanel.CoinOnInput),
            ("mach2000", 0x10000, Mach2000Panel.CoinOnInput), ("space", 0x10000, SpacePanel.CoinOnInput),
        })
        {
            var bundles = new List<LayoutBundle> { Bundle(board, size) };
            if (board == "acevideo")
            {
                // The fitment the Devices dialog opens with, saved as Done keeps it.
                var saved = Bundle(board, size);
                var editor = new FitmentEditor(DeviceCatalogues.For(board)!, saved.Manifest, BoardSets.Load(saved));
                saved.Manifest = saved.Manifest with { DevicesForJson = [.. editor.Devices] };
                bundles.Add(saved);
            }
            foreach (var each in bundles)
            {
                using var host = Open(each);
                var coins = each.Manifest.Elements.OfType<ButtonElement>().Where(b => b.Coin is not null).ToList();
                Assert.NotEmpty(coins);
                foreach (var coin in coins)
                {
                    // Both the coin's key and a click on its slot put it in through InsertMoney.
                    var resting = Closed(host.Board);
                    Assert.True(host.InsertMoney(coin), $"{board}: {coin.Coin}");
                    var seen = new HashSet<int>();
                    for (var pass = 0; pass < 30; pass++)
                    {
                        host.RunPass();
                        seen.UnionWith(Closed(host.Board));
                    }
                    // The panel's input for the coin is closed while the coin is in, and it is the only one that closed.
                    var pence = CoinDenominations.Pence(coin.Coin!.Value);
                    Assert.True(seen.Any(i => coinOnInput(i) == pence) && seen.Except(resting).All(i => coinOnInput(i) == pence),
                        $"{board}: {coin.Coin} closed [{string.Join(", ", seen.Except(resting))}]");
                }
                host.PublishFrame();
                Assert.True(host.TryCaptureSnapshot(out var frame));
                Assert.Equal(coins.Sum(c => CoinDenominations.Pence(c.Coin!.Value)), frame.CoinsInPence);
            }
        }
    }

    [Fact]
    public void PclMaxisCoinSlotsCloseTheSwitchesItsPanelGivesThem()
    {
        var bundle = Bundle("pclmaxi", 0x10000);
        using var host = Open(bundle);
        // Key and click both put a coin slot's money in: COIN 1-3's is the switch the panel gives it.
        var slots = bundle.Manifest.Elements.OfType<ButtonElement>().Where(CabinetRenderHelpers.IsCoinSlot).ToList();
        Assert.All(slots, slot => Assert.True(host.InsertMoney(slot), slot.Name));
        Assert.Equal(PclMaxiPanel.CoinInputs, Closed(host.Board).Order());
    }

    [Fact]
    public void SnapshotsAndSaveStatesGiveTheMemoryAndMetersBack()
    {
        var seeded = SeedBattery();
        using var host = Open();
        var snapshot = Path.Combine(_dir, "snap.nvram");

        host.SaveBatterySnapshot(snapshot);
        host.ClearRamAndReset(reloadSetRam: false);
        Assert.Null(host.RestoreBatterySnapshot(snapshot, 3, 40));
        Assert.Equal(seeded, host.CaptureNvram().Nvram);
        Assert.Equal((3, 40L), host.CaptureMeterState());

        var state = host.CaptureSaveState();
        host.ClearRamAndReset(reloadSetRam: false);
        Assert.Equal((0, 0L), host.CaptureMeterState());
        Assert.Null(host.RestoreSaveState(state, 5, 70));
        Assert.Equal(seeded, host.CaptureNvram().Nvram);
        Assert.Equal((5, 70L), host.CaptureMeterState());

        Assert.NotNull(host.RestoreSaveState([1, 2, 3], 0, 0));
        Assert.NotNull(host.RestoreBatterySnapshot(Path.Combine(_dir, "missing.nvram"), 0, 0));
    }

    [Fact]
    public void AutoplayPressesStartAndCountsTheGamesItsCreditBuys()
    {
        SeedBattery();
        using var host = Open(AutoplayBundle());

        Assert.True(host.AutoplayCertified);
        host.EngageAutoplay();
        Assert.True(host.AutoplayEngaged);
        var pressed = false;
        for (var pass = 0; pass < 50; pass++)
        {
            host.RunPass();
            pressed |= (host.Board.Switches(0) & 0x10) != 0;
        }
        Assert.True(pressed);
        Assert.True(host.CaptureMeterState().GamesPlayed > 0);
        host.DisengageAutoplay();
        Assert.False(host.AutoplayEngaged);
    }

    [Fact]
    public void AnAutoplaySeatStoppedOnItsLimitPlaysItsLimitAgainWhenEngagedAgain()
    {
        using var host = Open(AutoplayBundle());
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
        for (var pass = 0; pass < 300; pass++) host.RunPass();
        host.SoundEnabled = true;
        for (var pass = 0; pass < 50; pass++) host.RunPass();

        // The coin's noise ran out while nothing was heard; no half of it plays afterwards.
        Assert.True(mixer.BuffersSuppressed > 0);
        Assert.Equal(0, mixer.BuffersMixed);
    }
}
