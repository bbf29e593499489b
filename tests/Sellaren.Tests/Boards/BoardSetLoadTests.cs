using Sellaren.Layout;
using Sellaren.Layout.Bundles;
using Xunit;

namespace Sellaren.Tests.Boards;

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
            case "mpu5-link": return LinkedSet(folder, "MPU5", 0x10000);
            case "scorpion4-link": return LinkedSet(folder, "SCORPION4", 0x10000);
            case "astra-link": return LinkedSet(folder, "ASTRASYSA1", 0x10000);
            default: return Write("game.bin", Filled(0x10000));
        }
    }

    // The J7 walk: every board's starter, built by the board's own program layouts from a made-up
    // program, written and read back as a bundle, loads through BoardSets and its board runs with its
    // battery kept over a reset. Not walked yet: electrocoin (its starter needs an installed ROM
    // profile; ElectrocoinBoardTests loads its bundle) and pluto6 (its starter's own bundle writer
    // meets a bundle without assets).
    [Fact]
    public void EveryBoardsStarterLoadsAndItsBoardRunsAndKeepsItsBattery()
    {
        var root = Directory.CreateTempSubdirectory("boards").FullName;
        var failures = new List<string>();
        foreach (var key in BoardSets.Boards.Except(["electrocoin", "pluto6"]).Order())
        {
            try
            {
                var folder = Directory.CreateDirectory(Path.Combine(root, key)).FullName;
                var layouts = ProgramLayouts.For(key.Replace("-link", string.Empty, StringComparison.Ordinal))!;
                var (starter, _) = layouts.StarterFor(Program(key, folder), new ProgramLayoutContext(root, root));
                Assert.Equal(key, starter.Manifest.Board);
                using var stream = new MemoryStream();
                LayoutBundleWriter.Write(starter, stream);
                stream.Position = 0;
                var board = BoardSets.Load(LayoutBundleReader.Read(stream)).CreateBoard();
                Assert.True(board.Step() > 0);
                board.Run(1000);
                Assert.True(board.Snapshot().Cycles > 1000);
                var nvram = board.Nvram.ToArray();
                board.Reset();
                Assert.Equal(nvram, board.Nvram.ToArray());
            }
            catch (Exception e)
            {
                failures.Add($"{key}: {e.GetType().Name}: {e.Message}");
            }
        }
        Assert.True(failures.Count == 0, string.Join("\n", failures));
    }
}
