/*
 * Tests `ProgramRecordStore`, which holds Pluto 6 program records keyed by SHA-256. User records
 * are written to disk under the data folder. Records carried by a layout stand over user records
 * while present, and content hotfixes patch only the record they name. A further test covers
 * reel-strip edits: a hand-entered strip stands over the detected one until it is reset, and
 * `ReelStripLibrary` draws it. Each test gets its own data folder through the environment variable
 * the constructor sets.
 */
using Sellaren.Core.Boards.Pluto6.Content;
using Sellaren.Core.Boards.Pluto6.Programs;
using Sellaren.Core.Boards.Pluto6.Reels;
using Sellaren.Core.Boards.Pluto6.State;
using Xunit;

namespace Sellaren.Tests.Pluto6;

// Moves the process-wide Pluto 6 data folder, so it runs apart from the rest of its collection.
[Collection("Pluto 6 data folder")]
public sealed class ProgramRecordStoreTests : IDisposable
{
    /// <summary>
    /// 64 hex characters, the length of a SHA-256 digest.
    /// </summary>
    private const string Sha = "ab12cd34ef56ab78ab12cd34ef56ab78ab12cd34ef56ab78ab12cd34ef56ab78";
    private readonly string _data = Directory.CreateTempSubdirectory("pluto6-records-").FullName;
    private readonly string? _was = Environment.GetEnvironmentVariable(Pluto6DataDirectory.Variable);

    public ProgramRecordStoreTests() => Environment.SetEnvironmentVariable(Pluto6DataDirectory.Variable, _data);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable(Pluto6DataDirectory.Variable, _was);
        Directory.Delete(_data, recursive: true);
    }

    [Fact]
    public void TheLayoutsRecordStandsOverTheUsersWhichIsKeptOnDisk()
    {
        var store = new ProgramRecordStore();
        store.SaveUser(new ProgramRecord { Sha256 = Sha, Title = "Mined" });
        // A user record is saved as a JSON file named from the first 16 hex characters of its
        // hash, upper-cased, in a "programs" folder.
        Assert.True(File.Exists(Path.Combine(_data, "programs", "AB12CD34EF56AB78.json")));

        // The layout record's hash is upper-case, yet lookup by the lower-case hash finds it, so
        // matching ignores case.
        store.UseLayoutRecords([new ProgramRecord { Sha256 = Sha.ToUpperInvariant(), Title = "Carried" }]);
        Assert.True(store.TryGet(Sha, out var record));
        Assert.Equal("Carried", record.Title);

        // Dropping the layout's record shows the user's again, and a fresh store reads it off disk.
        Assert.True(store.RemoveLayoutRecord(Sha));
        // A new store has no layout records, so it reads the user's record back from disk.
        Assert.Equal("Mined", new ProgramRecordStore().TryGet(Sha, out var reread) ? reread.Title : null);
        Assert.False(store.CarriesShipped(Sha));

        // A record that could name no program is refused before anything is written.
        Assert.Throws<InvalidDataException>(() => store.SaveUser(new ProgramRecord { Sha256 = "abc" }));
        Assert.Throws<InvalidDataException>(() => ProgramRecordValidation.Validate(
            new ProgramRecord { Sha256 = Sha, Plugs = new ProgramPlugSet(3, 9, 1) }));
    }

    [Fact]
    public void CorrectionsReachOnlyTheRecordTheyNameAndSurviveTheJsonRoundTrip()
    {
        // A second hash differing from the first, to check that a correction does not spill onto
        // it.
        var other = Sha.Replace('a', 'c');
        var store = new ProgramRecordStore();
        store.SaveUser(new ProgramRecord { Sha256 = Sha, Title = "Spin", Plugs = new ProgramPlugSet(11, 1, 1) });
        store.SaveUser(new ProgramRecord { Sha256 = other, Title = "Other" });
        // The triple-dollar raw string keeps the JSON braces literal, and only the triple-braced
        // holes are filled.
        var heals = $$$"""
            {"entries": [
              {"sha256": "{{{Sha}}}", "board": "pluto6", "set": {"plugs.stakeKey": 3, "title": "Spin Deluxe"}},
              {"sha256": "{{{Sha}}}", "set": {"title": "for another board"}}
            ]}
            """;
        // Only the first entry names the "pluto6" board, and the one with no board is dropped,
        // leaving one heal.
        var table = ContentHotfixTable.ParseHeals(heals, "pluto6");
        Assert.Equal(1, table.Count);

        store.UseHotfixes(table);
        Assert.True(store.TryGet(Sha, out var healed));
        // The heal sets both fields through their JSON paths, including the nested
        // `plugs.stakeKey`.
        Assert.Equal(("Spin Deluxe", 3), (healed.Title, healed.Plugs!.StakeKey));
        Assert.True(store.TryGet(other, out var untouched));
        Assert.Equal("Other", untouched.Title);
    }

    [Fact]
    public void HandEnteredStripsStandOverDetectedOnesUntilReset()
    {
        var detected = new ProgramRecord
        {
            Sha256 = Sha,
            Strips = new ProgramReelStrips { Strips = [new ProgramReelStrip(0, "ship_1", ["Cherry", "Bell", "Bar"])] },
        };
        // `Begin` marks reel 0 as hand-entered; calling it again on an already begun record
        // returns the same instance.
        var begun = ProgramReelStripEdit.Begin(detected, 0, 16);
        Assert.True(ProgramReelStripEdit.IsHandEntered(begun, 0));
        Assert.Same(begun, ProgramReelStripEdit.Begin(begun, 0, 16));

        // Growing the strip to five keeps the detected symbols and fills the new stops as "Stop 4"
        // and "Stop 5", numbered from one.
        var grown = ProgramReelStripEdit.SetCount(begun, 0, 5);
        Assert.Equal(["Cherry", "Bell", "Bar", "Stop 4", "Stop 5"], ProgramReelStripEdit.EffectiveSymbols(grown, 0));
        // The rename is made within bank "ship_1", turning "Bell" into "Melon".
        var renamed = ProgramReelSymbolEdit.Rename(grown, "ship_1", "Bell", "Melon");
        Assert.Equal("Melon", ProgramReelStripEdit.EffectiveSymbols(renamed, 0)[1]);

        // The catalogue draws the hand-entered strip, its home stop on the line at the home step.
        var aligned = ProgramReelAlignmentEdit.SetAlignment(renamed, 0, homeOffset: 2, restingStep: 1);
        var store = new ProgramRecordStore();
        store.SaveLayout(aligned with { Reels = [new ProgramReel(0, 5, 4)] });
        var library = WriteLibrary();
        // The library file gives this hash the symbols "A" and "B", yet the strip drawn is the
        // store's hand-entered one, since "Bar" is found at index 2.
        var strip = library.ForImage(Sha, store);
        // At the resting step 1, the home offset 2 is the stop on the line.
        Assert.Equal(2, strip.MapPosition(0, 1, 5, 4, 0).PaintIndex);
        Assert.Equal("Bar", strip.SymbolNameAt(0, strip.MapPosition(0, 1, 5, 4, 0).PaintIndex));
        // Step 2 is one step past the resting step and gives a scroll fraction of 0.25.
        Assert.Equal(0.25, strip.MapPosition(0, 2, 5, 4, 0).ScrollFraction);

        // Resetting drops the hand-entered count but keeps "Melon", so the rename applied to the
        // detected strip as well.
        Assert.Equal(["Cherry", "Melon", "Bar"], ProgramReelStripEdit.EffectiveSymbols(
            ProgramReelStripEdit.ResetToDetected(renamed, 0), 0));
    }

    private ReelStripLibrary WriteLibrary()
    {
        // The library file sits in the per-test data folder and names the same hash as the store.
        var path = Path.Combine(_data, "reel-strips.json");
        File.WriteAllText(path, $$$"""{"programs": [{"sha256": "{{{Sha}}}", "program": "Spin", "reels": [{"reel": 0, "bank": "ship_1", "symbols": ["A", "B"]}]}]}""");
        return ReelStripLibrary.Load(path);
    }
}
