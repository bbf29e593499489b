namespace Sellaren.Cabinet;

/// <summary>
/// One reel's advance as the disc sits at a sample instant: which symbol is under the pointer, as a
/// fraction of the way across that symbol, and how many symbols the reel has, so a viewer can count full
/// turns without a second reading.
/// </summary>
public sealed record ReelDiscView(double SymbolUnderPointer, int SymbolCount);
