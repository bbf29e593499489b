namespace Sellaren.WinUI.Migration;

/// <summary>
/// One thing a previous installation can carry over, as the Import screen shows it and the user chooses it.
/// </summary>
/// <param name="Origin">Where it came from, in words the user will recognise.</param>
/// <param name="Kind">What sort of thing is carried over.</param>
/// <param name="Title">What gets brought across.</param>
/// <param name="Detail">More about the value or the files it carries.</param>
/// <param name="Files">The copies this brings in, each with its source and its target.</param>
/// <param name="AlreadyPresent">How many of those copies are already there.</param>
internal sealed record LegacyImportItem(
    string Origin,
    LegacyImportKind Kind,
    string Title,
    string Detail,
    IReadOnlyList<LegacyImportFile> Files,
    int AlreadyPresent)
{
    /// <summary>
    /// True when there is something left to copy, or when a log item carries any files at all.
    /// </summary>
    public bool HasWork => Files.Count > AlreadyPresent || (Kind == LegacyImportKind.Log && Files.Count > 0);

    /// <summary>True when the item brings no files across.</summary>
    public bool IsInformationOnly => Files.Count == 0;

    /// <summary>
    /// What the source carries that is not brought across, one to a line, so the screen can tell the user.
    /// </summary>
    public IReadOnlyList<string> AlreadyConverted { get; init; } = [];
}

/// <summary>One file copied from a previous installation to the current one.</summary>
internal sealed record LegacyImportFile(string Source, string Target, string? Machine = null);
