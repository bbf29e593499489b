using System;
using System.IO;
using Sellaren.Layout.Import;

namespace Sellaren.WinUI;

/// <summary>
/// Renames files written in the old extension shape to the current one: battery files
/// <c>.sellaren</c> → <c>.nvram</c> (in the data directory and its snapshot folders), and layouts
/// <c>.sellaren.zip</c> → <c>.sellaren</c> and <c>.sellaren.zip.autosave</c> → <c>.sellaren.autosave</c> in the
/// layouts folder. Idempotent: once renamed, a file no longer matches the old shape. A collision (the
/// new-shape path already exists) is left alone rather than overwritten.
/// </summary>
internal static class LegacyExtensionMigration
{
    /// <summary>Runs at startup; skipped in an arcade child process.</summary>
    /// <remarks>
    /// A failure never blocks startup; a file that could not be renamed is tried again on a later launch.
    /// </remarks>
    public static void Run(bool isArcadeChild)
    {
        // Only the top-level process migrates, so files are not renamed while an arcade child is
        // running.
        if (isArcadeChild)
        {
            return;
        }

        // The data and layouts passes have separate try blocks, so a failure in the first still
        // lets the second run.
        try
        {
            string dataDir = SellarenStorage.DataDirectory;

            // Battery files, and the batteries in each snapshot folder: `.sellaren` → `.nvram`.
            RenameByExtension(dataDir, "battery*.sellaren", ".sellaren", ".nvram");
            // Only one level of snapshot folders is visited.
            string snapshotsRoot = Path.Combine(dataDir, "snapshots");
            if (Directory.Exists(snapshotsRoot))
            {
                foreach (string snapDir in Directory.EnumerateDirectories(snapshotsRoot))
                {
                    // Inside a snapshot folder every .sellaren file is renamed, while in the data
                    // folder itself only battery files are.
                    RenameByExtension(snapDir, "*.sellaren", ".sellaren", ".nvram");
                }
            }
        }
        catch (IOException)
        {
            // Migration failure leaves a file in the old shape, never a crash.
        }
        catch (UnauthorizedAccessException)
        {
        }

        try
        {
            // Layout-folder files: `.sellaren.zip` → `.sellaren`, and their autosaves
            // `.sellaren.zip.autosave` → `.sellaren.autosave`.
            string? layoutsFolder = LayoutsLocation.Resolve();
            if (layoutsFolder is not null && Directory.Exists(layoutsFolder))
            {
                // The pattern *.sellaren.zip does not match .sellaren.zip.autosave names, because their
                // extension is .autosave. The second call handles those.
                RenameByExtension(layoutsFolder, "*.sellaren.zip", ".sellaren.zip", ".sellaren");
                RenameByExtension(layoutsFolder, "*.sellaren.zip.autosave", ".sellaren.zip.autosave", ".sellaren.autosave");
            }
        }
        catch (IOException)
        {
            // Never blocks startup; a locked file will rename on a later launch.
        }
        catch (UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Renames every file in <paramref name="dir"/> matching <paramref name="pattern"/> that ends in
    /// <paramref name="oldSuffix"/>, replacing that suffix with <paramref name="newSuffix"/>.
    /// </summary>
    /// <remarks>
    /// A file whose new-shape path already exists is left alone. <see cref="File.Move"/> overwrites
    /// nothing — every target was just checked absent.
    /// </remarks>
    private static void RenameByExtension(
        string dir,
        string pattern,
        string oldSuffix,
        string newSuffix)
    {
        foreach (string path in Directory.EnumerateFiles(dir, pattern))
        {
            // The pattern can match more than the suffix, since Windows also matches a
            // three-letter pattern extension against longer ones. The suffix is therefore checked
            // again here.
            if (path.EndsWith(oldSuffix, StringComparison.OrdinalIgnoreCase))
            {
                // Keeps the file's stem as spelled and swaps the suffix. Given oldSuffix
                // ".sellaren.zip.autosave", "a.sellaren.zip.autosave" becomes "a.sellaren.autosave".
                string newPath = path[..^oldSuffix.Length] + newSuffix;
                if (!File.Exists(newPath))
                {
                    try
                    {
                        // Move does not overwrite. If the target appears after the check above, it
                        // throws IOException, which is caught below.
                        File.Move(path, newPath);
                    }
                    catch (IOException)
                    {
                        // Single-file rename failure (locked, access-denied, ...) skips this
                        // file only; the rest of the migration still runs.
                    }
                    catch (UnauthorizedAccessException)
                    {
                    }
                }
            }
        }
    }
}
