namespace Sellaren.WinUI;

/// <summary>
/// A resolved write destination: what sort of change it is, which file the change lands in, and whether that
/// file sits in the data folder.
/// </summary>
internal sealed record BundleWriteRoute(BundleWriteKind Kind, string Path, bool InDataFolder);
