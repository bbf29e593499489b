namespace Sellaren.Layout.Library;

using Catalogue;

/// <summary>
/// One title's display fields, each with where it came from and how sure that source is.
/// </summary>
public sealed record ResolvedFields
{
    /// <summary>
    /// Required, so every instance must set a title.
    /// </summary>
    public required string Title { get; init; }

    /// <summary>Where <see cref="Title"/> came from — read it as "how much to trust this".</summary>
    public LibraryFieldSource TitleSource { get; init; }
    public FieldConfidence TitleConfidence { get; init; }

    /// <summary>What the catalogue calls the game.</summary>
    public string? CatalogueName { get; init; }

    public string? Maker { get; init; }

    /// <summary>Which source answered <see cref="Maker"/>, and how sure it was.</summary>
    public LibraryFieldSource MakerSource { get; init; }
    public FieldConfidence MakerConfidence { get; init; }

    /// <summary>What the catalogue files the game under.</summary>
    public string? FiledUnder { get; init; }

    /// <summary>The maker the catalogue entry itself names.</summary>
    public string? CatalogueMaker { get; init; }

    /// <summary>Whether the title is a club title.</summary>
    public bool IsClub { get; init; }

    /// <summary>
    /// These describe IsClub, as the Maker pair does for Maker.
    /// </summary>
    public LibraryFieldSource ClubSource { get; init; }
    public FieldConfidence ClubConfidence { get; init; }

    /// <summary>
    /// In whole pence: 2500 is £25.
    /// </summary>
    public int? JackpotPence { get; init; }

    public string? JackpotLabel { get; init; }

    /// <summary>
    /// Unlike title, maker and club, the jackpot carries a source but no confidence.
    /// </summary>
    public LibraryFieldSource JackpotSource { get; init; }

    public DatMatch? Match { get; init; }

    public string? SetName { get; init; }

    /// <summary>Whether <see cref="SetName"/> was confirmed rather than accepted from the catalogue.</summary>
    public bool SetConfirmed { get; init; }

    /// <summary>
    /// Whether a confidence level is shown with a marker.
    /// </summary>
    public static bool IsMarked(FieldConfidence confidence) =>
        confidence is FieldConfidence.Unanimous or FieldConfidence.Suggested;
}
