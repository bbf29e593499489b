/*
 * Plugs the BLACKBOX board into the layout program seam: it claims .gam files whose system tag
 * reads BLACKBOX, and builds starter bundles from either a .gam or a bare program image.
 * StarterFor loads the set, builds a manifest with a title and reels from Elements, then tries to
 * import the .fml the .gam names. When that import succeeds, CompleteProfile fills the drafted
 * profile from it and the layout's fonts are packed in. The profile JSON and the set's factory
 * entries travel inside the bundle. Rebinding is not offered, so RebindsPrograms is false and
 * RebindProgramAsync throws.
 */
using System.Globalization;
using Sellaren.Core.Boards.BlackBox;
using Sellaren.Core.Money;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Fonts;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.BlackBox;

/// <summary>The first-class BLACKBOX program seam: claims the same top surface as the old .gam
/// bundles, while game assets live in generic program records and the Machine sidebar owns the
/// manifest -> profile -> rebind pipeline.</summary>
public sealed class BlackBoxProgramLayouts : IProgramLayouts
{
    /// <summary>
    /// The canvas size, which Elements also uses to centre the row of reels.
    /// </summary>
    private const double Width = 940d;
    private const double Height = 600d;

    /// <inheritdoc />
    public string BoardKey => "blackbox";

    /// <inheritdoc />
    public IReadOnlyList<(string Description, string Pattern)> ProgramFilters { get; } =
    [
        ("BLACKBOX game set (*.gam)", "*.gam"),
    ];

    /// <inheritdoc />
    public IReadOnlyList<(string Description, string Pattern)> ImageFilters { get; } =
    [
        ("BLACKBOX program image (*.bin)", "*.bin"),
    ];

    /// <inheritdoc />
    public bool ClaimsProgram(string path)
        => string.Equals(System.IO.Path.GetExtension(path), ".gam", StringComparison.OrdinalIgnoreCase)
           && ClaimsGamSystem(GamFile.ReadSystem(path));

    /// <summary>Whether a .gam's system tag says this machine. A missing or empty tag does not.</summary>
    public bool ClaimsGamSystem(string? system)
        => string.Equals(system?.Trim(), "BLACKBOX", StringComparison.OrdinalIgnoreCase);

    /// <inheritdoc />
    public bool BuildsStarters => true;
    /// <inheritdoc />
    public bool RebindsPrograms => false;

    /// <inheritdoc />
    public (LayoutBundle Bundle, string MachineName) StarterFor(string programPath, ProgramLayoutContext context)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(programPath);
        // Any path that is not a .gam counts as a program image, and a synthesised GamFile stands
        // in for it, so the ROM lookup below works the same way for both.
        bool image = !BareProgram.IsGam(programPath);
        GamFile gam;
        BlackBoxBoardSet set;
        try
        {
            gam = image
                ? BareProgram.Synthesise("BLACKBOX", Path.GetFileName(programPath))
                : GamFile.Load(programPath);
            set = image ? BlackBoxBoardSet.FromImage(programPath) : BlackBoxBoardSet.FromGam(programPath);
        }
        catch (Exception caught) when (caught is IOException or InvalidDataException or FormatException
            or UnauthorizedAccessException or ArgumentException)
        {
            // Only the listed exception kinds are turned into a ProgramLayoutException naming the
            // file and its kind; any other exception passes through unchanged.
            throw new ProgramLayoutException(
                $"'{Path.GetFileName(programPath)}' could not be opened as a BLACKBOX {(image ? "program image" : "game set")}: {caught.Message}", caught);
        }
        // The ROM name is the first comma-separated field of the first ROM value, without its
        // extension; for example, "prog.p1, 2" gives "prog", which is stored as "prog.bin".
        string rom = Path.GetFileNameWithoutExtension(gam.Values("ROM")[0].Split(',')[0].Trim());
        // The dictionary is case-insensitive and holds only the program ROM; the manifest records
        // it by its SHA-256, not by name.
        var roms = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase) { [rom + ".bin"] = set.ProgramRom };
        LayoutManifest manifest = new()
        {
            Id = Guid.NewGuid().ToString("N"),
            Name = set.Name,
            Board = "blackbox",
            CanvasWidth = Width,
            CanvasHeight = Height,
            BackgroundColour = "#FF101018",
            Roms = roms.Select(r => new RomBinding(RomRole.Game, AssetHash.Sha256Hex(r.Value))).ToList(),
            Elements = Elements(set)
        };

        BlackBoxProfile profile = set.Profile;
        FmlImport? import = null;
        string? importNote = null;
        (import, importNote) = ImportLayout(programPath, gam);
        // Stays null unless an import succeeds. In that case the import's assets become the
        // bundle's first asset set, and its manifest and completed profile replace the plain ones.
        Dictionary<string, byte[]>? first = null;
        if (import is not null)
        {
            manifest = import.ApplyTo(manifest, []);
            first = import.Assets;
            profile = CompleteProfile(profile, import, manifest);
        }
        // The profile is serialised into the bundle together with the set's name, and the set's
        // factory entries are added alongside it.
        LayoutBundle bundle = new LayoutBundle(manifest, first, roms) { ProfileJson = BlackBoxBoardSet.ProfileJson(profile, set.Name) }
            .WithOtherEntries(set.FactoryEntries());
        // A program image always gets the image note, even when an import happened; otherwise the
        // wording depends on whether an import happened.
        string note = image
            ? "A plain starter layout was built for " + set.Name + " from its program image; "
              + "no battery is fitted and the reels and coins are the board's defaults. "
              + "Machine > Configuration sets them."
            : import is not null
                ? $"The layout {gam.Layout} was imported for {set.Name}, with a profile generated from its set."
                : "A starter layout was built for " + set.Name + ", with a profile generated from its set.";
        if (import is not null)
        {
            // Font files are looked up beside the program's full path and in the context's font
            // list. Names not found are appended to the import note rather than failing the build.
            LayoutFontFiles.Found fonts = LayoutFontFiles.Collect(manifest,
                Path.GetDirectoryName(Path.GetFullPath(programPath)), context.FontFiles);
            bundle.WithOtherEntries(fonts.Entries);
            if (fonts.Missing.Count > 0)
                importNote = (importNote + " It is lettered in " + string.Join(", ", fonts.Missing)
                    + ", not found on this PC, so another typeface is drawn instead.").Trim();
        }
        // Any import note comes after the main note, separated by a space.
        return (bundle, importNote is null ? note : note + " " + importNote);
    }

    /// <summary>Completes a drafted profile from an imported layout.</summary>
    /// <remarks>Takes the reel steps of the lowest-numbered reel, the switches the layout holds closed
    /// and the coins its buttons take; where the layout has none, the drafted value stays.</remarks>
    public static BlackBoxProfile CompleteProfile(BlackBoxProfile profile, FmlImport import, LayoutManifest manifest)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(import);
        ArgumentNullException.ThrowIfNull(manifest);
        // Uses the lowest-keyed reel; for example, with keys 2 and 0 it takes reel 0's steps.
        if (import.ReelSteps.Count > 0)
            profile = profile with { ReelSteps = import.ReelSteps.OrderBy(r => r.Key).First().Value };

        // The 48 switches are packed into six bytes, bit n%8 of byte n/8. For example, switch 11
        // sets 0x08 in byte 1, and numbers outside 0-47 are dropped.
        byte[] closed = new byte[6];
        foreach (int switchNumber in import.ClosedSwitches.Where(i => i >= 0 && i < 48))
            closed[switchNumber / 8] |= (byte)(1 << switchNumber % 8);

        // A button counts as a coin when its CoinPence, or failing that its Coin denomination, is
        // positive and its Input is a plain unsigned integer with no sign or spaces. Only the
        // first button for each pence value is kept.
        List<BlackBoxCoinProfile> coins = manifest.Elements.OfType<ButtonElement>()
            .Where(b => (b.CoinPence ?? (b.Coin is { } coin ? CoinDenominations.Pence(coin) : null)) is > 0
                && int.TryParse(b.Input, NumberStyles.None, CultureInfo.InvariantCulture, out _))
            .Select(b => new BlackBoxCoinProfile(
                b.CoinPence ?? CoinDenominations.Pence(b.Coin!.Value),
                int.Parse(b.Input!, CultureInfo.InvariantCulture)))
            .DistinctBy(c => c.Pence)
            .ToList();

        // When no switch is closed, or no coin is found, the drafted value stays.
        return profile with
        {
            Switches = closed.Any(b => b != 0) ? Convert.ToHexString(closed) : profile.Switches,
            Coins = coins.Count > 0 ? coins : profile.Coins,
        };
    }

    /// <summary>
    /// Always throws, matching RebindsPrograms being false.
    /// </summary>
    public Task<ProgramRebind> RebindProgramAsync(LayoutBundle source, string? sourcePath, string programPath,
        string destinationPath, ProgramLayoutContext context)
        => throw new ProgramLayoutException($"BLACKBOX layouts cannot be rebound to another game set yet.");
    private static (FmlImport? Imported, string? Note) ImportLayout(string gamPath, GamFile gam)
    {
        string? layout = gam.Layout;
        // A set with no layout name is not an error, so it gives neither an import nor a note.
        if (string.IsNullOrEmpty(layout)) return (null, null);
        string? path = SetFolder.Find(gamPath, layout);
        if (path is null || !FmlImporter.IsLayoutFile(path))
            return (null, "Its layout " + layout + " is not a readable .fml in the set's folder, so the plain glass is shown.");
        // The listed failures become a note, and the starter falls back to the plain glass; any
        // other exception propagates to StarterFor.
        try { return (new FmlImporter().Import(path, new BlackBoxFmlBinding()), null); }
        catch (Exception caught) when (caught is InvalidDataException or NotSupportedException or IOException
            or UnauthorizedAccessException or ArgumentException or FormatException or SixLabors.ImageSharp.ImageFormatException)
        {
            return (null, $"Its layout {layout} could not be imported ({caught.Message}), so the plain glass is shown.");
        }
    }

    /// <summary>The machine-face geometry inside the frame: the set's title and the reels.</summary>
    public static IReadOnlyList<LayoutElement> Elements(BlackBoxBoardSet set)
    {
        ArgumentNullException.ThrowIfNull(set);
        var elements = new List<LayoutElement>
        {
            new TextLabelElement
            {
                // The title spans x 20 to 920, centred on the 940-wide canvas.
                Id = "title",
                Name = "Title",
                Text = set.Name,
                FontSize = 26d,
                Bold = true,
                Colour = "#FFFFD24A",
                Align = TextAlign.Center,
                X = 20d,
                Y = 14d,
                Width = 900d,
                Height = 38d
            },
        };

        // The reel count is clamped to 1-4. Each reel is 100 wide with 12 between reels, and the
        // margin centres the row. For 3 reels, (940 − 300 − 24) / 2 = 308, which puts the reels at
        // x 308, 420 and 532, leaving 308 on each side.
        int reels = Math.Clamp(set.Profile.Reels, 1, 4);
        double margin = (Width - reels * 100d - (reels - 1) * 12d) / 2d;
        for (int i = 0; i < reels; i++)
            elements.Add(new ReelElement
            {
                Id = $"reel{i}",
                Name = $"Reel {i + 1}",
                ReelIndex = i,
                SymbolsInView = 3d,
                ShowPositionLabels = true,
                X = margin + i * (100d + 12d),
                Y = 140d,
                Width = 100d,
                Height = 240d,
            });
        return elements;
    }
}
