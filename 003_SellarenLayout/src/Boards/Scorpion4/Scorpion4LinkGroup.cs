using System.Globalization;
using System.IO;
using System.Linq;
using Sellaren.Layout.Import;
using Sellaren.Layout.Library;

namespace Sellaren.Layout.Boards.Scorpion4;

/// <summary>
/// The ticket screen's ordered GAM cluster: a top box (LinkType 1) followed by
/// up to three pages, each placed by its own LinkType (2-4).
///
/// Reconstructed from the .gam files alone: the top box's `Instance` lines are
/// joined with its folder; when it names none, player pages beside it are
/// gathered instead. Order is what matters, not membership.
/// </summary>
public sealed class Scorpion4LinkGroup
{
    public const string BoardKey = "scorpion4-link";

    private Scorpion4LinkGroup(IReadOnlyList<(string GamPath, int LinkType)> units)
    {
        Units = units;
    }

    public IReadOnlyList<(string GamPath, int LinkType)> Units { get; }

    /// <summary>
    /// FromTopBox is the only builder and always puts the top box first with LinkType 1, so index 0
    /// always exists and is the box.
    /// </summary>
    public string TopBox => Units[0].GamPath;

    /// <summary>Where <paramref name="gamPath"/> sits in the cluster, or -1.</summary>
    public int IndexOf(string gamPath)
    {
        // Units hold full paths, so the argument is normalised the same way before the
        // case-insensitive compare.
        var full = Path.GetFullPath(gamPath);
        for (var i = 0; i < Units.Count; i++)
        {
            if (string.Equals(Units[i].GamPath, full, StringComparison.OrdinalIgnoreCase))
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// The cluster this unit belongs to, or null when it stands alone — or
    /// when the build does not present a coherent set (a cluster needs a
    /// top-level ticket-screen box and at least one page; anything else
    /// falls back to the single-unit behaviour everywhere).
    /// </summary>
    /// <param name="gamPath">Box or page, top or below.</param>
    public static Scorpion4LinkGroup? Of(string gamPath)
    {
        // A null or blank path throws here. The IO, access and format errors below turn into null
        // instead.
        ArgumentException.ThrowIfNullOrWhiteSpace(gamPath);
        try
        {
            var full = Path.GetFullPath(gamPath);
            if (!File.Exists(full))
            {
                return null;
            }

            // Top box first; otherwise look for the top box that lists this
            // file as one of its pages.
            var fromTop = FromTopBox(full);
            if (fromTop is not null)
            {
                return fromTop;
            }

            var gam = GamFile.Load(full);
            // A file with a LinkType below 2 still counts as a page if its name or folder reads as
            // a player. Anything else belongs to no cluster.
            if (LinkType(gam) < 2 && !IsPlayerByName(full))
            {
                return null;
            }

            // From a player folder, sibling folders under the same parent are searched too, so a
            // top box kept in a neighbouring folder is found.
            foreach (var candidate in Neighbours(full, FolderIs(full, LinkedUnit.Player)))
            {
                var group = FromTopBox(candidate);
                // Index 0 is the top box itself, so only a match among the pages counts.
                if (group is not null && group.IndexOf(full) > 0)
                {
                    return group;
                }
            }

            return null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// <c>LinkType N</c> value, or 0 when the file names none.
    /// </summary>
    public static int LinkType(GamFile gam)
    {
        ArgumentNullException.ThrowIfNull(gam);
        return int.TryParse(gam.Value("LinkType"), NumberStyles.Integer, CultureInfo.InvariantCulture, out var t) ? t : 0;
    }

    /// <summary>
    /// `Instance NAME` values in file order: the quoted string wins, else the
    /// first bare word.
    /// </summary>
    public static IReadOnlyList<string> InstanceGams(GamFile gam)
    {
        ArgumentNullException.ThrowIfNull(gam);
        var paths = new List<string>();
        foreach (var raw in gam.Values("Instance"))
        {
            var line = raw.Trim();
            var first = line.IndexOf('"', StringComparison.Ordinal);
            // An unclosed quote leaves last at -1, so the bare-word branch runs. `"page 1.gam" 3`
            // gives `page 1.gam`. Empty quotes give an empty name, which is skipped.
            var last = first < 0 ? -1 : line.IndexOf('"', first + 1);
            var name = last > first
                ? line[(first + 1)..last]
                : line.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? string.Empty;
            if (name.Length > 0)
            {
                paths.Add(name);
            }
        }

        return paths;
    }

    private static Scorpion4LinkGroup? FromTopBox(string full)
    {
        var top = GamFile.Load(full);
        if (!IsScorpion4(top))
        {
            return null;
        }

        var folder = Path.GetDirectoryName(full)!;
        var resolved = InstanceGams(top);
        List<string> pages;
        if (resolved.Count > 0)
        {
            // Named by the file itself: the list is the set.
            if (LinkType(top) != 1)
            {
                return null;
            }

            // Backslashes become the platform separator. Instances that do not exist are dropped,
            // so the count check applies only to what remains.
            pages = resolved.Select(p => Path.GetFullPath(Path.Combine(folder, p.Replace('\\', Path.DirectorySeparatorChar))))
                .Where(File.Exists)
                .ToList();
        }
        else
        {
            // None named: gather the player pages beside it, in name order.
            var box = LinkType(top);
            // Without instances, the file and folder names must also read as a top box.
            if ((box != 0 && box != 1)
                || LinkedUnits.FromNames(Path.GetFileNameWithoutExtension(full), Path.GetFileName(folder), top.Game) != LinkedUnit.TopBox)
            {
                return null;
            }

            pages = Neighbours(full, besideToo: FolderIs(full, LinkedUnit.TopBox))
                .Where(p => IsPlayerByName(p) && IsScorpion4(GamFile.Load(p)))
                .OrderBy(p => p, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        // Pages fill slots 2-4, so zero or more than three pages means no cluster.
        if (pages.Count == 0 || pages.Count > 3)
        {
            return null;
        }

        // `LinkType` is what places a page (2-4). An unclaimed or duplicate
        // value falls back to the first free slot from 2 to 4, in file order.
        var types = pages.Select(p => LinkType(GamFile.Load(p))).ToArray();
        var taken = new HashSet<int>();
        for (var i = 0; i < types.Length; i++)
        {
            // The first page holding a value keeps it. Later duplicates and out-of-range values
            // are cleared.
            if (types[i] is < 2 or > 4 || !taken.Add(types[i]))
            {
                types[i] = 0;
            }
        }

        for (var i = 0; i < types.Length; i++)
        {
            if (types[i] == 0)
            {
                // With at most three pages and three slots, a free slot always exists. Types [3,
                // 3, 0] become [3, 2, 4].
                types[i] = Enumerable.Range(2, 3).First(t => !taken.Contains(t));
                taken.Add(types[i]);
            }
        }

        var units = new List<(string, int)> { (full, 1) };
        units.AddRange(pages.Select((p, i) => (p, types[i])));
        return new Scorpion4LinkGroup(units);
    }

    private static IEnumerable<string> Neighbours(string full, bool besideToo)
    {
        var folder = Path.GetDirectoryName(full)!;
        var paths = Directory.EnumerateFiles(folder, "*.gam");
        if (besideToo)
        {
            var parent = Path.GetDirectoryName(folder);
            paths = paths.Concat(
                parent is null ? Array.Empty<string>() : Directory.EnumerateDirectories(parent)
                    .Where(d => !string.Equals(Path.GetFullPath(d), folder, StringComparison.OrdinalIgnoreCase))
                    .SelectMany(d => Directory.EnumerateFiles(d, "*.gam")));
        }

        // The file itself is excluded, and the list is materialised so each directory is read
        // once.
        return paths.Select(Path.GetFullPath)
            .Where(p => !string.Equals(p, full, StringComparison.OrdinalIgnoreCase))
            .ToList();
    }

    private static bool FolderIs(string full, LinkedUnit unit) =>
        LinkedUnits.FromNames(string.Empty, Path.GetFileName(Path.GetDirectoryName(full)) ?? string.Empty, null) == unit;

    private static bool IsPlayerByName(string path) =>
        LinkedUnits.FromNames(Path.GetFileNameWithoutExtension(path), Path.GetFileName(Path.GetDirectoryName(path)) ?? string.Empty, null) == LinkedUnit.Player;

    private static bool IsScorpion4(GamFile gam) =>
        string.Equals(gam.Value("System")?.Trim(), "SCORPION4", StringComparison.OrdinalIgnoreCase);
}
