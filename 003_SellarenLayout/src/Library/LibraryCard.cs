using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Sellaren.Layout.Library;

/// <summary>
/// One entry of the library view — a group of layouts that represent the same machine — together with the
/// resolved fields shown on its card.
/// </summary>
public sealed record LibraryCard
{
    public required string Key { get; init; }

    /// <summary>
    /// Must hold at least one layout. Default, Fields and Title all read the first element, so an
    /// empty list makes them throw.
    /// </summary>
    public required IReadOnlyList<LibraryEntry> Layouts { get; init; }

    /// <summary>
    /// Historical builds of the whole machine. Empty when no version was seen.
    /// </summary>
    public IReadOnlyList<LibraryVersion> Versions { get; init; } = Array.Empty<LibraryVersion>();

    /// <summary>
    /// The layout the card opens by default: the first of the card's layouts.
    /// </summary>
    public LibraryEntry Default => Layouts[0];

    // The resolved fields of the card's default layout, unless explicit fields were given.
    private ResolvedFields? _fields;
    /// <summary>
    /// Resolved from Default on first read and then cached, while a value given at init replaces
    /// that resolution entirely. Once the cache is filled, a copy made with `with` carries it over,
    /// so changing Layouts that way keeps the old fields unless Fields is set too.
    /// </summary>
    public ResolvedFields Fields { get => _fields ??= LibraryFields.Resolve(Default); init => _fields = value; }

    /// <summary>
    /// Every layout's resolved fields, keyed by its path.
    /// </summary>
    public IReadOnlyDictionary<string, ResolvedFields> FieldsByPath { get; init; } = new Dictionary<string, ResolvedFields>();

    /// <summary>
    /// Reading this resolves and caches Fields if nothing has done so yet.
    /// </summary>
    public string Title => Fields.Title;

    public required IReadOnlyList<string> Makers { get; init; }

    /// <summary>
    /// The folders this machine is filed under. Empty, never null, when there are none.
    /// </summary>
    public IReadOnlyList<string> FiledUnder { get; init; } = Array.Empty<string>();

    public required IReadOnlyList<string> Sources { get; init; }
    public required IReadOnlyList<string> TechLabels { get; init; }

    public bool Opens { get; init; }

    public LibraryPlayStatus PlayStatus { get; init; }
    /// <summary>
    /// Every status other than Plays reads as false here.
    /// </summary>
    public bool Plays => PlayStatus == LibraryPlayStatus.Plays;

    public LinkedUnit Linked { get; init; }

    /// <summary>
    /// How each of the card's variants plays, keyed by layout path.
    /// </summary>
    public IReadOnlyDictionary<string, LibraryPlayCheck> PlayChecks { get; init; } = new Dictionary<string, LibraryPlayCheck>();

    public bool InCloud { get; init; }

    public bool IsArchive { get; init; }

    public bool IsDx { get; init; }

    public bool IsClassic { get; init; }

    public bool IsClub { get; init; }

    public int? JackpotPence { get; init; }

    public string? JackpotLabel { get; init; }

    public IReadOnlyList<int> Jackpots { get; init; } = Array.Empty<int>();

    public int? StakePence { get; init; }

    public bool HasDuplicates { get; init; }

    public bool HasDuplicatesWithArchive { get; init; }

    public bool IsFavourite { get; init; }

    public DateTime? LastOpenedUtc { get; init; }

    public int TimesOpened { get; init; }

    public int? MfmePlayed { get; init; }

    public DateTime? MfmeSavedUtc { get; init; }

    public long SecondsPlayed { get; init; }

    public IReadOnlyList<string> Subjects { get; init; } = Array.Empty<string>();

    public IReadOnlyList<string> Tags { get; init; } = Array.Empty<string>();

    public IReadOnlySet<long> ShelfIds { get; init; } = new HashSet<long>();

    public DateTime? AddedUtc { get; init; }

    /// <summary>Whether the machine has been opened, which puts it on the recently played shelf.</summary>
    public bool IsRecent => LastOpenedUtc is not null;

    public bool HasArchive { get; init; }

    public required string SearchText { get; init; }
}
