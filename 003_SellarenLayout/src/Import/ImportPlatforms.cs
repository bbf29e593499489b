using System.Collections.Frozen;

namespace Sellaren.Layout.Import;

/// <summary>Which platform a layout file belongs to, and the one way the book reads it.</summary>
public static class ImportPlatforms
{
    /// <summary>
    /// Two platforms claiming the same extension, even in different case, make ToFrozenDictionary
    /// throw when this type is first used.
    /// </summary>
    static readonly IImportPlatform[] Registered = [new Boards.Electrocoin.EfmeImportPlatform(), new Boards.Pluto6.Import.PfmeImportPlatform()];

    /// <summary>
    /// Keys compare ignoring case, so an upper-case extension on disk still finds its platform.
    /// </summary>
    static readonly FrozenDictionary<string, IImportPlatform> ByExtension = Registered
        .SelectMany(p => p.Extensions.Select(e => (e, p)))
        .ToFrozenDictionary(x => x.e, x => x.p, StringComparer.OrdinalIgnoreCase);

    public static IReadOnlyList<IImportPlatform> All { get; } = Registered;

    /// <summary>Every extension a layout platform claims, in order.</summary>
    /// <remarks>A dialog's filter reads this rather than hard-coding each format, so an exclusion here cannot
    /// rot against the importers.</remarks>
    public static IReadOnlyList<string> Extensions { get; } = [.. ByExtension.Keys.Order(StringComparer.OrdinalIgnoreCase)];

    /// <summary>Every extension the book opens: its own <c>.sellaren</c> first, so the dialog's default is it,
    /// then every importer's.</summary>
    public static IReadOnlyList<string> OpenableExtensions { get; } = [".sellaren", .. Extensions.Where(e => !e.Equals(".sellaren", StringComparison.OrdinalIgnoreCase))];

    /// <summary>Whether a path ends in an extension the book opens.</summary>
    public static bool IsOpenable(string path)
    {
        ArgumentNullException.ThrowIfNull(path);
        // This checks the path's ending rather than Path.GetExtension, so ".sellaren" is openable even
        // though ForPath returns null for it.
        return OpenableExtensions.Any(e => path.EndsWith(e, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Every file in a directory a dialog offers to open, in <see cref="OpenableExtensions"/>'s order so
    /// an extension's whole band stays together.</summary>
    public static IEnumerable<string> EnumerateOpenableFiles(string directory) => OpenableExtensions.SelectMany(e => Directory.EnumerateFiles(directory, "*" + e));

    /// <summary>One dialog filter for every format this book opens, built from <see cref="OpenableExtensions"/>.</summary>
    public static (string Name, string Pattern) OpenFilter { get; } =
        ("SELLAREN layout (" + string.Join(';', OpenableExtensions.Select(e => "*" + e)) + ")",
            string.Join(';', OpenableExtensions.Select(e => "*" + e)));

    /// <summary>The platform a file imports from, or <c>null</c> for one the book writes itself.</summary>
    public static IImportPlatform? ForPath(string path)
    {
        ArgumentNullException.ThrowIfNull(path);
        // A path with no extension gives an empty string, which no platform claims, so it is read
        // as the book's own format.
        return ByExtension.GetValueOrDefault(Path.GetExtension(path));
    }

    public static bool IsLegacy(string path) => ForPath(path) is not null;

    /// <summary>Reads any layout file the book opens, whatever the extension.</summary>
    public static LayoutBundle ReadFile(string path)
    {
        ArgumentNullException.ThrowIfNull(path);
        IImportPlatform? platform = ForPath(path);
        if (platform is null)
        {
            // Any extension no platform claims goes to the book's own reader, which decides
            // whether the file is readable.
            return LayoutBundleReader.ReadFile(path);
        }

        using FileStream importing = File.OpenRead(path);
        // The stream is disposed as soon as Import returns, so the import must finish reading
        // before it returns.
        return platform.Import(importing);
    }

    /// <summary>One file, its bundle and what the read noted - one read, asked once.</summary>
    public static (LayoutBundle Bundle, ImportNotes Notes) ReadFileWithNotes(string path)
    {
        IImportPlatform? importer = ForPath(path);
        if (importer is null)
        {
            return (LayoutBundleReader.ReadFile(path), ImportNotes.None);
        }
        using FileStream opened = File.OpenRead(path);
        // As in ReadFile, the stream closes when this returns, so the notes must be complete by
        // then.
        return importer.ImportWithNotes(opened);
    }

    /// <summary>Whether <paramref name="path"/> brings its own companion (<see cref="IImportPlatform.SelfContainsOnOpen"/>).</summary>
    public static bool SelfContainsOnOpen(string? path) => path is not null && (ForPath(path)?.SelfContainsOnOpen ?? false);

    /// <summary>Brings <paramref name="path"/>'s companion into <paramref name="bundle"/>, for the book to save with.</summary>
    public static Task<LayoutBundle> SelfContainAsync(LayoutBundle bundle, string path, IMissingFileLocator locator)
    {
        ArgumentNullException.ThrowIfNull(bundle);
        ArgumentNullException.ThrowIfNull(locator);
        // The book's own files have no companion to bring in, so asking for one is a caller error.
        IImportPlatform importer = ForPath(path)
            ?? throw new ArgumentException($"'{Path.GetFileName(path)}' is not a layout from another emulator.", nameof(path));
        // The platform gets an absolute path, so its companion lookup does not depend on the
        // current directory later.
        return importer.SelfContainAsync(bundle, Path.GetFullPath(path), locator);
    }

    /// <summary>The path a save made while <paramref name="openedPath"/> is open belongs to.</summary>
    /// <remarks>
    /// A file the book writes itself saves over itself; an imported file saves as a <c>.sellaren</c> beside it.
    /// </remarks>
    public static string SavePathFor(string openedPath)
    {
        // A book file is returned unchanged. An imported file keeps its folder and name with the
        // extension replaced by .sellaren, so saving never overwrites the other emulator's file.
        return !IsLegacy(openedPath) ? openedPath : Path.ChangeExtension(openedPath, ".sellaren");
    }
}
