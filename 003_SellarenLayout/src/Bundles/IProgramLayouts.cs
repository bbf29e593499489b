using Sellaren.Core.Boards.Electrocoin;
using Sellaren.Core.Devices;
using Sellaren.Layout.Library;

namespace Sellaren.Layout.Bundles;

/// <summary>
/// How a board turns a program image into a playable layout, and a layout into one bound to a
/// different program.
/// </summary>
public interface IProgramLayouts
{
    /// <summary>The board key, as the manifest's <c>board</c> field names it.</summary>
    string BoardKey { get; }

    /// <summary>File filters a program chooser offers for this board's own programs.</summary>
    IReadOnlyList<(string Description, string Pattern)> ProgramFilters { get; }

    /// <summary>Whether a program on disk belongs to this board.</summary>
    bool ClaimsProgram(string path);

    /// <summary>Whether this board builds its own starter from its own program.</summary>
    bool BuildsStarters { get; }

    /// <summary>
    /// A starter for this board, built around the given program, with the machine name beside it.
    /// </summary>
    (LayoutBundle Bundle, string MachineName) StarterFor(string programPath, ProgramLayoutContext context);

    /// <summary>Whether this board re-binds a layout to a different program.</summary>
    bool RebindsPrograms { get; }

    /// <summary>A re-bound layout, built from the source layout and the new program.</summary>
    Task<ProgramRebind> RebindProgramAsync(
        LayoutBundle source, string sourcePath, string programPath, string destinationPath,
        ProgramLayoutContext context);

    /// <summary>Whether the board emulates this system. None by default.</summary>
    public bool ClaimsGamSystem(string system) => false;

    /// <summary>
    /// Why a program for this system cannot be played on this machine, or null where the board
    /// emulates it.
    /// </summary>
    public string? NotEmulatedReason(string system) => null;

    /// <summary>
    /// Whether a layout built around this board knows the program with this SHA-1 without needing
    /// its file. None by default.
    /// </summary>
    public bool KnowsProgram(string programSha1) => false;

    /// <summary>Whether a picked image names a program of this board. None by default.</summary>
    public bool ClaimsImage(ReadOnlySpan<byte> image, string fileName) => false;

    /// <summary>
    /// The board's own objection to this program, or null where it has none.
    /// </summary>
    public string? ProgramMismatch(string programPath) => null;

    /// <summary>Image filters a file chooser offers for this board's own program images.</summary>
    public IReadOnlyList<(string Description, string Pattern)> ImageFilters => [];

    /// <summary>
    /// Whether a program file names a starter this board builds itself. Defaults to
    /// <see cref="BuildsStarters"/> together with <see cref="ClaimsProgram"/>.
    /// </summary>
    public bool BuildsStarterFrom(string path) => BuildsStarters && ClaimsProgram(path);

    /// <summary>
    /// What this board reads about the program a layout was built around, or null where it reads
    /// nothing.
    /// </summary>
    public string? PlayedFrom(string programPath) => null;

    /// <summary>
    /// The role a layout names <paramref name="programPath"/> as, or null where the board records
    /// it without a role.
    /// </summary>
    public LinkedUnit? LinkRole(string programPath) => null;

    /// <summary>Starter-source file filters. Defaults to the same presets as <see cref="ProgramFilters"/>.</summary>
    IReadOnlyList<(string Description, string Pattern)> StarterFilters => BuildsStarters ? ProgramFilters : [];

    /// <summary>The board's own "start a blank layout" choice menu, or <c>null</c> if it offers none.</summary>
    NewLayoutChoices? NewLayoutChoices => null;

    /// <summary>
    /// A blank layout built from the chosen request. Boards without one throw.
    /// </summary>
    LayoutBundle NewLayout(LayoutBundle running, NewLayoutRequest request) =>
        throw new ProgramLayoutException("This machine's board builds no new layout of its own.");

    /// <summary>
    /// Whether a bundle is self-contained for its board. Returns <c>SelfContained</c> unless a
    /// board overrides it.
    /// </summary>
    BundleContainment Containment(LayoutBundle bundle, string sourcePath) => BundleContainment.SelfContained;

    /// <summary>
    /// Carries a layout's external files into the bundle, with missing files found through
    /// <paramref name="locator"/>. Returns the bundle unchanged by default.
    /// </summary>
    Task<LayoutBundle> SelfContainAsync(LayoutBundle bundle, string sourcePath, Import.IMissingFileLocator locator) =>
        Task.FromResult(bundle);
}

/// <summary>
/// What a caller supplies to a board's layout machinery: the layouts and ROM folders, an optional
/// program-identity resolver, an optional font resolver and the files the player has supplied.
/// </summary>
public sealed record ProgramLayoutContext(
    string LayoutsFolder,
    string RomsFolder,
    Func<string, byte[], Task<(RomProfile Profile, string Name)?>>? ResolveProfile = null,
    Func<string, IReadOnlyList<string>>? FontFiles = null,
    IReadOnlyDictionary<string, string>? SuppliedFiles = null)
{
    /// <summary>
    /// The file this player has supplied under <paramref name="fileName"/>, matched
    /// case-insensitively with surrounding whitespace trimmed; null where none was supplied.
    /// </summary>
    public string? Supplied(string fileName)
    {
        // A null name throws rather than matching nothing.
        ArgumentNullException.ThrowIfNull(fileName);
        // The wanted name is trimmed once and every key is trimmed as it is compared, so a file
        // supplied as " Game.bin " answers a request for "game.bin".
        var wanted = fileName.Trim();
        // With no match, FirstOrDefault yields a default pair whose Value is null. Null
        // SuppliedFiles gives null too. Keys that differ only in case or surrounding whitespace
        // collide here, and whichever the dictionary enumerates first wins.
        return SuppliedFiles?.FirstOrDefault(entry =>
            string.Equals(entry.Key.Trim(), wanted, StringComparison.OrdinalIgnoreCase)).Value;
    }
}

/// <summary>
/// What a program-level layout change produced: the new bundle plus a human summary, and any
/// <paramref name="Warnings"/>.
/// </summary>
public sealed record ProgramRebind(LayoutBundle Bundle, string Summary, IReadOnlyList<string> Warnings);

/// <summary>An expected, user-facing failure surfaced by a layout import or change.</summary>
public class ProgramLayoutException : Exception
{
    /// <summary>Creates an exception with the given message.</summary>
    public ProgramLayoutException(string message) : base(message) { }

    /// <summary>Creates an exception with the given message and inner exception.</summary>
    public ProgramLayoutException(string message, Exception inner) : base(message, inner) { }
}
