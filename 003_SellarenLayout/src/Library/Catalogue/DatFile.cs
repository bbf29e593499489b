namespace Sellaren.Layout.Library.Catalogue;

/// <summary>
/// One DAT file after parsing: its metadata and its sets.
/// </summary>
public sealed record DatFile(
    string? Description,
    string? Version,
    string? Author,
    IReadOnlyList<DatSet> Sets);
