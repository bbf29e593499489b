/*
 * Builds a starter layout bundle for the M1VIDEO board from either a .gam game set or a bare
 * program image, and recognises which .gam files belong to this board. StarterFor loads the
 * program description and the board set, collects the program ROM and any sound ROM into a
 * name-keyed ROM map, and wraps them with a manifest, profile JSON and factory entries. Elements
 * lays out a title, a monitor screen and a centred row of reels sized from the set's profile. The
 * result pairs the bundle with a note explaining what the starter lacks.
 */
using Sellaren.Core.Boards.M1Video;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.M1Video;

/// <summary>
/// Starter layouts for the M1VIDEO board, built from a game set (.gam) or a plain
/// program image.
/// </summary>
public sealed class M1VideoProgramLayouts : IProgramLayouts
{
    public string BoardKey => "m1video";
    public IReadOnlyList<(string Description, string Pattern)> ProgramFilters { get; } = [("M1VIDEO game set (*.gam)", "*.gam")];
    public IReadOnlyList<(string Description, string Pattern)> ImageFilters { get; } = [("M1VIDEO program image (*.bin)", "*.bin")];

    /// <summary>
    /// The extension test runs first and short-circuits, so GamFile.ReadSystem is only called for
    /// .gam paths.
    /// </summary>
    public bool ClaimsProgram(string path)
        => string.Equals(Path.GetExtension(path), ".gam", StringComparison.OrdinalIgnoreCase) && ClaimsGamSystem(GamFile.ReadSystem(path));

    /// <summary>
    /// A null system becomes null after the conditional Trim and never equals "M1VIDEO", so it is
    /// rejected; surrounding whitespace and letter case are ignored.
    /// </summary>
    public bool ClaimsGamSystem(string? system)
        => string.Equals(system?.Trim(), "M1VIDEO", StringComparison.OrdinalIgnoreCase);

    public bool BuildsStarters => true;

    /// Layouts for this board cannot be rebound to another set.
    public bool RebindsPrograms => false;

    // The starter layout's canvas size.
    private const double Width = 940, Height = 640;

    public (LayoutBundle Bundle, string MachineName) StarterFor(string programPath, ProgramLayoutContext context)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(programPath);
        // Anything BareProgram.IsGam rejects is treated as a raw program image, which changes how
        // both the program description and the board set are loaded.
        bool plain = !BareProgram.IsGam(programPath);
        GamFile program;
        M1VideoBoardSet set;
        try
        {
            // A plain image gets a synthesised GamFile, so the ROM-name lookup and the Layout
            // check below work the same on both paths.
            program = plain ? BareProgram.Synthesise("M1VIDEO", Path.GetFileName(programPath))
                            : GamFile.Load(programPath);
            set = plain ? M1VideoBoardSet.FromImage(programPath) : M1VideoBoardSet.FromGam(programPath, null);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or FormatException or UnauthorizedAccessException or ArgumentException)
        {
            // Only the listed exception types are rewrapped with the file name and kind; any other
            // exception escapes unchanged.
            throw new ProgramLayoutException(
                $"'{Path.GetFileName(programPath)}' could not be opened as an M1VIDEO {(plain ? "program image" : "game set")}: {ex.Message}", ex);
        }
        // The ROMs are named after the first entry in the set's ROM= list; the sound ROM,
        // when there is one, sits beside the program ROM.
        string name = Path.GetFileNameWithoutExtension(
            program.Values("ROM")[0].Split(',')[0].Trim());
        // Keys are compared case-insensitively; for a ROM= entry "abc.p1, x" the name is "abc" and
        // the program ROM is stored as "abc.bin".
        var roms = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase)
        {
            [name + ".bin"] = set.ProgramRom
        };
        byte[]? sound = set.SoundRom;
        if (sound is not null)
        {
            roms[name + "-sound.bin"] = sound;
        }
        // Each ROM binding's role comes from its key: a "-sound.bin" suffix gives Data1, anything
        // else CpuPrimary, and each carries the SHA-256 hex of its bytes.
        var bundle = new LayoutBundle(
            new LayoutManifest
            {
                Id = Guid.NewGuid().ToString("N"),
                Name = set.Name,
                Board = BoardKey,
                CanvasWidth = Width,
                CanvasHeight = Height,
                BackgroundColour = "#FF101018",
                Roms = [.. roms.Select(r => new RomBinding(
                    r.Key.EndsWith("-sound.bin", StringComparison.OrdinalIgnoreCase) ? RomRole.Data1 : RomRole.CpuPrimary,
                    AssetHash.Sha256Hex(r.Value)))],
                Elements = Elements(set)
            },
            assets: null,
            roms,
            nodes: null);
        bundle.ProfileJson = M1VideoBoardSet.ProfileJson(set.Profile, set.Name);
        // The returned starter is the bundle extended with the set's factory entries.
        LayoutBundle starter = bundle.WithOtherEntries(set.FactoryEntries());

        string note = plain
            ? $"A plain starter layout was built for {set.Name} from its program image; DIPs are off, and no reel board ROM or sound ROM is fitted, so there are no reels or samples. Machine > Configuration sets them."
            : $"A starter layout was built for {set.Name}, with a profile generated from its set.";
        // Only the .gam path adds the missing-SLAVEROM remark, since the plain note already says
        // no reel board ROM is fitted.
        if (!plain && set.ReelRom is null)
        {
            note += " The set names no SLAVEROM, so the reel board has no program: no reels, no samples.";
        }
        // The pattern matches only a non-null, non-empty layout name.
        if (program.Layout is { Length: > 0 } scene)
        {
            note += $" Its layout {scene} was not imported: SELLAREN does not read MFME's M1 Video monitor component yet.";
        }
        // The second item returned is the user-facing note built above.
        return (starter, note);
    }

    /// <summary>
    /// Rebinding is not supported for this board.
    /// </summary>
    public Task<ProgramRebind> RebindProgramAsync(LayoutBundle source, string sourcePath, string programPath, string destinationPath, ProgramLayoutContext context)
        => throw new ProgramLayoutException("M1VIDEO layouts cannot be rebound to another game set yet.");

    /// The starter's elements: a title, the monitor screen, and one reel for each of the
    /// profile's reels, at least one and at most four.
    public static IReadOnlyList<LayoutElement> Elements(M1VideoBoardSet set)
    {
        ArgumentNullException.ThrowIfNull(set);
        var elements = new List<LayoutElement>
        {
            new TextLabelElement { Id = "title", Name = "Title", Text = set.Name, FontSize = 26, Bold = true, Colour = "#FFFFD24A", Align = TextAlign.Center, X = 20, Y = 10, Width = Width - 40, Height = 36 },
            new VideoScreenElement { Id = "monitor", Name = "Monitor", Source = VideoSource.Monitor, Fit = ImageFit.Uniform, X = 150, Y = 52, Width = Height, Height = 300 }
        };
        // The reel count is held to 1..4, so a profile with 0 reels still shows one and one with 6
        // shows four.
        int reels = Math.Clamp(set.Profile.Reels, 1, 4);
        // Centres the row of 100-wide reels with 12-wide gaps; for 4 reels (940 − 400 − 36) / 2 =
        // 252, giving reels at 252, 364, 476 and 588, with the last ending at 688 and leaving 252
        // on the right.
        double reelLeft = (Width - reels * 100 - (reels - 1) * 12) / 2.0;
        for (int i = 0; i < reels; i++)
        {
            elements.Add(new ReelElement
            {
                Id = $"reel{i}",
                Name = $"Reel {i + 1}",
                ReelIndex = i,
                SymbolsInView = 3,
                ShowPositionLabels = true,
                X = reelLeft + i * 112,
                Y = 370,
                Width = 100,
                Height = 240
            });
        }
        return elements;
    }
}
