using Sellaren.Layout.Library.Scan;

namespace Sellaren.Layout.Library.Identity;

/// <summary>
/// Where a ROM is, by the three ways it can stand in a library: as its own file on disk, as one
/// member of a zip, or unseen because it hides behind cloud hydration.
/// </summary>
/// <remarks>
/// <para>
/// This type exists so that the question "where do I open this from" has one answer, asked
/// once at a library boundary.
/// </para>
/// </remarks>
public sealed record RomLocation(
    RomLocationKind Kind,
    LibraryFileInfo? File,
    string? Member,
    uint? ZipCrc32,
    long CloudBytes)
{
    /// <summary>The cache key for this location, or <see langword="null"/> when there is none.</summary>
    public string? CacheKey => File is null
        ? null
        : Member is null ? File.Path : RomCacheEntry.ZipMemberKey(File.Path, Member);
}
