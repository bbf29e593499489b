using System.Reflection;
using Sellaren.Cabinet;
using Sellaren.Core.Boards.Electrocoin;
using Sellaren.Core.Boards.Electrocoin.Storage;
using Sellaren.Core.Boards.Marian;
using Sellaren.Core.Boards.Pluto6;
using Sellaren.Core.Boards.Pluto6.State;
using Sellaren.Core.Money;
using Sellaren.Core.Boards.Mpu1;
using Sellaren.Layout;
using Sellaren.Layout.Boards.AceSys1;
using Sellaren.Layout.Boards.Adder5;
using Sellaren.Layout.Boards.AceVideo;
using Sellaren.Layout.Boards.Electrocoin;
using Sellaren.Layout.Boards.Impact;
using Sellaren.Layout.Boards.Mach2000;
using Sellaren.Layout.Boards.Mpu1;
using Sellaren.Layout.Boards.Mpu4;
using Sellaren.Layout.Boards.Pluto6;
using Sellaren.Layout.Boards.Proconn;
using Sellaren.Layout.Boards.Scorpion4;
using Sellaren.Layout.Boards.Scorpion5;
using Sellaren.Layout.Boards.Space;
using Sellaren.Layout.Boards.Sys5;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Devices;
using Sellaren.WinUI;
using Xunit;

namespace Sellaren.Tests.Boards;

// Moves the process-wide Pluto 6 data folder, so it runs apart from the rest of its collection.
[Collection("Pluto 6 data folder")]
public class BoardSetLoadTests
{
    /// <summary>Made-up program bytes: a repeating pattern that reads as no board's program.</summary>
    private static byte[] Filled(int size)
    {
        var image = new byte[size];
        for (var i = 0; i < image.Length; i++) image[i] = (byte)(i * 7);
        return image;
    }

    /// <summary>A program opening as a 68000 one does: an even stack pointer, then a reset entry at 0x400.</summary>
    private static byte[] M68k(int size, byte[] stack)
    {
        var image = Filled(size);
        stack.CopyTo(image, 0);
        new byte[] { 0, 0, 4, 0 }.CopyTo(image, 4);
        return image;
    }

    /// <summary>16K of 6809 MPU4 firmware: stores to the board's seven chip pages from its reset vector.</summary>
    private static byte[] Mpu4Firmware()
    {
        var rom = Filled(0x4000);
        var at = 0;
        for (var pass = 0; pass < 8; pass++)
            for (var page = 0x09; page <= 0x0F; page++) { rom[at++] = 0xB7; rom[at++] = (byte)page; rom[at++] = 0; }
        rom[at++] = 0x20;
        rom[at] = 0xFE;
        rom[^2] = 0xC0;
        rom[^1] = 0x00;
        return rom;
    }

    /// <summary>A master .gam and one player .gam linked to it, each with its own made-up program.</summary>
    private static string LinkedSet(string folder, string system, int size)
    {
        File.WriteAllBytes(Path.Combine(folder, "master.bin"), Filled(size));
        File.WriteAllBytes(Path.Combine(folder, "player.bin"), Filled(size));
        File.WriteAllText(Path.Combine(folder, "player.gam"), $"System {system}\r\nROM player.bin\r\nLinkType 2\r\n");
        File.WriteAllText(Path.Combine(folder, "master.gam"), $"System {system}\r\nROM master.bin\r\nLinkType 1\r\nInstance player.gam\r\n");
        return Path.Combine(folder, "master.gam");
    }

    /// <summary>Writes the made-up program a board's starter is built from, and returns the file the starter opens.</summary>
    private static string Program(string board, string folder)
    {
        string Write(string name, byte[] bytes)
        {
            File.WriteAllBytes(Path.Combine(folder, name), bytes);
            return Path.Combine(folder, name);
        }
        switch (board)
        {
            case "ace100": return Write("game.bin", Filled(4096));
            case "acevideo": return Write("game.bin", Filled(16384));
            case "igts2000": return Write("game.bin", Filled(2621440));
            case "mpu2": return Write("game.bin", Filled(6144));
            case "mpu3": return Write("game.bin", Filled(32768));
            case "sys83": return Write("game.bin", Filled(49152));
            case "mpu4video": return Write("game.bin", [.. Mpu4Firmware(), .. M68k(0x800, [0, 0, 0x10, 0])]);
            case "mpu4plasma": return Write("game.bin", [.. Mpu4Firmware(), .. Filled(0x2000)]);
            case "scorpion4": return Write("game.bin", M68k(0x10000, [0, 0x80, 0, 0]));
            case "scorpion5": return Write("game.bin", M68k(0x10000, "SC5 "u8.ToArray()));
            case "mpu6":
                var mpu6 = Filled(0x10000);
                new byte[] { 0, 0x10, 4, 0 }.CopyTo(mpu6, 4);
                "(C) Barcrest Group"u8.CopyTo(mpu6.AsSpan(0x100));
                return Write("game.bin", mpu6);
            case "summitvideo":
                foreach (var name in new[] { "po41.bin", "po42.bin", "pu5.bin", "pu6.bin", "pu7.bin", "pu8.bin" }) Write(name, Filled(8192));
                return Write("po40.bin", Filled(8192));
            case "electromech":
                File.WriteAllText(Path.Combine(folder, "circuit.net"), "Reel reel1\nSwitch start\nSolenoid kicker\n");
                File.WriteAllText(Path.Combine(folder, "game.gam"), "System ELECTRO\r\nROM circuit.net\r\n");
                return Path.Combine(folder, "game.gam");
            case "pluto6":
                var s19 = string.Join('\n', Pluto6.S19ImageTests.Record('3', 0x400, 0x4E, 0x71, 0x4E, 0x75), Pluto6.S19ImageTests.Record('7', 0x400));
                File.WriteAllText(Path.Combine(folder, "game.s19"), s19);
                return Path.Combine(folder, "game.s19");
            case "electrocoin": return Write("game.rom", Electrocoin.ElectrocoinBoardTests.Rom(0x11));
            case "mpu5-link": return LinkedSet(folder, "MPU5", 0x10000);
            case "scorpion4-link": return LinkedSet(folder, "SCORPION4", 0x10000);
            case "astra-link": return LinkedSet(folder, "ASTRASYSA1", 0x10000);
            default: return Write("game.bin", Filled(0x10000));
        }
    }

    /// <summary>The profile the front end settles on for a ROM nothing installed knows, pinned to that ROM.</summary>
    private static Task<(RomProfile, string)?> ElectrocoinProfile(string name, byte[] rom)
    {
        var json = Electrocoin.ElectrocoinBoardTests.ProfileJson(Electrocoin.ElectrocoinBoardTests.Sha(rom));
        return Task.FromResult<(RomProfile, string)?>((RomProfileJson.Deserialize(json)!, json));
    }

    /// <summary>
    /// Electrocoin and Pluto 6 cabinets run on hosts of their own: the set's own board runs, and the
    /// battery it reports loads back into a fresh one the way that host keeps it.
    /// </summary>
    private static void RunsOnItsOwnHost(IBoardSet set)
    {
        var board = set.CreateBoard();
        Assert.True(board.Step() > 0);
        board.Run(1000);
        Assert.True(board.Snapshot().Cycles > 1000);
        var fresh = set.CreateBoard();
        if (board is Machine machine) Assert.True(CabinetBattery.Decode(CabinetBattery.Encode(machine)!, (Machine)fresh));
        else ((Pluto6Machine)fresh).Bus.LoadBatterySram(board.Nvram.ToArray());
        Assert.Equal(board.Nvram.ToArray(), fresh.Nvram.ToArray());
    }

    /// <summary>A board's starter, built by its own program layouts from a made-up program, written and read back as a bundle.</summary>
    private static LayoutBundle Starter(string key, string root)
    {
        var folder = Directory.CreateDirectory(Path.Combine(root, key)).FullName;
        var layouts = ProgramLayouts.For(key.Replace("-link", string.Empty, StringComparison.Ordinal))!;
        var (starter, _) = layouts.StarterFor(Program(key, folder), new ProgramLayoutContext(root, root, ElectrocoinProfile));
        Assert.Equal(key, starter.Manifest.Board);
        using var stream = new MemoryStream();
        LayoutBundleWriter.Write(starter, stream);
        stream.Position = 0;
        return LayoutBundleReader.Read(stream);
    }

    // Every board's starter, built by the board's own program layouts from a made-up
    // program, written and read back as a bundle, loads through BoardSets, boots on its cabinet
    // platform and runs, and the battery its wiring captures loads back.
    [Fact]
    public void EveryBoardsStarterLoadsAndItsBoardRunsAndKeepsItsBattery() => EachBoardsStarter((key, root) =>
    {
        var set = BoardSets.Load(Starter(key, root));
        if (set is ElectrocoinBoardSet or Pluto6BoardSet)
        {
            RunsOnItsOwnHost(set);
            return;
        }
        var platform = CabinetPlatforms.For(set);
        var board = platform.Boot(set, null!, 48_000).Board;
        Assert.True(board.Step() > 0);
        board.Run(1000);
        Assert.True(board.Snapshot().Cycles > 1000);
        // The battery the wired cabinet captures loads back into the board it came from.
        var battery = platform.Wire(set, board).Battery;
        var image = battery.Capture();
        Assert.Null(battery.Restore(image));
        Assert.Equal(image, battery.Capture());
    });

    /// <summary>Runs <paramref name="walk"/> over every board key, in one data folder, and fails with every key that failed.</summary>
    private static void EachBoardsStarter(Action<string, string> walk)
    {
        var root = Directory.CreateTempSubdirectory("boards").FullName;
        var failures = new List<string>();
        // The Pluto 6 starter files the record it mines in the data folder: the walk's own here.
        var was = Environment.GetEnvironmentVariable(Pluto6DataDirectory.Variable);
        Environment.SetEnvironmentVariable(Pluto6DataDirectory.Variable, root);
        foreach (var key in BoardSets.Boards.Order())
        {
            try
            {
                walk(key, root);
            }
            catch (Exception e)
            {
                failures.Add($"{key}: {e.GetType().Name}: {e.Message}");
            }
        }
        Environment.SetEnvironmentVariable(Pluto6DataDirectory.Variable, was);
        Assert.True(failures.Count == 0, string.Join("\n", failures));
    }

    /// <summary>
    /// The inputs each board's own code gives its coins: the pence of the coin on an
    /// input, or 0 on a coin input whose coin that code leaves to the game's profile.
    /// </summary>
    private static readonly Dictionary<string, Func<int, int?>> CoinInputs = new()
    {
        ["acesys1"] = AceSys1Panel.CoinOnInput, ["acevideo"] = AceVideoPanel.CoinOnInput, ["space"] = SpacePanel.CoinOnInput,
        ["mach2000"] = Mach2000Panel.CoinOnInput, ["mach2000e"] = Mach2000Panel.CoinOnInput,
        ["sys5"] = input => input - Sys5FmlBinding.FirstCoinInput is >= 0 and < 8 ? 0 : null,
        ["impact"] = input => input - ImpactFmlBinding.FirstCoinInput is >= 0 and < 8 ? 0 : null,
        ["proconn"] = input => input - ProconnFmlBinding.FirstCoinLineInput is >= 0 and < 8 ? 0 : null,
        // Mpu2FmlBinding reads coin lines 0-3 on inputs 16-19; Mpu4FmlBinding the AUX2 coin lines on inputs 40-47.
        ["mpu2"] = input => input is >= 16 and < 20 ? 0 : null,
        ["mpu4"] = input => input is >= 40 and < 48 ? 0 : null, ["mpu4plasma"] = input => input is >= 40 and < 48 ? 0 : null,
        ["mpu4video"] = input => input is >= 40 and < 48 ? 0 : null,
    };

    // Every board's starter opened as the window opens it, with its default coin mech
    // and with the fitment the Devices dialog saves. Each button's switch closes on its press and
    // opens on its release (a latch stays as its press left it); each coin slot's click closes the
    // input the slot or its board names and no button's, and the money taken is counted.
    [Fact]
    public void EveryBoardsStarterTakesItsButtonsAndCoinsOnTheInputsItsBoardNames() => EachBoardsStarter((key, root) =>
    {
        var bundle = Starter(key, root);
        PressesAndCoins(key, bundle, Path.Combine(root, key, "default.nvram"));
        if (DeviceCatalogues.For(key) is not { } catalogue) return;
        var editor = new FitmentEditor(catalogue, bundle.Manifest, BoardSets.Load(bundle));
        bundle.Manifest = bundle.Manifest with { DevicesForJson = [.. editor.Devices] };
        PressesAndCoins(key, bundle, Path.Combine(root, key, "saved.nvram"));
    });

    private static void PressesAndCoins(string key, LayoutBundle bundle, string battery)
    {
        var rom = bundle.GameRom();
        using var host = CabinetHosts.Create(key, new CabinetHostRequest
        {
            Bundle = bundle, GameRom = rom, ProfileJson = bundle.ProfileJsonFor(), BatteryPath = battery,
            Profile = rom is not null && BoardSets.UsesRomProfile(key) ? RomProfileJson.Deserialize(bundle.ProfileJsonFor()!) : null,
        });
        var wiring = (CabinetWiring)typeof(EmulatorHost).GetProperty("Wiring", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(host)!;
        var board = host.Board;
        HashSet<int> Closed() => [.. Enumerable.Range(0, board.SwitchColumns * 8).Where(i => (board.Switches(i / 8) & 1 << i % 8) != 0)];

        var buttons = bundle.Manifest.Elements.OfType<ButtonElement>().Where(b => !b.IsMoneySlot() && wiring.ControlInput(b) is not null).ToList();
        foreach (var button in buttons)
        {
            var rest = host.ControlState(button);
            var pressed = host.PressControl(button);
            var down = host.ControlState(button);
            Assert.True(pressed && down == (button.Toggle ? !rest : true), $"{button.Name} is not closed by its press");
            host.ReleaseControl(button);
            for (var pass = 0; pass < 30; pass++) host.RunPass();
            Assert.True(host.ControlState(button) == (button.Toggle ? down : false), $"{button.Name} is not opened by its release");
            // A toggle's click (ToggleButtonScope) sets its switch back.
            Assert.True(!button.Toggle || host.SetControl(button, rest == true) && host.ControlState(button) == rest, $"{button.Name} is not set by its click");
        }

        var buttonInputs = buttons.Select(b => wiring.ControlInput(b)!.Value).ToHashSet();
        var coinOn = CoinInputs.GetValueOrDefault(key);
        var taken = 0;
        foreach (var slot in bundle.Manifest.Elements.OfType<ButtonElement>().Where(CabinetRenderHelpers.IsCoinSlot))
        {
            var pence = slot.Coin is { } coin ? CoinDenominations.Pence(coin) : slot.CoinPence ?? 0;
            var rest = Closed();
            var accepted = host.InsertMoney(slot);
            var seen = new HashSet<int>();
            for (var pass = 0; pass < 30; pass++)
            {
                host.RunPass();
                seen.UnionWith(Closed());
            }
            var closed = seen.Except(rest).ToList();
            var what = $"{slot.Name} ({(accepted ? "taken" : "refused")}) closed [{string.Join(", ", closed)}]";
            Assert.True(!closed.Any(buttonInputs.Contains), what);
            if (int.TryParse(slot.Input, out var own)) Assert.True(accepted && seen.Contains(own), what);
            if (coinOn is not null)
                Assert.True(accepted && seen.Any(i => coinOn(i) is { } p && (p == 0 || p == pence)) && closed.All(i => coinOn(i) is { } p && (p == 0 || p == pence)), what);
            taken += accepted ? pence : 0;
            for (var pass = 0; pass < 100; pass++) host.RunPass();
        }
        host.PublishFrame();
        Assert.True(host.TryCaptureSnapshot(out var frame));
        // A board whose own engine takes the controls counts its coins as that engine runs.
        if (wiring.PressControlInput is null) Assert.Equal(taken, frame.CoinsInPence);
    }

    [Fact]
    public void TheMpu6StartersSwitchesLieOnItsCanvas()
    {
        var manifest = Starter("mpu6", Directory.CreateTempSubdirectory("mpu6").FullName).Manifest;
        Assert.All(manifest.Elements.OfType<ButtonElement>(), b => Assert.True(b.X + b.Width <= manifest.CanvasWidth, b.Name));
    }

    [Fact]
    public void ALoadRefusesAnotherRomAnotherBoardsProfileAndABrokenOne()
    {
        var folder = Directory.CreateTempSubdirectory("refusals").FullName;
        var (starter, _) = ProgramLayouts.For("mpu1")!.StarterFor(Program("mpu1", folder), new ProgramLayoutContext(folder, folder));
        Assert.IsType<Mpu1BoardSet>(BoardSets.Load(starter));

        var rom = starter.Roms.Keys.Single();
        var own = starter.Roms[rom];
        starter.Roms[rom] = [.. own.Take(own.Length - 1), (byte)(own[^1] ^ 1)];
        Assert.Contains("different program ROM", Assert.Throws<InvalidDataException>(() => BoardSets.Load(starter)).Message);
        starter.Roms[rom] = own;

        var profile = starter.ProfileJson!;
        starter.ProfileJson = profile.Replace("\"board\": \"mpu1\"", "\"board\": \"mpu2\"", StringComparison.Ordinal);
        Assert.Contains("not mpu1", Assert.Throws<InvalidDataException>(() => BoardSets.Load(starter)).Message);
        starter.ProfileJson = profile[..(profile.Length / 2)];
        Assert.Throws<InvalidDataException>(() => BoardSets.Load(starter));
        starter.ProfileJson = profile;
        starter.Manifest = starter.Manifest with { Board = "mpu0" };
        Assert.Throws<UnsupportedBoardException>(() => BoardSets.Load(starter));
    }

    [Fact]
    public void ProgramBytesAreReadForWhatTheyHold()
    {
        // An MPU1 chip that boots (its reset vector points back into it) is the interpreter: it goes
        // over the game's PROMs at the top of the cartridge, and alone it is the mask ROM.
        byte[] prom = Filled(2048), mask = Filled(2048);
        mask[^2] = 0xF8;
        mask[^1] = 0x10;
        var (cartridge, interpreted) = Mpu1Rom.Build([mask, prom]);
        Assert.True(interpreted);
        Assert.Equal([.. prom, .. mask], cartridge);
        Assert.True(Mpu1Rom.IsMaskRom(mask));
        Assert.False(Mpu1Rom.IsMaskRom(prom));
        Assert.True(Mpu1Rom.IsKnownWholeGame(cartridge));

        // The Marian's low chip is the one that starts with its reset jump; each chip fills an 8K slot.
        byte[] ic4 = Filled(100), ic5 = [0xF3, 0xC3, 0x10, 0x00, .. Filled(60)];
        Assert.Equal(1, MarianRom.LowIndex(["a.bin", "b.bin"], [ic4, ic5]));
        var marian = MarianRom.Image([ic5, ic4]);
        Assert.Equal(8192 + 100, marian.Length);
        Assert.Equal(0xFF, marian[64]);
        Assert.Equal(ic4[0], marian[8192]);

        // A Proconn program that masks a port with $F2 reads a coded mech; an MPU4 program storing to
        // $0882 drives the sound card, and one writing only the first reel PIA drives three reels.
        Assert.Equal(ProconnProfile.CodedMech, ProconnProfileGenerator.CoinMechOf([0x00, 0xDB, 0x40, 0xE6, 0xF2]));
        Assert.Equal(ProconnProfile.LineMech, ProconnProfileGenerator.CoinMechOf([0xE6, 0xF2]));
        Assert.True(Mpu4ProfileGenerator.DrivesSoundCard([0x12, 0xF7, 0x08, 0x82]));
        Assert.Equal((true, false), Mpu4ProfileGenerator.ReelWriters([0xB7, 0x0D, 0x02, 0xB7, 0x0E, 0x01]));
    }

    [Fact]
    public void ABareAdder5ProgramWithNoStartInItsSwitchTableKeepsTheBoardsStartSwitch()
    {
        var set = (Adder5BoardSet)BoardSets.Load(Starter("adder5", Directory.CreateTempSubdirectory("adder5").FullName));
        Assert.Equal(18, set.Profile.Scorpion5.StartInput);
    }

    [Fact]
    public void ASpaceProgramsFilesLoadInGamOrderWithTheLastEndingAtTheTop()
    {
        var image = SpaceProfileGenerator.ProgramImage([[1, 2], [3, 4]]);
        Assert.Equal([1, 2, 3, 4], image[^4..]);
    }

    [Fact]
    public void AScorpion4SetsIntelHexSoundRomIsDecodedLikeItsProgram()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        try
        {
            File.WriteAllBytes(Path.Combine(folder, "game.bin"), M68k(0x10000, [0, 0x80, 0, 0]));
            File.WriteAllText(Path.Combine(folder, "sound.hex"), ":03000000010203F7\n:00000001FF\n");
            File.WriteAllText(Path.Combine(folder, "game.gam"), "System SCORPION4\r\nROM game.bin\r\nSound sound.hex\r\n");
            Assert.Equal([1, 2, 3], Scorpion4BoardSet.FromGam(Path.Combine(folder, "game.gam")).SoundRom);
        }
        finally { Directory.Delete(folder, true); }
    }

    [Fact]
    public void GeneratorsTakeTheGamsKeysDipsAndReels()
    {
        const string gam = "System SCORPION5\r\nROM a.bin\r\nStake 3\r\nJackpot 5\r\nPercentage 6\r\nDIP 1 10000001\r\nREEL 1 10\r\nREEL 3 20\r\nSetPercent 84\r\n";
        var s5 = Scorpion5ProfileGenerator.Generate([Filled(256), Filled(256)], gam);
        Assert.Equal((3, 10, 7, 0x81), (s5.StakeKey, s5.JackpotKey, s5.PercentageKey, s5.Dip1));
        Assert.Equal([10, 0, 20], s5.ReelPositions);
        Assert.Equal([256, 256], s5.ProgramFileLengths);
        Assert.Equal(84, s5.SetPercent);

        var mpu4 = Mpu4ProfileGenerator.Generate(Filled(0x20000), [1, 2, 3, 4], gam.Replace("ROM a.bin\r\n", "ROM a.bin\r\nSound s.bin\r\n", StringComparison.Ordinal));
        Assert.Equal((3, 5, 6, 3), (mpu4.StakeKey, mpu4.JackpotKey, mpu4.PercentageKey, mpu4.Reels));
        Assert.True(mpu4.SampledSound && mpu4.ExtendedPaging);
        Assert.Equal("01 02 03 04", mpu4.Characteriser!.Recipe);
    }
}
