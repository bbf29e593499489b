namespace Sellaren.Layout.Import;

/// <summary>
/// Where a set's own pictures are allowed to live: its own folder, then
/// the folder its program came out of.
/// </summary>
public static class SetFolder
{
    /// <summary>
    /// How far up from the game's own folder a program's home is looked for.
    /// </summary>
    private const int LevelsUp = 2;

    /// <summary>Every file a game's own picture may be found in, own folder first.</summary>
    /// <remarks>
    /// The own folder alone when the program's folder is the own one or none
    /// is found. Files of the program's folder ending in <c>.ram</c> are left out.
    /// </remarks>
    public static string[] Files(string gamPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(gamPath);

        var own = OwnFolder(gamPath);
        // Full paths, own folder first. This throws when the own folder does not exist.
        var files = Directory.GetFiles(own);

        var program = ProgramFolder(gamPath);

        // ProgramFolder returns the own folder when it holds every name, so its files are not
        // listed twice.
        if (program is null || PathsEqual(program, own))
        {
            return files;
        }

        // .ram files are left out only from the program's folder; any in the own folder stay.
        return [.. files, .. Directory.GetFiles(program)
            .Where(f => !f.EndsWith(".ram", StringComparison.OrdinalIgnoreCase))];
    }

    /// <summary>The first file a game's own pictures are in, by name, or null.</summary>
    public static string? Find(string gamPath, string name)
    {
        ArgumentNullException.ThrowIfNull(name);

        var wanted = name.Trim();

        // Names match case-insensitively, so a file in the own folder wins over one of the same
        // name further down the list.
        return Files(gamPath)
            .FirstOrDefault(f => string.Equals(Path.GetFileName(f), wanted, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The one place in a pack where every one of a game's picture names
    /// exists, or null.
    /// </summary>
    /// <remarks>
    /// The own folder when it holds them all, or when the game names none;
    /// otherwise the folders up to <see cref="LevelsUp"/> levels above it,
    /// then its sibling folders in name order.
    /// </remarks>
    public static string? ProgramFolder(string gamPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(gamPath);

        var own = OwnFolder(gamPath);
        var names = ProgramNames(gamPath);

        // A game that names nothing, or fails to open, settles on its own folder.
        if (names.Count == 0 || HoldsAll(own, names))
        {
            return own;
        }

        // The first folder holding every name wins: the parent, then the grandparent, then the
        // siblings.
        foreach (var folder in Candidates(own))
        {
            if (HoldsAll(folder, names))
            {
                return folder;
            }
        }

        return null;
    }

    /// <summary>
    /// Every file name the game's <c>ROM</c> record's values name, split inside
    /// their braces at commas. Empty when the game does not open at all.
    /// </summary>
    public static IReadOnlyList<string> ProgramNames(string gamPath)
    {
        GamFile game;

        try
        {
            game = GamFile.Load(gamPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return [];
        }

        return game.Values("ROM")
            .SelectMany(v => v.Trim().Trim('{', '}')
                .Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
            .ToList();
    }

    private static IEnumerable<string> Candidates(string own)
    {
        var up = own;

        for (var level = 0; level < LevelsUp; level++)
        {
            // This is null at a root, so fewer than LevelsUp folders are tried there.
            up = Path.GetDirectoryName(up);

            if (up is null)
            {
                break;
            }

            yield return up;
        }

        var parent = Path.GetDirectoryName(own);

        if (parent is not null)
        {
            // Sorted so that the pick does not depend on the file system's listing order. The own
            // folder is skipped because it was already tested.
            foreach (var folder in Directory.GetDirectories(parent)
                         .OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
            {
                if (!PathsEqual(folder, own))
                {
                    yield return folder;
                }
            }
        }
    }

    private static bool HoldsAll(string folder, IReadOnlyList<string> names)
    {
        // A folder that does not exist holds nothing, instead of throwing.
        if (!Directory.Exists(folder))
        {
            return false;
        }

        var held = new HashSet<string>(
            Directory.GetFiles(folder).Select(Path.GetFileName)!,
            StringComparer.OrdinalIgnoreCase);

        return names.All(held.Contains);
    }

    /// <summary>
    /// Taking the full path first means a bare file name yields the current directory, not an empty
    /// string.
    /// </summary>
    private static string OwnFolder(string gamPath) =>
        Path.GetDirectoryName(Path.GetFullPath(gamPath))!;

    /// <summary>
    /// Trailing separators are trimmed so that "a/" equals "a". Case is ignored.
    /// </summary>
    private static bool PathsEqual(string a, string b) =>
        string.Equals(Path.GetFullPath(a).TrimEnd('\\', '/'), Path.GetFullPath(b).TrimEnd('\\', '/'),
            StringComparison.OrdinalIgnoreCase);
}
