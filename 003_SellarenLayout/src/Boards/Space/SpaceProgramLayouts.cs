/*
 * Builds starter layout bundles for the spACE board from either a .gam game set or a bare program
 * image. StarterFor loads the set and packs its program ROM, and any sound ROM, with SHA-256
 * bindings. It lays out default elements and, when a .gam names a readable layout, imports it in
 * their place, adds hidden coin buttons, names button roles and gathers fonts. It returns the
 * bundle with a sentence telling what was built. Rebinding is refused.
 */
using System.Globalization;
using System.IO;
using Sellaren.Core.Boards.Space;
using Sellaren.Core.Buttons;
using Sellaren.Core.Money;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Fonts;
using Sellaren.Layout.Import;
using SixLabors.ImageSharp;

namespace Sellaren.Layout.Boards.Space;

/// <summary>Starter layouts for the spACE board, from its <c>.gam</c> game sets and bare program images.</summary>
public sealed class SpaceProgramLayouts : IProgramLayouts
{
    /// <summary>
    /// The canvas size in layout units; the default element positions are worked out from it, so
    /// the title is 940 - 40 = 900 wide.
    /// </summary>
    private const double Width = 940, Height = 640;

    public string BoardKey => "space";

    /// <summary>
    /// Only a file with a .gam extension, in any case, is opened, and only to read its system
    /// entry.
    /// </summary>
    public bool ClaimsProgram(string path)
        => string.Equals(Path.GetExtension(path), ".gam", StringComparison.OrdinalIgnoreCase)
            && ClaimsGamSystem(GamFile.ReadSystem(path));

    /// <summary>
    /// Trimmed and compared ignoring case, so " SPACE " matches; a null system gives false.
    /// </summary>
    public bool ClaimsGamSystem(string? system)
        => string.Equals(system?.Trim(), "spACE", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A program counts as known when a RAM map is registered for its SHA-1.
    /// </summary>
    public bool KnowsProgram(string programSha1) => SpaceKnownRamMaps.Find(programSha1) is not null;

    public bool BuildsStarters => true;
    /// <summary>
    /// Kept false because RebindProgramAsync always throws.
    /// </summary>
    public bool RebindsPrograms => false;

    public (LayoutBundle Bundle, string MachineName) StarterFor(string programPath, ProgramLayoutContext context)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(programPath);
        // Any path that is not a .gam is treated as a bare image, and a spACE description is made
        // up for it from the file name.
        bool bare = !BareProgram.IsGam(programPath);
        GamFile description;
        SpaceBoardSet set;
        try
        {
            description = bare ? BareProgram.Synthesise("spACE", Path.GetFileName(programPath)) : GamFile.Load(programPath);
            set = bare ? SpaceBoardSet.FromImage(programPath) : SpaceBoardSet.FromGam(programPath);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or FormatException or UnauthorizedAccessException or ArgumentException)
        {
            // Only these I/O and format failures are wrapped, with the file name and kind; any
            // other exception passes up unchanged.
            throw new ProgramLayoutException($"'{Path.GetFileName(programPath)}' could not be opened as a spACE {(bare ? "program image" : "game set")}: {ex.Message}", ex);
        }
        byte[] program = set.ProgramRom;
        // The first ROM value, trimmed and without its extension, names the stored files, so "
        // game.p1 " gives game.bin and game-sound.bin.
        string programName = Path.GetFileNameWithoutExtension(description.Values("ROM")[0].Trim());
        var files = new Dictionary<string, byte[]> { [programName + ".bin"] = program };
        // Each ROM is bound by the SHA-256 of its bytes; the sound binding is added only when the
        // set has a sound ROM.
        var bindings = new List<RomBinding> { new(RomRole.Game, AssetHash.Sha256Hex(program)) };
        if (set.SoundRom is { } sound)
        {
            files[programName + "-sound.bin"] = sound;
            bindings.Add(new RomBinding(RomRole.Sound, AssetHash.Sha256Hex(sound)));
        }
        // Each call gets a new id, written as 32 hex digits with no hyphens.
        var manifest = new LayoutManifest
        {
            Id = Guid.NewGuid().ToString("N"), Name = set.Name, Board = "space",
            CanvasWidth = Width, CanvasHeight = Height, BackgroundColour = "#FF101018",
            Roms = bindings, Elements = Elements(set),
        };
        // Bare images never import a layout. The PCP flag is true when the set has a reel
        // controller.
        var imported = bare ? (null, null) : ImportLayout(programPath, description, pcp: set.ReelMcu is not null);
        FmlImport? layout = imported.Item1;
        string? layoutNote = imported.Item2;
        Dictionary<string, byte[]>? assets = null;
        if (layout is not null)
        {
            // The imported layout replaces the defaults. The hidden coins are passed in so that
            // coins its own buttons lack can still be inserted.
            manifest = layout.ApplyTo(manifest, HiddenCoins(set, layout.Elements, layout.CanvasHeight));
            // The start input is the profile's StartInput when it is zero or more, otherwise the
            // autoplay start, which may be null.
            manifest = FmlButtonRoles.Name(manifest, FmlButtonRoles.Of(set.Profile.StartInput >= 0 ? set.Profile.StartInput : set.Profile.Autoplay?.Start, set.Profile.Autoplay?.Holds, set.Profile.Autoplay?.Collect));
            assets = layout.Assets;
        }
        var bundle = new LayoutBundle(manifest, assets, files) { ProfileJson = SpaceBoardSet.ProfileJson(set.Profile, set.Name) }
            .WithOtherEntries(set.FactoryEntries());
        // Three cases: an imported layout, a bare image, or a game set without an imported layout.
        string lead = layout is not null
            ? $"The layout {description.Layout} was imported for {set.Name}, with a profile generated from its set."
            : bare ? $"A plain starter layout was built for {set.Name} from its program image; DIPs are off, and no sound ROM, battery RAM or PCP reel controller is fitted (a PCP game's reels need its controller program). Machine > Configuration sets them." : $"A starter layout was built for {set.Name}, with a profile generated from its set.";
        // The fonts the imported layout uses are gathered; any not found are named in the note.
        if (layout is not null)
        {
            // Fonts are looked for in the program's folder and in the context's font files.
            var found = LayoutFontFiles.Collect(manifest, Path.GetDirectoryName(Path.GetFullPath(programPath)), context.FontFiles);
            bundle.WithOtherEntries(found.Entries);
            if (found.Missing.Count > 0)
            {
                layoutNote = $"{layoutNote} It is lettered in {string.Join(", ", found.Missing)}, not found on this PC, so another typeface is drawn instead.".Trim();
            }
        }
        // Any layout or font note follows the lead sentence after a space.
        return (bundle, layoutNote is null ? lead : $"{lead} {layoutNote}");
    }

    /// <summary>
    /// Always throws, whatever the arguments.
    /// </summary>
    public Task<ProgramRebind> RebindProgramAsync(LayoutBundle source, string? sourcePath, string programPath, string destinationPath, ProgramLayoutContext context)
        => throw new ProgramLayoutException("spACE layouts cannot be rebound to another game set yet.");

    /// <summary>The title, the alpha display, the LED digits, the credit, the reels, the buttons and the coins.</summary>
    public static IReadOnlyList<LayoutElement> Elements(SpaceBoardSet set)
    {
        ArgumentNullException.ThrowIfNull(set);
        var elements = new List<LayoutElement>
        {
            new TextLabelElement { Id = "title", Name = "Title", Text = set.Name, FontSize = 26, Bold = true, Colour = "#FFFFD24A", Align = TextAlign.Center, X = 20, Y = 14, Width = Width - 40, Height = 38 },
            new AlphaDisplayElement { Id = "alpha", Name = "Display", Cells = 16, X = 170, Y = 56, Width = 600, Height = 44 },
            new SegmentDisplayElement { Id = "leds", Name = "LED digits", Channel = 0, Digits = 32, X = 20, Y = 104, Width = Width - 40, Height = 22 },
            new MoneyReadoutElement { Id = "credit", Name = "Credit", Source = MoneyReadoutSource.Credit, X = 330, Y = 400, Width = 280, Height = 40 },
        };
        // The reel count is kept between 1 and 4 whatever the profile says.
        int reels = Math.Clamp(set.Profile.Reels, 1, 4);
        // The reel row is centred: with 3 reels, (940 - 300 - 24) / 2 = 308, so the reels start at
        // 308, 420 and 532.
        double reelWidth = 100, reelGap = 12, reelsX = (Width - reels * reelWidth - (reels - 1) * reelGap) / 2;
        for (int i = 0; i < reels; i++)
        {
            elements.Add(new ReelElement { Id = $"reel{i}", Name = $"Reel {i + 1}", ReelIndex = i, SymbolsInView = 3, ShowPositionLabels = true, X = reelsX + i * (reelWidth + reelGap), Y = 130, Width = reelWidth, Height = 240 });
        }
        // Keys: Z, X and C hold, B collects and the space bar starts.
        var controls = new (string Caption, CabinetButton Button, int Key)[] { ("HOLD 1", CabinetButton.Hold1, 'Z'), ("HOLD 2", CabinetButton.Hold2, 'X'), ("HOLD 3", CabinetButton.Hold3, 'C'), ("COLLECT", CabinetButton.Collect, 'B'), ("START", CabinetButton.Start, ' ') };
        for (int i = 0; i < controls.Length; i++)
        {
            // The board input comes from the profile's panel mapping; when there is none, the
            // button's Input stays null.
            int? input = SpacePanel.Input(controls[i].Button, set.Profile);
            elements.Add(new ButtonElement
            {
                Id = "btn" + i.ToString(CultureInfo.InvariantCulture), Name = controls[i].Caption, Caption = controls[i].Caption, Button = controls[i].Button,
                Input = input?.ToString(CultureInfo.InvariantCulture), Key = new KeyChord(controls[i].Key), LitColour = "#FFE04030",
                X = 20 + i * 110, Y = 470, Width = 100, Height = 60,
            });
        }
        // The coins the set accepts sit in a row along the foot of the page.
        double coinX = 20;
        // Coins are placed 66 apart from x = 20, in the profile's order.
        foreach (var coin in set.Profile.Coins())
        {
            int pence = coin.Pence;
            elements.Add(CoinButton(pence, coinX, 550, 56, 44, hidden: false));
            coinX += 66;
        }
        return elements;
    }

    /// <summary>
    /// A coin with a standard denomination gets Coin and its standard key; any other value has Coin
    /// null, carries its raw pence in CoinPence and has no key.
    /// </summary>
    private static ButtonElement CoinButton(int pence, double x, double y, double width, double height, bool hidden)
        => new()
        {
            Id = "coin" + pence.ToString(CultureInfo.InvariantCulture), Name = "Coin " + SpacePanel.CoinLabel(pence),
            Caption = SpacePanel.CoinLabel(pence), Coin = SpacePanel.Denomination(pence), CoinPence = SpacePanel.Denomination(pence) is null ? pence : null,
            Key = SpacePanel.Denomination(pence) is { } denomination ? new KeyChord(StandardCoinKeys.For(denomination)) : null, HideInViewMode = hidden,
            X = x, Y = y, Width = width, Height = height,
        };

    /// <summary>Every coin in the set that the imported layout's own coin positions do not already cover, stacked at the foot of the screen and hidden in view mode.</summary>
    private static IEnumerable<LayoutElement> HiddenCoins(SpaceBoardSet set, IReadOnlyList<LayoutElement> imported, double canvasHeight)
    {
        // The pence values the imported buttons already cover, by denomination or raw pence;
        // buttons with neither give 0 and are dropped.
        var taken = imported.OfType<ButtonElement>().Select(b => b.Coin is { } c ? SpacePanel.Pence(c) : b.CoinPence ?? 0).Where(p => p > 0).ToHashSet();
        // Keys already taken by the imported buttons, so a hidden coin never reuses one.
        Func<CoinDenomination?, KeyChord> keyFor = StandardCoinKeys.Allocator(imported.OfType<ButtonElement>().Where(b => b.Key is not null).Select(b => b.Key!.Key).ToHashSet());
        double x = 4;
        foreach (var coin in set.Profile.Coins().Where(c => !taken.Contains(c.Pence)))
        {
            int pence = coin.Pence;
            // Hidden coins are 40 wide and 44 apart from x = 4, placed 24 above the canvas bottom
            // but never above 0. The allocator's key replaces the standard key CoinButton set.
            // Being an iterator, this runs only when the result is enumerated.
            yield return CoinButton(pence, x, Math.Max(0, canvasHeight - 24), 40, 20, hidden: true) with { Key = keyFor(SpacePanel.Denomination(pence)) };
            x += 44;
        }
    }

    private static (FmlImport? Layout, string? Note) ImportLayout(string gamPath, GamFile gam, bool pcp)
    {
        string? declared = gam.Layout;
        if (declared is null || declared.Length == 0)
        {
            // No declared layout gives neither a layout nor a note.
            return (null, null);
        }
        string directory = Path.GetDirectoryName(Path.GetFullPath(gamPath))!;
        // The declared name is resolved through the set's folder; a missing or non-layout file
        // leaves a note and the plain glass.
        string? file = SetFolder.Find(gamPath, declared);
        if (file is null || !FmlImporter.IsLayoutFile(file))
        {
            return (null, $"Its layout {declared} is not a readable .fml in the set's folder, so the plain glass is shown.");
        }
        try
        {
            // The binding is told whether the set has a PCP reel controller.
            return (new FmlImporter().Import(file, new SpaceFmlBinding(pcp)), null);
        }
        catch (Exception ex) when (ex is InvalidDataException or NotSupportedException or IOException or UnauthorizedAccessException or ArgumentException or FormatException or ImageFormatException)
        {
            // Import failures, including ImageSharp image errors, become a note rather than an
            // exception, so a starter is still built.
            return (null, $"Its layout {declared} could not be imported ({ex.Message}), so the plain glass is shown.");
        }
    }

    /// <summary>
    /// Matches the .gam extension ClaimsProgram accepts.
    /// </summary>
    public IReadOnlyList<(string Description, string Pattern)> ProgramFilters { get; } =
        [("spACE game set (*.gam)", "*.gam")];
    /// <summary>The bare program image the spACE board runs from.</summary>
    public IReadOnlyList<(string Description, string Pattern)> ImageFilters { get; } =
        [("spACE program image (*.bin)", "*.bin")];
}
