namespace Sellaren.Layout.Library.Cloud;

/// <summary>
/// Brings files a sync client keeps online only down to this machine: reading a placeholder's
/// bytes makes the client fetch them (see <see cref="LibraryCloud"/>).
/// </summary>
public static class AssetSync
{
    /// <summary>How many placeholders were brought down, and how many could not be read.</summary>
    public sealed record FetchResult(int Fetched, int Failed);

    /// <summary>Reads every online-only file of <paramref name="paths"/> through; files already here, or missing, are passed by.</summary>
    public static FetchResult Fetch(IEnumerable<string> paths, CancellationToken cancel = default)
    {
        ArgumentNullException.ThrowIfNull(paths);
        int fetched = 0, failed = 0;
        foreach (var path in paths.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            cancel.ThrowIfCancellationRequested();
            try
            {
                if (!File.Exists(path) || !LibraryCloud.IsOnlineOnly(File.GetAttributes(path))) continue;
                using var stream = File.OpenRead(path);
                stream.CopyTo(Stream.Null);
                fetched++;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                failed++;
            }
        }
        return new FetchResult(fetched, failed);
    }
}
