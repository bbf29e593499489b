using Sellaren.Core.Boards.Mpu3;
using Sellaren.Core.Buttons;
using Sellaren.Core.Money;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Fonts;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.Mpu3;

/// <summary>
/// How an MPU3 game set takes shape as a layout: which files open it, and what layout a new one gets around one of them.
/// </summary>
/// <remarks>
/// A set is opened from its <c>.gam</c> or from a bare program image. Its profile is generated from the program ROMs and the <c>.gam</c>. When the
/// <c>.gam</c> names a layout and that layout imports, its artwork and click areas are used, with hidden buttons along the window's foot for the coins it
/// does not draw; otherwise a plain starter layout is built for the profile.
/// </remarks>
public sealed class Mpu3ProgramLayouts : IProgramLayouts
{
    /// <summary>The size the board's own layouts are drawn at.</summary>
    private const double Width = 940;
    private const double Height = 640;

    // IProgramLayouts

    /// <inheritdoc/>
    public string BoardKey { get; } = "mpu3";

    /// <inheritdoc/>
    public IReadOnlyList<(string Description, string Pattern)> ProgramFilters { get; } =
        [("MPU3 game set (*.gam)", "*.gam")];

    /// <inheritdoc/>
    public IReadOnlyList<(string Description, string Pattern)> ImageFilters { get; } =
        [("MPU3 program image (*.bin;*.p1)", "*.bin;*.p1")];

    /// <inheritdoc/>
    public bool ClaimsProgram(string path) => string.Equals(Path.GetExtension(path), ".gam", StringComparison.OrdinalIgnoreCase)
        && ClaimsGamSystem(GamFile.ReadSystem(path));

    /// <inheritdoc/>
    public bool ClaimsGamSystem(string? system) => system is not null && system.Trim().Equals("MPU3", StringComparison.OrdinalIgnoreCase);

    /// <inheritdoc/>
    public bool BuildsStarters { get; } = true;

    /// <inheritdoc/>
    public bool RebindsPrograms { get; } = false;

    /// <inheritdoc/>
    public (LayoutBundle Bundle, string MachineName) StarterFor(string programPath, ProgramLayoutContext context)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(programPath);

        // Any path that is not a .gam is opened as a program image.
        bool fromImage = !BareProgram.IsGam(programPath);
        GamFile gam;
        IReadOnlyList<byte[]> programRoms;
        try
        {
            gam = fromImage ? BareProgram.Synthesise("MPU3", Path.GetFileName(programPath)) : GamFile.Load(programPath);
            programRoms = fromImage ? [Mpu3BoardSet.ImageFile(programPath)] : Mpu3BoardSet.ProgramFiles(programPath, gam);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or FormatException or UnauthorizedAccessException or ArgumentException)
        {
            throw new ProgramLayoutException($"'{Path.GetFileName(programPath)}' could not be opened as an MPU3 {(fromImage ? "program image" : "game set")}: " +
                ex.Message, ex);
        }

        // A bare image has no layout to decode, so its profile gets no layout settings.
        var decoded = fromImage ? null : Mpu3BoardSet.DecodedLayout(programPath, gam);
        // A malformed layout gives no sections; its import below then falls back to the plain glass.
        FmlSections? sections = null;
        try { sections = decoded is null ? null : FmlSections.Read(decoded); }
        catch (InvalidDataException) { }
        var profile = Mpu3BoardSet.Generate(programRoms, gam, sections);
        // A blank or missing game name falls back to the file name.
        string name = gam.Game?.Trim() is { Length: > 0 } g ? g : Path.GetFileNameWithoutExtension(programPath);
        var (import, coins, importNote) = Import(decoded, gam, profile);
        // This also holds when the profile had no coin inputs at all (null). The comparison is
        // order-sensitive, so the same inputs in another order still replace them.
        if (coins.Count > 0 && profile.CoinInputs?.SequenceEqual(coins) is not true)
        {
            // The layout's coin buttons saved their inputs: those replace the coin inputs the profile had.
            profile = profile with
            {
                CoinInputs = coins,
                Provenance = $"{profile.Provenance}; coin mech lines 0-{coins.Count - 1} close inputs {string.Join(", ", coins)}, the layout's coin buttons",
            };
        }
        // This runs after the coin inputs are replaced, so the layout's own coin inputs are the
        // ones kept out of the closed switches.
        if (import is not null)
            profile = CompleteProfile(profile, import, coins);
        var set = new Mpu3BoardSet(name, profile, programRoms, fromImage ? null : Mpu3BoardSet.SetRam(programPath));

        // Program files are joined in order into one image. The ROM hash and the bundled file are
        // both that joined image.
        byte[] rom = [.. programRoms.SelectMany(f => f)];
        // The bundled ROM is named after the first ROM entry, always with ".bin", whatever its own
        // extension.
        string romName = Path.GetFileNameWithoutExtension(gam.Values("ROM")[0].Trim());
        var manifest = new LayoutManifest
        {
            Id = Guid.NewGuid().ToString("N"),
            Name = name,
            Board = "mpu3",
            CanvasWidth = Width,
            CanvasHeight = Height,
            BackgroundColour = "#FF101018",
            Roms = [new RomBinding(RomRole.Game, AssetHash.Sha256Hex(rom))],
            Elements = Elements(set),
        };

        Dictionary<string, byte[]>? assets = null;
        if (import is not null)
        {
            // The imported layout replaces the starter's elements, with hidden buttons for the coins it does not draw, and its buttons are named
            // for the inputs they press.
            manifest = import.ApplyTo(manifest, HiddenCoins(set, import.Elements, import.CanvasHeight));
            // A StartInput of -1 means none, and the autoplay map's start input is used instead.
            manifest = FmlButtonRoles.Name(manifest, FmlButtonRoles.Of(
                profile.StartInput >= 0 ? profile.StartInput : profile.Autoplay?.Start, profile.Autoplay?.Holds, profile.Autoplay?.Collect));
            assets = import.Assets;
        }

        var bundle = new LayoutBundle(manifest, assets, new Dictionary<string, byte[]> { [romName + ".bin"] = rom })
        {
            ProfileJson = Mpu3BoardSet.ProfileJson(profile, name),
        }.WithOtherEntries(set.FactoryEntries());

        string message = import is { } ? $"The layout {gam.Layout} was imported for {name}, with a profile generated from its set." :
            fromImage ? $"A plain starter layout was built for {name} from its program image; the settings a layout would hold are at the board's defaults and no battery RAM is fitted. Machine > Configuration sets them." :
            $"A starter layout was built for {name}, with a profile generated from its set.";
        if (profile.Autoplay is null)
            message += " The game's credit is not mapped yet, so the automatic player cannot run it.";
        if (import is not null)
        {
            // The fonts the imported layout calls for are collected from beside the set or from the known font files and packed into the bundle.
            var found = LayoutFontFiles.Collect(manifest, Path.GetDirectoryName(Path.GetFullPath(programPath)), context.FontFiles);
            bundle.WithOtherEntries(found.Entries);
            // Trim removes the leading space left when there was no earlier note.
            if (found.Missing.Count > 0)
                importNote = $"{importNote} It is lettered in {string.Join(", ", found.Missing)}, not found on this PC, so another typeface is drawn instead.".Trim();
        }
        return (bundle, importNote is null ? message : $"{message} {importNote}");
    }

    /// <inheritdoc/>
    public Task<ProgramRebind> RebindProgramAsync(LayoutBundle source, string sourcePath, string programPath, string destinationPath,
        ProgramLayoutContext context) => throw new ProgramLayoutException("MPU3 layouts cannot be rebound to another game set yet.");

    /// <summary>
    /// The profile with the switches the layout saved as closed closed as well: every closed input that maps to a switch, other than the coin inputs.
    /// </summary>
    public static Mpu3Profile CompleteProfile(Mpu3Profile profile, FmlImport import, IReadOnlyCollection<int> coinInputs)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(import);
        ArgumentNullException.ThrowIfNull(coinInputs);

        // Only inputs that map to a switch are held closed, and coin inputs never are, even where
        // the layout saved them closed.
        int[] closed = [.. import.ClosedSwitches.Where(i => Mpu3Board.InputSwitch(i).Item1 >= 0 && !coinInputs.Contains(i))];
        if (closed.Length == 0)
            return profile;

        string provenance = "switches " + string.Join(", ", closed) + " closed, as the layout saved them";
        // Empty provenance parts are dropped so the text never starts with "; ".
        return profile.WithSwitchesClosed(closed) with
        {
            Provenance = string.Join("; ", new[] { profile.Provenance, provenance }.Where(n => !string.IsNullOrEmpty(n))),
        };
    }

    // The starter layout

    /// <summary>
    /// An MPU3 cabinet in the layout editor's own vocabulary: its title, its LED digits, its credit, a strip of reels, its buttons with their keys, and its
    /// coin buttons.
    /// </summary>
    public static IReadOnlyList<LayoutElement> Elements(Mpu3BoardSet set)
    {
        ArgumentNullException.ThrowIfNull(set);
        var elements = new List<LayoutElement>
        {
            new TextLabelElement
            {
                Id = "title", Name = "Title", Text = set.Name, FontSize = 26, Bold = true, Colour = "#FFFFD24A",
                Align = TextAlign.Center, X = 20, Y = 14, Width = Width - 40, Height = 38,
            },
            new SegmentDisplayElement { Id = "leds", Name = "LED digits", Channel = 0, Digits = 8, X = 270, Y = 60, Width = 400, Height = 50 },
            new MoneyReadoutElement
            {
                Id = "credit", Name = "Credit", Source = MoneyReadoutSource.Credit, X = 330, Y = 400, Width = 280, Height = 40,
            },
        };

        // This draws at least one reel even when the profile says 0.
        int reels = Math.Clamp(set.Profile.Reels, 1, 4);
        // The reels are centred, each 120 wide with 16 between them, hence a stride of 136. For 4
        // reels the strip is 480 + 48 = 528, so the first reel starts at (940 - 528) / 2 = 206.
        double firstReelX = (Width - (reels * 120) - ((reels - 1) * 16)) / 2;
        for (int i = 0; i < reels; i++)
        {
            elements.Add(new ReelElement
            {
                Id = $"reel{i}", Name = $"Reel {i + 1}", ReelIndex = i, SymbolsInView = 3, ShowPositionLabels = true,
                X = firstReelX + (i * 136), Y = 130, Width = 120, Height = 240,
            });
        }

        (string caption, CabinetButton role, int row)[] buttons =
        [
            ("HOLD 1", CabinetButton.Button1, '1'),
            ("HOLD 2", CabinetButton.Button2, '2'),
            ("HOLD 3", CabinetButton.Button3, '3'),
            ("HOLD 4", CabinetButton.Button4, '4'),
            ("GAMBLE", CabinetButton.Gamble1, 'G'),
            ("COLLECT", CabinetButton.Collect, 'C'),
            ("START", CabinetButton.Start, ' '),
        ];
        // The tuple's char literals widen to their character codes, and each code becomes the
        // button's key.
        for (int i = 0; i < buttons.Length; i++)
        {
            // Where the profile maps no input for a role, the button is built with no input.
            int? input = Mpu3Panel.Input(buttons[i].role, set.Profile);
            elements.Add(new ButtonElement
            {
                Id = "btn" + i.ToString(System.Globalization.CultureInfo.InvariantCulture),
                Name = buttons[i].caption,
                Caption = buttons[i].caption,
                Button = buttons[i].role,
                Input = input is int n ? n.ToString(System.Globalization.CultureInfo.InvariantCulture) : null,
                Key = new(buttons[i].row),
                LitColour = "#FFE04030",
                X = 20 + (i * 110), Y = 470d, Width = 100, Height = 60,
            });
        }

        double coinX = 20;
        foreach (var (_, pence) in set.Profile.Coins())
        {
            elements.Add(CoinButton(pence, coinX, 550, 56, 44, hidden: false));
            coinX += 66;
        }
        return elements;
    }

    /// <summary>
    /// Hidden buttons, along the window's foot, for the coins the set takes that the imported layout does not draw.
    /// </summary>
    /// <remarks>Each takes the standard key for its denomination where the layout's own buttons leave it free.</remarks>
    static IEnumerable<LayoutElement> HiddenCoins(Mpu3BoardSet set, IReadOnlyList<LayoutElement> imported, double canvasHeight)
    {
        var placed = imported.OfType<ButtonElement>().ToArray();
        // A layout's coin button counts by its denomination where it has one and by its pence where it does not.
        var coins = new HashSet<int>([.. placed.Select(b => b.Coin is { } d ? Mpu3Panel.Pence(d) : b.CoinPence ?? 0).Where(p => p > 0)]);
        // The allocator starts with the keys the layout's buttons already hold, so a hidden coin
        // never takes one of them.
        var keyFor = StandardCoinKeys.Allocator(new HashSet<int>(placed.Where(b => b.Key is not null).Select(b => b.Key!.Key)));
        double x = 4;
        foreach (var (_, pence) in set.Profile.Coins().Where(c => !coins.Contains(c.Pence)))
        {
            // Each button is 20 tall and sits 24 above the foot, leaving a 4-unit margin. On a
            // canvas shorter than 24 it is pinned to the top. Buttons step by 44: 40 wide plus 4
            // apart.
            yield return CoinButton(pence, x, Math.Max(0, canvasHeight - 24), 40, 20, hidden: true) with
            {
                Key = keyFor(Mpu3Panel.Denomination(pence)),
            };
            x += 44;
        }
    }

    /// <summary>
    /// A coin carries its denomination or its raw pence, never both, and only a denomination gets a
    /// standard key.
    /// </summary>
    static ButtonElement CoinButton(int pence, double x, double y, double width, double height, bool hidden) => new()
    {
        Id = "coin" + pence.ToString(System.Globalization.CultureInfo.InvariantCulture),
        Name = "Coin " + Mpu3Panel.CoinLabel(pence),
        Caption = Mpu3Panel.CoinLabel(pence),
        Coin = Mpu3Panel.Denomination(pence),
        CoinPence = Mpu3Panel.Denomination(pence) is null ? pence : null,
        Key = Mpu3Panel.Denomination(pence) is { } d ? new(StandardCoinKeys.For(d)) : null,
        HideInViewMode = hidden,
        X = x, Y = y, Width = width, Height = height,
    };

    /// <summary>
    /// The imported layout the set's <c>.gam</c> names, with the coin inputs its buttons saved, or a note of why there is none. A set whose <c>.gam</c>
    /// names no layout shows the plain glass.
    /// </summary>
    static (FmlImport? Import, IReadOnlyList<int> CoinInputs, string? Note) Import(byte[]? decoded, GamFile gam, Mpu3Profile profile)
    {
        string? layout = gam.Layout;
        // A .gam that names no layout gets no note. The plain glass is shown without comment.
        if (layout is null || layout.Length <= 0)
            return (null, [], null);

        if (decoded is null)
            return (null, [], "Its layout " + layout + " is not a readable .fml in the set's folder, so the plain glass is shown.");

        try
        {
            // The binding gathers the coin buttons' inputs while the import runs. The tuple is
            // evaluated left to right, so CoinInputs is read only after ImportDecoded has filled
            // it.
            var binding = new Mpu3FmlBinding(profile);
            return (FmlImporter.ImportDecoded(decoded, binding, layout), binding.CoinInputs, null);
        }
        catch (Exception ex) when (ex is InvalidDataException or NotSupportedException or IOException or ArgumentException or FormatException or SixLabors.ImageSharp.ImageFormatException)
        {
            // Import failures become a note rather than an exception, so the set still opens, with
            // the starter layout.
            return (null, [], $"Its layout {layout} could not be imported ({ex.Message}), so the plain glass is shown.");
        }
    }
}
