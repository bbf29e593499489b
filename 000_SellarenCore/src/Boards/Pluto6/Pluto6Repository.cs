namespace Sellaren.Core.Boards.Pluto6;

/// <summary>
/// The Pluto 6 checkout a build runs beside, when there is one: the folder that holds the
/// <c>roms</c> and <c>assets</c> trees the layouts' repository-relative references name.
/// </summary>
public static class Pluto6Repository
{
    private const string RomsFolder = "roms";
    private const string AssetsFolder = "assets";

    /// <summary>
    /// The checkout's root: the first folder holding both a <c>roms</c> and an <c>assets</c>
    /// folder, looked for from each of <paramref name="starts"/>, then the application's own
    /// folder and the working folder, each climbing to its drive root. Null when there is none.
    /// </summary>
    public static string? Root(params IEnumerable<string>? starts)
    {
        foreach (var start in (starts ?? []).Append(AppContext.BaseDirectory).Append(Environment.CurrentDirectory))
        {
            if (string.IsNullOrWhiteSpace(start))
            {
                continue;
            }

            for (var folder = new DirectoryInfo(Path.GetFullPath(start)); folder is not null; folder = folder.Parent)
            {
                if (Directory.Exists(Path.Combine(folder.FullName, RomsFolder))
                    && Directory.Exists(Path.Combine(folder.FullName, AssetsFolder)))
                {
                    return folder.FullName;
                }
            }
        }

        return null;
    }

    /// <summary>The checkout's asset tree.</summary>
    public static string Assets(string root) => Path.Combine(root, AssetsFolder);

    /// <summary>The checkout's ROM tree.</summary>
    public static string Roms(string root) => Path.Combine(root, RomsFolder);

    /// <summary>
    /// A repository-relative reference in this platform's own form: separators of either kind,
    /// empty and <c>.</c> segments dropped, and a leading <c>roms</c> or <c>assets</c> segment
    /// spelled as the checkout spells it, whatever its case. <c>ROMs\Game\boot.s19</c> maps to
    /// <c>roms/Game/boot.s19</c> on a platform whose separator is <c>/</c>.
    /// </summary>
    public static string MapRelative(string reference)
    {
        ArgumentNullException.ThrowIfNull(reference);
        var segments = reference.Split('/', '\\')
            .Where(segment => segment.Length > 0 && segment != ".")
            .ToArray();
        if (segments.Length > 0)
        {
            foreach (var canonical in new[] { RomsFolder, AssetsFolder })
            {
                if (string.Equals(segments[0], canonical, StringComparison.OrdinalIgnoreCase))
                {
                    segments[0] = canonical;
                }
            }
        }

        return Path.Combine(segments);
    }
}
