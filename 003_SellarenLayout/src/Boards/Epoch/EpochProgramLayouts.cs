using Sellaren.Layout.Bundles;
using Sellaren.Layout.Fonts;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.Epoch;

/// <summary>
/// The Epoch board's program importers: game sets named by a .gam, with the layout they name
/// imported where it reads, and bare program images on a plain starter.
/// </summary>
public sealed class EpochProgramLayouts : IProgramLayouts
{
    /// <summary>The starter's stage; the title spans it and the reels are centred across it.</summary>
    private const double Width = 760, Height = 420;

    /// <inheritdoc />
    public string BoardKey => EpochBoardSet.BoardKey;

    /// <inheritdoc />
    public IReadOnlyList<(string Description, string Pattern)> ProgramFilters { get; } = [("Epoch game set (*.gam)", "*.gam")];

    /// <inheritdoc />
    public IReadOnlyList<(string Description, string Pattern)> ImageFilters { get; } = [("Epoch program image (*.bin)", "*.bin")];

    /// <inheritdoc />
    public bool ClaimsProgram(string path)
        => string.Equals(Path.GetExtension(path), ".gam", StringComparison.OrdinalIgnoreCase)
            && ClaimsGamSystem(GamFile.ReadSystem(path));

    /// <inheritdoc />
    public bool ClaimsGamSystem(string? system) => string.Equals(system?.Trim(), "EPOCH", StringComparison.OrdinalIgnoreCase);

    /// <inheritdoc />
    public bool BuildsStarters => true;

    /// <inheritdoc />
    public bool RebindsPrograms => false;

    /// <inheritdoc />
    public (LayoutBundle Bundle, string MachineName) StarterFor(string programPath, ProgramLayoutContext context)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(programPath);
        ArgumentNullException.ThrowIfNull(context);
        // Any path that is not a .gam is a bare program image.
        bool image = !BareProgram.IsGam(programPath);
        GamFile gam;
        EpochBoardSet set;
        try
        {
            gam = image ? BareProgram.Synthesise("EPOCH", Path.GetFileName(programPath)) : GamFile.Load(programPath);
            set = image ? EpochBoardSet.FromImage(programPath) : EpochBoardSet.FromGam(programPath);
        }
        catch (Exception caught) when (caught is IOException or InvalidDataException or FormatException
            or UnauthorizedAccessException or ArgumentException)
        {
            throw new ProgramLayoutException(
                $"'{Path.GetFileName(programPath)}' could not be opened as an Epoch {(image ? "program image" : "game set")}: {caught.Message}", caught);
        }
        // The program entry is named after the first ROM line's first file; the sound, where the
        // set has one, beside it.
        string id = Path.GetFileNameWithoutExtension(gam.Values("ROM")[0].Split(',')[0].Trim());
        var roms = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase) { [id + ".bin"] = set.ProgramRom };
        if (set.SoundRom is { } sound) roms[id + "-sound.bin"] = sound;
        var manifest = new LayoutManifest
        {
            Id = Guid.NewGuid().ToString("N"), Name = set.Name, Board = BoardKey,
            CanvasWidth = Width, CanvasHeight = Height, BackgroundColour = "#FF101018",
            Roms = [.. roms.Select(r => new RomBinding(r.Key.EndsWith("-sound.bin", StringComparison.OrdinalIgnoreCase) ? RomRole.Sound : RomRole.Game, AssetHash.Sha256Hex(r.Value)))],
            Elements = Elements(set),
        };

        var (import, importNote) = image ? (null, null) : ImportLayout(programPath, gam, set);
        Dictionary<string, byte[]>? assets = null;
        if (import is not null)
        {
            // The imported glass replaces the plain title and reels.
            manifest = import.ApplyTo(manifest, []);
            manifest = FmlButtonRoles.Name(manifest, FmlButtonRoles.Of(set.Profile.StartSwitch));
            assets = import.Assets;
        }
        var bundle = new LayoutBundle(manifest, assets, roms) { ProfileJson = EpochBoardSet.ProfileJson(set.Profile, set.Name) }
            .WithOtherEntries(set.FactoryEntries());
        string note = image
            ? $"A plain starter layout was built for {set.Name} from its program image; the DIPs are off, there is no sound ROM and the reels are the board's default. Machine > Configuration sets them."
            : import is not null
                ? $"The layout {gam.Layout} was imported for {set.Name}, with a profile generated from its set."
                : $"A starter layout was built for {set.Name}, with a profile generated from its set.";
        if (import is not null)
        {
            LayoutFontFiles.Found fonts = LayoutFontFiles.Collect(manifest, Path.GetDirectoryName(Path.GetFullPath(programPath)), context.FontFiles);
            bundle.WithOtherEntries(fonts.Entries);
            if (fonts.Missing.Count > 0)
                importNote = (importNote + " It is lettered in " + string.Join(", ", fonts.Missing)
                    + ", not found on this PC, so another typeface is drawn instead.").Trim();
        }
        return (bundle, importNote is null ? note : note + " " + importNote);
    }

    /// <inheritdoc />
    public Task<ProgramRebind> RebindProgramAsync(LayoutBundle source, string sourcePath, string programPath,
        string destinationPath, ProgramLayoutContext context)
        => throw new ProgramLayoutException("Epoch layouts cannot be rebound to another game set yet.");

    /// <summary>The layout the .gam names, imported with the board's binding; null with a note where it cannot be.</summary>
    private static (FmlImport? Imported, string? Note) ImportLayout(string gamPath, GamFile gam, EpochBoardSet set)
    {
        string? layout = gam.Layout;
        // No layout named is not an error, so no note is given.
        if (string.IsNullOrEmpty(layout)) return (null, null);
        string? path = SetFolder.Find(gamPath, layout);
        if (path is null || !FmlImporter.IsLayoutFile(path))
            return (null, $"Its layout {layout} is not a readable .fml in the set's folder, so the plain glass is shown.");
        try { return (new FmlImporter().Import(path, new EpochFmlBinding(set.Profile.StartSwitch)), null); }
        catch (Exception caught) when (caught is InvalidDataException or NotSupportedException or IOException
            or UnauthorizedAccessException or ArgumentException or FormatException or SixLabors.ImageSharp.ImageFormatException)
        {
            return (null, $"Its layout {layout} could not be imported ({caught.Message}), so the plain glass is shown.");
        }
    }

    /// <summary>The machine's chrome for a set: a title, and up to six reels in a row across the stage.</summary>
    public static IReadOnlyList<LayoutElement> Elements(EpochBoardSet set)
    {
        ArgumentNullException.ThrowIfNull(set);
        var reels = Math.Clamp(set.Profile.Reels, 1, 6);
        var elements = new List<LayoutElement>
        {
            new TextLabelElement
            {
                Id = "title", Name = "Title", Text = set.Name, FontSize = 26, Bold = true,
                Colour = "#FFFFD24A", Align = TextAlign.Center, X = 20, Y = 14, Width = Width - 40, Height = 38,
            },
        };
        const double reelW = 100, gap = 12, top = 80, reelH = 240;
        // Six reels take 6 × 100 + 5 × 12 = 660, so the row starts at (760 − 660) / 2 = 50.
        double x0 = (Width - (reels * reelW + (reels - 1) * gap)) / 2;
        for (int r = 0; r < reels; r++)
        {
            elements.Add(new ReelElement
            {
                Id = $"reel{r}", Name = $"Reel {r + 1}", ReelIndex = r, SymbolsInView = 3, ShowPositionLabels = true,
                X = x0 + r * (reelW + gap), Y = top, Width = reelW, Height = reelH,
            });
        }
        return elements;
    }
}
