using Sellaren.Layout.Library.Catalogue;
using Sellaren.Layout.Library.Store;

namespace Sellaren.Layout.Library;

/// <summary>
/// Loads the library's per-game persisted inputs into a single value so the
/// card projection doesn't have to know about the store. Centralises the
/// "favourites + history + matches + decisions + edits + catalogue" bundle
/// every caller needs.
/// <para>
/// All collections are read-only and guaranteed non-null — empty pipeline
/// state surfaces as empty collections, not nulls, so callers can iterate
/// without conditionals.
/// </para>
/// </summary>
public sealed record LibraryCardInputs
{
    /// <summary>
    /// Every collection defaults to an empty instance, so a record built without setting a
    /// property, including Empty, still has non-null collections to iterate.
    /// </summary>
    public IReadOnlySet<string>                                Favourites   { get; init; } = new HashSet<string>();
    public IReadOnlyDictionary<string, LibraryHistory>         History      { get; init; } = new Dictionary<string, LibraryHistory>();
    public IReadOnlyDictionary<string, DatMatch>               Matches      { get; init; } = new Dictionary<string, DatMatch>();
    public IReadOnlyList<LibraryMatchDecision>                 Decisions    { get; init; } = Array.Empty<LibraryMatchDecision>();
    public IReadOnlyList<LibraryUserEdit>                      Edits        { get; init; } = Array.Empty<LibraryUserEdit>();
    public DatCatalogue                                        Catalogue    { get; init; } = null!;
    public IReadOnlyDictionary<string, LibraryPlayCheck>      PlayChecks   { get; init; } = new Dictionary<string, LibraryPlayCheck>();
    public IReadOnlyList<LibraryTag>                           Tags         { get; init; } = Array.Empty<LibraryTag>();
    public IReadOnlyList<LibraryShelfMember>                   ShelfMembers { get; init; } = Array.Empty<LibraryShelfMember>();

    /// <summary>
    /// Snapshot every persisted input the card projection wants.
    /// </summary>
    public static LibraryCardInputs From(LibraryStore store)
    {
        // Throws before any load runs, so a null store never yields a partly filled snapshot.
        ArgumentNullException.ThrowIfNull(store);
        // The loads run in the order written, one call each. If any load throws, the exception
        // propagates and no instance is returned, so callers never see a mix of loaded and default
        // values.
        return new LibraryCardInputs
        {
            Favourites   = store.LoadFavourites(),
            History      = store.LoadHistory(),
            Matches      = store.LoadMatches(),
            Decisions    = store.LoadDecisions(),
            Edits        = store.LoadEdits(),
            Catalogue    = store.LoadCatalogue(),
            PlayChecks   = store.LoadPlayChecks(),
            Tags         = store.LoadTags(),
            ShelfMembers = store.LoadShelfMembers(),
        };
    }

    /// <summary>
    /// Shared instance with every collection empty.
    /// </summary>
    public static LibraryCardInputs Empty { get; } = new LibraryCardInputs();
}
