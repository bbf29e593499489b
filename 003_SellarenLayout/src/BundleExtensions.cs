using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Sellaren.Layout;

/// <summary>
/// The layout bundle file extensions, shared by the packager and the library so both spellings
/// are treated the same way.
/// </summary>
public static class BundleExtensions
{
    /// <summary>The primary extension.</summary>
    public const string Primary = ".sellaren";

    /// <summary>The legacy extension, still opened unchanged so older bundles keep working.</summary>
    public const string Legacy = ".efme";

    /// <summary>
    /// The accepted extensions, primary first.
    /// </summary>
    public static readonly string[] Accepted = [Primary, Legacy];

    /// <summary>Whether a path names a layout bundle, in either spelling.</summary>
    public static bool IsBundlePath(string path) =>
        path.EndsWith(Primary, StringComparison.OrdinalIgnoreCase) ||
        path.EndsWith(Legacy, StringComparison.OrdinalIgnoreCase);

    /// <summary>Every layout bundle in a folder, primary spelling entries first, legacy ones after.</summary>
    public static IEnumerable<string> EnumerateBundleFiles(this string directory) =>
        Directory.EnumerateFiles(directory, "*" + Primary)
            .Concat(Directory.EnumerateFiles(directory, "*" + Legacy));

    /// <summary>
    /// Every layout bundle in a folder, as an array.
    /// </summary>
    public static string[] GetBundleFiles(this string directory) =>
        [.. EnumerateBundleFiles(directory)];
}
