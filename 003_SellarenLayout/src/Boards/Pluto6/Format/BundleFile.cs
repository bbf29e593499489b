namespace Sellaren.Layout.Boards.Pluto6.Format;

/// <summary>Atomic bundle replacement.</summary>
/// <remarks>
/// Writes to a sibling temp file and swaps it over the target once fully written, so a crash or a
/// failed write leaves the previous bundle intact rather than half-populated.
/// </remarks>
internal static class BundleFile
{
    public static void Write(string path, Action<Stream> write)
    {
        // A full path puts the temp file beside the target, on the same volume, as File.Replace
        // requires.
        var fullPath = Path.GetFullPath(path);
        var directory = Path.GetDirectoryName(fullPath);
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);

        // The temp file is private (.tmp-<8 random chars>) rather than the fixed <path>.tmp:
        // two writers materialising into the same directory otherwise create, write and Replace
        // one another's file, and the loser's File.Replace then FAILS because its source was
        // already consumed. The loser now fails on its OWN file and the winner's destination is
        // intact.
        var temp = fullPath + ".tmp-" + Guid.NewGuid().ToString("N")[..8];
        try
        {
            // The stream is closed before the swap, since Replace and Move cannot take a file
            // still held open with FileShare.None.
            using (var output = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
                write(output);

            // File.Replace needs an existing destination. If one appears between this check and
            // Move, Move throws rather than overwrite it.
            if (File.Exists(fullPath))
                File.Replace(temp, fullPath, destinationBackupFileName: null);
            else
                File.Move(temp, fullPath);
        }
        finally
        {
            // After a swap the temp file is gone. After a failure it is deleted, and cleanup
            // errors are swallowed so the original exception propagates.
            if (File.Exists(temp))
            {
                try { File.Delete(temp); }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
        }
    }
}
