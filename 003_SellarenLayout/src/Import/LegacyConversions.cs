/*
 * Picks names for the copies written when a .gam is imported again, so the earlier conversion and
 * any edits to it stay on disk. Both public methods build candidate names through ReimportPath and
 * put each one to the caller's exists callback. They never touch the disk themselves.
 */
namespace Sellaren.Layout.Import;

/// <summary>
/// Where a re-imported .gam goes relative to the one already written, and how the player tells the
/// two apart. Overwriting would silently destroy edits already made in SELLAREN; reporting in words
/// would tell them a file exists when they can only pick names from a dialog.
/// </summary>
public static class LegacyConversions
{
    /// <summary>Spliced between the name and the extension of every copy this release wrote.</summary>
    public const string ReimportSuffix = " (reimported)";

    /// <summary>
    /// The conversions a re-import produced, newest first, each path accepted by <paramref name="exists"/>.
    /// <paramref name="target"/> is listed even when no numbered copy exists: that is the import a player
    /// did before opening anything, and the player's own edits to it must survive a later re-import.
    /// </summary>
    public static IReadOnlyList<string> Existing(string target, Func<string, bool> exists)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(target);
        ArgumentNullException.ThrowIfNull(exists);

        // Numbered copies are scanned only when the plain copy exists, and the scan stops at the
        // first gap. With Foo.gam, Foo (reimported).gam and Foo (reimported) (2).gam present, all
        // three are returned: copy (2) first and Foo.gam last.
        List<string> found = [];
        if (exists(target))
        {
            found.Add(target);
        }

        string first = ReimportPath(target, 1);
        if (exists(first))
        {
            found.Insert(0, first);
            for (int n = 2; exists(ReimportPath(target, n)); n++)
            {
                found.Insert(0, ReimportPath(target, n));
            }
        }

        return found;
    }

    /// <summary>The first conversion path that is not taken.</summary>
    public static string NextReimportPath(string target, Func<string, bool> exists)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(target);
        ArgumentNullException.ThrowIfNull(exists);

        // There is no upper bound: the loop runs until exists rejects a name, so for the files
        // above it returns Foo (reimported) (3).gam.
        for (int n = 1; ; n++)
        {
            string path = ReimportPath(target, n);
            if (!exists(path))
            {
                return path;
            }
        }
    }

    private static string ReimportPath(string target, int n)
    {
        string directory = Path.GetDirectoryName(target) ?? string.Empty;
        string stem = Path.GetFileNameWithoutExtension(target) + ReimportSuffix;
        string extension = Path.GetExtension(target);
        // Copy 1 carries no number, and later copies add " (n)" after the suffix.
        string name = n == 1 ? stem + extension : $"{stem} ({n}){extension}";
        return Path.Combine(directory, name);
    }
}
