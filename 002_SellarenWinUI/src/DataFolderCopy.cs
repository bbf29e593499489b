namespace Sellaren.WinUI;

/// <summary>
/// Finishes a data folder move at the next launch rather than during the settings
/// action that asked for it, so the copy does not race anything still writing to
/// the folder. The request is a file in the target folder, so it survives the
/// launcher that made it.
/// </summary>
internal static class DataFolderCopy
{
    public const string RequestName = ".copy-from";

    // Crash dumps stay where they were written; they are not carried along.
    private const string CrashDumpsFolder = "CrashDumps";

    public static void Request(string target, string source)
    {
        // The request records the full source path in the target folder, where the
        // next launch will find it.
        System.IO.Directory.CreateDirectory(target);
        // Stored as a full path, so a relative source resolves against the current directory now,
        // not at the next launch.
        System.IO.File.WriteAllText(System.IO.Path.Combine(target, RequestName), System.IO.Path.GetFullPath(source));
    }

    /// <summary>
    /// Drops a pending request, so a request left behind does not move contents
    /// the next time the folder is chosen.
    /// </summary>
    public static void Cancel(string target)
    {
        string file = System.IO.Path.Combine(target, RequestName);
        if (System.IO.File.Exists(file))
        {
            System.IO.File.Delete(file);
        }
    }

    /// <summary>True while the folder still owes its move to a relaunch.</summary>
    public static bool IsPending(string target)
    {
        try
        {
            return System.IO.File.Exists(System.IO.Path.Combine(target, RequestName));
        }
        catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException or ArgumentException)
        {
            // Reads as "nothing pending".
            return false;
        }
    }

    /// <summary>
    /// Copies the request's source into <paramref name="dataDir"/> and clears it.
    /// Returns the number of files placed, so a caller can tell a real move from an
    /// empty source.
    /// </summary>
    public static int CompleteIfPending(string dataDir)
    {
        string file = System.IO.Path.Combine(dataDir, RequestName);
        string source;
        try
        {
            if (!System.IO.File.Exists(file))
            {
                return 0;
            }
            // Trimmed so a trailing newline or spaces in the request file do not break the path.
            source = System.IO.File.ReadAllText(file).Trim();
        }
        catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException)
        {
            // An unreadable request is left for the next launch.
            return 0;
        }

        int copied = 0;
        try
        {
            // An empty, missing or identical source copies nothing, but the request is still
            // cleared below.
            if (source.Length > 0 && System.IO.Directory.Exists(source) && !PortableMode.SamePath(
                source, dataDir))
            {
                // Both paths are made full so GetRelativePath during the walk compares strings of
                // the same form.
                copied = CopyTree(System.IO.Path.GetFullPath(source), System.IO.Path.GetFullPath(dataDir));
            }
        }
        catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException or ArgumentException)
        {
            // A source that cannot be read must not stop the request file being
            // cleared - otherwise it ran again on every launch, forever.
        }

        try
        {
            System.IO.File.Delete(file);
        }
        catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException)
        {
            // Left in place: the copy runs again on the next launch.
        }
        return copied;
    }

    private static int CopyTree(string source, string target)
    {
        int copied = 0;
        // An explicit stack walks the tree depth-first without recursion.
        var pending = new Stack<string>();
        pending.Push(source);
        while (pending.Count > 0)
        {
            string dir = pending.Pop();
            string relative = System.IO.Path.GetRelativePath(source, dir);
            // The root maps to the target itself. For example, source\a\b maps to target\a\b.
            string destination = relative == "." ? target : System.IO.Path.Combine(target, relative);

            foreach (string child in SafeEnumerate(() => System.IO.Directory.EnumerateDirectories(dir)))
            {
                // A target folder inside its own source would otherwise be copied
                // into itself, forever.
                if (!PortableMode.SamePath(child, target)
                    && !(dir == source && string.Equals(System.IO.Path.GetFileName(child), CrashDumpsFolder, StringComparison.OrdinalIgnoreCase)))
                {
                    pending.Push(child);
                }
            }

            foreach (string file in SafeEnumerate(() => System.IO.Directory.EnumerateFiles(dir)))
            {
                // The source's own pending request at its top level is not carried into the
                // target.
                if (dir == source && string.Equals(System.IO.Path.GetFileName(file), RequestName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                try
                {
                    // Created only when a file is about to land, so empty source folders are not
                    // recreated.
                    System.IO.Directory.CreateDirectory(destination);
                    // Files already in the target are replaced by the source's copies.
                    System.IO.File.Copy(file, System.IO.Path.Combine(destination, System.IO.Path.GetFileName(file)), overwrite: true);
                    copied++;
                }
                catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException)
                {
                    // One locked file is skipped rather than failing the whole move.
                }
            }
        }
        return copied;
    }

    private static List<string> SafeEnumerate(Func<IEnumerable<string>> list)
    {
        try
        {
            // Materialised inside the try because enumeration is lazy. An unreadable directory
            // then yields nothing here instead of throwing in the caller's foreach.
            return new List<string>(list());
        }
        catch (Exception e) when (e is System.IO.IOException or UnauthorizedAccessException)
        {
            return new List<string>();
        }
    }
}
