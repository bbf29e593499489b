using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Sellaren.Layout.Fonts;

namespace Sellaren.WinUI;

/// <summary>
/// Finds the font files that can supply a family, so an installation of a
/// cabinet makes its MFME face draw.
/// </summary>
/// <remarks>
/// Sources are the Fonts folders of MFME installations on this machine, then
/// the per-user font register, then the machine-wide one.
/// </remarks>
internal static class FontSources
{
    private const string RegisterPath = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Fonts";

    /// <summary>
    /// Every source file for a family, in preference order: emulator font
    /// folders, then the user's font register, then the machine's.
    /// </summary>
    public static IReadOnlyList<string> FilesFor(string family)
    {
        // A null or blank family throws before any source is read.
        ArgumentException.ThrowIfNullOrWhiteSpace(family);
        var files = new System.Collections.Generic.List<string>();
        foreach (var folder in EmulatorFontFolders())
        {
            // The family is not passed here, so every file FilesIn returns for the folder is
            // included.
            files.AddRange(LayoutFontFiles.FilesIn(folder));
        }

        // Duplicates are not removed, so one file can appear from several sources.
        files.AddRange(Registered(Registry.CurrentUser, family, FontFolder.PerUser));
        files.AddRange(Registered(Registry.LocalMachine, family, Environment.GetFolderPath(Environment.SpecialFolder.Fonts)));
        return files;
    }

    /// <summary>
    /// The Fonts folder of every MFME installation under the program files
    /// folders. A missing tree is the normal answer, not an error.
    /// </summary>
    private static IEnumerable<string> EmulatorFontFolders()
    {
        foreach (var programFiles in new[]
        {
            Environment.SpecialFolder.ProgramFilesX86,
            Environment.SpecialFolder.ProgramFiles,
        })
        {
            // If both special folders resolve to the same path, that installation is visited
            // twice.
            var install = Path.Combine(Environment.GetFolderPath(programFiles), "MFME");
            if (!Directory.Exists(install))
            {
                continue;
            }

            // The install's own Fonts folder first, then each sub-folder's Fonts folder.
            yield return Path.Combine(install, "Fonts");
            string[] builds;
            try
            {
                // If the sub-folders cannot be listed, only the top Fonts folder is yielded for
                // this installation.
                builds = Directory.GetDirectories(install);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                continue;
            }

            // Sub-folders come in descending ordinal-ignore-case name order. For example, "v2"
            // comes before "v10", and "v2" before "v1".
            foreach (var buildFolder in builds.OrderByDescending(path => path, StringComparer.OrdinalIgnoreCase))
            {
                // Skips the top Fonts folder, which was already yielded, so Fonts\Fonts is never
                // produced.
                if (!string.Equals(Path.GetFileName(buildFolder), "Fonts", StringComparison.OrdinalIgnoreCase))
                {
                    yield return Path.Combine(buildFolder, "Fonts");
                }
            }
        }
    }

    /// <summary>Absolute paths a hive's font register lists for faces of this family.</summary>
    private static IEnumerable<string> Registered(RegistryKey hive, string family, string folder)
    {
        var files = new System.Collections.Generic.List<string>();
        try
        {
            using var register = hive.OpenSubKey(RegisterPath);
            if (register is null)
            {
                return files;
            }

            foreach (var valueName in register.GetValueNames())
            {
                // One value can register several faces joined by " & ";
                // each half is a separate answer.
                if (!valueName.Split(" & ").Any(face => IsFace(face, family)))
                {
                    continue;
                }

                if (register.GetValue(valueName) is string target && target.Length > 0)
                {
                    // A relative value is resolved against the folder passed for this hive. For
                    // example, "a.ttf" under HKCU resolves into the per-user font folder.
                    files.Add(Path.IsPathRooted(target) ? target : Path.Combine(folder, target));
                }
            }
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or IOException or UnauthorizedAccessException)
        {
            // An unreadable hive is no source.
        }

        return files;
    }

    /// <summary>Whether a registered face name names the family itself, not a sibling.</summary>
    private static bool IsFace(string face, string family)
    {
        if (!face.StartsWith(family, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Example for the family "Arial": "Arial", "Arial Bold" and "Arial (TrueType)" match,
        // while "Arialic" does not.
        if (face.Length == family.Length)
        {
            return true;
        }

        // The family name must be followed by a space or a parenthesis, so a
        // longer name sharing the prefix does not match.
        var after = face[family.Length];
        return after is ' ' or '(';
    }
}
