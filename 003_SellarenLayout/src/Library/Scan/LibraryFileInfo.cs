using System;
using System.IO;

namespace Sellaren.Layout.Library.Scan;

/// <summary>One file as the library scan sees it on disk.</summary>
public sealed record LibraryFileInfo
{
    /// <summary>
    /// Values are stored unchecked. Record equality compares all four, so two stats of an unchanged
    /// file are equal and a change in any one shows.
    /// </summary>
    public LibraryFileInfo(string Path, FileAttributes Attributes, long Size, DateTime ModifiedUtc)
    {
        this.Path = Path;
        this.Attributes = Attributes;
        this.Size = Size;
        this.ModifiedUtc = ModifiedUtc;
    }

    /// <summary>Absolute path.</summary>
    public string Path { get; init; }

    /// <summary>The attribute word as the directory listing returned it.</summary>
    public FileAttributes Attributes { get; init; }

    /// <summary>Logical length.</summary>
    public long Size { get; init; }

    /// <summary>UTC last-write time.</summary>
    public DateTime ModifiedUtc { get; init; }

    /// <summary>Whether the attribute word marks an online-only cloud
    /// placeholder, as the cloud rules judge it.</summary>
    public bool IsOnlineOnly => LibraryCloud.IsOnlineOnly(Attributes);
}
