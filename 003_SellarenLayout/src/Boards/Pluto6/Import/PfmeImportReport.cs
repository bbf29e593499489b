namespace Sellaren.Layout.Boards.Pluto6.Import;

/// <summary>One record per thing the PFME import could not carry across.</summary>
/// <remarks>
/// <para>
/// Every translation decision is logged with the layout.
/// The lists are plain strings: the caller logs them, and a test asserts on them without linking
/// a UI toolkit.
/// </para>
/// </remarks>
public sealed class PfmeImportReport
{
    /// <summary>Number of content corrections the reader applied.</summary>
    public int LayoutCorrections { get; set; }

    /// <summary>Fingerprint of the corrections the reader applied.</summary>
    public string? CorrectionFingerprint { get; set; }

    /// <summary>PFME elements the importer mapped to a <c>null</c> - they have no SELLAREN equivalent.</summary>
    public List<string> UnmappedElements { get; } = new();

    /// <summary>Archive entries the import did not translate.</summary>
    public List<string> DroppedEntries { get; } = new();

    /// <summary>Manifest or element <i>fields</i> with no SELLAREN home - named per element so a
    /// checked-in layout's load-bearing field never vanishes unrecorded.</summary>
    public List<string> DroppedFields { get; } = new();

    /// <summary>Colours the normaliser could not read; left at the SELLAREN default rather than guessed.</summary>
    public List<string> UnresolvedColours { get; } = new();

    /// <summary>
    /// Only these three lists count, so a report holding only dropped fields or corrections is
    /// clean.
    /// </summary>
    public bool IsClean => UnmappedElements.Count == 0 && DroppedEntries.Count == 0 && UnresolvedColours.Count == 0;
}
