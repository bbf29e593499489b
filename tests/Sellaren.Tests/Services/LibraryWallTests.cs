using Sellaren.Layout;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Library;
using Sellaren.Layout.Library.Query;
using Sellaren.Layout.Library.Scan;
using Sellaren.Layout.Library.Store;
using Xunit;

namespace Sellaren.Tests.Services;

/// <summary>
/// The library as LibraryService joins it, beneath its dispatcher: a folder scanned into the
/// store, the wall rebuilt from it, a list shelf filled from a card, searched, and the card's
/// layout opened the way OpenLibraryLayoutAsync does once its prompts are past.
/// </summary>
public sealed class LibraryWallTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("sellaren-wall-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public void ScannedFolderFillsAShelfIsSearchedAndItsCardOpens()
    {
        var folder = Directory.CreateDirectory(Path.Combine(_dir, "layouts", "Maker")).FullName;
        var program = Path.Combine(_dir, "game.bin");
        File.WriteAllBytes(program, [.. Enumerable.Range(0, 4096).Select(i => (byte)(i * 7))]);
        var (starter, _) = ProgramLayouts.For("mpu2")!.StarterFor(program, new ProgramLayoutContext(_dir, _dir));
        var path = Path.Combine(folder, "game.sellaren");
        LayoutBundleWriter.WriteFile(starter, path);
        File.WriteAllText(Path.Combine(folder, "odd.gam"), "System Nothing\r\nGame Odd One\r\n");

        using var store = LibraryStore.Open(Path.Combine(_dir, "library.db"));
        new LibraryScanner(new DiskFileSystem()).Scan([new LibraryRoot(Path.Combine(_dir, "layouts"), Recursive: true)], store, TimeProvider.System);
        var cards = LibraryCards.Build(store.LoadEntries(), LibraryCardInputs.From(store));
        var card = Assert.Single(cards, c => c.Default.Path == path);

        var id = store.CreateShelf(new LibraryUserShelf { Id = 0, Name = "Mine", Kind = LibraryShelfKind.List }, DateTime.UtcNow)!.Value;
        store.AddShelfMember(id, card.Default.Path, DateTime.UtcNow);
        cards = LibraryCards.Build(store.LoadEntries(), LibraryCardInputs.From(store));
        var shelf = LibraryShelves.ForUser(Assert.Single(store.LoadShelves()));
        var vocabulary = LibraryVocabulary.From(cards);
        string[] Find(string typed) =>
            [.. LibraryQuery.Parse(LibraryShelves.Combine(shelf, typed), vocabulary, DateTime.UtcNow).Filter(cards, showArchive: false).Select(c => c.Default.Path)];

        Assert.Equal([path], Find(""));
        Assert.Equal([path], Find(card.Title));
        Assert.Empty(Find("Odd"));

        // The wall opens what a board runs and refuses the .gam no board knows.
        Assert.True(LibraryPlayability.Opens(card.Default));
        Assert.False(LibraryPlayability.Opens(cards.Single(c => c.Default.Kind == LibraryEntryKind.Gam).Default));
        Assert.Equal(starter.Manifest.Id, LayoutBundleReader.ReadFile(card.Default.Path).Manifest.Id);
    }
}
