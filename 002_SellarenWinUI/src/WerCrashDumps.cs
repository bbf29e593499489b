using Microsoft.Win32;

namespace Sellaren.WinUI;

/// <summary>
/// Asks Windows Error Reporting to keep a small dump of any crash of this executable in the data
/// folder's <c>CrashDumps</c> folder, so a native fail-fast that leaves nothing in crash.log still
/// leaves something to read.
/// </summary>
internal static class WerCrashDumps
{
    private const string LocalDumpsKey = @"Software\Microsoft\Windows\Windows Error Reporting\LocalDumps\";

    /// <summary>Mini dumps: the stacks and the module list.</summary>
    private const int MiniDump = 1;

    /// <summary>Older dumps beyond this many are deleted by WER.</summary>
    private const int KeptDumps = 5;

    /// <summary>The dump folder for this data folder.</summary>
    public static string Folder => Path.Combine(SellarenStorage.DataDirectory, "CrashDumps");

    /// <summary>
    /// Writes the per-account LocalDumps settings for this executable. Best-effort: a registry that
    /// refuses the write leaves crashes undumped and nothing else changed.
    /// </summary>
    public static void Register()
    {
        if (!OperatingSystem.IsWindows()) return;
        try
        {
            string exe = Path.GetFileName(Environment.ProcessPath ?? "SELLAREN.exe");
            string folder = Folder;
            Directory.CreateDirectory(folder);
            using RegistryKey key = Registry.CurrentUser.CreateSubKey(LocalDumpsKey + exe);
            key.SetValue("DumpFolder", folder, RegistryValueKind.ExpandString);
            key.SetValue("DumpType", MiniDump, RegistryValueKind.DWord);
            key.SetValue("DumpCount", KeptDumps, RegistryValueKind.DWord);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
        }
    }
}
