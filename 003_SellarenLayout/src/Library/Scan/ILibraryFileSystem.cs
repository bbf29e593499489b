namespace Sellaren.Layout.Library.Scan;

/// <summary>What the library reads of the disk: listings, one file's facts, and a file's bytes.</summary>
public interface ILibraryFileSystem
{
    /// <summary>The files under <paramref name="root"/>, and under its subfolders when <paramref name="includeSubfolders"/> is set.</summary>
    IEnumerable<LibraryFileInfo> Enumerate(string root, bool includeSubfolders);

    /// <summary>One file's facts, or null when there is no such file.</summary>
    LibraryFileInfo? Stat(string path);

    /// <summary>The file's bytes, for reading.</summary>
    Stream OpenRead(string path);
}
