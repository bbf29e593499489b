namespace Sellaren.Layout.Library.Identity;

/// <summary>
/// One known content hash, saying where the bytes can be found again without computing them.
/// </summary>
/// <remarks>
/// <para>
/// <see cref="ModifiedUtc"/> is how a reader tells a still-current answer from a stale one.
/// </para>
/// </remarks>
public sealed record RomCacheEntry(string Key, long Size, DateTime ModifiedUtc, RomHash Hash)
{
    /// <summary>
    /// The <see cref="Key"/> for a member of a zip, addressed by the zip's path and the member's
    /// path inside it. The library treats both paths opaquely; this joins them the way the cache
    /// and the UI both expect.
    /// </summary>
    public static string ZipMemberKey(string zipPath, string member) => zipPath + '|' + member;
}
