using System.Text.Json;

namespace Sellaren.Layout.Boards.Pluto6.Format;

/// <summary>
/// Locates a bundle's ROM files.
///
/// References are relative to the Pluto 6 repository root. Layouts store a
/// digest beside the reference, so a renamed or rearranged repository can
/// still be found without presenting a file picker.
/// </summary>
public static class RomResolver
{
    // <summary>
    // The file that remembers where each digest was last found.
    // </summary>
    private const string IndexFileName = "rom-index.json";


    /// <summary>
    /// Resolves a ROM reference to an existing file, or null.
    /// </summary>
    /// <param name="reference">
    /// The bundle's reference, relative to the repository root.
    /// </param>
    /// <param name="bundlePath">The bundle's own file path, if any.</param>
    /// <param name="sha256">
    /// The digest of the wanted file; null skips finding by name.
    /// </param>
    /// <param name="contentRoot">
    /// A directory searched before all others, if any.
    /// </param>
    public static string? ResolveFile(
        string?reference, string?bundlePath, string?sha256 = null,
        string?contentRoot = null)
    {
        // A blank or whitespace-only reference names nothing, so neither the roots nor the digest
        // index are consulted.
        if (string.IsNullOrWhiteSpace(reference))
        {
            return null;
        }

        // References are stored with '/' separators. Converting them lets IsPathRooted and Combine
        // read the segments the same way on every platform.
        string native = reference.Replace(
            '/', Path.DirectorySeparatorChar);
        // Rooted references bypass the search roots, because Path.Combine would discard the root
        // and return the rooted path unchanged.
        if (Path.IsPathRooted(native))
        {
            // Legacy bundles sometimes carry a rooted path from somebody
            // else's machine. A file that no longer exists falls through
            // to the digest.
            return File.Exists(native)
                ? Path.GetFullPath(native)
                : FindByDigest(sha256, Path.GetFileName(native),
                    bundlePath, contentRoot);
        }

        // The first root holding the file wins, so the order SearchRoots yields is the precedence.
        foreach (string root in SearchRoots(bundlePath, contentRoot))
        {
            // Only the repository root rewrites the reference. Every other root takes it as a
            // plain relative path.
            string candidate = Path.Combine(
                root, UnderRoot(root, native));
            if (File.Exists(candidate))
            {
                // Callers always get an absolute, normalised path.
                return Path.GetFullPath(candidate);
            }
        }

        // The name lookup failed everywhere. Only the file name is kept, so a moved file can still
        // be found by content. With no digest this returns null.
        return FindByDigest(sha256, Path.GetFileName(native), bundlePath,
            contentRoot);
    }


    /// <summary>
    /// Resolves a directory reference to an existing directory, or null.
    /// </summary>
    public static string? ResolveDirectory(
        string?reference, string?bundlePath, string?contentRoot = null)
    {
        if (string.IsNullOrWhiteSpace(reference))
        {
            return null;
        }

        string native = reference.Replace(
            '/', Path.DirectorySeparatorChar);
        if (Path.IsPathRooted(native))
        {
            // Directories carry no digest, so a missing rooted directory ends the lookup.
            return Directory.Exists(native)
                ? Path.GetFullPath(native)
                : null;
        }

        foreach (string root in SearchRoots(bundlePath, contentRoot))
        {
            string candidate = Path.Combine(
                root, UnderRoot(root, native));
            if (Directory.Exists(candidate))
            {
                return Path.GetFullPath(candidate);
            }
        }

        // Unlike files, directories have no digest fallback.
        return null;
    }


    /// <summary>
    /// The directories checked before a file picker is necessary: the
    /// given content root, the bundle's extracted card images, the
    /// bundle's own directory, the repository, then this application's
    /// own directory.
    /// </summary>
    public static IEnumerable<string> SearchRoots(
        string?bundlePath, string?contentRoot = null)
    {
        // The explicit content root is always searched first.
        if (contentRoot is not null)
        {
            yield return contentRoot;
        }

        if (bundlePath is not null)
        {
            // This is an iterator, so extraction runs only when enumeration gets this far. A hit
            // under the content root never extracts anything.
            string?extract = EmbeddedCards.EnsureExtracted(
                bundlePath, CardCacheRoot());
            if (extract is not null)
            {
                yield return extract;
            }
        }

        // A bundle still contributes its own directory as a candidate
        // root, so a bundle placed beside its assets resolves them even
        // when no repository is present.
        if (bundlePath is not null)
        {
            // GetFullPath comes first so a bare name such as "game.json" still yields a directory
            // instead of an empty string.
            string?bundleRoot = Path.GetDirectoryName(
                Path.GetFullPath(bundlePath));
            if (!string.IsNullOrEmpty(bundleRoot))
            {
                yield return bundleRoot;
            }
        }

        string?repository = RepositoryRoot();
        if (repository is not null)
        {
            yield return repository;
        }

        // The application directory is always yielded, so the sequence is never empty. Roots may
        // repeat, for example when the bundle sits in the repository root.
        yield return AppContext.BaseDirectory;
    }


    /// <summary>
    /// The repository root, or null when undetectable.
    /// </summary>
    public static string?RepositoryRoot() =>
        Sellaren.Core.Boards.Pluto6.Pluto6Repository.Root();


    // <summary>
    // A repository-root-relative reference, relative to
    // <paramref name="root"/> as given. The repository root maps the
    // reference to its canonical segments; every other root is resolved
    // as a plain relative path.
    // </summary>
    private static string UnderRoot(string root, string native)
    {
        // Roots match the repository as strings, ignoring only case. A spelling that differs in
        // any other way is treated as a plain root.
        string?repository = RepositoryRoot();
        if (repository is null ||
            !string.Equals(
                root, repository, StringComparison.OrdinalIgnoreCase))
        {
            return native;
        }

        return Sellaren.Core.Boards.Pluto6.Pluto6Repository.MapRelative(native);
    }

    /// <summary>
    /// Where a portable bundle's card images are extracted so the normal
    /// ResolveFile / digest lookups find them, inside the Pluto 6 data
    /// directory. It is disposable -- removing it only costs a
    /// re-extraction.
    /// </summary>
    public static string CardCacheRoot() => Path.Combine(
        global::Sellaren.Core.Boards.Pluto6.State.Pluto6DataDirectory.Resolve(),
        "card-cache");


    /// <summary>
    /// Searches the roots for a file whose SHA-256 matches; the repository
    /// root is searched through its ROM directory.
    /// </summary>
    private static string? FindByDigest(
        string?sha256, string fileName, string?bundlePath,
        string?contentRoot)
    {
        // With no digest or no file name there is nothing to match, so no directory is enumerated.
        if (sha256 is null || sha256.Length == 0 || fileName.Length == 0)
        {
            return null;
        }

        // The repository root is swapped for its ROM directory, which narrows the recursive hash
        // search. Distinct drops roots that coincide so no tree is scanned twice. ToList
        // enumerates SearchRoots once, which may trigger card extraction.
        return FindByDigest(
            sha256,
            fileName,
            SearchRoots(bundlePath, contentRoot)
                .Select(root =>
                {
                    string?repository = RepositoryRoot();
                    return repository is null ||
                        !string.Equals(root, repository,
                            StringComparison.OrdinalIgnoreCase)
                        ? root
                        : Sellaren.Core.Boards.Pluto6.Pluto6Repository
                            .Roms(root);
                })
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList(),
            Path.Combine(
                global::Sellaren.Core.Boards.Pluto6.State.Pluto6DataDirectory
                    .Resolve(),
                IndexFileName));
    }


    /// <summary>
    /// Searches the roots for a file whose SHA-256 matches.
    ///
    /// Only files with the wanted name are hashed, unreadable entries are
    /// skipped, and a match is remembered in the index so the next lookup
    /// needs no search.
    /// </summary>
    internal static string? FindByDigest(
        string sha256,
        string fileName,
        IReadOnlyList<string> roots,
        string indexPath)
    {
        var index = ReadIndex(indexPath);
        if (index.TryGetValue(sha256, out string? known))
        {
            // A remembered path is re-hashed before it is returned, because the file there may
            // have been replaced since it was indexed.
            if (File.Exists(known) &&
                string.Equals(HashFile(known), sha256,
                    StringComparison.OrdinalIgnoreCase))
            {
                return known;
            }

            // The stale entry is only persisted as removed if a new match is found and the index
            // is rewritten.
            index.Remove(sha256);
        }

        // Reparse points are skipped so links cannot loop the recursion or lead outside the roots.
        // Case-insensitive matching finds the name regardless of how the filesystem cased it.
        var options = new EnumerationOptions
        {
            IgnoreInaccessible = true,
            RecurseSubdirectories = true,
            MatchCasing = MatchCasing.CaseInsensitive,
            AttributesToSkip = FileAttributes.ReparsePoint,
        };

        foreach (string root in roots)
        {
            if (!Directory.Exists(root))
            {
                continue;
            }

            foreach (string file in Directory
                .EnumerateFiles(root, fileName, options))
            {
                string digest;
                try
                {
                    digest = HashFile(file);
                }
                catch (Exception e) when (
                    e is IOException or UnauthorizedAccessException)
                {
                    // One unreadable file never spoils the search.
                    continue;
                }

                // Convert.ToHexString yields uppercase hex, while stored digests may be lowercase.
                if (string.Equals(digest, sha256,
                    StringComparison.OrdinalIgnoreCase))
                {
                    string full = Path.GetFullPath(file);
                    // The first match in root order is remembered and returned. Later roots are
                    // not searched.
                    index[sha256] = full;
                    WriteIndex(indexPath, index);
                    return full;
                }
            }
        }

        return null;
    }


    /// <summary>
    /// Returns the 64-character uppercase hex form of the SHA-256 digest.
    /// </summary>
    private static string HashFile(string path)
    {
        using FileStream stream = File.OpenRead(path);
        return Convert.ToHexString(
            System.Security.Cryptography.SHA256.HashData(stream));
    }

    private static Dictionary<string, string> ReadIndex(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                Dictionary<string, string>?index = JsonSerializer
                    .Deserialize<Dictionary<string, string>>(
                        File.ReadAllBytes(path));
                if (index is not null)
                {
                    // The dictionary is rebuilt with a case-insensitive comparer, so digests
                    // written in either case find the same entry.
                    return new Dictionary<string, string>(
                        index, StringComparer.OrdinalIgnoreCase);
                }
            }
        }
        catch (Exception e) when (
            e is IOException or UnauthorizedAccessException or
                JsonException)
        {
            // A corrupt or unreadable index is rebuilt as files are found.
        }

        // A missing, empty or unreadable index starts as an empty dictionary.
        return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    private static void WriteIndex(
        string path, Dictionary<string, string> index)
    {
        try
        {
            string?directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // The whole index is rewritten on each new match.
            File.WriteAllText(
                path,
                JsonSerializer.Serialize(
                    index, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception e) when (
            e is IOException or UnauthorizedAccessException)
        {
            // The index is an optimisation; a search with no index still
            // works.
        }
    }
}
