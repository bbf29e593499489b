
namespace Sellaren.Layout.Boards.Pluto6.Format;

/// <summary>
/// The faces a standalone file leaves behind, changed so that the file answers on its
/// own.
///
/// A <c>.layout</c> names every art file by where it lives on *this* PC - a disk path.
/// A file that travels alone walks into a directory that is not there on any other
/// machine, and nothing errors.
///
/// So the face is changed, and the bytes go with it. The folder its reference named is
/// packed into the file's own directory at <c>ROMs/embedded/</c>, and the reference
/// becomes where the art lives there.
///
/// Only the folders are packed; fonts are handled by <see cref="PortableFonts"/>.
///
/// A folder no larger than 512 MB is packed with every file in it, however deep. A
/// larger one is not packed at all - half a panel is worse than naming nothing.
/// </summary>
public static class PortableFaces
{
    /// <summary>Where packed folders live, under the file's own directory.</summary>
    public const string EmbeddedRoot = "ROMs/embedded/";

    /// <summary>
    /// The 512 MB a folder tops out at on a compact flash card. Past it the folder is
    /// almost certainly a library rather than a card, and has nothing to pack.
    /// </summary>
    public const long CardSizeLimit = 512L * 1024 * 1024;

    /// <summary>
    /// Changes every face in the manifest's bindings and Compact Flash directories to
    /// point where the packed bytes will live, and claims those bytes for packing.
    /// </summary>
    public static Plan Make(LayoutManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(manifest);

        // One claim per source folder, to one packed-in destination - a folder two bands
        // both drew from packs in once, and both faces point at the copy they came from.
        var claimed = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var entries = new List<(string Entry, string DiskPath)>();
        var skipped = new List<string>();

        // Bindings are rewritten before the card directory and share one claimed map. A card
        // folder a binding already packed therefore resolves to that same copy instead of being
        // packed twice.
        var roms = manifest.Roms
            .Select(binding => RewriteBinding(binding, claimed, entries, skipped))
            .ToList();
        var cardPath = RewriteDirectory(
            manifest.CompactFlashPath, claimed, entries, skipped);

        // Nothing was packed or skipped, so no reference could have changed and the manifest goes
        // back as it came in.
        if (entries.Count == 0 && skipped.Count == 0)
        {
            return new Plan(manifest, entries, skipped);
        }

        return new Plan(manifest with
        {
            Roms = roms,
            CompactFlashPath = cardPath,
        }, entries, skipped);
    }

    /// <summary>
    /// Changes a binding's reference to the packed copy, when its art lives in a folder.
    ///
    /// A binding's reference is a file that was picked, so the folder packed is the card
    /// root above it rather than the file's own directory.
    /// </summary>
    private static RomBinding RewriteBinding(
        RomBinding binding,
        Dictionary<string, string> claimed,
        List<(string Entry, string DiskPath)> entries,
        List<string> skipped)
    {
        var path = binding.Path;
        // Stored references use '/'. They are turned into this machine's separator before the disk
        // is asked about them.
        var diskPath = path.Replace('/', Path.DirectorySeparatorChar);
        if (path.Length > 0 && Path.IsPathRooted(diskPath))
        {
            if (!File.Exists(diskPath))
            {
                skipped.Add($"'{path}' is not here, so it could not be packed in.");
            }
            else if (CardRoots.RootOfFile(Path.GetFullPath(diskPath)) is not { } root)
            {
                skipped.Add($"'{path}' has no card folder above it, so it could not be packed in.");
            }
            else if (ClaimRoot(root, claimed, entries, skipped) is { } pickedIn)
            {
                // The reference now names the copy packed along with the file.
                path = pickedIn + "/" +
                       Path.GetRelativePath(root, Path.GetFullPath(diskPath)).Replace('\\', '/');
            }
        }

        var cardPath = RewriteDirectory(
            binding.CompactFlashPath, claimed, entries, skipped);

        // RewriteDirectory hands back the very string it was given when it packs nothing, so
        // reference equality is enough to tell that the binding is untouched and can be returned
        // as the same instance.
        return ReferenceEquals(cardPath, binding.CompactFlashPath) &&
               string.Equals(path, binding.Path, StringComparison.Ordinal)
            ? binding
            : binding with { Path = path, CompactFlashPath = cardPath };
    }

    /// <summary>
    /// Packs a directory somewhere the reference will still find, and returns the new
    /// reference.
    /// </summary>
    private static string? RewriteDirectory(
        string? reference,
        Dictionary<string, string> claimed,
        List<(string Entry, string DiskPath)> entries,
        List<string> skipped)
    {
        // A null or empty reference passes through unchanged.
        if (reference is not { Length: > 0 })
        {
            return reference;
        }

        var localPath = reference.Replace('/', Path.DirectorySeparatorChar);
        if (!Path.IsPathRooted(localPath))
        {
            // A directory not named by a rooted disk path is left as it is.
            return reference;
        }

        if (!Directory.Exists(localPath))
        {
            skipped.Add($"'{reference}' is not here, so it could not be packed in.");
            return reference;
        }

        if (ClaimRoot(Path.GetFullPath(localPath), claimed, entries, skipped) is not
            { } packedIn)
        {
            return reference;
        }

        // The reference now names a directory inside the file itself.
        return packedIn;
    }

    /// <summary>
    /// Claims a folder to pack into the file's own directory, and returns the
    /// reference it packs in under - or nothing, when it is too large to be one.
    /// </summary>
    private static string? ClaimRoot(
        string rootPath,
        Dictionary<string, string> claimed,
        List<(string Entry, string DiskPath)> entries,
        List<string> skipped)
    {
        // Normalising and dropping a trailing separator makes "C:\x\" and "C:\x" one key, which
        // the prefix test below relies on.
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(rootPath));

        // Inside a folder already packed in the art lives at its copy.
        if (claimed.TryGetValue(root, out var packedFolder))
        {
            return packedFolder;
        }

        // A folder inside one already claimed is not packed again; it points into the existing
        // copy. If C:\cards\x is ROMs/embedded/x, then C:\cards\x\sub is ROMs/embedded/x/sub. The
        // appended separator keeps C:\cards\xy from matching C:\cards\x.
        foreach (var (diskFolder, entryFolder) in claimed)
        {
            if (root.StartsWith(diskFolder + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase))
            {
                return entryFolder + "/" +
                       Path.GetRelativePath(diskFolder, root).Replace('\\', '/');
            }
        }

        var name = Path.GetFileName(root);
        // The file name of a drive root such as C:\ is empty, so there is nothing to name its copy
        // by.
        if (name is not { Length: > 0 })
        {
            skipped.Add($"'{root}' is a drive root, so it could not be packed in.");
            return null;
        }

        var carried = new List<(string EntryFile, string DiskFile)>();
        var total = 0L;
        foreach (var diskFile in Directory.EnumerateFiles(root, "*",
            new EnumerationOptions
            {
                IgnoreInaccessible = true,
                RecurseSubdirectories = true,
                // A link out of the folder is not a file inside it.
                AttributesToSkip = FileAttributes.ReparsePoint,
            }))
        {
            // The sum is tested after every file, so enumeration stops as soon as it passes
            // 536,870,912 bytes. A folder of exactly that size is still packed.
            total += new FileInfo(diskFile).Length;
            if (total > CardSizeLimit)
            {
                // Half a folder fails worse than none of it: nothing is claimed, and the
                // folder answers from where its reference named it.
                skipped.Add($"'{root}' is over {CardSizeLimit / (1024 * 1024)} MB, " +
                            "which is no card; it was not packed in.");
                return null;
            }

            carried.Add((
                Path.GetRelativePath(root, diskFile).Replace('\\', '/'),
                diskFile));
        }

        var folder = EmbeddedRoot + Sanitise(name);
        // Two different folders with the same name get distinct destinations: x, then x-2, then
        // x-3.
        for (var copies = 2; claimed.ContainsValue(folder); copies++)
        {
            folder = EmbeddedRoot + Sanitise(name) + "-" + copies;
        }

        // The claim is recorded only after the size check passes. A folder that was skipped leaves
        // nothing in claimed, so a later reference to it is measured and skipped again.
        claimed[root] = folder;
        foreach (var (file, diskFile) in carried)
        {
            entries.Add((folder + "/" + file, diskFile));
        }

        return folder;
    }

    /// <summary>
    /// A folder name safe as an entry name, kept readable.
    /// </summary>
    private static string Sanitise(string name)
    {
        // Characters Windows forbids in file names become '-'. Trailing spaces and dots are
        // dropped because Windows strips them from names. A name left empty, such as "...", falls
        // back to "card".
        var safe = new string(name
            .Select(character => character is '"' or '*' or '/' or ':' or '<'
                                              or '>' or '?' or '\\' or '|'
                ? '-' : character)
            .ToArray()).Trim().TrimEnd('.');
        return safe.Length == 0 ? "card" : safe;
    }

    /// <summary>
    /// The manifest with its faces pointing at the bytes the file will carry, the bytes
    /// themselves, and the folders that could not be packed.
    /// </summary>
    public sealed record Plan(
        LayoutManifest Manifest,
        IReadOnlyList<(string Entry, string DiskPath)> Entries,
        IReadOnlyList<string> Skipped);
}
