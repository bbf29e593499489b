namespace Sellaren.Layout.Library.Scan;

/// <summary>One step of the pass, for a folder's strip ("scanning · 31 of 112").
/// <paramref name="Total"/> is 0 while the folder is still being enumerated.</summary>
public sealed record LibraryScanProgress(string Phase, int Done, int Total);
