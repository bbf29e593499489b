using System.Runtime.Versioning;
using Microsoft.Win32;

namespace Sellaren.WinUI.Migration;

/// <summary>
/// Windows: the migration screen's grant in the per-user key
/// <c>HKCU\Software\SELLAREN</c>. In portable mode nothing is read or written
/// here. Reads return null and writes and clears report failure.
///
/// <para>
/// A failed read or write leaves nothing different, because a grant is a convenience.
/// </para>
/// </summary>
[SupportedOSPlatform("windows")]
internal sealed class RegistryLegacyFolderStore : ILegacyFolderStore {
    private const string RegistrySubKey = @"Software\SELLAREN";

    public string? Read(string valueName) {
        // In portable mode this looks exactly like "never chosen", so callers need no separate
        // branch.
        if (PortableMode.IsPortable) return null;
        try {
            using var key = Registry.CurrentUser.OpenSubKey(RegistrySubKey);
            // A value of any other registry type is treated as absent. A whitespace-only string is
            // too.
            if (key?.GetValue(valueName) is string path) {
                string trimmed = path.Trim();
                return trimmed.Length > 0 ? trimmed : null;
            }
        } catch {
            // an unreadable store serves nothing; the caller searches without it
        }
        return null;
    }

    public bool Write(string valueName, string path) {
        if (PortableMode.IsPortable) return false;
        try {
            using RegistryKey key = Registry.CurrentUser.CreateSubKey(RegistrySubKey);
            key.SetValue(valueName, path, RegistryValueKind.String);
            return true;
        } catch {
            // reported, never thrown
            return false;
        }
    }

    public bool Clear(string valueName) {
        if (PortableMode.IsPortable) return false;
        try {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(
                RegistrySubKey, writable: true);
            // A missing key or value still reports success, because there was nothing left to
            // forget.
            key?.DeleteValue(valueName, throwOnMissingValue: false);
            return true;
        } catch {
            return false;
        }
    }
}
