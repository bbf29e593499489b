/*
 * Turns an MMM program, either a .gam game set or a bare program image, into a starter layout
 * bundle. StarterFor reads the .gam (or synthesises one for an image) alongside an MmmBoardSet,
 * then stores the program ROM under a name taken from the first ROM entry and binds it by SHA-256
 * in a fresh manifest. The bundle also carries the profile JSON and any factory battery entry.
 * Elements lays a title and one to four reels across the fixed canvas, and rebinding always
 * throws.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.Mmm;

/// <summary>
/// The MMM board's program importers: game sets named by a .gam, and bare program images.
/// </summary>
/// <remarks>
/// Starter layouts are laid out with at most four reels.
/// </remarks>
public sealed class MmmProgramLayouts : IProgramLayouts
{
    /// <summary>
    /// The canvas size, used both for the manifest and for centring the reels in Elements.
    /// </summary>
    private const double Width = 760, Height = 420;

    /// <inheritdoc />
    public string BoardKey => MmmBoardSet.BoardKey;

    /// <inheritdoc />
    public bool ClaimsProgram(string path)
        => string.Equals(Path.GetExtension(path), ".gam", StringComparison.OrdinalIgnoreCase)
            && ClaimsGamSystem(GamFile.ReadSystem(path));

    /// <inheritdoc />
    public bool ClaimsGamSystem(string? system)
        => string.Equals(system?.Trim(), "MMM", StringComparison.OrdinalIgnoreCase);

    /// <inheritdoc />
    public bool BuildsStarters => true;

    /// <inheritdoc />
    public bool RebindsPrograms => false;

    /// <inheritdoc />
    public (LayoutBundle Bundle, string MachineName) StarterFor(string programPath, ProgramLayoutContext context)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(programPath);
        bool image = !BareProgram.IsGam(programPath);
        GamFile gam; MmmBoardSet set; string id; Dictionary<string, byte[]> roms; LayoutManifest manifest;
        // Only the exception kinds caught below are wrapped, with the file name and whether it was
        // read as an image or a game set; any other exception propagates unchanged.
        ProgramLayoutException Wrap(Exception ex) => new ProgramLayoutException(
            $"'{Path.GetFileName(programPath)}' could not be opened as an MMM {(image ? "program image" : "game set")}: {ex.Message}", ex);
        try
        {
            // The .gam is kept apart from the set because its ROM and layout lines are read again
            // below.
            gam = image ? BareProgram.Synthesise("MMM", Path.GetFileName(programPath)) : GamFile.Load(programPath);
            set = image ? MmmBoardSet.FromImage(programPath) : MmmBoardSet.FromGam(programPath);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or FormatException
            or UnauthorizedAccessException or ArgumentException) { throw Wrap(ex); }
        // The first name on the first ROM line, without its extension; for "prog1.bin, prog2.bin"
        // the id is "prog1", stored as "prog1.bin" while holding the whole joined program.
        id = Path.GetFileNameWithoutExtension(gam.Values("ROM")[0].Split(',')[0].Trim());
        roms = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase) { [id + ".bin"] = set.ProgramRom };
        manifest = new LayoutManifest
        {
            Id = Guid.NewGuid().ToString("N"), Name = set.Name, Board = MmmBoardSet.BoardKey,
            CanvasWidth = Width, CanvasHeight = Height, BackgroundColour = "#FF101018",
            Roms = [.. roms.Select(r => new RomBinding(RomRole.Game, AssetHash.Sha256Hex(r.Value)))],
            Elements = Elements(set),
        };
        // WithOtherEntries adds mmm/factory.ram only when the set has a 256-byte battery;
        // otherwise FactoryEntries yields an empty dictionary.
        var bundle = new LayoutBundle(manifest, null, roms)
        {
            ProfileJson = MmmBoardSet.ProfileJson(set.Profile, set.Name),
        }.WithOtherEntries(set.FactoryEntries());
        string summary = image
            ? $"A plain starter layout was built for {set.Name} from its program image; the DIL switch is off and the reels are the board's default. Machine > Configuration sets them."
            : $"A starter layout was built for {set.Name}, with a profile generated from its set.";
        string? layout = gam.Layout;
        // A non-empty layout line in the .gam is reported as not imported rather than failing the
        // import.
        if (layout is { Length: > 0 })
            summary += $" Its layout {layout} was not imported: SELLAREN has no MMM layout binding yet.";
        return (bundle, summary);
    }

    /// <inheritdoc />
    public Task<ProgramRebind?> RebindProgramAsync(LayoutBundle source, string sourcePath,
                                                                     string programPath, string destinationPath, ProgramLayoutContext context)
        => throw new ProgramLayoutException("MMM layouts cannot be rebound to another game set yet.");

    /// <summary>
    /// The machine's chrome for a set: a title, and the reels in a row in the middle of the stage.
    /// </summary>
    public static IReadOnlyList<LayoutElement> Elements(MmmBoardSet set)
    {
        ArgumentNullException.ThrowIfNull(set);
        // The clamp guards profiles read from JSON, whose reel count Generate never limited.
        var reels = Math.Clamp(set.Profile.Reels, 1, 4);
        var elements = new List<LayoutElement>
        {
            new TextLabelElement
            {
                Id = "title", Name = "Title", Text = set.Name, FontSize = 26, Bold = true,
                Colour = "#FFFFD24A", Align = TextAlign.Center, X = 20, Y = 14, Width = Width - 40, Height = 38,
            },
        };
        const double reelW = 100, gap = 12, top = 80, reelH = 240;
        // The row of reels is centred: with four reels the row is 4×100 + 3×12 = 436 wide, so x0 =
        // (760 − 436) / 2 = 162 and the reels start at 162, 274, 386 and 498; one reel starts at
        // 330.
        double x0 = (Width - (reels * reelW + (reels - 1) * gap)) / 2;
        for (int r = 0; r < reels; r++)
        {
            // ReelIndex is zero-based while the shown name counts from one.
            elements.Add(new ReelElement
            {
                Id = $"reel{r}", Name = $"Reel {r + 1}", ReelIndex = r,
                SymbolsInView = 3, ShowPositionLabels = true,
                X = x0 + r * (reelW + gap), Y = top, Width = reelW, Height = reelH,
            });
        }
        return elements;
    }

    /// <inheritdoc />
    public IReadOnlyList<(string Description, string Pattern)> ProgramFilters { get; }
        = [("MMM game set (*.gam)", "*.gam")];

    /// <inheritdoc />
    public IReadOnlyList<(string Description, string Pattern)> ImageFilters { get; }
        = [("MMM program image (*.bin)", "*.bin")];
}
