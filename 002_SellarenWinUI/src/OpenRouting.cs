using System.Security.Cryptography;
using System.Text;
using Sellaren.Layout;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Import;

namespace Sellaren.WinUI;

/// <summary>
/// Where an opened file goes: a layout to the bundle loader, a program to the board that builds a
/// starter from it, and a layout the running machine cannot take to a fresh process.
/// </summary>
internal static class OpenRouting
{
    /// <summary>The Open dialog's filters: every layout format, zipped layouts, every board's programs, then all files.</summary>
    public static (string Label, string Pattern)[] OpenDialogFilters()
    {
        var programs = ProgramLayouts.AllProgramFilters().DistinctBy(filter => filter.Pattern, StringComparer.OrdinalIgnoreCase).ToList();
        List<(string Label, string Pattern)> filters =
        [
            ImportPlatforms.OpenFilter,
            ("Zipped layout (*.zip)", "*.zip"),
        ];
        if (programs.Count > 0)
            filters.Add(("Game program (all kinds)", string.Join(";", programs.Select(filter => filter.Pattern))));
        filters.AddRange(programs);
        filters.Add(("All files", "*.*"));
        return [.. filters];
    }

    /// <summary>Whether the file is a program a board takes: one a board starts from, or one a board's content or checksum claims.</summary>
    public static bool IsProgram(string path) =>
        !ZippedLayouts.IsLayout(path) && (ProgramLayouts.ForStarter(path) is not null || ProgramIdentity.Identify(path).Count > 0);

    /// <summary>
    /// Whether the running machine can take the opened layout in this process: a machine is running,
    /// the layout carries its program, and it runs on the same board.
    /// </summary>
    public static bool OpensUnderRunningMachine(LayoutManifest? running, LayoutManifest opened, byte[]? game) =>
        running is not null && game is not null && string.Equals(running.Board, opened.Board, StringComparison.Ordinal);

    /// <summary>The board the routing gives a program: the first that builds a starter from it, or null.</summary>
    public static IProgramLayouts? StarterBoardFor(string programPath) => ProgramLayouts.ForStarter(programPath);

    /// <summary>The id a program's starter layout carries: the same for the same program file, whatever opened it.</summary>
    public static string StarterId(string programPath)
    {
        var key = Path.GetFullPath(programPath).ToUpperInvariant();
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key)), 0, 16).ToLowerInvariant();
    }

    /// <summary>Whether a save would land in one of the folders the program came from.</summary>
    public static bool IsProtectedSaveTarget(string path, IEnumerable<string?> sourceFolders)
    {
        var folder = Path.GetDirectoryName(Path.GetFullPath(path));
        return folder is not null && sourceFolders.Any(source => source is not null && IsWithin(folder, Path.GetFullPath(source)));
    }

    /// <summary>The first argument that is an existing program image no board takes; null when there is none.</summary>
    public static string? UnidentifiedProgramArgument(IEnumerable<string> arguments, Func<string, IProgramLayouts?> boardFor) =>
        arguments.FirstOrDefault(argument => File.Exists(argument) && !ZippedLayouts.IsLayout(argument)
            && ProgramIdentity.IsImageFile(argument) && boardFor(argument) is null);

    private static bool IsWithin(string folder, string source)
    {
        var trimmed = source.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        return folder.Equals(trimmed, StringComparison.OrdinalIgnoreCase)
            || folder.StartsWith(trimmed + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }
}
