using System;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Sellaren.Layout;
using Sellaren.Layout.Import;

namespace Sellaren.WinUI;

/// <summary>
/// Where the shell keeps the layouts it reads and writes, and the user data that lives beside them.
/// </summary>
/// <remarks>
/// The writers (<see cref="WriteConfiguredPath"/>, <see cref="ClearConfiguredPath"/> and
/// <see cref="ResetToDefault"/>) are refused under portable mode, which never touches the registry.
/// </remarks>
internal static class LayoutsLocation
{
    /// <summary>
    /// Read and written under HKEY_CURRENT_USER, so the setting is per user.
    /// </summary>
    private const string RegistrySubKey = @"Software\SELLAREN";
    private const string RegistryValueName = "LayoutsPath";

    /// <summary>
    /// The layouts folder this shell should use: the portable folder, then the override environment
    /// variable, then the configured registry value, then the built-in
    /// <see cref="WalkUpToCheckoutLayouts"/> default. <see langword="null"/> when none of them exists.
    /// </summary>
    public static string? Resolve()
    {
        // If the portable folder is missing, the lookup falls through to the override and the
        // walk-up. The registry step still yields nothing, because ReadConfiguredPath returns null
        // under portable mode.
        if (PortableMode.IsPortable)
        {
            string? portable = PortableMode.LayoutsDir;
            if (portable is not null && Directory.Exists(portable))
            {
                return portable;
            }
        }

        // A blank or whitespace-only override counts as unset. An override naming a missing folder
        // falls through rather than winning.
        string? overridePath = Environment.GetEnvironmentVariable("SELLAREN_LAYOUTS_OVERRIDE")?.Trim();
        if (!string.IsNullOrEmpty(overridePath) && Directory.Exists(overridePath))
        {
            return overridePath;
        }

        string? configured = ReadConfiguredPath();
        // A configured folder that has since been deleted is skipped, so the default is used
        // instead of failing.
        if (configured is not null && Directory.Exists(configured))
        {
            return configured;
        }

        return WalkUpToCheckoutLayouts();
    }

    /// <summary>
    /// The folder used for conversions. Portable mode resolves only the portable folder, so the listing
    /// matches where conversions are written.
    /// </summary>
    public static string? ConversionFolder()
    {
        return ConversionFolderFor(PortableMode.IsPortable, PortableMode.LayoutsDir, Resolve);
    }

    /// <summary>
    /// Pure so it is testable without touching the disk. Injected <paramref name="resolve"/> because
    /// <see cref="Resolve"/> also reads the registry and the environment, neither of which a
    /// unit test wants as an input.
    /// </summary>
    internal static string? ConversionFolderFor(bool portable, string? portableLayoutsDir, Func<string?> resolve)
    {
        if (!portable)
        {
            // Outside portable mode this gives exactly what Resolve gives. In portable mode there
            // is no fallback to the override or the walk-up.
            return resolve();
        }

        if (portableLayoutsDir is null || !Directory.Exists(portableLayoutsDir))
        {
            return null;
        }

        return portableLayoutsDir;
    }

    /// <summary>
    /// Where the shell loads layouts from — the resolved folder itself, or its <c>build/</c> subfolder
    /// when the folder holds no openable files and <c>build/</c> does.
    /// </summary>
    public static string? BundleFolder()
    {
        string? folder = Resolve();
        if (folder is null)
        {
            return null;
        }

        try
        {
            // build/ is only considered when the folder itself has no openable files. A folder
            // with even one openable file is used as it is.
            if (!ImportPlatforms.EnumerateOpenableFiles(folder).Any())
            {
                string build = Path.Combine(folder, "build");
                if (Directory.Exists(build) && ImportPlatforms.EnumerateOpenableFiles(build).Any())
                {
                    return build;
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
        }

        // This is also reached when enumeration threw an IO or access error, in which case the
        // resolved folder itself is used.
        return folder;
    }

    /// <summary>
    /// Where SELLAREN keeps its user data — the portable data folder, else the configured layouts folder's
    /// parent, so the user data lives beside the layouts it belongs to.
    ///
    /// Falls back to <c>Documents\SELLAREN</c> when nothing is configured.
    /// </summary>
    public static string UserDataRoot()
    {
        // A portable install keeps everything inside its own folder — no Documents\SELLAREN, no registry.
        string? portable = PortableMode.DataDir;
        if (portable is not null)
        {
            return portable;
        }

        string? configured = ReadConfiguredPath();
        if (!string.IsNullOrWhiteSpace(configured))
        {
            // TrimEndingDirectorySeparator first: GetDirectoryName("C:\SELLAREN\Layouts\") would return the
            // Layouts folder itself, because the trailing separator makes the last segment an empty name.
            string? parent = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(configured));
            // Null for a root. For "C:\", trimming keeps the root separator and GetDirectoryName
            // returns null, so the Documents fallback is used.
            if (!string.IsNullOrWhiteSpace(parent))
            {
                return parent!;
            }
        }

        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            "SELLAREN");
    }

    /// <summary>
    /// Where play statistics are written — <c>&lt;user-root&gt;\Logs</c>.
    /// </summary>
    public static string PlayStatsFolder() => Path.Combine(UserDataRoot(), "Logs");

    /// <summary>
    /// The configured layouts folder from the registry, honoured only when it is non-blank — a value set
    /// to an empty string must not point the shell at the process working directory. Always
    /// <see langword="null"/> under portable mode.
    /// </summary>
    public static string? ReadConfiguredPath()
    {
        if (PortableMode.IsPortable)
        {
            return null;
        }

        try
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(RegistrySubKey);
            // A value that is not a string, such as a DWORD, fails the pattern and counts as not
            // configured.
            if (key?.GetValue(RegistryValueName) is string s)
            {
                string trimmed = s.Trim();
                return trimmed.Length > 0 ? trimmed : null;
            }
        }
        catch
        {
            // A registry hiccup degrades to "no override configured", never a startup failure.
        }

        return null;
    }

    /// <summary>
    /// Persist <paramref name="path"/> immediately. Refused (<see langword="false"/>) under portable mode.
    /// </summary>
    public static bool WriteConfiguredPath(string path)
    {
        if (PortableMode.IsPortable)
        {
            return false;
        }

        try
        {
            using RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistrySubKey);
            // Stored as a string so ReadConfiguredPath's string check accepts it. The path is
            // stored as given, and Resolve ignores it while the folder does not exist.
            key.SetValue(RegistryValueName, path, RegistryValueKind.String);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The layouts folder of an installed copy — <c>Documents\SELLAREN\Layouts</c>.
    /// </summary>
    public static string InstalledDefaultFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        "SELLAREN",
        "Layouts");

    /// <summary>
    /// Whether this copy of the shell carries the install marker. Probed per call.
    /// </summary>
    public static bool IsInstalledCopy => IsInstalledCopyAt(AppContext.BaseDirectory);

    /// <summary>
    /// The marker's location, injectable so "is this an install" can be answered for any folder.
    /// </summary>
    internal static bool IsInstalledCopyAt(string appDir) =>
        File.Exists(Path.Combine(appDir, "install.marker"));

    /// <summary>
    /// The folder the Reset button should set, or <see langword="null"/> when this is not an installed copy.
    /// Pure, so the rule is testable without a marker folder on disk.
    /// </summary>
    internal static string? ResetTarget(bool installedCopy) => installedCopy ? InstalledDefaultFolder : null;

    /// <summary>
    /// Returns the configured layouts folder to its default: on an installed copy it is set to
    /// <see cref="InstalledDefaultFolder"/> (created if needed), otherwise the configured value is cleared.
    /// Refused under portable mode.
    /// </summary>
    public static bool ResetToDefault()
    {
        if (PortableMode.IsPortable)
        {
            return false;
        }

        // IsInstalledCopy probes the disk for the marker on every read.
        string? target = ResetTarget(IsInstalledCopy);
        if (target is null)
        {
            return ClearConfiguredPath();
        }

        try
        {
            // Created first because Resolve skips a configured folder that does not exist. Without
            // the folder, the value written below would be ignored.
            Directory.CreateDirectory(target);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // No point recording a path that cannot be created.
            return false;
        }

        return WriteConfiguredPath(target);
    }

    /// <summary>
    /// Whether the configured layouts folder already is what <see cref="ResetToDefault"/> would set.
    /// </summary>
    public static bool IsAtDefault => IsAtDefaultFor(ReadConfiguredPath(), ResetTarget(IsInstalledCopy));

    /// <summary>
    /// Pure so the answers are testable: no configured path is the default only when there is no reset
    /// target, and a configured path is the default only when it names the same folder as the target.
    /// Compared by full path, so a different spelling of the same folder still counts.
    /// </summary>
    internal static bool IsAtDefaultFor(string? configured, string? target) =>
        configured is null
            ? target is null
            : target is not null && PortableMode.SamePath(Path.GetFullPath(configured), Path.GetFullPath(target));

    /// <summary>
    /// Removes the registry value outright, falling back to the <see cref="WalkUpToCheckoutLayouts"/>
    /// default. Refused under portable mode, like the other writers.
    /// </summary>
    public static bool ClearConfiguredPath()
    {
        if (PortableMode.IsPortable)
        {
            return false;
        }

        try
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(RegistrySubKey, writable: true);
            // A missing key or missing value is not an error: there is nothing to clear, and the
            // call still reports success.
            key?.DeleteValue(RegistryValueName, throwOnMissingValue: false);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static string? WalkUpToCheckoutLayouts()
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
        {
            string candidate = Path.Combine(dir.FullName, "Layouts");
            if (Directory.Exists(candidate))
            {
                return candidate;
            }
        }

        return null;
    }
}
