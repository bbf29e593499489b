/*
 * Builds starter layout bundles for Ace System 100 programs and tells the host which files it
 * claims. A game set is claimed when its extension is .gam and its System field reads ACE100;
 * StarterFor then loads the set or a program image and hashes its program ROM into the manifest.
 * It draws a title and one reel per reel stop on a fixed canvas, imports any layout the game set
 * names, and gathers that layout's fonts. It returns the bundle with a note for the user.
 * Rebinding to another set is not supported.
 */
using System.Linq;
using System.Security.Cryptography;
using Sellaren.Layout;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Fonts;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.Ace100;

/// <summary>
/// The Ace System 100's layouts: claims its game sets by their System field and builds starter bundles for them.
/// </summary>
/// <remarks>
/// The System 100 ships no per machine layout this code can reconstruct, so the starters are plain canvases
/// built from the set.
/// </remarks>
public sealed class Ace100ProgramLayouts : IProgramLayouts
{
    /// <summary>
    /// Canvas size in layout units; Elements centres the reels and sizes the title against Width.
    /// </summary>
    private const double Width = 760, Height = 420;

    public IReadOnlyList<(string Description, string Pattern)> ProgramFilters { get; } =
    [
        ("Ace System 100 game set (*.gam)", "*.gam"),
    ];

    public IReadOnlyList<(string Description, string Pattern)> ImageFilters { get; } =
    [
        ("Ace System 100 program image (*.bin;*.p1)", "*.bin;*.p1"),
    ];

    public string BoardKey => "ace100";

    /// <summary>
    /// The System field is read only after the extension matches, so other files are never opened
    /// here.
    /// </summary>
    public bool ClaimsProgram(string path) =>
        string.Equals(System.IO.Path.GetExtension(path), ".gam", StringComparison.OrdinalIgnoreCase)
        && ClaimsGamSystem(GamFile.ReadSystem(path));

    /// <summary>Accept System fields that differ only by case or surrounding spaces.</summary>
    public bool ClaimsGamSystem(string? system) =>
        string.Equals(system?.Trim(), "ACE100", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Says why a game set is not for this emulator when it names a board Ace made that Sellaren does not emulate.
    /// </summary>
    public string? NotEmulatedReason(string? system) =>
        string.Equals(system, "ACE1000", StringComparison.OrdinalIgnoreCase)
            ? "This game set is for Ace's System 1000 board (System ACE1000), which SELLAREN does not emulate yet."
              + " SELLAREN runs Ace's System 100 (System ACE100)."
            : null;

    /// <summary>
    /// With RebindsPrograms false, the host is told that RebindProgramAsync throws rather than
    /// rebinding.
    /// </summary>
    public bool BuildsStarters => true;

    public bool RebindsPrograms => false;

    /// <summary>Builds a plain layout from a game set or a program image, importing the layout a game set names.</summary>
    public (LayoutBundle Bundle, string MachineName) StarterFor(string programPath, ProgramLayoutContext context)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(programPath);
        // Any path that BareProgram does not recognise as a game set is treated as a bare program
        // image.
        var fromImage = !BareProgram.IsGam(programPath);
        GamFile gam;
        Ace100BoardSet set;
        try
        {
            // A program image has no game set, so one is synthesised for ACE100 from its file
            // name, which gives the later ROM lookup something to read.
            gam = fromImage
                ? BareProgram.Synthesise("ACE100", Path.GetFileName(programPath))
                : GamFile.Load(programPath);
            set = fromImage ? Ace100BoardSet.FromImage(programPath) : Ace100BoardSet.FromGam(programPath);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or FormatException
            or UnauthorizedAccessException or ArgumentException)
        {
            // Load and parse failures are rewrapped with the file name and the kind of file
            // expected, keeping the original exception as the inner one.
            throw new ProgramLayoutException($"'{Path.GetFileName(programPath)}' could not be opened as an Ace System 100 {(fromImage ? "program image" : "game set")}: {ex.Message}", ex);
        }

        // The rom is keyed on the name the set's first ROM line gives it.
        var romName = Path.GetFileNameWithoutExtension(gam.Values("ROM")[0].Split(',')[0].Trim()) + ".bin";
        // The single ROM is keyed case-insensitively; a first ROM line "prog.p1, 1" gives the key
        // "prog.bin".
        var roms = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase) { [romName] = set.ProgramRom };

        // A fresh GUID makes each starter's id distinct, and each ROM is bound by the SHA-256 hex
        // of its bytes.
        var manifest = new LayoutManifest
        {
            Id = System.Guid.NewGuid().ToString("N"),
            Name = set.Name,
            Board = BoardKey,
            CanvasWidth = Width,
            CanvasHeight = Height,
            BackgroundColour = "#FF101018",
            Roms = roms.Select(r => new RomBinding(RomRole.Game, AssetHash.Sha256Hex(r.Value))).ToList(),
            Elements = Elements(set),
        };
        // A game set that names its own layout takes over the geometry and background.
        FmlImport? fml = null;
        string? importNote = null;
        // Only a game set can name a layout, so images skip the import and keep the plain canvas.
        if (!fromImage)
        {
            (fml, importNote) = GamLayoutImport.Import(programPath, gam, new Ace100FmlBinding());
        }
        // Stays null when nothing is imported, so the bundle is then built without layout assets.
        Dictionary<string, byte[]>? assets = null;
        if (fml is not null)
        {
            // The manifest is replaced by the one ApplyTo returns, so the font lookup below reads
            // the imported layout.
            manifest = fml.ApplyTo(manifest, Array.Empty<LayoutElement>());
            assets = fml.Assets;
        }
        // The profile JSON and the set's factory entries travel inside the bundle alongside the
        // layout and ROM.
        var bundle = new LayoutBundle(manifest, assets, roms)
        {
            ProfileJson = Ace100BoardSet.ProfileJson(set.Profile, set.Name),
        }.WithOtherEntries(set.FactoryEntries());
        if (fml is not null)
        {
            // Fonts are searched for beside the game set and among the context's font files.
            var found = LayoutFontFiles.Collect(manifest, Path.GetDirectoryName(Path.GetFullPath(programPath)), context.FontFiles);
            bundle.WithOtherEntries(found.Entries);
            if (found.Missing.Count > 0)
            {
                // When fonts are missing, this note replaces any note that the import returned.
                importNote = $"It is lettered in {string.Join(", ", found.Missing)}, not found on this PC, so another typeface is drawn instead.";
            }
        }
        // Three cases: image starter, imported layout with its sidecar summary, or plain starter
        // from a game set.
        var note = fromImage
            ? $"A plain starter layout was built for {set.Name} from its program image; the percentage switch is off and the reels stand at 0. Machine > Configuration sets them."
            : fml is not null
                ? $"The layout {gam.Layout} was imported for {set.Name}, with a profile generated from its set.{Sentence(fml.SidecarSummary)}"
            : $"A plain starter layout was built for {set.Name}, with a profile generated from its set.";
        return (bundle, note + Sentence(importNote));
    }

    /// <summary>
    /// Prefixes a space so notes join as sentences; null or blank text adds nothing.
    /// </summary>
    private static string Sentence(string? text) =>
        string.IsNullOrWhiteSpace(text) ? string.Empty : " " + text;

    public Task<ProgramRebind> RebindProgramAsync(LayoutBundle source, string sourcePath, string programPath,
        string destinationPath, ProgramLayoutContext context) =>
        throw new ProgramLayoutException(
            "System 100 layouts cannot be rebound to another game set yet.");

    /// <summary>
    /// The title spans the canvas less 20 each side; the reels sit below it in a centred row.
    /// </summary>
    public static IReadOnlyList<LayoutElement> Elements(Ace100BoardSet set)
    {
        ArgumentNullException.ThrowIfNull(set);

        var elements = new List<LayoutElement>();
        elements.Add(new TextLabelElement
        {
            Id = "title",
            Name = "Title",
            Text = set.Name,
            FontSize = 26,
            Bold = true,
            Colour = "#FFFFD24A",
            Align = TextAlign.Center,
            X = 20,
            Y = 14,
            Width = Width - 40,
            Height = 38,
        });
        // One reel per reel stop, falling back to 4 when the profile gives none.
        var wheels = set.Profile.ReelStops?.Length ?? 4;
        var gap = 12.0;
        var reelWidth = 100.0;
        // For 4 reels the row is 4×100 + 3×12 = 436 wide, so left = (760 − 436) / 2 = 162 and the
        // reels start at 162, 274, 386 and 498.
        var left = (Width - (wheels * reelWidth + (wheels - 1) * gap)) / 2;
        for (var r = 0; r < wheels; r++)
        {
            elements.Add(new ReelElement
            {
                Id = $"reel{r}",
                Name = $"Reel {r + 1}",
                ReelIndex = r,
                SymbolsInView = 3,
                ShowPositionLabels = true,
                X = left + r * (reelWidth + gap),
                Y = 80,
                Width = reelWidth,
                Height = 240,
            });
        }
        return elements;
    }
}
