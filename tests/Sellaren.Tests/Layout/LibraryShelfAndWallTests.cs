using System.Text;
using Sellaren.Layout;
using Sellaren.Layout.Library;
using Sellaren.Layout.Library.Query;
using Sellaren.Layout.Library.Scan;
using Sellaren.Layout.Library.Store;
using Xunit;

namespace Sellaren.Tests.Layout;

/// <summary>Issue 17 (J29): the recently played shelf and ROM sets on the wall, scanned into a store.</summary>
public sealed class LibraryShelfAndWallTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("sellaren-shelf-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>A folder of one MPU4 .gam set and one bundle for a board SELLAREN lacks, scanned; the bundle opened once.</summary>
    private (LibraryStore Store, IReadOnlyList<LibraryCard> Cards) Scanned()
    {
        var gam = Path.Combine(_dir, "games", "Cash Cow", "cashcow.gam");
        Directory.CreateDirectory(Path.GetDirectoryName(gam)!);
        File.WriteAllBytes(gam, Encoding.Latin1.GetBytes("System MPU4\r\nROM cc.p1\r\nGame Cash Cow\r\n"));
        var bundle = Path.Combine(_dir, "games", "Nudge", "nudge.sellaren");
        Directory.CreateDirectory(Path.GetDirectoryName(bundle)!);
        using (var file = File.Create(bundle))
            LayoutBundleWriter.Write(new LayoutBundle(new LayoutManifest { Id = "n", Name = "Nudge", Board = "nosuchboard" }), file);

        var store = LibraryStore.Open(Path.Combine(_dir, "library.db"));
        new LibraryScanner(new DiskFileSystem()).Scan([new LibraryRoot(Path.Combine(_dir, "games"), Recursive: true)], store, TimeProvider.System);
        store.RecordOpened(bundle, DateTime.UtcNow);
        return (store, LibraryCards.Build(store.LoadEntries(), LibraryCardInputs.From(store)));
    }

    [Fact]
    public void TheRecentlyPlayedShelfHoldsTheMachineThatWasOpened()
    {
        var (store, cards) = Scanned();
        using var _ = store;
        var shelf = LibraryShelves.Recent;
        var found = LibraryQuery.Parse(shelf.Query, LibraryVocabulary.From(cards), DateTime.UtcNow).Filter(cards, showArchive: false);
        Assert.Equal(["Nudge"], LibraryShelves.Order(shelf, found).Select(c => c.Title));
    }

    [Fact]
    public void ARomSetOpensByItsSystemAndABundleByItsBoard()
    {
        var (store, cards) = Scanned();
        using var _ = store;
        var cow = cards.Single(c => c.Title == "Cash Cow");
        Assert.True(cow.Opens);
        Assert.Equal(["MPU4"], cow.TechLabels);
        var nudge = cards.Single(c => c.Title == "Nudge");
        Assert.False(nudge.Opens);
        Assert.Equal(["NOSUCHBOARD"], nudge.TechLabels);
    }
}
