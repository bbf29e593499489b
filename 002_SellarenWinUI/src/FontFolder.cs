using System;
using System.IO;

namespace Sellaren.WinUI;

/// <summary>
/// The per-user font directory that fonts are installed into.
/// </summary>
internal static class FontFolder
{
    /// <summary>
    /// Resolved once. FontInstaller copies into this folder, and FontSources resolves relative
    /// per-user register values against it.
    /// </summary>
    public static string PerUser { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Microsoft", "Windows", "Fonts");
}
