using System.IO.Compression;

using Sellaren.Layout.Library.Scan;

namespace Sellaren.Layout.Library.Identity;

/// <summary>
/// Finds a ROM inside a library, directory or zip, and says what that costs before opening it.
/// </summary>
/// <remarks>
/// <para>
/// It is built in terms of <see cref="ILibraryFileSystem"/>, so that lazy and cloud roots stay
/// cheap; and it reads the directory of a zip only when it has to.
/// </para>
/// <para>
/// An instance is meant to be created in one place and used for one pass. It keeps per-folder
/// listings and per-zip directories so the second ROM in a folder costs a lookup instead of a
/// scan, and it remembers which paths it had to hydrate, because "open a file" and "hydrate a
/// file" are different decisions for callers.
/// </para>
/// </remarks>
public sealed class RomLocator
{
    private readonly ILibraryFileSystem _files;
    private readonly Dictionary<string, Dictionary<string, LibraryFileInfo>> _listings =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Dictionary<string, (string Member, uint Crc32)>> _zips =
        new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<(string Zip, string Member), RomCacheEntry> _cachedMembers;

    /// <summary>
    /// Every path this instance opened that was online-only.
    /// </summary>
    public HashSet<string> OpenedOnlineOnly { get; } = new(StringComparer.OrdinalIgnoreCase);

    public RomLocator(ILibraryFileSystem files, IReadOnlyDictionary<string, RomCacheEntry>? cache = null)
    {
        _files = files ?? throw new ArgumentNullException(nameof(files));

        // Cache keys for zip members -- "<zip path>|<member path>" -- answer "what is in this
        // zip" without opening the zip.
        _cachedMembers = new Dictionary<(string Zip, string Member), RomCacheEntry>(ZipNameComparer.Instance);
        // A null cache adds nothing. Keys with no bar, or with a bar first, are skipped.
        foreach (var entry in cache?.Values ?? [])
        {
            var bar = entry.Key.IndexOf('|', StringComparison.Ordinal);
            if (bar > 0)
            {
                // When two cached members of one zip share a file name, the later one wins.
                _cachedMembers[(entry.Key[..bar], LastPart(entry.Key[(bar + 1)..]))] = entry;
            }
        }
    }

    /// <summary>
    /// The immediate children of <paramref name="folder"/>, keyed by file name. Zips are listed;
    /// they are not opened.
    /// </summary>
    public IReadOnlyDictionary<string, LibraryFileInfo> Listing(string folder)
    {
        ArgumentNullException.ThrowIfNull(folder);

        // A folder is listed once per instance, so later changes on disk are not seen.
        if (!_listings.TryGetValue(folder, out var listing))
        {
            listing = new Dictionary<string, LibraryFileInfo>(StringComparer.OrdinalIgnoreCase);
            foreach (var file in _files.Enumerate(folder, includeSubfolders: false))
            {
                // Names that differ only in case collapse, and the last enumerated wins.
                listing[Path.GetFileName(file.Path)] = file;
            }

            _listings[folder] = listing;
        }

        return listing;
    }

    /// <summary>
    /// Where <paramref name="romName"/> is in <paramref name="folder"/> (matched by file name),
    /// preferring a loose file to an archive member and an archive member to a cloud answer.
    /// </summary>
    /// <remarks>
    /// <see cref="LibraryFileInfo.IsOnlineOnly"/> is checked before anything that would hydrate.
    /// </remarks>
    public RomLocation Locate(string folder, string romName, bool allowHydration = false)
    {
        ArgumentNullException.ThrowIfNull(folder);
        ArgumentNullException.ThrowIfNull(romName);

        var listing = Listing(folder);

        if (listing.TryGetValue(romName, out var direct))
        {
            return new RomLocation(RomLocationKind.File, direct, null, null, 0);
        }

        // Sorting by name makes the choice stable when several zips hold the same name: the first
        // by name wins, whatever order enumeration gave.
        var zips = listing.Values
            .Where(static f => f.Path.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            .OrderBy(static f => Path.GetFileName(f.Path), StringComparer.OrdinalIgnoreCase)
            .ToList();

        // A previous scan already answered this, and the zip has not changed since.
        foreach (var zip in zips)
        {
            // This loop runs before the hydration check, so an online-only zip with a current
            // cache entry is answered without being opened. Size and time must both match exactly.
            if (_cachedMembers.TryGetValue((zip.Path, romName), out var cached)
                && cached.Size == zip.Size
                && cached.ModifiedUtc == zip.ModifiedUtc)
            {
                // The member is the full text after the first bar, not the last part used as the
                // lookup key.
                var member = cached.Key[(cached.Key.IndexOf('|', StringComparison.Ordinal) + 1)..];

                return new RomLocation(RomLocationKind.ZipMember, zip, member, cached.Hash.Crc32, 0);
            }
        }

        long cloudBytes = 0;

        foreach (var zip in zips)
        {
            // An online-only zip is not opened unless hydration is allowed; its size is counted
            // instead.
            if (zip.IsOnlineOnly && !allowHydration)
            {
                cloudBytes += zip.Size;
                continue;
            }

            // This opens the zip. An online-only zip is therefore hydrated here and recorded in
            // OpenedOnlineOnly.
            if (Directory(zip).TryGetValue(romName, out var hit))
            {
                return new RomLocation(RomLocationKind.ZipMember, zip, hit.Member, hit.Crc32, 0);
            }
        }

        // InCloudZip only means the ROM may be in a skipped zip. Two skipped zips of 300 and 200
        // bytes with no hit elsewhere give 500.
        return cloudBytes > 0
            ? new RomLocation(RomLocationKind.InCloudZip, null, null, null, cloudBytes)
            : new RomLocation(RomLocationKind.NotFound, null, null, null, 0);
    }

    /// <summary>
    /// Opens the bytes a location names. The only way a caller gets a zip member back out.
    /// </summary>
    /// <remarks>
    /// The result of this is owned by the caller. A zip member is copied into memory and the
    /// archive is closed before the stream is returned.
    /// </remarks>
    public Stream Open(RomLocation location)
    {
        ArgumentNullException.ThrowIfNull(location);

        var file = location.File
            ?? throw new ArgumentException("Nothing to open.", nameof(location));

        var raw = OpenTracked(file);

        if (location.Member is null)
        {
            return raw;
        }

        try
        {
            // With leaveOpen false, disposing the archive also disposes raw.
            var archive = new ZipArchive(raw, ZipArchiveMode.Read, leaveOpen: false);
            var entry = archive.GetEntry(location.Member);
            if (entry is null)
            {
                archive.Dispose();
                throw new FileNotFoundException("The zip no longer holds the member.", location.Member);
            }

            var buffer = new MemoryStream();

            using (var inner = entry.Open())
            {
                inner.CopyTo(buffer);
            }

            // The buffer outlives the archive; the archive must not outlive this method.
            archive.Dispose();

            buffer.Position = 0;
            return buffer;
        }
        catch (InvalidDataException ex)
        {
            // Here the archive may never have been built, so raw is closed directly. The error is
            // rethrown as IOException.
            raw.Dispose();
            throw new IOException("The zip could not be read.", ex);
        }
    }

    /// <summary>
    /// A zip's members, matched by file name.
    /// </summary>
    /// <remarks>
    /// Only the directory is read, never the member data: that is the entire point of caching one
    /// of these for the duration of a pass. A corrupt archive yields an empty directory rather
    /// than a half-read one, so a lookup fails closed.
    /// </remarks>
    private Dictionary<string, (string Member, uint Crc32)> Directory(LibraryFileInfo zip)
    {
        // Failed reads are cached too, as empty directories, so a corrupt zip is opened at most
        // once per pass.
        if (_zips.TryGetValue(zip.Path, out var cached))
        {
            return cached;
        }

        var directory = new Dictionary<string, (string, uint)>(StringComparer.OrdinalIgnoreCase);

        try
        {
            using var raw = OpenTracked(zip);
            using var archive = new ZipArchive(raw, ZipArchiveMode.Read);

            foreach (var entry in archive.Entries)
            {
                // An empty Name is a folder entry.
                if (entry.Name.Length == 0)
                {
                    continue;
                }

                // The CRC is the one the zip recorded, not recomputed. Same-named members in
                // different subfolders: the last entry wins.
                directory[LastPart(entry.FullName)] = (entry.FullName, entry.Crc32);
            }
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            // Cleared so a half-read directory never answers a lookup.
            directory.Clear();
        }

        _zips[zip.Path] = directory;
        return directory;
    }

    private Stream OpenTracked(LibraryFileInfo file)
    {
        // Recorded before opening, so a failed open still counts.
        if (file.IsOnlineOnly)
        {
            OpenedOnlineOnly.Add(file.Path);
        }

        return _files.OpenRead(file.Path);
    }

    /// <summary>
    /// "a/b/c.bin" gives "c.bin"; with no '/' the whole string is returned. Backslash does not
    /// separate.
    /// </summary>
    private static string LastPart(string member) => member[(member.LastIndexOf('/') + 1)..];

    /// <summary>
    /// Tuple equality is case-sensitive by default; the hash uses the same comparer so equal keys
    /// hash alike.
    /// </summary>
    private sealed class ZipNameComparer : IEqualityComparer<(string Zip, string Member)>
    {
        public static readonly ZipNameComparer Instance = new();

        public bool Equals((string Zip, string Member) x, (string Zip, string Member) y) =>
            StringComparer.OrdinalIgnoreCase.Equals(x.Zip, y.Zip)
            && StringComparer.OrdinalIgnoreCase.Equals(x.Member, y.Member);

        public int GetHashCode((string Zip, string Member) obj) =>
            HashCode.Combine(StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Zip),
                StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Member));
    }
}
