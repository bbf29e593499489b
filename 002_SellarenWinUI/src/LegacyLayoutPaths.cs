using System;
using System.IO;
using Sellaren.Layout.Import;

namespace Sellaren.WinUI;

/// <summary>
/// Decides where a legacy layout opened as the primary file is saved: a copy in the layouts folder
/// (or a fallback folder in the data directory) rather than the legacy file's own directory.
/// </summary>
/// <remarks>
/// The copy is named by the file name only, so two legacy files with the same name in different folders
/// map to the same target; <see cref="RouteFor"/> reports that as a taken target.
/// </remarks>
internal static class LegacyLayoutPaths
{
    public const string FallbackFolderName = "Layouts";

    public static string FallbackFolder(string dataDirectory) =>
        Path.Combine(dataDirectory, FallbackFolderName);

    /// <summary>Null when no layouts folder is chosen.</summary>
    public static string? SaveTarget(string? openedPath, string? layoutsFolder)
    {
        if (layoutsFolder is null)
        {
            return null;
        }
        // Only the file name of SavePathFor's result is kept. Its folder is replaced by the
        // layouts folder.
        return Path.Combine(layoutsFolder, Path.GetFileName(ImportPlatforms.SavePathFor(openedPath)));
    }

    /// <summary>
    /// Where a legacy primary is saved, falling back to <see cref="FallbackFolder"/> when no layouts folder is
    /// chosen.
    /// </summary>
    public static (string Target, bool ViaFallback) SaveTargetOrFallback(string? openedPath, string? layoutsFolder, string dataDirectory)
    {
        // A non-null layouts folder is used even if it does not exist; no existence check is made
        // here.
        string? chosen = SaveTarget(openedPath, layoutsFolder);
        if (chosen is not null)
        {
            return (chosen, ViaFallback: false);
        }
        // Written through SaveTarget rather than recomputed, so the two places that decide the name
        // cannot disagree.
        return (SaveTarget(openedPath, FallbackFolder(dataDirectory))!, ViaFallback: true);
    }

    /// <summary>
    /// Where unsaved work on this primary is autosaved. Legacy primaries autosave into the layouts folder
    /// (or the fallback folder); everything else autosaves beside the file itself.
    /// </summary>
    public static string? SidecarPath(string? mainPath, string? layoutsFolder, string dataDirectory)
    {
        if (mainPath is null)
        {
            return null;
        }
        if (!ImportPlatforms.IsLegacy(mainPath))
        {
            // A non-legacy primary autosaves beside itself: "C:\x\a.sellaren" gives
            // "C:\x\a.sellaren.autosave".
            return mainPath + ".autosave";
        }
        // The folder is chosen as in SaveTargetOrFallback, but the name comes from the legacy
        // file's own name, not from SavePathFor.
        string folder = layoutsFolder ?? FallbackFolder(dataDirectory);
        return Path.Combine(folder, Path.GetFileName(mainPath) + ".autosave");
    }

    /// <summary>
    /// How a bundle write for the current primary is routed: session-only when there is no existing
    /// primary or it is neither legacy nor a bundle, a copy first (or a taken target) for a legacy
    /// primary, and in place for a bundle.
    /// </summary>
    /// <param name="currentPath">The session's primary path; null when there is none yet.</param>
    /// <param name="layoutsFolder">The chosen layouts folder, or null when none is.</param>
    /// <param name="dataDirectory">SELLAREN's data directory; holds the fallback folder.</param>
    /// <param name="fileExists">Injected for tests.</param>
    public static BundleWriteRoute RouteFor(
        string? currentPath,
        string? layoutsFolder,
        string dataDirectory,
        Func<string, bool> fileExists)
    {
        ArgumentNullException.ThrowIfNull(fileExists);

        // A path whose file no longer exists is treated the same as having no primary.
        if (currentPath is null || !fileExists(currentPath))
        {
            // No primary yet: there is nothing to overwrite.
            return new BundleWriteRoute(BundleWriteKind.SessionOnly, null, false);
        }

        // Legacy is checked before bundle, so a path that is both is routed as a legacy copy.
        if (ImportPlatforms.IsLegacy(currentPath))
        {
            var (target, fellBack) = SaveTargetOrFallback(currentPath, layoutsFolder, dataDirectory);

            if (!fileExists(target))
            {
                return new BundleWriteRoute(BundleWriteKind.SaveCopyFirst, target, fellBack);
            }

            // The target already exists, so it is reported rather than silently replaced.
            return new BundleWriteRoute(BundleWriteKind.TargetTaken, target, fellBack);
        }

        // An existing file that is neither legacy nor a bundle gets no write target and stays
        // session-only.
        return Sellaren.Layout.BundleExtensions.IsBundlePath(currentPath)
            ? new BundleWriteRoute(BundleWriteKind.InPlace, currentPath, false)
            : new BundleWriteRoute(BundleWriteKind.SessionOnly, null, false);
    }
}
