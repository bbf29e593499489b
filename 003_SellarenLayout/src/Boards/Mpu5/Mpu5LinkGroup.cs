using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Sellaren.Core.Boards.Mpu5;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.Mpu5;

public sealed class Mpu5LinkGroup
{
    public const string BoardKey = "mpu5-link";

    private Mpu5LinkGroup(string name, IReadOnlyList<Mpu5BoardSet> units)
    {
        Name = name;
        Units = units;
    }

    public string Name { get; }

    /// <summary>The unit boards: the master first, then its slaves in Instance-line order.</summary>
    public IReadOnlyList<Mpu5BoardSet> Units { get; }

    /// <summary>
    /// A master .gam resolved as the group of the units it launches. Throws when the file is
    /// not a link master (LinkType 1), launches no slave, or names a slave that is not there.
    /// <paramref name="ram"/> "cold" boots every unit fresh; anything else leaves each unit's
    /// own battery.
    /// </summary>
    public static Mpu5LinkGroup? FromGam(string masterGam, string? ram = null)
    {
        ArgumentNullException.ThrowIfNull(masterGam);
        // The full path gives a directory for resolving the relative Instance references.
        string path = Path.GetFullPath(masterGam);
        GamFile gam = GamFile.Load(path);
        // A missing or non-numeric LinkType counts as 0, so that file is rejected here.
        if (LinkType(gam) != 1)
            throw new InvalidDataException(Path.GetFileName(path) + " is not a link master (LinkType 1).");
        IReadOnlyList<string> slaves = SlaveGams(gam);
        if (slaves.Count == 0)
            throw new InvalidDataException(Path.GetFileName(path) + " launches no slave (no Instance lines).");
        string folder = Path.GetDirectoryName(path) ?? ".";
        // Any ram value other than "cold" (in any case) becomes null, leaving each unit's own
        // battery.
        string? battery = string.Equals(ram, "cold", StringComparison.OrdinalIgnoreCase) ? "cold" : null;
        var units = new List<Mpu5BoardSet> { Mpu5BoardSet.FromGam(path, battery) };
        foreach (var reference in slaves)
        {
            // References are resolved against the master's folder. Backslashes become the platform
            // separator so they also resolve off Windows.
            string placed = Path.GetFullPath(Path.Combine(folder, reference.Replace('\\', Path.DirectorySeparatorChar)));
            if (File.Exists(placed) is false)
                throw new FileNotFoundException(Path.GetFileName(path) + " launches " + reference + ", which is not there.", placed);
            units.Add(Mpu5BoardSet.FromGam(placed, battery));
        }
        return new Mpu5LinkGroup(units[0].Name, units);
    }

    /// <summary>The file's LinkType, or 0 when it has none (a standalone machine).</summary>
    public static int LinkType(GamFile gam)
    {
        ArgumentNullException.ThrowIfNull(gam);
        return int.TryParse(gam.Value("LinkType"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int t) ? t : 0;
    }

    /// <summary>The Instance references in file order: a quoted reference is taken between its
    /// quotes, a bare one up to its first space.</summary>
    public static IReadOnlyList<string> SlaveGams(GamFile gam)
    {
        ArgumentNullException.ThrowIfNull(gam);
        var result = new List<string>();
        foreach (var line in gam.Values("Instance"))
        {
            string body = line.Trim();
            int open = body.IndexOf('"', StringComparison.Ordinal);
            int close = open < 0 ? -1 : body.IndexOf('"', open + 1);
            // For example, `"slave one.gam" x` gives slave one.gam, and `slave.gam x` gives
            // slave.gam. A lone unclosed quote is not stripped, and blank lines add nothing.
            string target = close > open ? body[(open + 1)..close] : body.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? string.Empty;
            if (target.Length > 0) result.Add(target);
        }
        return result;
    }

    /// <summary>
    /// The .gam paths of the link group the named file belongs to, master first; null when it
    /// stands alone, is not an MPU5 file, or cannot be read. A master is recognised by its own
    /// LinkType 1, a slave by a master nearby whose Instance lines name it.
    /// </summary>
    public static IReadOnlyList<string>? UnitGams(string gamPath)
    {
        // A null or blank path throws here, outside the try, instead of returning null.
        System.ArgumentException.ThrowIfNullOrWhiteSpace(gamPath);
        try
        {
            string full = Path.GetFullPath(gamPath);
            if (File.Exists(full) is false) return null;
            GamFile gam = GamFile.Load(full);
            if (IsMpu5(gam) is false) return null;
            int type = LinkType(gam);
            if (type == 1) return FromMaster(full, gam);
            // LinkType 0, missing, or negative means standalone. Any value from 2 up is treated as
            // a slave.
            if (type < 2) return null;
            // A slave resolves through the first master nearby whose Instance lines name it.
            foreach (string candidate in MasterCandidates(full))
            {
                var group = FromMaster(candidate, GamFile.Load(candidate));
                // Skip(1) leaves out the master, so a file only matches as one of its slaves.
                // Paths are compared without case.
                if (group is not null && group.Skip(1).Any(u => string.Equals(u, full, StringComparison.OrdinalIgnoreCase))) return group;
            }
            return null;
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException)
        {
            // Read and parse failures turn into null. Exception types not listed here still
            // propagate.
            return null;
        }
    }

    /// <summary>The group as one link board: unit 0 as master, the rest as slaves. <paramref name="seat"/>
    /// sits the player at that unit.</summary>
    public Mpu5LinkBoard CreateBoard(int seat = 0) =>
        new(Units[0].Configuration(), [.. Units.Skip(1).Select(u => u.Configuration())], seat);

    private static IReadOnlyList<string>? FromMaster(string full, GamFile gam)
    {
        if (IsMpu5(gam) is false || LinkType(gam) != 1) return null;
        string folder = Path.GetDirectoryName(full)!;
        // Slaves whose files are missing are dropped, unlike FromGam, which throws. The result is
        // null when none remain.
        var units = SlaveGams(gam).Select(reference => Path.GetFullPath(Path.Combine(folder, reference.Replace('\\', Path.DirectorySeparatorChar)))).Where(File.Exists).ToList();
        return units.Count is 0 ? null : [full, .. units];
    }

    /// <summary>
    /// The search order is the file's own folder, then the parent folder, then each sibling folder
    /// alphabetically. The own folder is skipped among the siblings, and the file itself is left
    /// out. ToList runs the enumeration now, so its I/O errors fall inside UnitGams' catch.
    /// </summary>
    private static IEnumerable<string> MasterCandidates(string full)
    {
        string folder = Path.GetDirectoryName(full)!;
        var own = Gams(folder);
        var studies = Array.Empty<string>().AsEnumerable();
        string? game = Path.GetDirectoryName(folder);
        if (game is not null) studies = Gams(game).Concat(Directory.EnumerateDirectories(game).Order(StringComparer.OrdinalIgnoreCase).Where(d => string.Equals(Path.GetFullPath(d), folder, StringComparison.OrdinalIgnoreCase) is false).SelectMany(Gams));
        return own.Concat(studies).Select(Path.GetFullPath).Where(p => string.Equals(p, full, StringComparison.OrdinalIgnoreCase) is false).ToList();
    }

    private static IEnumerable<string> Gams(string folder) => Directory.EnumerateFiles(folder, "*.gam", AnyCase).Order(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Matching without case finds ".GAM" on case-sensitive file systems. Skipping no attributes
    /// includes hidden and system files. An inaccessible folder throws instead of being passed
    /// over.
    /// </summary>
    private static readonly EnumerationOptions AnyCase = new()
    {
        MatchCasing = MatchCasing.CaseInsensitive,
        MatchType = MatchType.Win32,
        AttributesToSkip = System.IO.FileAttributes.None,
        IgnoreInaccessible = false,
    };

    private static bool IsMpu5(GamFile gam)
    {
        // A missing System value counts as empty, so the file is not MPU5. Surrounding spaces are
        // ignored.
        string system = gam.Value("System")?.Trim() ?? string.Empty;
        return string.Equals(system, "MPU5", StringComparison.OrdinalIgnoreCase);
    }
}
