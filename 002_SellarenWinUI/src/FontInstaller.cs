using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Sellaren.Layout.Fonts;

namespace Sellaren.WinUI;

/// <summary>
/// Installs font files into the per-user font directory so the MFME machine
/// window can draw the face a cabinet asks for. No elevation: per-user
/// installation is the supported path on Windows 10 and 11, and the emulator
/// runs as the same user.
/// </summary>
/// <remarks>
/// The file goes in <see cref="FontFolder.PerUser"/>, and AddFontResource loads
/// it so the face appears without a sign-out. The registry value, under HKCU,
/// is the durable record.
/// </remarks>
internal static class FontInstaller
{
    private const string RegisterPath = @"Software\Microsoft\Windows NT\CurrentVersion\Fonts";

    /// <summary>HWND_BROADCAST: tell every window a face arrived.</summary>
    private static readonly IntPtr AllWindows = new(0xFFFF);

    private const uint FontChangedMessage = 0x001D; // WM_FONTCHANGE
    private const uint AbortIfHung = 0x2;           // SMTO_ABORTIFHUNG

    [DllImport("gdi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int AddFontResourceW(string path);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SendMessageTimeoutW(
        IntPtr window, uint message, IntPtr wParam, IntPtr lParam, uint flags, uint timeout, out IntPtr result);

    /// <summary>
    /// Whether an installed face provides <paramref name="family"/>.
    /// Case-insensitive.
    /// </summary>
    public static bool IsInstalled(string family)
    {
        // The family is trimmed before the comparison. A null or blank family returns false
        // without reading the installed list.
        return !string.IsNullOrWhiteSpace(family) &&
               InstalledFontFamilies.Names.Contains(
                   family.Trim(), StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Installs every file and returns how many were installed, plus the first
    /// failure reason, if any, for a caller to put in front of a person.
    /// Per-user: no elevation.
    /// </summary>
    public static (int Installed, string? Error) Install(IReadOnlyList<string> files)
    {
        ArgumentNullException.ThrowIfNull(files);

        // Nothing named is the same as nothing installed, never an error.
        if (files.Count == 0)
        {
            return (0, null);
        }

        var installed = 0;
        string? error = null;
        try
        {
            // A failure here or while opening the key ends the run at once with that message.
            Directory.CreateDirectory(FontFolder.PerUser);

            // One registry handle for the whole run, not one per face.
            using var register = Registry.CurrentUser.CreateSubKey(RegisterPath)!;
            foreach (var file in files)
            {
                var failure = InstallOne(file, register);
                if (failure is null)
                {
                    installed++;
                }
                else
                {
                    // Only the first failure is reported. Later files are still attempted.
                    error ??= failure;
                }
            }
        }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            // An exception ends the loop. Files installed before it still count and still trigger
            // the broadcast below.
            error ??= ex.Message;
        }

        // Windows' notification to every window that its font set changed.
        if (installed > 0)
        {
            // The timeout is 1000 ms per window with SMTO_ABORTIFHUNG, so a hung window cannot
            // stall the install. The result is ignored.
            SendMessageTimeoutW(AllWindows, FontChangedMessage, IntPtr.Zero, IntPtr.Zero,
                AbortIfHung, 1000, out _);
            // Drops the cached family list so IsInstalled sees the new faces.
            InstalledFontFamilies.Invalidate();
        }

        return (installed, error);
    }

    /// <summary>Null when the file landed and Windows loaded it; the reason otherwise.</summary>
    private static string? InstallOne(string file, RegistryKey? register)
    {
        // Identify the face from the file itself.
        var names = FontFileNames.ReadFile(file);
        if (names is null)
        {
            return $"{Path.GetFileName(file)} is not a font file.";
        }

        var destination = Path.Combine(FontFolder.PerUser, Path.GetFileName(file));
        try
        {
            // A destination of the same byte length is taken as the same font and is not copied
            // again.
            if (!File.Exists(destination) ||
                new FileInfo(destination).Length != new FileInfo(file).Length)
            {
                File.Copy(file, destination, overwrite: true);
            }
        }
        catch (IOException)
        {
            // A font already loaded locks its destination; an existing copy is kept.
            if (!File.Exists(destination))
            {
                // With no existing copy the error is rethrown. Install's filter catches it and
                // ends the whole run.
                throw;
            }
        }

        // AddFontResourceW returns the number of fonts it added, and 0 means nothing was loaded.
        if (AddFontResourceW(destination) == 0)
        {
            return $"Windows would not load {names.FullName}.";
        }

        // The value name is the full name plus a type note, for example "Name (TrueType)". The
        // data is the absolute destination path.
        register?.SetValue($"{names.FullName}{TypeNote(destination)}", destination);
        return null;
    }

    private static string TypeNote(string path)
    {
        // Every extension other than .otf is labelled TrueType.
        return Path.GetExtension(path).Equals(".otf", StringComparison.OrdinalIgnoreCase)
            ? " (OpenType)"
            : " (TrueType)";
    }
}
