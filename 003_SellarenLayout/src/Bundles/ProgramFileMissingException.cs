namespace Sellaren.Layout.Bundles;

/// <summary>
/// A program named a file that could not be found in its folder or a folder above or beside it.
/// </summary>
/// <remarks>
/// What the message names is the missing file and the folder actually searched, because those are
/// what the player can see for themselves.
/// </remarks>
public sealed class ProgramFileMissingException : ProgramLayoutException
{
    /// <summary>Records what went missing and where it was looked for.</summary>
    /// <param name="searchedFolder">The folder the search began at.</param>
    /// <param name="fileName">The file the program names.</param>
    public ProgramFileMissingException(string programPath, string fileName, string searchedFolder,
        string requirement, long? expectedSize = null, string? expectedSha256 = null)
        : base($"'{Path.GetFileName(programPath)}' names {fileName}, which is not in its folder ({searchedFolder}) "
             + $"or a folder above or beside it. Locate {fileName} ({requirement}) to open it.")
    {
        // The message keeps only the programme's file name, while ProgramPath holds the full path.
        // ExpectedSize and ExpectedSha256 appear nowhere in the message; they reach the caller
        // only through these properties. Requirement appears in the message in brackets after the
        // file name.
        ProgramPath = programPath;
        FileName = fileName;
        SearchedFolder = searchedFolder;
        Requirement = requirement;
        ExpectedSize = expectedSize;
        ExpectedSha256 = expectedSha256;
    }

    /// <summary>The programme that was being opened.</summary>
    public string ProgramPath { get; }

    /// <summary>The file it names, as recorded.</summary>
    public string FileName { get; }

    /// <summary>The folder the search began in, reported because that is what the player can see for themselves.</summary>
    public string SearchedFolder { get; }

    /// <summary>The expected size of the missing file, when known.</summary>
    public long? ExpectedSize { get; }

    /// <summary>The expected SHA-256 of the missing file, when known.</summary>
    public string? ExpectedSha256 { get; }

    /// <summary>What the missing file is needed for.</summary>
    public string Requirement { get; }
}
