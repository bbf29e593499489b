using Sellaren.Core.Boards.Pluto6.Reels;

namespace Sellaren.Layout.Boards.Pluto6;

/// <summary>
/// The reel-strip library the studio ships with -- cross-checking and hunting
/// only, never the authority for what an operator places.
/// </summary>
public static class Pluto6ReelLibrary
{
    // The embedded reel-strip library, shipped with the studio so a program's
    // record can be cross-checked rather than trusted alone. Parsed at most
    // once. Null when the file is absent -- the cross-check then stays silent
    // rather than failing a record that never claimed membership of a release.
    public static ReelStripLibrary? Shipped => Library.Value;

    private static ReelStripLibrary? Load()
    {
        string path = Path.Combine(AppContext.BaseDirectory,
            "Assets", "Reels", "reel-strips.json");

        // A missing file gives null; a file that fails to parse throws.
        return File.Exists(path) ? ReelStripLibrary.Load(path) : null;
    }

    /// <summary>
    /// Lazy in its default mode runs Load once, even on concurrent first reads, and rethrows a load
    /// failure on every later read.
    /// </summary>
    private static readonly Lazy<ReelStripLibrary?> Library = new(Load);
}
