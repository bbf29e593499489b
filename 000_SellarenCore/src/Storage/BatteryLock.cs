using System.Collections.Concurrent;

namespace Sellaren.Core.Storage;

/// <summary>
/// Which battery files a cabinet is running, across processes: the cabinet
/// claims its battery by holding a lock file open beside it, so a punters
/// floor (or a second process) never writes a battery a cabinet is using.
/// </summary>
public static class BatteryLock
{
    private static readonly ConcurrentDictionary<string, FileStream> Held = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Claims a battery for this process; false when another process holds it.</summary>
    public static bool TryAcquire(string batteryPath)
    {
        var key = Key(batteryPath);
        if (Held.ContainsKey(key))
        {
            return true;
        }
        try
        {
            var stream = new FileStream(key + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None, 1, FileOptions.DeleteOnClose);
            if (!Held.TryAdd(key, stream))
            {
                stream.Dispose();
            }
            return true;
        }
        catch (IOException)
        {
            return false;
        }
    }

    /// <summary>Lets a claimed battery go.</summary>
    public static void Release(string batteryPath)
    {
        if (Held.TryRemove(Key(batteryPath), out var stream))
        {
            stream.Dispose();
        }
    }

    /// <summary>Whether a cabinet, in this process or another, holds the battery.</summary>
    public static bool IsOwned(string batteryPath)
    {
        var key = Key(batteryPath);
        if (Held.ContainsKey(key))
        {
            return true;
        }
        var lockPath = key + ".lock";
        if (!File.Exists(lockPath))
        {
            return false;
        }
        try
        {
            using var probe = new FileStream(lockPath, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            return false;
        }
        catch (FileNotFoundException)
        {
            return false;
        }
        catch (IOException)
        {
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            return true;
        }
    }

    private static string Key(string batteryPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(batteryPath);
        return Path.GetFullPath(batteryPath);
    }
}
