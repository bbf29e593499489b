namespace Sellaren.Layout.Library.Transfer;

/// <summary>Every machine the user has looked at or fixed, as <see cref="LibraryCorrections"/> builds it.</summary>
public sealed record LibraryCorrectionsReport(
    IReadOnlyList<LibraryCorrection> Machines,
    int Unidentified,
    Sellaren.Layout.Library.Catalogue.DatCatalogueInfo? Catalogue);
