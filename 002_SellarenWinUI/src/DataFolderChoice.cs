using System.Security;

namespace Sellaren.WinUI;

/// <summary>
/// The one place the data folder is chosen, so there is exactly one choice for a
/// place to point and no second notion of where the data lives.
/// </summary>
internal static class DataFolderChoice
{
    private const string StampText = "data folder chosen in Settings";

    /// <summary>The chosen folder, or null when nothing is chosen.</summary>
    public static string? ChosenPath => Clean(
        Environment.GetEnvironmentVariable("SELLAREN_DATA_DIR", EnvironmentVariableTarget.User));

    /// <summary>
    /// True when this process is in a portable folder. A choice may still be saved
    /// for the account, and the one thing worth saying about that is that portable
    /// wins.
    /// </summary>
    public static bool ProcessIsPortable => PortableMode.IsPortable;

    /// <summary>
    /// Points the data folder at <paramref name="path"/>, carrying the current
    /// contents to it when asked.
    /// </summary>
    public static bool Choose(string path, string? copyFrom)
    {
        try
        {
            // The folder is prepared before the variable is set, so a failure here leaves the
            // previous choice in effect.
            PrepareFolder(path, copyFrom, markChosen: true);
            Environment.SetEnvironmentVariable(
                "SELLAREN_DATA_DIR", path, EnvironmentVariableTarget.User);
            Environment.SetEnvironmentVariable("SELLAREN_LAYOUTS_DIR", null,
                EnvironmentVariableTarget.User);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or SecurityException
            or ArgumentException)
        {
            return false;
        }
    }

    /// <summary>
    /// Takes the data back to the default folder, carrying the current contents to
    /// it when asked.
    /// </summary>
    public static bool PutBack(string? copyFrom)
    {
        try
        {
            PrepareFolder(SellarenStorage.DefaultDataDirectory, copyFrom, markChosen: false);
            Environment.SetEnvironmentVariable("SELLAREN_DATA_DIR", null,
                EnvironmentVariableTarget.User);
            Environment.SetEnvironmentVariable("SELLAREN_LAYOUTS_DIR", null,
                EnvironmentVariableTarget.User);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or SecurityException
            or ArgumentException)
        {
            return false;
        }
    }

    internal static void PrepareFolder(string folder, string? copyFrom, bool markChosen)
    {
        Directory.CreateDirectory(folder);
        if (markChosen)
        {
            File.WriteAllText(System.IO.Path.Combine(folder, ".data-folder-chosen"), StampText);
        }

        // The folder is marked as factory-reset up front.
        string resetStamp = System.IO.Path.Combine(
            folder, ".factory-reset-done");
        // Written only when absent, so an existing stamp is never overwritten.
        if (!File.Exists(resetStamp))
        {
            File.WriteAllText(resetStamp, StampText);
        }

        // Compared as full paths, so relative and absolute spellings of one folder count as the
        // same. Copying a folder onto itself cancels instead.
        if (copyFrom is not null && !PortableMode.SamePath(
            System.IO.Path.GetFullPath(copyFrom), System.IO.Path.GetFullPath(folder)))
        {
            // Deferred to the next launch, when nothing else is running against the
            // data folder yet.
            DataFolderCopy.Request(folder, copyFrom);
        }
        else
        {
            // Choosing without a copy drops any request left over from an earlier choice.
            DataFolderCopy.Cancel(folder);
        }
    }

    /// <summary>
    /// Finishes any data folder move that did not get to finish itself. Meant for
    /// the very start of the launcher, before anything has read the data folder.
    /// A folder chosen for the account that has lost its stamp is stamped again.
    /// </summary>
    public static int CompleteAtStartup()
    {
        try
        {
            // A portable folder is the whole answer to "where does this live", so
            // it is never stamped and never the target of a move.
            if (PortableMode.IsPortable)
            {
                return 0;
            }

            // Only an account-chosen folder is re-stamped. The default folder never gets the
            // chosen stamp.
            if (PortableMode.IsAccountChosenFolder)
            {
                string? dir = PortableMode.DataDir;
                if (dir is not null
                    && Directory.Exists(dir)
                    && !File.Exists(System.IO.Path.Combine(dir, ".data-folder-chosen")))
                {
                    File.WriteAllText(System.IO.Path.Combine(dir, ".data-folder-chosen"), StampText);
                }
            }

            // The copy runs into whichever folder is now the data directory.
            return DataFolderCopy.CompleteIfPending(SellarenStorage.DataDirectory);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return 0;
        }
    }

    private static string? Clean(string? value)
        => string.IsNullOrWhiteSpace(value) ? null : System.IO.Path.GetFullPath(value.Trim());
}
