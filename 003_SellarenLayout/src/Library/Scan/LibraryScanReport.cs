namespace Sellaren.Layout.Library.Scan;

/// <summary>The tally of one scan pass over a library folder: what was seen, what was
/// read, what was left alone and what was marked or removed.</summary>
public sealed record LibraryScanReport
{
    /// <summary>UTC start of this scan.</summary>
    public required DateTime StartedUtc { get; init; }

    /// <summary>UTC finish of this scan.</summary>
    public required DateTime FinishedUtc { get; init; }

    /// <remarks>Enumerated — counted whether read or not.</remarks>
    public int LayoutsSeen { get; init; }
    /// <remarks>Length-only — `.ufm` and `.emm` carry no structural check.</remarks>
    public int Bundles { get; init; }

    /// <remarks>Confirmed by fourcc only, never structure.</remarks>
    public int Gams { get; init; }

    /// <summary>
    /// Counted alongside Bundles and Gams in the same pass.
    /// </summary>
    public int Archive { get; init; }

    /// <remarks>Files read this round. <c>Read + Unchanged &lt; LayoutsSeen</c> leaves
    /// the files that were in the cloud or missing.</remarks>
    public int Read { get; init; }

    /// <summary>Recognised as already in the store and left alone — no file was
    /// even opened.</summary>
    public int Unchanged { get; init; }

    /// <summary>Dataless — recorded, hashed later once the file is local. Never downloaded
    /// to test.</summary>
    public int InCloud { get; init; }

    /// <remarks>`.ufm` bundle headers read.</remarks>
    public int HeadersRead { get; init; }

    public int OpenedOnlineOnly { get; init; }

    /// <summary>Marked <see cref="LibraryOutcomes.Missing"/>.</summary>
    public int MarkedMissing { get; init; }

    /// <summary>Deleted when gone a fortnight — <see cref="LibraryOutcomes.Deleted"/>
    /// on the wire.</summary>
    public int Purged { get; init; }

    /// <summary>The pass was superseded — none of this round's counters are complete.</summary>
    public bool Cancelled { get; init; }

    /// <summary>Marks were applied and discarded: the store is read-only.</summary>
    public bool StoreReadOnly { get; init; }

    /// <summary>
    /// Required, so every report names the folder it covers.
    /// </summary>
    public required string Folder { get; init; }

    /// <summary>
    /// Both ends are UTC, so no offset or daylight shift enters the span. For example, a start of
    /// 10:00:00 and a finish of 10:00:12.5 give 12.5 seconds. A cancelled pass still reports how
    /// long it ran.
    /// </summary>
    public TimeSpan Elapsed => FinishedUtc - StartedUtc;
}
