/*
 * Builds made-up 32K Electrocoin programs with test profiles and loads them through bundle
 * streams. It then checks the running machine: coins, switches and the battery. It also checks
 * that profiles pinned to another ROM are refused, that correction entries apply, that saved state
 * is bound to its ROM, and how the profiler sorts installed ROMs, siblings and noise. Rom, Sha and
 * ProfileJson are internal so other tests can build the same inputs.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Sellaren.Core.Boards.Electrocoin;
using Sellaren.Core.Boards.Electrocoin.Harness.Profiler;
using Sellaren.Core.Boards.Electrocoin.State;
using Sellaren.Core.Boards.Electrocoin.Storage;
using Sellaren.Core.Money;
using Sellaren.Core.Profiler;
using Sellaren.Core.State;
using Sellaren.Layout;
using Sellaren.Layout.Boards.Electrocoin;
using Xunit;

namespace Sellaren.Tests.Electrocoin;

public class ElectrocoinBoardTests
{
    /// <summary>A made-up 32K program: a jump, then an identity block in its header.</summary>
    internal static byte[] Rom(byte fill)
    {
        var rom = new byte[32 * 1024];
        Array.Fill(rom, fill);
        rom[0] = 0xC3;
        // The profiler test later reads the id "T-101" from this identity block.
        Encoding.ASCII.GetBytes("ELCT-101 V2").CopyTo(rom, 0x40);
        return rom;
    }

    /// <summary>
    /// Lowercase hex SHA-256 is the pin form the profile carries. The corrections test passes
    /// uppercase and still matches.
    /// </summary>
    internal static string Sha(byte[] rom) => Convert.ToHexString(SHA256.HashData(rom)).ToLowerInvariant();

    /// <summary>
    /// A null sha writes JSON null, giving an unpinned profile.
    /// </summary>
    internal static string ProfileJson(string? sha) => $$$"""
        {"name":"Test Fruits","sha256":{{{(sha is null ? "null" : $"\"{sha}\"")}}},
         "reelBands":{"strips":[["0","1","2"],["1","2","0"],["2","0","1"]],"symbolsPerReel":3,"stepsPerSymbol":32},
         "coins":{"tenPence":{"port":3,"bitMask":16},"onePound":{"port":3,"bitMask":32}},
         "georgeCells":{"creditLo":32784,"bank":32785},
         "dip":{"name":"plan","cost":["10p","20p","",""],"percent":[70,72,74,76,78,80,82,84],"prize":["£5","£10","",""],"prizeLadder":[[5,2],[10,4],[],[]],"payoutOff":"Hopper","payoutOn":"Tubes"}}
        """;

    private static LayoutBundle Bundle(byte[] rom, string profileJson)
    {
        var manifest = new LayoutManifest { Id = "t", Name = "Test", Board = "electrocoin", Roms = [new RomBinding(RomRole.Game, Sha(rom))] };
        var written = new LayoutBundle(manifest, roms: new Dictionary<string, byte[]> { ["game.rom"] = rom }) { ProfileJson = profileJson };
        using var stream = new MemoryStream();
        // The bundle goes through a writer/reader round trip in memory, with the position rewound
        // so it is read from the start.
        LayoutBundleWriter.Write(written, stream);
        stream.Position = 0;
        return LayoutBundleReader.Read(stream);
    }

    [Fact]
    public void BundleLoadsAndItsMachineRunsTakesCoinsAndKeepsItsBattery()
    {
        var rom = Rom(0x11);
        var set = ElectrocoinBoardSet.Load(Bundle(rom, ProfileJson(Sha(rom))));
        var machine = set.CreateMachine();

        int cycles = machine.Step();
        Assert.True(cycles > 0);
        // The snapshot's cycle count equals the one step just run.
        Assert.Equal(cycles, machine.Snapshot().Cycles);
        Assert.Equal(3, machine.Snapshot().ReelPositions.Length);

        // The loom takes 10p on port 3 bit 4; a 50p it has no line for is returned.
        Assert.True(machine.InsertCoin(CoinDenomination.TenPence));
        // The profile wires only 10p and £1, so 50p is returned.
        Assert.False(machine.InsertCoin(CoinDenomination.FiftyPence));
        machine.Run(machine.ClockHz / 20);
        // bitMask 16 is 0x10, so the 10p line shows on port 3 for a twentieth of a second's run.
        Assert.Equal(0x10, machine.Switches(3) & 0x10);

        // The battery carries the work RAM onto a fresh machine of the same ROM, and a newer
        // build's battery is refused.
        machine.LoadNvram([0x05, 0x00, 0x00, 0x42]);
        // The fourth byte loaded into NVRAM reads back at 0x8003 on the fresh machine.
        var battery = CabinetBattery.Encode(machine)!;
        var fresh = set.CreateMachine();
        Assert.True(CabinetBattery.Decode(battery, fresh));
        Assert.Equal(0x42, fresh.ReadMemory(0x8003));
        var newer = (byte[])battery.Clone();
        // Byte 4 of the battery holds the format version. One past the current version is refused.
        newer[4] = CabinetBattery.FormatVersion + 1;
        Assert.False(CabinetBattery.Decode(newer, set.CreateMachine()));
    }

    [Fact]
    public void ProfilePinnedToAnotherRomIsRefusedAndCorrectionsAreWrittenIn()
    {
        var rom = Rom(0x11);
        var other = Rom(0x22);
        // A profile pinned to another ROM's SHA-256 fails to load.
        Assert.Throws<InvalidDataException>(() => ElectrocoinBoardSet.Load(Bundle(rom, ProfileJson(Sha(other)))));

        var heals = new BundleProfileHeals();
        // One entry sets two fields, so applied is 2.
        heals.Load($$$"""{"entries":[{"sha256":"{{{Sha(rom).ToUpperInvariant()}}}","set":{"hasDataPak":true,"georgeCells.bank":32800}}]}""");
        var profile = BundleProfileLoader.LoadValidated(rom, ProfileJson(null), heals, out int applied);
        Assert.Equal(2, applied);
        Assert.True(profile.HasDataPak);
        Assert.Equal(32800, profile.GeorgeCells.Bank);
        Assert.NotNull(heals.EntryFingerprint(Sha(rom)));
        Assert.Null(heals.EntryFingerprint(Sha(other)));
        // Another board's corrections apply only while other boards are enabled.
        Assert.Equal(0, heals.Apply(new JsonObject(), Sha(rom), "mpu4", "program"));
    }

    [Fact]
    public void SavedStateRestoresOnlyOntoItsOwnRom()
    {
        var rom = Rom(0x11);
        var profile = RomProfileJson.Deserialize(ProfileJson(null))!;
        // The third argument is the DIP setting, 0x21 here and 0 on the second machine, so the
        // later 0x21 must come from the state.
        var machine = new Machine(rom, profile, 0x21, null, null);
        machine.Peripherals.Reels[1].Position = 40;
        machine.LoadNvram([1, 2, 3]);
        var state = MachineState.Capture(machine);

        var again = new Machine(rom, profile, 0, null, null);
        MachineState.Restore(again, state);
        Assert.Equal(40, again.Peripherals.Reels[1].Position);
        Assert.Equal(0x21, again.DipSwitches.PackedValue);
        Assert.Equal(3, again.ReadMemory(0x8002));

        // State from one ROM is refused on another, and a 20-byte cut of the state is refused.
        Assert.Throws<StateFormatException>(() => MachineState.Restore(new Machine(Rom(0x22), profile, 0, null, null), state));
        Assert.Throws<StateFormatException>(() => MachineState.Restore(again, state.AsSpan(0, 20)));
    }

    [Fact]
    public void ProfilerKnowsInstalledRomsClonesSiblingsAndRefusesNoise()
    {
        var installed = Rom(0x11);
        var profile = RomProfileJson.Deserialize(ProfileJson(Sha(installed)))!;
        var references = new[] { new ProfilerReference(profile.Name, installed, profile, ProfileJson(Sha(installed))) };

        Assert.Equal(RomTriageClass.Known, ProfilerEngine.Profile("a.rom", installed, references).Prove.Class);

        // Another build of the same game: a draft cloned from the installed one, pinned to its
        // own ROM and loading against it.
        var sibling = Rom(0x11);
        // One byte changed at 0x7000 makes a sibling. It is not Known, but it is cloned into a
        // draft that is pinned to its own SHA-256, passes certification and keeps the installed
        // coins.
        sibling[0x7000] = 0x99;
        var draft = ProfilerEngine.Profile("b.rom", sibling, references);
        Assert.Equal(RomTriageClass.Unknown, draft.Prove.Class);
        Assert.Equal("T-101", draft.Prove.ElcId);
        Assert.Equal(Sha(sibling), draft.Draft!.DeclaredRomSha256);
        Assert.True(draft.Certification!.Passed);
        Assert.Equal(profile.Coins, draft.Draft.Coins);

        // A zero-filled 32K image is classed as Noise, and the unattended judge yields no profile
        // for it.
        Assert.Equal(RomTriageClass.Noise, ProfilerEngine.Profile("c.rom", new byte[32 * 1024], references).Prove.Class);
        Assert.Null(UnattendedProfile.Judge(ProfilerEngine.Profile("c.rom", new byte[32 * 1024], references)).Profile);
    }
}
