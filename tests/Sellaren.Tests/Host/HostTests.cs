/*
 * Drives a BoardHost built over the MPU2 starter layout that the program makes for a 4 KB program,
 * checking running and pausing, coin handling, battery persistence, snapshots, autoplay and
 * mechanical sounds. Each test gets its own temporary directory, which holds the program, the
 * written bundle and the battery image. Open names the battery after the bundle's board, which
 * makes it the same file as Battery for the starter. SeedBattery must run before the host under
 * test opens, because disposing a host writes its RAM back to that file. Reflection on the private
 * "_mixer" field reaches the host's mixer so voices and buffers can be counted.
 */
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

/// <summary>The machine the window runs, over the starter layout the program builds for a small MPU2 program.</summary>
public sealed class HostTests : IDisposable
{
    /// <summary>
    /// xUnit makes a new instance per test, so every test starts with an empty directory of its
    /// own.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("sellaren-host-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private string Battery => Path.Combine(_dir, "battery-mpu2.nvram");

    /// <summary>The layout File ▸ New from ROM makes of a 4 KB program, written out and read back.</summary>
    private LayoutBundle Bundle()
    {
        var program = Path.Combine(_dir, "game.bin");
        // i * 13 truncated to a byte gives a repeating, non-blank pattern; 4096 bytes is the 4 KB
        // program the starter is built from.
        File.WriteAllBytes(program, [.. Enumerable.Range(0, 4096).Select(i => (byte)(i * 13))]);
        var (starter, _) = ProgramLayouts.For("mpu2")!.StarterFor(program, new ProgramLayoutContext(_dir, _dir));
        var path = Path.Combine(_dir, "game.sellaren");
        // Writing and reading back puts each test on what the reader produces rather than on the
        // in-memory starter.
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
        // The first host is disposed before the image is written, since disposal saves its own RAM
        // to Battery and would overwrite the seed.
        using (var first = Open()) size = first.CaptureNvram().Nvram.Length;
        // i % 251 + 1 runs from 1 to 251 and is never 0, so a cleared RAM of zeros cannot pass for
        // the seed; the first byte is 1.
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
        // Start = 4 is the input whose bit, 1 << 4 = 0x10, the autoplay test watches in switch
        // bank 0.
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
        // 5000 ms bounds each wait, so a stalled host fails the test instead of hanging it.
        Assert.True(SpinWait.SpinUntil(() => host.TryCaptureSnapshot(out var frame) && frame.Snapshot.Cycles > 0, 5000));
        host.Paused = true;
        Assert.True(SpinWait.SpinUntil(() => host.TryCaptureSnapshot(out var frame) && frame.Paused, 5000));
        // Once a frame reports paused, the cycle count must not move across a 100 ms sleep.
        var held = host.CaptureNvram().Cycles;
        Thread.Sleep(100);
        Assert.Equal(held, host.CaptureNvram().Cycles);
        host.Paused = false;
        Assert.True(SpinWait.SpinUntil(() => host.CaptureNvram().Cycles > held, 5000));

        host.Reset();
        // Reset keeps battery RAM; only ClearRamAndReset with reloadSetRam false zeroes it.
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
            // A host opened with a battery path is not a scratch session.
            Assert.False(host.IsScratchSession);
            // The starter's mech takes 10p and 50p; a pound coin comes back.
            Assert.True(host.InsertMoney(new ButtonElement { Coin = CoinDenomination.FiftyPence }));
            Assert.False(host.InsertMoney(new ButtonElement { Coin = CoinDenomination.Pound }));
            // Both RunPass and PublishFrame must run before the snapshot shows the coin counts.
            host.RunPass();
            host.PublishFrame();
            Assert.True(host.TryCaptureSnapshot(out var frame));
            // The accepted 50p counts as 50 pence and one coin; the refused pound counts as one
            // returned.
            Assert.Equal(50, frame.CoinsInPence);
            Assert.Equal(1, frame.CoinsAccepted);
            Assert.Equal(1, frame.CoinsReturned);
            left = host.CaptureNvram().Nvram;
        }
        // Leaving the using block wrote the RAM to the battery file, and the next host starts from
        // it.
        Assert.Equal(left, File.ReadAllBytes(Battery));
        using var next = Open();
        Assert.Equal(left, next.CaptureNvram().Nvram);
    }

    [Fact]
    public void SnapshotsAndSaveStatesGiveTheMemoryAndMetersBack()
    {
        var seeded = SeedBattery();
        using var host = Open();
        var snapshot = Path.Combine(_dir, "snap.nvram");

        host.SaveBatterySnapshot(snapshot);
        host.ClearRamAndReset(reloadSetRam: false);
        // Null means the restore succeeded; 3 and 40 go to the meters along with the memory.
        Assert.Null(host.RestoreBatterySnapshot(snapshot, 3, 40));
        Assert.Equal(seeded, host.CaptureNvram().Nvram);
        Assert.Equal((3, 40L), host.CaptureMeterState());

        var state = host.CaptureSaveState();
        host.ClearRamAndReset(reloadSetRam: false);
        // Clearing RAM also zeroes both meter values.
        Assert.Equal((0, 0L), host.CaptureMeterState());
        Assert.Null(host.RestoreSaveState(state, 5, 70));
        Assert.Equal(seeded, host.CaptureNvram().Nvram);
        Assert.Equal((5, 70L), host.CaptureMeterState());

        // A three-byte state and a missing file each return a non-null message instead of
        // throwing.
        Assert.NotNull(host.RestoreSaveState([1, 2, 3], 0, 0));
        Assert.NotNull(host.RestoreBatterySnapshot(Path.Combine(_dir, "missing.nvram"), 0, 0));
    }

    [Fact]
    public void AutoplayPressesStartAndCountsTheGamesItsCreditBuys()
    {
        // The seed's first byte, 1, is one 10p credit, which pays for one 10p game under the
        // autoplay profile.
        SeedBattery();
        using var host = Open(AutoplayBundle());

        Assert.True(host.AutoplayCertified);
        host.EngageAutoplay();
        Assert.True(host.AutoplayEngaged);
        var pressed = false;
        for (var pass = 0; pass < 50; pass++)
        {
            host.RunPass();
            // Bit 0x10 of bank 0 shows the Start press; it is sampled on every pass because a
            // press may last only some of them.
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
        // The credit byte was set directly, with no battery seeded; the limit of 2 games is set
        // before the first engagement.
        host.ApplyBoardSettings(new EditorSettings { StopAutoplayAfterGames = true, AutoplayGameLimit = 2 });

        // The limit counts per engagement while the meter keeps running, so the totals are 2 and
        // then 4.
        foreach (var session in new[] { 2, 4 })
        {
            host.EngageAutoplay();
            Assert.True(host.AutoplayEngaged);
            // Passes stop as soon as autoplay disengages itself, with 500 as an upper bound.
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

        // The refused pound starts exactly one voice; a second voice would mean the refusal
        // sounded twice.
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
        // The accepted 50p starts one voice before the sound is switched off.
        Assert.Equal(1, mixer.VoicesStarted);

        host.SoundEnabled = false;
        // 300 passes with sound off let the coin's noise run to its end.
        for (var pass = 0; pass < 300; pass++) host.RunPass();
        host.SoundEnabled = true;
        for (var pass = 0; pass < 50; pass++) host.RunPass();

        // The coin's noise ran out while nothing was heard; no half of it plays afterwards.
        Assert.True(mixer.BuffersSuppressed > 0);
        // Once the noise has run out unheard, nothing of it reaches the mix after sound returns.
        Assert.Equal(0, mixer.BuffersMixed);
    }
}
