namespace Sellaren.WinUI;

/// <summary>
/// Restores the layout snapshots shipped beside the app into a target folder.
/// </summary>
internal static class ShippedLayoutRestore
{
    /// <summary>Beside the app, where the private release places it.</summary>
    internal const string FolderName = "Shipped Layouts";

    /// <summary>
    /// Resolved against the running app's base directory, so it follows the install location.
    /// </summary>
    public static string ShippedFolder =>
        Path.Combine(AppContext.BaseDirectory, FolderName);

    /// <summary>Only the private release offers the restore.</summary>
    public static bool IsOffered => AppVersionInfo.IsPrivateRelease;

    /// <summary>
    /// The shipped cabinet snapshots — .sellaren only, alphabetical. A missing or unreadable folder
    /// yields an empty list.
    /// </summary>
    public static IReadOnlyList<string> ListShipped(string folder)
    {
        try
        {
            // Sorted by file name, ignoring case, so the order doesn't depend on enumeration order
            // or on casing. ToArray runs the enumeration inside the try.
            return Directory.Exists(folder)
                ? Directory.EnumerateFiles(folder, "*.sellaren", SearchOption.TopDirectoryOnly)
                    .OrderBy(Path.GetFileName, StringComparer.OrdinalIgnoreCase)
                    .ToArray()
                : [];
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Only I/O and access errors count as nothing shipped; any other exception propagates.
            return [];
        }
    }

    /// <summary>
    /// Copies each shipped snapshot into the target — overwriting, never clearing. Stops at the
    /// first failure and reports how far it got.
    /// </summary>
    public static ShippedLayoutRestoreResult Restore(
        IReadOnlyList<string> shipped, string target)
    {
        // Declared outside the try so the failure result can report the files that landed before
        // the error.
        int copied = 0;
        try
        {
            Directory.CreateDirectory(target);
            foreach (string source in shipped)
            {
                string destination = Path.Combine(target, Path.GetFileName(source));
                // Skip the copy when source and destination resolve to the same file, as they do
                // when the target is the shipped folder itself. File.Copy onto itself fails. The
                // match ignores case, as Windows paths do.
                if (!string.Equals(
                        Path.GetFullPath(source),
                        Path.GetFullPath(destination),
                        StringComparison.OrdinalIgnoreCase))
                {
                    File.Copy(source, destination, overwrite: true);
                }
                // Counted even when the copy was skipped, since that file is already in place.
                copied++;
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // Copied excludes the file that failed. If CreateDirectory throws, it is zero.
            return new ShippedLayoutRestoreResult(copied, shipped.Count, e.Message);
        }

        return new ShippedLayoutRestoreResult(copied, shipped.Count, Error: null);
    }
}
