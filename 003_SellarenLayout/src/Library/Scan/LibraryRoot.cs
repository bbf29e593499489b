using System;
using System.IO;

namespace Sellaren.Layout.Library.Scan;

/// <summary>One root under watch. <paramref name="Recursive"/> says whether
/// the root covers its whole tree or only its direct children;
/// <paramref name="IsDefault"/> marks the default library folder.</summary>
public sealed record LibraryRoot(string Path, bool Recursive, bool IsDefault = false)
{
    /// <summary>Whether the root covers <paramref name="path"/>; a
    /// non-recursive root covers itself and its direct children.</summary>
    public bool Covers(string path)
    {
        ArgumentNullException.ThrowIfNull(path);
        if (Recursive) return LibraryPaths.IsAtOrUnder(path, Path);
        // Null for a filesystem root, leaving only the exact match.
        string? parent = System.IO.Path.GetDirectoryName(path);
        // Grandchildren are not covered by a non-recursive root.
        return LibraryPaths.SamePath(path, Path) || parent is not null && LibraryPaths.SamePath(parent, Path);
    }
}
