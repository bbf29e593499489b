using System.Text.RegularExpressions;

namespace Sellaren.Layout.Library;

/// <summary>
/// Where a file lives, phrased relative to the folder it was added from — the part that decides whether the library trusts a folder
/// name at all.
///
/// Everything here is a string operation because the two facts it encodes are about strings: whether one folder contains another, and
/// whether a folder name is one this program wrote itself.
/// </summary>
public static partial class LibraryPaths
{
    /// <summary>The subfolder "Move blocked copies aside" writes into, treated as an archive folder.</summary>
    public const string BlockedFolder = "blocked";

    /// <summary>
    /// The folders between <paramref name="folder"/> and <paramref name="root"/>, or none when <paramref name="folder"/> is not under
    /// it.
    ///
    /// Empty when the two are the same folder (a flat collection keeps no routing) or unrelated.
    /// </summary>
    public static IReadOnlyList<string> Segments(string root, string folder)
    {
        ArgumentNullException.ThrowIfNull(root);
        ArgumentNullException.ThrowIfNull(folder);

        // The relative path is "." for the same folder, starts with ".." when folder lies outside
        // root, and is rooted when the drives differ.
        string relative = Path.GetRelativePath(root, folder);

        if (relative is "." || relative.StartsWith("..", StringComparison.Ordinal) || Path.IsPathRooted(relative))
        {
            return [];
        }

        // Both separators split, and empty entries drop, so "a//b" gives two segments.
        return relative.Split(new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
    }

    /// <summary>One folder, written two ways.</summary>
    /// <remarks>
    /// A trailing separator is the whole difference — the drive root keeps its separator, so it stays.
    /// </remarks>
    public static bool SamePath(string a, string b)
    {
        ArgumentNullException.ThrowIfNull(a);
        ArgumentNullException.ThrowIfNull(b);

        return string.Equals(Trimmed(a), Trimmed(b), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Whether <paramref name="path"/> sits in <paramref name="folder"/> or anywhere below it.</summary>
    public static bool IsAtOrUnder(string path, string folder)
    {
        ArgumentNullException.ThrowIfNull(path);
        ArgumentNullException.ThrowIfNull(folder);

        // Trimming first makes "C:\Games\" and "C:\Games" the same length and compare equal.
        string file = Trimmed(path);
        string root = Trimmed(folder);

        if (file.Length == root.Length)
        {
            return file.Equals(root, StringComparison.OrdinalIgnoreCase);
        }

        // The boundary check stops "C:\Games2" from counting as under "C:\Games". A root still
        // ending in a separator (the drive root) needs no further one.
        return file.Length > root.Length
            && file.StartsWith(root, StringComparison.OrdinalIgnoreCase)
            && (IsSeparator(file[root.Length]) || IsSeparator(root[^1]));
    }

    /// <summary>
    /// A lone separator and "C:\" keep theirs. Otherwise every trailing separator goes, so
    /// "C:\Games\\" becomes "C:\Games".
    /// </summary>
    private static string Trimmed(string path)
        => path.Length > 1 && IsSeparator(path[^1]) && !(path.Length == 3 && path[1] == ':') ? path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) : path;

    private static bool IsSeparator(char c) => c == Path.DirectorySeparatorChar || c == Path.AltDirectorySeparatorChar;

    /// <summary>
    /// Whether any folder in the way makes the game an archive copy.
    ///
    /// Matched as a substring rather than an exact name because the people filing collections write "Archive", "_Archived", "archive -
    /// 2019"; the cost of one false positive is one game drawn in the archive quadrant instead of Games, which is recoverable and
    /// arguably what was wanted.
    /// </summary>
    public static bool IsArchiveSegment(string segment)
    {
        ArgumentNullException.ThrowIfNull(segment);

        return segment.Contains("archive", StringComparison.OrdinalIgnoreCase)
            || segment.StartsWith("_old", StringComparison.OrdinalIgnoreCase)
            || segment.Equals(BlockedFolder, StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsArchive(IEnumerable<string> segments) => segments.Any(IsArchiveSegment);

    /// <summary>
    /// A folder that names hardware, a backup, a unit number or a price rather than a game, which can therefore never be a title.
    /// </summary>
    [GeneratedRegex(@"^(classic|happy|top\s*box|old|ram\s*backup|(slave|unit)\s*\d+|m[1-7]|\d+|£\s?\d+(\.\d{2})?(\s?(t|tk|token))?)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex HelperFolder();

    public static bool IsHelperSegment(string segment)
    {
        ArgumentNullException.ThrowIfNull(segment);

        // Trimmed so " M4 " matches. "£5", "£ 5.00 tk", "unit 2" and "123" are helpers. "£5.5" is
        // not.
        return HelperFolder().IsMatch(segment.Trim());
    }

    /// <summary>
    /// The deepest folder in the way that is neither a helper nor an archive folder, or <c>-1</c> when there isn't one.
    ///
    /// <para><paramref name="skipFirst"/> leaves the first segment out of the search.</para>
    /// </summary>
    public static int MachineFolderIndex(IReadOnlyList<string> segments, bool skipFirst)
    {
        ArgumentNullException.ThrowIfNull(segments);

        int index = skipFirst ? 1 : 0;

        // Searches from the deepest segment upward. Example: ["Maker", "Game", "£5"] gives 1.
        for (int i = segments.Count - 1; i >= index; i--)
        {
            if (!IsHelperSegment(segments[i]) && !IsArchiveSegment(segments[i]))
            {
                return i;
            }
        }

        // A single segment with skipFirst, or only helper and archive folders, gives -1.
        return -1;
    }
}
