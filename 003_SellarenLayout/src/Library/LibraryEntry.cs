using Sellaren.Layout.Library.Identity;

namespace Sellaren.Layout.Library;

/// <summary>
/// Init-only record: entries with equal fields compare equal, though the list properties compare by
/// reference rather than by content, and changes go through copies made with `with`.
/// </summary>
public sealed record LibraryEntry
{
    // The full path.
    public required string Path { get; init; }

    // The folder the entry was found under.
    public required string RootPath { get; init; }

    public required LibraryEntryKind Kind { get; init; }

    public required string Extension { get; init; }

    /// <summary>
    /// The whole file's size, whether or not its bytes are here; CloudBytes holds how much of it
    /// is.
    /// </summary>
    public long Size { get; init; }

    // Last write time as the file system reported it.
    public DateTime ModifiedUtc { get; init; }

    public DateTime FirstSeenUtc { get; init; }

    // Set when a scan did not find the entry under a root it was cataloged from.
    public DateTime? MissingSinceUtc { get; init; }

    public bool IsArchive { get; init; }

    // Whether the file sits in cloud storage rather than wholly on this machine.
    public bool InCloud { get; init; }

    // How much of the file is actually on this machine.
    public long CloudBytes { get; init; }

    // The board this belongs to: the folder underneath its root that the loose
    // files sit in, named for the board inside (MB133502).
    public string? BoardKey { get; init; }

    // The cabinet family, read from the program.
    public string? System { get; init; }

    public required string Title { get; init; }

    public LibraryFieldSource TitleSource { get; init; }

    // The build, not the company: what the Maker filter offers. Compared as read.
    public string? Maker { get; init; }

    public LibraryFieldSource MakerSource { get; init; }

    // The progressive win, in pence. Null when the driver doesn't expose one.
    public int? JackpotPence { get; init; }

    // Label for the largest win, when the driver has one.
    public string? JackpotLabel { get; init; }

    /// <summary>
    /// Whole pence, as with JackpotPence: a 25p stake is 25, a £1 stake 100.
    /// </summary>
    public int? StakePence { get; init; }

    public bool IsDx { get; init; }

    public bool IsClassic { get; init; }

    public bool IsClub { get; init; }

    // Printed credit value, kept as text.
    public string? Credit { get; init; }

    // Whether the board reads the gam_dx keys. Null when it isn't said.
    public bool? GamDxKey { get; init; }

    // Lifetime games played, from the board's MFME.ini; null rather than zero
    // when the file doesn't say. The save's date is when MFME wrote the file.
    public int? MfmePlayed { get; init; }

    public long? MfmeTotalIn { get; init; }

    public long? MfmeTotalOut { get; init; }

    public DateTime? MfmeSavedUtc { get; init; }

    // The layout this board runs, from its MFME.INI. Null when the ini doesn't say.
    public string? LayoutFile { get; init; }

    // The ROMs the layout asks for, and the game ROMs among the board's files.
    public IReadOnlyList<string> RomFiles { get; init; } = Array.Empty<string>();
    public IReadOnlyList<string> GameRomFiles { get; init; }

    // What the board files' headers gave back, when anything.
    public string? Fingerprint { get; init; }

    public IdentityState IdentityState { get; init; }

    // The ROMs the layout asks for that no file on disk provides.
    public IReadOnlyList<string> MissingRoms { get; init; } = Array.Empty<string>();

    // The slice of the ROMs that lives under cloud roots.
    public long CloudRomBytes { get; init; }

    // True only where a header was read at all.
    public bool HeaderRead { get; init; }

    // The folders the entry sits in below the root, as path segments.
    public IReadOnlyList<string> Folders => LibraryPaths.Segments(RootPath, global::System.IO.Path.GetDirectoryName(Path) ?? RootPath);

    /// <summary>
    /// Derived from Path on every read, so it always matches Path, even in a copy made with `with`.
    /// </summary>
    public string FileName => global::System.IO.Path.GetFileName(Path);

    /// <summary>
    /// Follows InCloud alone, so a file only partly on this machine still counts as not local.
    /// </summary>
    public bool IsLocal => !InCloud;
}
