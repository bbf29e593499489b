using System.Globalization;
using System.IO;
using Sellaren.Core.Boards;
using Sellaren.Core.Boards.Astra;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.Astra;

/// <summary>
/// A linked cabinet group read from a master's <c>.gam</c>: its units, the master first, and
/// the file each unit came from.
/// </summary>
public sealed class AstraLinkGroup
{
    /// <summary>
    /// Matches AstraLinkBoardSet.BoardKey.
    /// </summary>
    public const string BoardKey = "astra-link";

    private AstraLinkGroup(string name, IReadOnlyList<AstraBoardSet> units,
        IReadOnlyList<string> files)
    {
        Name = name; Units = units; Files = files;
    }

    public string Name { get; }
    public IReadOnlyList<AstraBoardSet> Units { get; }

    /// <summary>The file list of the group, one relative path per unit (the master first).</summary>
    public IReadOnlyList<string> Files { get; }

    /// <summary>Reads a master's <c>.gam</c> and every image it names, relative to the master's
    /// directory, each as a unit in its own right (its own <c>.gam</c> supplies its identity and
    /// any link address it carries).</summary>
    /// <param name="masterGam">The master unit's <c>.gam</c> path.</param>
    /// <param name="ram"><c>"cold"</c> for every unit's own expansion at power-on.</param>
    public static AstraLinkGroup FromGam(string masterGam, string ram = null)
    {
        ArgumentNullException.ThrowIfNull(masterGam);

        // The path is made absolute once, so every Instance path resolves against a fixed
        // directory.
        string session = Path.GetFullPath(masterGam);
        GamFile master = GamFile.Load(session);
        // LinkType 0 or 1 counts as a master, and so does a negative value. Only 2 and above is
        // rejected.
        if (LinkType(master) > 1)
        {
            throw new InvalidDataException(
                $"{Path.GetFileName(session)} is a player (LinkType {LinkType(master)}), not a link master.");
        }
        IReadOnlyList<string> slaves = SlaveGams(master);
        if (slaves.Count == 0)
        {
            throw new InvalidDataException(
                $"{Path.GetFileName(session)} launches no slave (no Instance lines).");
        }

        // GetDirectoryName returns null for a root path, so the current directory is used then.
        string directory = Path.GetDirectoryName(session) ?? ".";
        // Only "cold", in any case, zeroes expansion RAM. Any other value, null included, passes
        // null on.
        bool zeroRam = string.Equals(ram, "cold", StringComparison.OrdinalIgnoreCase);
        List<AstraBoardSet> units = [AstraBoardSet.FromGam(session, zeroRam ? "cold" : null, true)];
        List<string> files = [Path.GetFileName(session)];
        foreach (string instance in slaves)
        {
            // Backslashes in Instance paths become the platform separator, so "sub\p2.gam" becomes
            // "sub/p2.gam" on Unix.
            string path = Path.GetFullPath(Path.Combine(directory, instance.Replace('\\', Path.DirectorySeparatorChar)));
            if (!File.Exists(path))
            {
                throw new FileNotFoundException(
                    $"{Path.GetFileName(session)} launches {instance}, which is not there.", path);
            }
            AstraBoardSet unit = AstraBoardSet.FromGam(path, zeroRam ? "cold" : null, true);
            // An explicit LinkType is kept. Only a unit with 0 takes a name-derived address.
            if (unit.Profile.LinkType == 0)
            {
                // A unit whose .gam carries no LinkType line takes its address from the number
                // its file name ends in.
                if (AddressFromName(path) is { } address)
                {
                    unit = unit.With(unit.Profile with
                    {
                        LinkType = address,
                        Provenance = unit.Profile.Provenance
                            + $"; link address {address} from the number in its file name (no LinkType line; unconfirmed)",
                    }, unit.Battery);
                }
            }
            units.Add(unit);
            // The Instance text is stored as written, while the master is stored as its bare file
            // name.
            files.Add(instance);
        }
        return new AstraLinkGroup(units[0].Name, units, files);
    }

    /// <summary>The link address a <c>.gam</c> names in its own file name: a trailing 1-4
    /// reads as that number plus one, else null.</summary>
    /// <param name="gamPath">The <c>.gam</c> path.</param>
    public static int? AddressFromName(string gamPath)
    {
        ArgumentNullException.ThrowIfNull(gamPath);

        string stem = Path.GetFileNameWithoutExtension(gamPath);
        int end = stem.Length, start = end;
        // This walks back over the trailing ASCII digits: "player3" reads 3 and gives 4.
        // "player01" reads 1 and gives 2. "player12" and "player" give null.
        while (start > 0 && char.IsAsciiDigit(stem[start - 1])) { start--; }
        return start < end
            && int.TryParse(stem[start..end], NumberStyles.None, CultureInfo.InvariantCulture, out int n)
            && n is >= 1 and <= 4
                ? n + 1 : null;
    }

    /// <summary>A <c>.gam</c>'s <c>LinkType</c>: 1 a master, 2 or more a player, 0 a set
    /// that names none.</summary>
    /// <param name="gam">A loaded <c>.gam</c> file.</param>
    public static int LinkType(GamFile gam)
    {
        ArgumentNullException.ThrowIfNull(gam);
        // NumberStyles.Integer allows a sign and surrounding spaces. A missing or non-numeric
        // value reads as 0.
        return int.TryParse(gam.Value("LinkType"), NumberStyles.Integer,
            CultureInfo.InvariantCulture, out int n)
                ? n : 0;
    }

    /// <summary>
    /// Whether a <c>.gam</c> is a master that launches its players: a <c>LinkType</c> of at
    /// most 1 and at least one <c>Instance</c> line.
    /// </summary>
    public static bool LaunchesGroup(GamFile gam)
    {
        ArgumentNullException.ThrowIfNull(gam);
        // This is the same test FromGam applies before it throws.
        return LinkType(gam) <= 1 && SlaveGams(gam).Count > 0;
    }

    /// <summary>The <c>.gam</c> files a master's <c>Instance</c> lines name, in order: each
    /// line's quoted text, else its first word. The seating is positional: unit 0 is the
    /// master, unit i the i'th <c>Instance</c> line.</summary>
    /// <param name="gam">A loaded <c>.gam</c> file.</param>
    public static IReadOnlyList<string> SlaveGams(GamFile gam)
    {
        ArgumentNullException.ThrowIfNull(gam);

        List<string> instances = [];
        foreach (string value in gam.Values("Instance"))
        {
            string line = value.Trim();
            int quote = line.IndexOf('"', StringComparison.Ordinal);
            // An unclosed quote leaves close at -1. The line then falls back to its first word:
            // `"my game.gam" -x` gives my game.gam, and `p2.gam -x` gives p2.gam.
            int close = quote < 0 ? -1 : line.IndexOf('"', quote + 1);
            string target = close > quote
                ? line[(quote + 1)..close]
                : line.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? string.Empty;
            // An empty pair of quotes or a blank line names no target and is skipped.
            if (target.Length > 0) { instances.Add(target); }
        }
        return instances;
    }

    /// <summary>
    /// Composes the simulation: every unit's board, the master first, seated at the master.
    /// </summary>
    public AstraLinkBoard CreateBoard() =>
        new(Configuration(Units[0]), [.. Units.Skip(1).Select(Configuration)], 0);

    /// <summary>One unit's run: off, with its own battery, at 48 kHz.</summary>
    private static AstraConfiguration Configuration(AstraBoardSet set) =>
        set.Configuration(false, null, 48000);
}
