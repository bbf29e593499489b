/*
 * Writes small layout bundles into a temporary directory, reads them back, and seats them through
 * FloorSeats or boots them directly. The tests then drive the resulting cabinet sessions and check
 * what the session frames report: lamps, reels, meters, money, door and button timing, sound and
 * rendered pictures. Every test gets its own directory, which Dispose deletes with everything in
 * it. Each bundle's profile is pinned to the SHA-1 of its generated program, so a bundle only
 * seats against its own ROM.
 */
using System.Security.Cryptography;
using Sellaren.Cabinet;
using Sellaren.Cabinet.Audio;
using Sellaren.Cabinet.Boards.Mpu4;
using Sellaren.Cabinet.Punters;
using Sellaren.Cabinet.Render;
using Sellaren.Cabinet.Sound;
using Sellaren.Core.Boards.AceVideo;
using Sellaren.Core.Boards.Mpu4;
using Sellaren.Core.Money;
using Sellaren.Core.Punters;
using Sellaren.Core.Sound;
using Sellaren.Layout;
using Sellaren.Layout.Bundles;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;

namespace Sellaren.Tests.Cabinet;

/// <summary>
/// Headless cabinets from bundles the test writes: an MPU4 reel board with a program of its own, a
/// profile naming its money cells and buttons and one lamp on a green backdrop; an ACE video board
/// with one screen.
/// </summary>
public sealed class CabinetTests : IDisposable
{
    /// <summary>
    /// On the 100x60 canvas this lamp spans 20..60 by 10..50, so its centre is (40,30). The render
    /// tests sample that point for the red on colour and sample (90,55) for the green backdrop.
    /// </summary>
    private static readonly LampElement Lamp = new()
    {
        Id = "lamp", X = 20, Y = 10, Width = 40, Height = 40, Lamp = new LampBinding(0, 0),
        OnColour = "#FFFF0000", OffColour = "#FF0000FF", Shape = LampShape.Circle,
    };

    private readonly string _dir = Directory.CreateTempSubdirectory("sellaren-cabinet").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    private LayoutBundle Bundle(string board, int romBytes, LayoutElement element, Func<string, string> profile)
    {
        // The bytes vary (i*7) so that the program's SHA-1, which the profile template receives,
        // depends on the ROM's length and content.
        var program = Enumerable.Range(0, romBytes).Select(i => (byte)(i * 7)).ToArray();
        var manifest = new LayoutManifest
        {
            Board = board, Name = "Test", CanvasWidth = 100, CanvasHeight = 60, BackgroundColour = "#FF00FF00",
            Elements = [element],
        };
        var bundle = new LayoutBundle(manifest, roms: new() { ["game.bin"] = program })
        {
            // The profile callback gets the program's hex SHA-1 to pin itself to.
            // ASeatThatCannotStartSaysWhy passes "00" instead to provoke a mismatch.
            ProfileJson = profile(Convert.ToHexString(SHA1.HashData(program))),
        };
        var path = Path.Combine(_dir, board + ".sellaren");
        LayoutBundleWriter.WriteFile(bundle, path);
        // The bundle goes through the writer and the reader, so each test sees what the file
        // format keeps rather than the in-memory objects.
        return LayoutBundleReader.ReadFile(path);
    }

    /// <summary>The MPU4 bundle: credit at $0100 and bank at $0101 in 10p units, a £1 cash-out meter.</summary>
    private LayoutBundle Mpu4(string? money = null) => Bundle("mpu4", 0x10000, Lamp, sha => $$"""
        {"mpu4": {"programRomSha1": "{{sha}}", "cashOutMeterPence": 100, "autoplay": {
          "credit": [{"address": "0100", "bytes": 1, "pence": 10}], "bank": [{"address": "0101", "bytes": 1, "pence": 10}],
          "start": "3:01", "holds": ["3:02", "3:04", "3:08"], "coins": [10, 100], "priceOfPlay": 10} }
         {{money}} }
        """);

    private SessionFloorSeat Seat(LayoutBundle bundle, string? battery = null)
    {
        // A null battery path means no battery file is read or saved.
        var seat = FloorSeats.ForBundle("seat", bundle, battery, new PuntersConfig());
        // On failure the assertion message carries the seat's own reason.
        Assert.True(seat.Drivable, seat.NotSeatedReason);
        return Assert.IsType<SessionFloorSeat>(seat);
    }

    [Fact]
    public void AHeadlessSeatWarmsUpAndItsFramesCarryTheBoardsLampsReelsAndMeters()
    {
        var seat = Seat(Mpu4());
        var session = seat.Session!;
        var board = Assert.IsType<Mpu4Board>(session.Board);
        // Bit 0 of lamp cell 0 feeds the lamp bound at (0,0). The frame later reports level 2 for
        // it.
        board.Lamps[0] = 0b1;
        board.Reels[1].Position = 17;
        // The meter is switched on before the warm-up and off after it, so the pulse spans at
        // least 50 ms and the frame counts one step.
        board.Meters.Drive(2, true, board.Cycles);

        seat.Boot(new PuntersConfig { WarmupMs = 50 }, CancellationToken.None);
        board.Meters.Drive(2, false, board.Cycles);

        var frame = session.BuildFrame();
        Assert.Equal(2, frame.LampLevel(Lamp.Lamp));
        Assert.Equal(17, frame.ReelPositions[1]);
        Assert.Equal(1, frame.MeterCounts[2]);
        // WarmupMs 50 means at least 50,000 µs of emulated time have passed.
        Assert.True(frame.EmulatedUs >= 50_000);
        Assert.True(seat.Drivable, seat.NotSeatedReason);
    }

    [Fact]
    public void ACoinReachesTheSessionsTakingsAndLockoutRefusesItOnce()
    {
        var session = Seat(Mpu4()).Session!;
        var board = (Mpu4Board)session.Board;
        var refusals = 0;
        session.CoinRefused += () => refusals++;

        // The first pound is taken. With the mech inhibited, the second one is refused and
        // returned, so takings stay at 100p from one coin and the refusal event fires once.
        Assert.True(session.InsertCoin(CoinDenomination.Pound));
        board.CoinMech!.Inhibited = true;
        Assert.False(session.InsertCoin(CoinDenomination.Pound));

        var frame = session.BuildFrame();
        Assert.Equal((100, 1L), (frame.CoinsInPence, frame.CoinsAccepted));
        Assert.Equal((1L, 1L, 1), (session.CoinsRefused, frame.CoinsReturned, refusals));
        Assert.True(frame.CoinLockout);
    }

    [Fact]
    public void TheDoorReadsShutAtBootAndAQuickReleaseIsHeldForTheShortestPress()
    {
        var session = Seat(Mpu4()).Session!;
        var clock = session.Board.ClockHz;
        Assert.True(session.IsClosed(M4PanelMap.InDoor));
        // The door reads shut at boot only until DoorHoldCycles have run.
        session.RunSlice(Mpu4CabinetPlatform.DoorHoldCycles);
        Assert.False(session.IsClosed(M4PanelMap.InDoor));

        Assert.True(session.Press(24));
        session.Release(24);
        // Cycles are computed as clock*ms/1000. Ten milliseconds short of MinimumHoldMs, the
        // released button still reads pressed, and after 20 ms more it reads open.
        session.RunSlice(clock * (CabinetSession.MinimumHoldMs - 10) / 1000);
        Assert.True(session.IsClosed(24));
        session.RunSlice(clock * 20 / 1000);
        Assert.False(session.IsClosed(24));
    }

    [Fact]
    public void ASeatThatCannotStartSaysWhy()
    {
        // Both bundles use a 16-byte program. The first names an unregistered board, and the
        // second pins its profile to the SHA-1 "00", which this program cannot match.
        var unknown = Bundle("nosuchboard", 16, Lamp, _ => "{}");
        var foreign = Bundle("mpu4", 16, Lamp, _ => """{"mpu4": {"programRomSha1": "00"} }""");

        Assert.Contains("no board is registered for 'nosuchboard'", FloorSeats.ForBundle("a", unknown, null, new PuntersConfig()).NotSeatedReason);
        Assert.Contains("different program ROM", FloorSeats.ForBundle("b", foreign, null, new PuntersConfig()).NotSeatedReason);
    }

    [Fact]
    public void TheMoneyProfileReadsCreditAndTheMetersReadAtTheirPitch()
    {
        // The layout's money section (credit at $0200, two bytes of pence) wins over the autoplay's cells.
        var session = Seat(Mpu4(""","money": {"credit": [{"address": "0200", "bytes": 2}]}""")).Session!;
        var board = (Mpu4Board)session.Board;
        (board.Ram[0x200], board.Ram[0x201], board.Ram[0x101]) = (0x01, 0x2C, 3);
        // Meters 0 and 1 are each held on for a tenth of a second of clock cycles, one pulse
        // apiece.
        for (var meter = 0; meter < 2; meter++)
        {
            board.Meters.Drive(meter, true, board.Cycles);
            session.RunSlice(board.ClockHz / 10);
            board.Meters.Drive(meter, false, board.Cycles);
        }

        var frame = session.BuildFrame();
        var readings = CabinetPlatforms.For("mpu4").Readouts!.Read(frame);
        // The two credit bytes 0x01,0x2C read high byte first give 0x012C = 300p. The bank is 3
        // units at $0101 × 10p = 30p.
        Assert.Equal((300, 30), (frame.CreditPence, frame.BankPence));
        // One step each: the cash-in meter at 10p a step, the cash-out meter at £1.
        Assert.Equal((1, 10), (readings.CashMeter, readings.CashOut));
    }

    [Fact]
    public void TheBatteryASeatSavesLoadsIntoTheNext()
    {
        var bundle = Mpu4();
        var battery = Path.Combine(_dir, "battery.nvram");
        var seat = Seat(bundle, battery);
        ((Mpu4Board)seat.Session!.Board).Ram[0x100] = 42;
        // Writes the board's RAM to the battery file so the next seat on that path starts from it.
        seat.SaveForHandover();

        var next = Seat(bundle, battery);
        Assert.Equal(42, ((Mpu4Board)next.Session!.Board).Ram[0x100]);
        // 42 credit units at 10p each are 420p.
        Assert.Equal(420, next.Session.BuildFrame().CreditPence);

        // A battery of the wrong size is left out, and the board starts cold.
        File.WriteAllBytes(battery, new byte[100]);
        // The 100-byte file does not match the RAM size, so it is ignored and the cell starts at
        // 0.
        Assert.Equal(0, ((Mpu4Board)Seat(bundle, battery).Session!.Board).Ram[0x100]);
    }

    [Fact]
    public void TheSoundPathFillsTheRingWithTheBoardsSamples()
    {
        var platform = CabinetPlatforms.For("mpu4");
        var set = BoardSets.Load(Mpu4());
        // Boots without a battery, producing sound at 48,000 Hz.
        var boot = platform.Boot(set, null, 48_000);
        var ring = new AudioRing(48_000);
        var session = new CabinetSession(boot.Board, platform.Wire(set, boot.Board), ring);

        session.RunSlice(boot.Board.ClockHz / 100);

        // A hundredth of a second of cycles yields 48,000/100 = 480 samples in the ring.
        Assert.Equal(48_000 / 100, ring.Written);
    }

    [Fact]
    public void ACoinTheSessionTakesRingsTheBanksCoinInSound()
    {
        var session = Seat(Mpu4()).Session!;
        var bank = MachineSoundBank.ForRate(48_000);
        var mixer = new MachineSoundMixer(48_000, 2, 1f, enabled: true);
        var director = new MachineSoundDirector(mixer, bank);
        // The tick-0 frame sets the baseline before any coin. The tick-1 frame after the pound is
        // what counts as one coin-in.
        director.Update(session.BuildFrame(), audible: true, nowTicks: 0);

        session.InsertCoin(CoinDenomination.Pound);
        director.Update(session.BuildFrame(), audible: true, nowTicks: 1);

        Assert.Equal((9, 1L), (bank.LoadedCount, director.CoinInCount));
        var output = new short[2 * 1024];
        // 2*1024 shorts hold 1024 frames across the mixer's two channels. Any nonzero sample shows
        // the coin sound was mixed.
        mixer.MixInto(output);
        Assert.Contains(output, sample => sample != 0);
    }

    [Fact]
    public void AFrameDrawnAtTwoScalesShowsTheLampWhereTheLayoutPutsIt()
    {
        var bundle = Mpu4();
        var session = Seat(bundle).Session!;
        ((Mpu4Board)session.Board).Lamps[0] = 0b1;
        var frame = session.BuildFrame();

        foreach (var scale in new[] { 1.0, 2.5 })
        {
            using var render = new CabinetRender(bundle, CabinetPlatforms.For("mpu4"), session.Wiring, new RenderOptions { Scale = scale });
            using var image = render.Draw(frame);
            // The canvas scales with the render, so at 2.5 the picture is 250x150 and each sample
            // point is scaled the same way.
            Assert.Equal(((int)(100 * scale), (int)(60 * scale)), (image.Width, image.Height));
            // The lit lamp's centre is its on colour; the backdrop shows around it.
            Assert.Equal(new Rgba32(255, 0, 0), image[(int)(40 * scale), (int)(30 * scale)]);
            // (90,55) lies outside the lamp's 20..60 by 10..50 square, so it shows the green
            // backdrop.
            Assert.Equal(new Rgba32(0, 255, 0), image[(int)(90 * scale), (int)(55 * scale)]);
        }
    }

    [Fact]
    public void APictureFirstAskedForInOtherLettersIsStillDrawnUnderItsOwnName()
    {
        // A 4x4 all-red PNG serves as the only asset.
        using var red = new Image<Rgba32>(4, 4, new Rgba32(255, 0, 0));
        using var png = new MemoryStream();
        red.SaveAsPng(png);
        var manifest = new LayoutManifest
        {
            Board = "mpu4", Name = "Test", CanvasWidth = 100, CanvasHeight = 60, BackgroundColour = "#FF00FF00",
            Elements =
            [
                new StaticImageElement { Id = "other", Image = "Art/Red.png", X = 0, Y = 0, Width = 40, Height = 40 },
                new StaticImageElement { Id = "own", Image = "art/red.png", X = 50, Y = 0, Width = 40, Height = 40 },
            ],
        };
        // Assets handed in keep their dictionary's exact-spelling keys.
        var bundle = new LayoutBundle(manifest, assets: new() { ["art/red.png"] = png.ToArray() });
        // This session comes from a separate MPU4 bundle, and only its wiring is used by the
        // render below.
        var session = Seat(Mpu4()).Session!;

        using var render = new CabinetRender(bundle, CabinetPlatforms.For("mpu4"), session.Wiring, new RenderOptions());
        using var image = render.Draw(session.BuildFrame());
        // Looking up "Art/Red.png" finds nothing, so the first element leaves the backdrop green
        // at (20,20). "art/red.png" still draws red at (70,20).
        Assert.Equal((new Rgba32(0, 255, 0), new Rgba32(255, 0, 0)), (image[20, 20], image[70, 20]));
    }

    [Fact]
    public void AVideoBoardsPictureIsDrawnInItsScreen()
    {
        // The screen covers 10..90 by 10..50 with no bezel and stretches to fill. (50,30) falls
        // inside it and (5,5) on the backdrop.
        var screen = new VideoScreenElement { Id = "screen", X = 10, Y = 10, Width = 80, Height = 40, BezelThickness = 0, Fit = ImageFit.Fill };
        var bundle = Bundle("acevideo", 0x4000, screen, sha => $$"""{"acevideo": {"programRomSha1": "{{sha}}"} }""");
        var set = BoardSets.Load(bundle);
        var platform = CabinetPlatforms.For(set);
        var boot = platform.Boot(set, null, 48_000);
        var session = new CabinetSession(boot.Board, platform.Wire(set, boot.Board));
        var board = Assert.IsType<AceVideoBoard>(session.Board);
        // The test expects pixel words in 0x00RRGGBB order: 0x00FF8000 comes out as (255,128,0).
        Array.Fill(board.CurrentFrame().Pixels, 0x00FF8000u);

        using var render = new CabinetRender(bundle, platform, session.Wiring, new RenderOptions());
        using var image = render.Draw(session.BuildFrame());
        Assert.Equal(new Rgba32(255, 128, 0), image[50, 30]);
        Assert.Equal(new Rgba32(0, 255, 0), image[5, 5]);
    }
}
