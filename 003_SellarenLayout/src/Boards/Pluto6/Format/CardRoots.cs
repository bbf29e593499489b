namespace Sellaren.Layout.Boards.Pluto6.Format;

/// <summary>
/// Where a card and its artwork sit, answered the same way for the card on disk and for the card a
/// package - or a layout opened from one - refers to.
///
/// <para>A card that <i>is</i> the file at the root - a <c>.mot</c> flash image, or the
/// split <c>*_data.s19</c>/<c>*_nondata.s19</c> pair - keeps every relative reference in its
/// manifest beside it; any other card file sits one level in, and its references answer from one
/// level further up.</para>
/// </summary>
public static class CardRoots
{
    /// <summary>
    /// Whether a reference - or the bare name of a rom file - is the card itself: a <c>.mot</c>
    /// image or a <c>_data.s19</c>/<c>_nondata.s19</c> file.
    /// </summary>
    public static bool SitsAtCardRoot(string reference) =>
        reference.EndsWith(".mot", StringComparison.OrdinalIgnoreCase)
        || reference.EndsWith("_data.s19", StringComparison.OrdinalIgnoreCase)
        || reference.EndsWith("_nondata.s19", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The folder an <i>opened rom file</i> answers from:
    /// <list type="bullet">
    ///   <item>a root-level <c>.mot</c>/<c>_data.s19</c>/<c>_nondata.s19</c> is its own card root;</item>
    ///   <item>anything else answers from the folder above its own.</item>
    /// </list>
    /// Null when there is no such folder.
    /// </summary>
    public static string? RootOfFile(string romPath)
    {
        // Empty or null for a bare file name or a filesystem root; there is nothing to climb then.
        var home = Path.GetDirectoryName(romPath);
        if (string.IsNullOrEmpty(home)) return null;

        // Up one more only when the file is not itself the card.
        if (SitsAtCardRoot(romPath)) return home;
        // Example: "C:/c/t/roms/g.p1" answers from "C:/c/t", while "C:/c/t/g.mot" answers from
        // "C:/c/t".
        var parent = Path.GetDirectoryName(home);
        return string.IsNullOrEmpty(parent) ? null : parent;
    }

    /// <summary>The folder a card's references answer from, given the card's own reference: its
    /// parent when the card sits at its root (a <c>.mot</c> title, a <c>*_data.s19</c> image),
    /// otherwise its parent's parent.</summary>
    public static string? RootOfReference(string reference)
    {
        // With backslashes unified and trailing slashes trimmed, the last segment is always the
        // card's name.
        var normalised = reference.Replace('\\', '/').TrimEnd('/');
        return SitsAtCardRoot(normalised)
            ? Parent(normalised)          // a .mot title, a *_data.s19 image
            : ParentOfParent(normalised); // a card file one level in, artwork up one more
    }

    private static string? Parent(string path)
    {
        var cut = path.LastIndexOf('/');
        // A reference with no folder, or one directly under a leading '/', has no parent.
        return cut > 0 ? path[..cut] : null;
    }

    /// <summary>
    /// Example: "games/x/roms/a.p1" gives "games/x"; "roms/a.p1" gives null.
    /// </summary>
    private static string? ParentOfParent(string path)
    {
        var first = path.LastIndexOf('/');
        if (first <= 0) return null;
        var second = path.LastIndexOf('/', first - 1);
        return second > 0 ? path[..second] : null;
    }
}
