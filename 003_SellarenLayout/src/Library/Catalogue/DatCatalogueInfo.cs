namespace Sellaren.Layout.Library.Catalogue;

/// <summary>
/// A catalogue's identity: where it came from, its own metadata, how much it
/// holds and when it was imported.
/// </summary>
public sealed record DatCatalogueInfo
{
    public required string Path { get; init; }

    /// <summary>Size and modification time of the file.</summary>
    public long Size { get; init; }
    public DateTime ModifiedUtc { get; init; }

    // The DAT file's own metadata block.
    public string? Description { get; init; }
    public string? Version { get; init; }
    public string? Author { get; init; }

    /// <summary>The file's own date.</summary>
    public DateOnly? Dated { get; init; }

    /// <summary>
    /// Counts are stored as given; nothing here ties them to a catalogue's sets.
    /// </summary>
    public int SetCount { get; init; }
    public int RomCount { get; init; }

    /// <summary>
    /// Time of import, apart from the file's modification time and its own Dated.
    /// </summary>
    public DateTime ImportedUtc { get; init; }
}
