using Sellaren.Core.Boards.Pluto6.State;

namespace Sellaren.Cabinet.Boards.Pluto6.Engine;

// Everything PFME writes about itself goes in one resolved directory. Until v1.2.0 these went
// through AppContext.BaseDirectory, which under --install-style builds is Program Files — and a
// per-user settings.json sitting there is the wrong shape, because it is both unwritable (the code
// swallowed that, so the last directory chosen vanished silently) and shared between users. The
// migration is deliberately narrow: the old file is copied when the new one does not exist, and
// the old copy is left in place as a backup rather than moved, since it is the only recovery path
// left for a user who skipped the note in the release description.
internal static class PfmeStorage
{
    // Names already considered for migration in this process.
    private static readonly HashSet<string> MigrationConsidered = new(StringComparer.OrdinalIgnoreCase);

    // Resolved once per access through the one shared resolver rather than cached here; two
    // resolvers that can answer differently is precisely the failure the consolidation removed,
    // so this class must never grow its own cache or its own environment reads.
    public static string DataDirectory => Pluto6DataDirectory.Resolve();

    /// <summary>
    /// Unlike the directories below, this does not create DataDirectory.
    /// </summary>
    public static string SettingsPath => Path.Combine(DataDirectory, "settings.json");

    public static string UpdatesDirectory
    {
        get
        {
            var directory = Path.Combine(DataDirectory, "updates");
            // CreateDirectory does nothing when the folder exists, so it is safe on every access.
            // It does mean every read of this property touches the filesystem.
            Directory.CreateDirectory(directory);
            return directory;
        }
    }

    public static string FontsDirectory
    {
        get
        {
            var directory = Path.Combine(DataDirectory, "fonts");
            Directory.CreateDirectory(directory);
            return directory;
        }
    }

    // Log files. Created on first touch.
    public static string LogsDirectory
    {
        get
        {
            var directory = Path.Combine(DataDirectory, "logs");
            Directory.CreateDirectory(directory);
            return directory;
        }
    }

    // Disposable playlist-thumbnail cache (§6.1). "Disposable" is a property with consequences:
    // nothing reads this directory except to check whether an entry is current, a miss regenerates
    // rather than erroring, and deleting it must never lose data. Everything that is not a
    // regenerable derivative belongs in DataDirectory proper, not here.
    //
    // Created on first touch, like LogsDirectory, so a cache never populated writes nothing.
    public static string ThumbnailCacheDirectory
    {
        get
        {
            var directory = Path.Combine(DataDirectory, "thumbcache");
            Directory.CreateDirectory(directory);
            return directory;
        }
    }

    // Resolves a file that belongs in the data directory, copying it from the install directory the
    // first time it is asked for and finding it does not exist there.
    //
    // migrated is true exactly when a file was copied forward. It is false when nothing was there
    // to copy, when the destination already existed, when the name was already considered in this
    // process, and when a copy was attempted and the filesystem refused it.
    //
    // The copy only happens while the destination is missing. The moment the new copy exists it
    // is what gets written, and an install-directory file left behind after a write elsewhere must
    // never shadow it.
    public static string DataFilePath(string fileName, out bool migrated)
    {
        migrated = false;
        // DataDirectory is resolved fresh on each call, not cached.
        var destination = Path.Combine(DataDirectory, fileName);

        // The legacy probe below is the same filesystem access on every call, so it runs once per
        // file per process.
        lock (MigrationConsidered)
        {
            // The set ignores case, so names differing only by case share one entry. Once a name
            // is added, it is never retried in this process, even after a failed copy.
            if (!MigrationConsidered.Add(fileName))
            {
                return destination;
            }
        }

        // Already migrated, or fresh install: nothing to consider.
        if (File.Exists(destination))
        {
            return destination;
        }

        // The legacy location is the install directory, looked at only when the data-directory
        // copy is missing.
        var legacy = Path.Combine(AppContext.BaseDirectory, fileName);
        if (!File.Exists(legacy))
        {
            return destination;
        }

        try
        {
            // Copy does not overwrite. If the destination appears between the check above and this
            // call, it throws IOException, which is caught, and migrated stays false.
            File.Copy(legacy, destination);
            migrated = true;
        }
        catch (IOException)
        {
            // A transient lock or a blocked destination. The copy runs again on the next launch.
        }
        catch (UnauthorizedAccessException)
        {
        }

        return destination;
    }

    // Overload for the many call sites that do not care about migration.
    public static string DataFilePath(string fileName) => DataFilePath(fileName, out _);
}
