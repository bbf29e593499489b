/*
 * Tests that a Pluto 6 bundle carrying its own program loads through `Pluto6BoardSet` into a
 * running machine. The test builds a small S-record program and hashes it with `S19Image`, then
 * binds it as the game ROM by its bundle path. It carries a `ProgramRecord` keyed by the same hash
 * as the profile JSON, then writes and reads the bundle. The loaded set must expose the record and
 * register it into a `ProgramRecordStore`. The machine it creates must run, take input and coins,
 * snapshot, and move battery SRAM to a fresh machine. The constructor points the Pluto 6
 * data-folder environment variable at a temporary folder, and `Dispose` restores the previous
 * value.
 */
using System.Text;
using Sellaren.Core.Boards.Pluto6;
using Sellaren.Core.Boards.Pluto6.Programs;
using Sellaren.Core.Boards.Pluto6.State;
using Sellaren.Layout;
using Sellaren.Layout.Boards.Pluto6;
using Xunit;
using Pluto6Rom = Sellaren.Layout.Boards.Pluto6.Format.RomBinding;

namespace Sellaren.Tests.Pluto6;

// Moves the process-wide Pluto 6 data folder, so it runs apart from the rest of its collection.
[Collection("Pluto 6 data folder")]
public sealed class Pluto6BoardSetTests : IDisposable
{
    /// <summary>
    /// A temporary folder per test instance receives whatever the board writes to its data folder.
    /// </summary>
    private readonly string _data = Directory.CreateTempSubdirectory("pluto6-set-").FullName;
    /// <summary>
    /// The previous value is kept so `Dispose` can put it back, including when it was unset.
    /// </summary>
    private readonly string? _was = Environment.GetEnvironmentVariable(Pluto6DataDirectory.Variable);

    public Pluto6BoardSetTests() => Environment.SetEnvironmentVariable(Pluto6DataDirectory.Variable, _data);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable(Pluto6DataDirectory.Variable, _was);
        Directory.Delete(_data, recursive: true);
    }

    [Fact]
    public void ABundleCarryingItsProgramLoadsAndItsBoardRuns()
    {
        // A made-up program on an embedded card, with its record carried as the bundle's profile.
        var program = string.Join('\n',
            S19ImageTests.Record('3', 0x400, 0x4E, 0x71, 0x4E, 0x75),
            S19ImageTests.Record('7', 0x400));
        // The record's hash must equal the parsed image's digest, so the set can link the record
        // to the carried program.
        var sha = Sellaren.Core.Boards.Pluto6.Memory.S19Image.Parse(program.Split('\n')).Sha256;
        // The ROM path names a bundle entry, and the bytes are added under exactly this path
        // below.
        var section = new Pluto6BundleSection { Roms = [new Pluto6Rom { Role = RomRole.Game, Path = "ROMs/embedded/Card/game.s19" }] };
        var manifest = section.WriteTo(new LayoutManifest { Board = "pluto6", Id = "spin", Name = "Spin" });
        var written = new LayoutBundle(manifest)
        {
            ProfileJson = ProgramRecordJson.Serialize(new ProgramRecord
            {
                Sha256 = sha, Title = "Spin", Reels = [new ProgramReel(0, 20, 4)],
            }),
        }.WithOtherEntries(new Dictionary<string, byte[]> { ["ROMs/embedded/Card/game.s19"] = Encoding.ASCII.GetBytes(program) });
        using var file = new MemoryStream();
        LayoutBundleWriter.Write(written, file);
        file.Position = 0;

        // The read-back bundle is what is loaded, so the profile and the extra entry must both
        // survive the bundle format.
        var set = Pluto6BoardSet.Load(LayoutBundleReader.Read(file));
        Assert.Equal("Spin", set.Name);
        Assert.Equal(sha, set.Record!.Sha256);
        var store = new ProgramRecordStore();
        // `UseRecords` puts the carried record into the given store, where it can then be found by
        // hash.
        set.UseRecords(store);
        Assert.True(store.TryGet(sha, out _));

        var board = Assert.IsType<Pluto6Machine>(set.CreateBoard());
        // The start input is queued as pressed; after the step and run below, the FPGA reports it
        // down.
        board.ScheduleInput(new ScheduledInputEvent(40, "start", true));
        var cycles = board.Step();
        board.Run(1_000);
        // `Run(1_000)` advances at least the 1000 cycles asked for from where `Step` left off.
        Assert.True(board.Cycles >= cycles + 1_000);
        Assert.True(board.Bus.Fpga.IsInputDown("start"));
        Assert.True(board.InsertCoin(100));
        // A coin value of 100 is accepted and 3 is refused.
        Assert.False(board.InsertCoin(3));
        Assert.Equal(board.Cycles, board.Snapshot().Cycles);

        // The battery the board reports loads back into a fresh one.
        var sram = board.Bus.ExportBatterySram();
        // One byte of the exported battery image is changed, so loading it back shows whether it
        // really took.
        sram[0x10] = 0x5A;
        board.Bus.LoadBatterySram(sram);
        var again = set.CreateMachine();
        // The fresh machine loads the first machine's `Nvram`, which reflects the SRAM loaded just
        // above.
        again.Bus.LoadBatterySram(board.Nvram.ToArray());
        Assert.Equal(0x5A, again.Nvram[0x10]);
        // A 3-byte image is refused, so the SRAM length must match.
        Assert.Throws<ArgumentException>(() => again.Bus.LoadBatterySram(new byte[3]));
    }
}
