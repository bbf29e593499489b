using System;
using System.Collections.Generic;

namespace Sellaren.Layout.Library.Transfer;

/// <summary>
/// One smart shelf as it travels between machines &#x2014; its rules plus, for a
/// collection, the titles it held, so what your collections contained arrives as
/// it was too, not just the rules that happened to produce it. A shelf exported
/// without members still imports as an empty shelf with its rules intact.
/// </summary>
public sealed record ExportedShelf
{
    /// <summary>The shelf's name.</summary>
    public required string Name { get; init; }

    /// <summary>Query or collection &#x2014; and what <see cref="Query"/> means in each case.</summary>
    public LibraryShelfKind Kind { get; init; }

    /// <summary>A query's filter source; empty by default.</summary>
    public string Query { get; init; } = string.Empty;

    /// <summary>The shelf's chip filters.</summary>
    public IReadOnlyList<Dictionary<string, string[]>> Facets { get; init; } = Array.Empty<Dictionary<string, string[]>>();

    /// <summary>Where the shelf opens.</summary>
    public LibraryShelfLaunch Launch { get; init; }

    /// <summary>When the shelf was made.</summary>
    public DateTime CreatedUtc { get; init; }

    /// <summary>The titles a collection held.</summary>
    public IReadOnlyList<ExportedMember> Members { get; init; } = Array.Empty<ExportedMember>();
}

/// <summary>One collection member as it travels &#x2014; the title and the rom path it was added as.</summary>
public sealed record ExportedMember(string Subject, string Path, DateTime AddedUtc);

/// <summary>One title's play record as it travels &#x2014; when it was last opened, how often, and for how long in total.</summary>
public sealed record ExportedHistory(string Subject, DateTime LastOpenedUtc, int TimesOpened, long SecondsPlayed);
