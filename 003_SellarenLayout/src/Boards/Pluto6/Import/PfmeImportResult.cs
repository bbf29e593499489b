namespace Sellaren.Layout.Boards.Pluto6.Import;

/// <summary>The conversion outcome: the bundle SELLAREN works with, and the report of what was left
/// behind.</summary>
public sealed record PfmeImportResult(LayoutBundle Bundle, PfmeImportReport Report);
