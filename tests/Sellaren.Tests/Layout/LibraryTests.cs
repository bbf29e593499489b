/*
 * Tests the game library end to end on a real temporary folder: Library writes one MPU4 .gam and
 * one .sellaren bundle under Root, Scan catalogues them into a LibraryStore, and the tests read
 * the stored entries back as cards, queries, facets, shelves and an export. They also check that
 * rescans skip unchanged files and mark deleted ones missing, and that a paused scan waits. Each
 * test must call Library before Scan, because the scan only finds what has already been written to
 * disk.
 */
using System.Text;
using Sellaren.Layout;
using Sellaren.Layout.Library;
using Sellaren.Layout.Library.Query;
using Sellaren.Layout.Library.Scan;
using Sellaren.Layout.Library.Store;
using Sellaren.Layout.Library.Transfer;
using Xunit;

namespace Sellaren.Tests.Layout;

/// <summary>
/// xUnit makes a new instance for every test, so each test gets its own temporary directory, and
/// Dispose removes it afterwards.
/// </summary>
public sealed class LibraryTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("sellaren-library-").FullName;
    /// <summary>
    /// A fixed UTC instant, so the times given to the store, the export and query parsing are the
    /// same on every run.
    /// </summary>
    private readonly DateTime _now = new(2024, 5, 1, 12, 0, 0, DateTimeKind.Utc);

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// The database files sit beside Root rather than inside it, so the scan never sees them.
    /// </summary>
    private string Root => Path.Combine(_dir, "games");

    /// <summary>A maker folder holding one .gam game and one bundle.</summary>
    private (string Gam, string Bundle) Library()
    {
        var gam = Path.Combine(Root, "Barcrest", "Cash Cow", "cashcow.gam");
        Directory.CreateDirectory(Path.GetDirectoryName(gam)!);
        // Latin-1 encodes the pound sign as a single byte, and the lines are CRLF-separated.
        File.WriteAllBytes(gam, Encoding.Latin1.GetBytes("System MPU4\r\nROM cc.p1\r\nGame Cash Cow \u00A35\r\nPlayed 12\r\n"));

        var bundle = Path.Combine(Root, "Barcrest", "Club Nudge", "nudge.sellaren");
        Directory.CreateDirectory(Path.GetDirectoryName(bundle)!);
        using (var file = File.Create(bundle))
        {
            // The first test expects this entry to give 25000 pence (£250 × 100) and a club flag.
            LayoutBundleWriter.Write(new LayoutBundle(new LayoutManifest { Id = "n", Name = "Club Nudge \u00A3250" }), file);
        }
        return (gam, bundle);
    }

    /// <summary>
    /// Scans Root and every folder under it on the real disk, using the system clock.
    /// </summary>
    private LibraryScanReport Scan(LibraryStore store) =>
        new LibraryScanner(new DiskFileSystem()).Scan([new LibraryRoot(Root, Recursive: true)], store, TimeProvider.System);

    [Fact]
    public void ScanCataloguesTheGamAndTheBundleAndARescanReadsNothingAgain()
    {
        var (gam, _) = Library();
        using var store = LibraryStore.Open(Path.Combine(_dir, "library.db"));

        var first = Scan(store);
        // A first scan reads both files and finds nothing unchanged.
        Assert.Equal((1, 1, 2, 0), (first.Gams, first.Bundles, first.Read, first.Unchanged));

        var entries = store.LoadEntries().OrderBy(e => e.Path).ToList();
        var cow = entries.Single(e => e.Kind == LibraryEntryKind.Gam);
        Assert.Equal(("Barcrest", LibraryFieldSource.Folder, "MPU4", 12), (cow.Maker, cow.MakerSource, cow.System, cow.MfmePlayed));
        Assert.Equal(["cc.p1"], cow.RomFiles);
        var nudge = entries.Single(e => e.Kind == LibraryEntryKind.Bundle);
        Assert.Equal((LibraryFieldSource.Manifest, 25000, true), (nudge.TitleSource, nudge.JackpotPence, nudge.IsClub));

        var second = Scan(store);
        // An immediate rescan reads nothing: both files count as unchanged and none is missing.
        Assert.Equal((0, 2, 0), (second.Read, second.Unchanged, second.MarkedMissing));

        // A deleted file stays in the store with MissingSinceUtc set rather than being removed,
        // and it drops out of the cards.
        File.Delete(gam);
        var third = Scan(store);
        Assert.Equal(1, third.MarkedMissing);
        Assert.NotNull(store.LoadEntries().Single(e => e.Path == gam).MissingSinceUtc);
        Assert.Equal(["Club Nudge \u00A3250"], LibraryCards.Build(store.LoadEntries(), LibraryCardInputs.From(store)).Select(c => c.Title));
    }

    [Fact]
    public async Task APausedScanReadsNothingUntilItIsResumed()
    {
        Library();
        using var store = LibraryStore.Open(Path.Combine(_dir, "library.db"));
        using var pause = new ManualResetEventSlim(initialState: false);

        // The pause event starts unset, so the scan running on a background task must block before
        // it reads anything.
        var scan = Task.Run(() => new LibraryScanner(new DiskFileSystem())
            .Scan([new LibraryRoot(Root, Recursive: true)], store, TimeProvider.System, pause: pause));
        // The scan must still be unfinished after 300 ms, and the store must still be empty.
        Assert.NotSame(scan, await Task.WhenAny(scan, Task.Delay(300)));
        Assert.Empty(store.LoadEntries());

        // Setting the event lets the scan go on, and it then reads both files.
        pause.Set();
        Assert.Equal(2, (await scan).Read);
    }

    [Fact]
    public void CardsAnswerQueriesAndFacetsAndTheUserCurationSurvivesExportIntoAFreshStore()
    {
        var (gam, bundle) = Library();
        LibraryExport export;
        string cowSubject;
        using (var store = LibraryStore.Open(Path.Combine(_dir, "library.db")))
        {
            Scan(store);
            var entries = store.LoadEntries();
            cowSubject = LibrarySubject.For(entries.Single(e => e.Path == gam));
            store.SetFavourite(gam, true, _now);
            store.SetTag(LibrarySubject.For(entries.Single(e => e.Path == bundle)), "pub", true, _now);
            // A shelf is created with Id 0, and a non-null return shows it was stored.
            Assert.NotNull(store.CreateShelf(new LibraryUserShelf { Id = 0, Name = "Mine", Kind = LibraryShelfKind.Search, Query = "club" }, _now));

            var cards = LibraryCards.Build(entries, LibraryCardInputs.From(store));
            var vocabulary = LibraryVocabulary.From(cards);
            // Parses the text against the cards' vocabulary and leaves archived cards out.
            string[] Find(string text) => [.. LibraryQuery.Parse(text, vocabulary, _now).Filter(cards, showArchive: false).Select(c => c.Title)];

            Assert.Equal(["Cash Cow"], Find("fav"));
            Assert.Equal(["Club Nudge \u00A3250"], Find("club"));
            Assert.Equal(["Club Nudge \u00A3250"], Find("tag:pub"));
            Assert.Equal(["Cash Cow"], Find("\u00A35"));
            Assert.Equal(2, Find("Barcrest").Length);
            Assert.True(vocabulary.IsMaker("barcrest"));

            var makers = LibraryFacets.ComputeAll(cards, new FacetSelection()).Single(g => g.Facet == LibraryFacet.Maker);
            Assert.Equal(("Barcrest", 2), (makers.Values[0].Label, makers.Values[0].Count));

            // The export is taken before the store is disposed, and the later import goes into a
            // separate database.
            export = store.Export(_now);
        }

        using var file = new MemoryStream();
        LibraryExportFile.Write(file, export);
        // The stream is rewound so that Read starts from the first byte just written.
        file.Position = 0;
        var back = LibraryExportFile.Read(file);

        using var fresh = LibraryStore.Open(Path.Combine(_dir, "other.db"));
        fresh.Import(back, _now);
        // The favourite was set by path but comes back as the subject key taken before export.
        Assert.Equal(cowSubject, Assert.Single(fresh.LoadFavourites()));
        Assert.Equal("pub", Assert.Single(fresh.LoadTags()).Tag);
        Assert.Equal(("Mine", "club"), (Assert.Single(fresh.LoadShelves()).Name, fresh.LoadShelves()[0].Query));

        // The stream is replaced with a document whose format marker differs, which Read must
        // reject.
        file.SetLength(0);
        file.Write("{\"format\":\"something-else\",\"version\":1}"u8);
        file.Position = 0;
        Assert.Throws<InvalidDataException>(() => LibraryExportFile.Read(file));
    }

    [Fact]
    public void TheRecentlyPlayedShelfHoldsTheMachineThatWasOpened()
    {
        var (_, bundle) = Library();
        using var store = LibraryStore.Open(Path.Combine(_dir, "library.db"));
        Scan(store);
        // Only the bundle is recorded as opened, so the Recent shelf should hold only that card.
        store.RecordOpened(bundle, _now);
        var cards = LibraryCards.Build(store.LoadEntries(), LibraryCardInputs.From(store));

        var shelf = LibraryShelves.Recent;
        var found = LibraryQuery.Parse(shelf.Query, LibraryVocabulary.From(cards), _now).Filter(cards, showArchive: false);
        Assert.Equal(["Club Nudge \u00A3250"], LibraryShelves.Order(shelf, found).Select(c => c.Title));
    }

    [Fact]
    public void ARomSetOpensByItsSystemAndABundleByItsBoard()
    {
        Library();
        // A bundle naming a board that does not exist.
        var odd = Path.Combine(Root, "Barcrest", "Odd", "odd.sellaren");
        Directory.CreateDirectory(Path.GetDirectoryName(odd)!);
        using (var file = File.Create(odd))
        {
            LayoutBundleWriter.Write(new LayoutBundle(new LayoutManifest { Id = "o", Name = "Odd", Board = "nosuchboard" }), file);
        }
        using var store = LibraryStore.Open(Path.Combine(_dir, "library.db"));
        Scan(store);
        var cards = LibraryCards.Build(store.LoadEntries(), LibraryCardInputs.From(store));

        var cow = cards.Single(c => c.Title == "Cash Cow");
        // The .gam opens through its System line, and its tech label shows MPU4.
        Assert.True(cow.Opens);
        Assert.Equal(["MPU4"], cow.TechLabels);
        var bundle = cards.Single(c => c.Title == "Odd");
        // The unknown board leaves the bundle unopenable, yet its board name still shows as an
        // upper-case label.
        Assert.False(bundle.Opens);
        Assert.Equal(["NOSUCHBOARD"], bundle.TechLabels);
    }
}
