using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Sellaren.Layout.Library.Scan;

/// <summary>The one place the library walks the disk and reads what it
/// finds there. Attributes are read from the directory listing, with no
/// attribute skipped, and handed to the scan verbatim.</summary>
public sealed class DiskFileSystem : ILibraryFileSystem
{
    /// One level at a time, skipping inaccessible entries but no attributes,
    /// so the listing returns every entry.
    private static readonly EnumerationOptions OneLevel = new() { IgnoreInaccessible = true, RecurseSubdirectories = false, AttributesToSkip = FileAttributes.None };

    public IEnumerable<LibraryFileInfo> Enumerate(string root, bool recursive)
    {
        ArgumentNullException.ThrowIfNull(root);
        // A root that does not exist yields nothing instead of throwing.
        if (!Directory.Exists(root)) yield break;

        // An iterative walk so a deep library cannot exhaust the stack, and a
        // visited-set so a directory cycle the reparse filter missed still
        // terminates.
        HashSet<string> visited = new(StringComparer.OrdinalIgnoreCase);
        // Last pushed is walked first, so the walk is depth-first and files come out in listing
        // order, not sorted.
        Stack<string> pending = [];
        // A full path, so the visited-set compares one form of each directory name.
        pending.Push(Path.GetFullPath(root));
        while (pending.Count > 0)
        {
            string directory = pending.Pop();
            // The compare ignores case, so two spellings that differ only in case count as one
            // directory.
            if (!visited.Add(directory)) continue;

            IEnumerable<FileSystemInfo> entries;
            try
            {
                // ToList forces the enumeration inside the try so the I/O
                // exception is caught here rather than on the outer iterator
                // (which would rethrow on the caller's next MoveNext).
                entries = new DirectoryInfo(directory)
                    .EnumerateFileSystemInfos("*", OneLevel)
                    .ToList();
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A folder that vanished or went unreadable mid-walk is
                // skipped; the walk must not die because one folder did.
                continue;
            }

            foreach (FileSystemInfo entry in entries)
            {
                if (entry is FileInfo file)
                {
                    // Attributes, length and write time come from this entry as listed, not from a
                    // fresh read.
                    yield return new LibraryFileInfo(file.FullName, file.Attributes, file.Length, file.LastWriteTimeUtc);
                }
                else if (recursive && entry is DirectoryInfo subdirectory && !IsLink(subdirectory))
                {
                    // Only subfolders that are not links are queued; with recursive false, only
                    // the root's own files are listed.
                    pending.Push(subdirectory.FullName);
                }
            }
        }
    }

    public LibraryFileInfo? Stat(string path)
    {
        ArgumentNullException.ThrowIfNull(path);
        try
        {
            FileInfo info = new(path);
            return info.Exists
                ? new LibraryFileInfo(info.FullName, info.Attributes, info.Length, info.LastWriteTimeUtc)
                : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
        {
            // Missing, unreadable or malformed paths all give null, so a caller checks one result.
            return null;
        }
    }

    public Stream OpenRead(string path)
    {
        return new FileStream(
            path,
            FileMode.Open,
            FileAccess.Read,
            // The reader never writes, and must not block whatever finished
            // the file from examining what it produced.
            FileShare.Read | FileShare.Write | FileShare.Delete,
            bufferSize: 4096,
            FileOptions.RandomAccess);
    }

    private static bool IsLink(DirectoryInfo directory)
    {
        try
        {
            // A symbolic link or junction reports a target; a plain folder reports null.
            return directory.LinkTarget is not null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // A reparse point that cannot be inspected is treated as a link,
            // so the walk does not recurse into it.
            return true;
        }
    }
}
