using System.Text;
using Sellaren.Core.Boards.Mpu5;
using Sellaren.Core.Money;
using static System.IO.Path;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Import;
using Sellaren.Layout.Library;

namespace Sellaren.Layout.Boards.Mpu5;

/// <summary>
/// The MPU5 entry on the program registry: it claims MPU5 game sets and program images and builds
/// a starter layout for them — a title, the alphanumeric display, the 8-digit LED display, five
/// reels, the panel switches and the coin buttons.
/// </summary>
/// <remarks>
/// When the set holds its own layout file, that layout is imported over the starter, which then
/// only adds what the import lacks. A set that belongs to a linked group is composed with the
/// other units of the group.
/// </remarks>
public sealed class Mpu5ProgramLayouts : IProgramLayouts
{
    /// <summary>The starter layout's canvas size.</summary>
    private const double Width = 940, Height = 640;

    /// <summary>The panel switch inputs the starter offers a button for.</summary>
    private static readonly int[] PanelInputs = [32, 33, 34, 35, 36, 37, 38, 39, 47];

    /// <summary>The coins the starter offers a button for, with their captions.</summary>
    private static readonly (CoinDenomination Coin, string Caption)[] Coins =
    [
        (CoinDenomination.Pound, "£1"), (CoinDenomination.FiftyPence, "50p"),
        (CoinDenomination.TwentyPence, "20p"), (CoinDenomination.TenPence, "10p"),
        (CoinDenomination.TwoPounds, "£2"), (CoinDenomination.FivePence, "5p"),
    ];

    public string BoardKey => "mpu5";

    /// <summary>
    /// Only .gam files are claimed, and the set's system is read only for those.
    /// </summary>
    public bool ClaimsProgram(string path) =>
        GetExtension(path).Equals(".gam", StringComparison.OrdinalIgnoreCase) && ClaimsGamSystem(GamFile.ReadSystem(path));

    /// <summary>
    /// Claims a game set whose system is named MPU5.
    /// </summary>
    public bool ClaimsGamSystem(string? system) =>
        system != null && system.Trim().Equals("MPU5", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// True only for a program hash in the known ROM list.
    /// </summary>
    public bool KnowsProgram(string programSha1) => Mpu5KnownRoms.Find(programSha1) is not null;

    /// <summary>MPU5 sets and program images get a generated starter layout.</summary>
    public bool BuildsStarters => true;

    /// <summary>
    /// MPU5 layouts cannot be rebound to another program.
    /// </summary>
    public bool RebindsPrograms => false;

    /// <summary>
    /// Builds the starter for a set or program image. A set that belongs to a linked group is
    /// composed with the other units of the group; when one of them cannot be loaded, the set
    /// runs alone.
    /// </summary>
    public (LayoutBundle Bundle, string MachineName) StarterFor(string programPath, ProgramLayoutContext context)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(programPath);
        // Only a game set can belong to a linked group; the group is found by its unit sets.
        var decoded = BareProgram.IsGam(programPath) ? Mpu5LinkGroup.UnitGams(programPath) : null;
        if (decoded is null) return SingleStarter(programPath);
        var full = GetFullPath(programPath);
        // The unit index matches by full path, ignoring case; it is -1 when the set's path is not
        // in the list.
        var programUnit = decoded.ToList().FindIndex(g => string.Equals(g, full, StringComparison.OrdinalIgnoreCase));
        // The single starter is built first because its bundle, with any imported layout and RAM,
        // supplies this unit.
        var (bundle, note) = SingleStarter(programPath);
        // Every unit of the group is loaded: this set from its own bundle, the others from their sets.
        var members = new List<Mpu5BoardSet>(decoded.Count);
        try
        {
            // Members are added in group order, so a member's index is its unit number.
            for (var unit = 0; unit < decoded.Count; unit++)
                members.Add(unit == programUnit
                    ? Mpu5BoardSet.Load(bundle)
                    : Mpu5BoardSet.FromGam(decoded[unit]));
        }
        catch (Exception e) when (e is IOException or InvalidDataException or FormatException or UnauthorizedAccessException or ArgumentException)
        {
            // A failure on any unit drops the whole group; the single starter's bundle is returned
            // unchanged.
            return (bundle, $"{note} It is one of a linked group of {decoded.Count} machines, but {e.Message}, so it runs alone.");
        }
        // Unit 0 is the top box; unit 2, for example, reads "base unit 2's glass".
        var coreUnit = programUnit == 0 ? "the top box's glass" : $"base unit {programUnit}'s glass";
        return (Mpu5LinkBoardSet.Compose(bundle, members, programUnit),
            $"{note} It is one of a linked group of {decoded.Count} machines, all run together, shown on {coreUnit}.");
    }

    /// <summary>
    /// For the first unit of a linked group, the set of the second unit; otherwise <c>null</c>.
    /// </summary>
    public string? PlayedFrom(string programPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(programPath);
        var units = Mpu5LinkGroup.UnitGams(programPath);
        // Only the first unit maps to another set; later units and sets outside a group give null.
        return units is not null && string.Equals(units[0], GetFullPath(programPath), StringComparison.OrdinalIgnoreCase)
            ? units[1]
            : null;
    }

    /// <summary>
    /// Which unit of its linked group the set is: the first, or another one; <c>null</c> when it
    /// is not in a group.
    /// </summary>
    public Sellaren.Layout.Library.LinkedUnit? LinkRole(string programPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(programPath);
        var units = Mpu5LinkGroup.UnitGams(programPath);
        // Every unit other than the first is reported as Second, third and later ones included.
        return units is null ? null
            : string.Equals(units[0], GetFullPath(programPath), StringComparison.OrdinalIgnoreCase)
                ? Sellaren.Layout.Library.LinkedUnit.Front
                : Sellaren.Layout.Library.LinkedUnit.Second;
    }

    private static (LayoutBundle Bundle, string Note) SingleStarter(string programPath)
    {
        // Any path that is not a game set is treated as a bare program image.
        var bareImage = !BareProgram.IsGam(programPath);

        GamFile gam;
        IReadOnlyList<byte[]> files;
        try
        {
            gam = bareImage
                ? BareProgram.Synthesise("MPU5", GetFileName(programPath))
                : GamFile.Load(programPath);
            // A bare image is its own single program file.
            files = bareImage ? [RomImage.Load(programPath)] : Mpu5BoardSet.ProgramFiles(programPath, gam);
        }
        catch (Exception e) when (e is IOException or InvalidDataException or FormatException or UnauthorizedAccessException or ArgumentException)
        {
            throw new ProgramLayoutException(
                $"'{GetFileName(programPath)}' could not be opened as an MPU5 {(bareImage ? "program image" : "game set")}: {e.Message}", e);
        }

        // The set's own layout file, when it has one: the profile is generated with its sections
        // and takes its reel steps from it, and it is imported over the starter below.
        var layoutBytes = bareImage ? null : Mpu5BoardSet.DecodedLayout(programPath, gam);

        var profile = Mpu5ProfileGenerator.Generate(files, gam.Text, null);
        if (layoutBytes is not null)
        {
            try
            {
                var sections = FmlSections.Read(layoutBytes);
                profile = Mpu5ProfileGenerator.Generate(files, gam.Text, sections);
                // Form records are preferred; when they yield null, the stream after the sections
                // is read instead. A failure here keeps the generated reel steps.
                profile = profile.WithLayoutReelSteps(
                    FmlImporter.FormRecords(layoutBytes, sections) ?? FmlStreamReader.Read(layoutBytes, sections.End));
            }
            catch (Exception e) when (e is InvalidDataException or NotSupportedException or FormatException or ArgumentException) { }
        }
        var name = SetName(gam, programPath);
        // All program files are joined into one image, named after the game's ROM.
        var programBytes = files.SelectMany(f => f).ToArray();
        // With no ROM named, the image is "program.bin"; "game.p1" gives "game.bin".
        var programFile = $"{GetFileNameWithoutExtension(gam.Rom ?? "program")}.bin";
        var others = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase) { [programFile] = programBytes };

        // A new id is made on every call, so two starters for the same set never share one.
        var manifest = new LayoutManifest
        {
            Id = Guid.NewGuid().ToString("N"),
            Name = name,
            Board = "mpu5",
            CanvasWidth = Width,
            CanvasHeight = Height,
            BackgroundColour = "#FF101018",
            // The game ROM, identified by the hash of the joined program image.
            Roms = [new RomBinding(RomRole.Game, AssetHash.Sha256Hex(programBytes))],
            Elements = Elements(name, profile.StartInput),
        };

        var (import, presentation) = Import(layoutBytes, gam);
        var assets = (Dictionary<string, byte[]>?)null;
        if (import is not null)
        {
            // The £1 coin's standard key is freed for the £1 coin before the missing elements are added.
            import = import with { Elements = FreePoundKey(import.Elements) };
            var extras = Unplaced(import.Elements, import.CanvasWidth, import.CanvasHeight).ToArray();
            var below = extras.Where(e => e.Y >= import.CanvasHeight).ToArray();
            // Only added elements below the canvas, such as the alpha display, push the footer
            // down; a canvas 600 high with the alpha at 610 and 60 high gives 680.
            var footerBottom = below.Length == 0 ? import.CanvasHeight : below.Max(e => e.Y + e.Height) + 10;
            manifest = import.ApplyTo(manifest, extras, footerBottom);
            manifest = FmlButtonRoles.Name(
                manifest, FmlButtonRoles.Of(profile.StartInput, profile.Autoplay?.Holds, profile.Autoplay?.Collect));
            // Artwork assets come only from an import; the plain starter has none.
            assets = import.Assets;
        }

        var bundle = new LayoutBundle(manifest, assets, others)
        {
            ProfileJson = Mpu5BoardSet.ProfileJson(profile, name),
        };
        var note = new StringBuilder(import is null
            ? (bareImage
                ? $"A plain starter layout was built for {name} from its program image; DIPs are off and no sound ROM is fitted. Machine > Configuration sets them."
                : $"A starter layout was built for {name}, with a profile generated from its set.")
            : $"The layout {gam.Layout} was imported for {name}, with a profile generated from its set.");
        if (!bareImage)
        {
            // The set's battery RAM, when it is a 64K or 128K image, travels with the layout as
            // embedded content, so the machine starts from it.
            var ram = Mpu5BoardSet.SetRamPath(programPath);
            // Only files of exactly 65,536 or 131,072 bytes are carried; any other size is left
            // out without a note.
            if (ram is not null && new FileInfo(ram).Length is 64 * 1024 or 128 * 1024)
            {
                bundle.OtherEntries["mpu5/factory.ram"] = File.ReadAllBytes(ram);
                // The manifest declares embeddedContent because the RAM now travels inside the
                // bundle.
                bundle.Manifest = bundle.Manifest with
                {
                    RequiredFeatures = [.. bundle.Manifest.RequiredFeatures, "embeddedContent"],
                };
                note.Append(" It carries the set's battery RAM, ").Append(GetFileName(ram))
                    .Append(", which it starts from and Machine > Restore Set's RAM loads.");
            }
        }
        if (profile.Autoplay is null)
        {
            note.Append(" The game's credit is not mapped yet, so the automatic player cannot run it.");
        }
        if (presentation is not null)
        {
            note.Append(' ').Append(presentation);
        }
        return (bundle, note.ToString());
    }

    /// <summary>MPU5 layouts cannot be rebound to another game set.</summary>
    public Task<ProgramRebind> RebindProgramAsync(
        LayoutBundle source,
        string sourcePath,
        string programPath,
        string destinationPath,
        ProgramLayoutContext context) =>
        throw new ProgramLayoutException(
            "MPU5 layouts cannot be rebound to another game set yet.");

    /// <summary>
    /// What an imported layout lacks: the alphanumeric display when it has none, and a button for
    /// each coin that none of its buttons takes.
    /// </summary>
    internal static IEnumerable<LayoutElement> Unplaced(IReadOnlyList<LayoutElement> imported, double canvasWidth, double canvasHeight)
    {
        if (!imported.OfType<AlphaDisplayElement>().Any())
        {
            // The display is 600 wide at most, keeping a 10-unit margin each side; a 500-wide
            // canvas gives 480 at x 10.
            var width = Math.Min(600, canvasWidth - 20);
            yield return Alpha((canvasWidth - width) / 2, canvasHeight + 10, width, 60);
        }
        // The coins the imported buttons already take, in pence.
        var existing = imported.OfType<ButtonElement>().ToArray();
        // A coin with no pence value counts as 0 and is dropped, so it never blocks an added
        // button.
        var coins = new HashSet<int>(existing
            .Select(b => b.Coin is { } coin ? Mpu5FmlBinding.Pence(coin) ?? 0 : b.CoinPence ?? 0)
            .Where(p => p > 0));
        // The added coin buttons get keys the imported buttons do not use.
        var keyFor = StandardCoinKeys.Allocator(new HashSet<int>(existing.Where(b => b.Key is not null).Select(b => b.Key!.Key)));
        var x = 4;
        // The extra buttons sit at the foot of the canvas.
        var foot = Math.Max(0, canvasHeight - 24);
        foreach (var button in Coins)
        {
            var pence = Mpu5FmlBinding.Pence(button.Coin);
            // A coin whose pence are unknown always gets a button, since 0 is never in the set.
            if (!coins.Contains(pence ?? 0))
            {
                yield return new ButtonElement
                {
                    Id = "coin-" + button.Caption,
                    Name = "Coin " + button.Caption,
                    Caption = button.Caption,
                    Coin = button.Coin,
                    Key = keyFor(button.Coin),
                    HideInViewMode = true,
                    X = x,
                    Y = foot,
                    Width = 40,
                    Height = 20,
                };
                // A 40-wide button plus a 4 gap, so the third added button starts at x 92.
                x += 44;
            }
        }
    }

    /// <summary>
    /// Takes the £1 coin's standard key off any imported button that is not the £1 coin, so the
    /// key is left for the £1 coin.
    /// </summary>
    internal static IReadOnlyList<LayoutElement> FreePoundKey(IReadOnlyList<LayoutElement> imported) =>
    [
        .. imported.Select(e => e is ButtonElement { Key.Key: var key } b
            && key == StandardCoinKeys.For(CoinDenomination.Pound)
            && b.Coin != CoinDenomination.Pound && b.CoinPence != 100
                ? b with { Key = null } : e),
    ];

    public static IReadOnlyList<LayoutElement> Elements(string name, int startInput)
    {
        var elements = new List<LayoutElement>
        {
            new TextLabelElement
            {
                Id = "title", Name = "Title", Text = name, FontSize = 26, Bold = true, Colour = "#FFFFD24A",
                Align = TextAlign.Center, X = 20, Y = 14, Width = 900, Height = 38,
            },
            Alpha(170, 60, 600, 60),
            new SegmentDisplayElement
            {
                Id = "leds", Name = "LED digits", Channel = 1, Digits = 8, X = 270, Y = 130, Width = 400, Height = 40,
            },
        };
        const double reelWidth = 120, reelGap = 16;
        var stripTop = 138.0;
        // Reels start at x 138 with a 136 pitch, so reel 4 spans 682 to 802.
        for (var i = 0; i < 5; i++)
        {
            elements.Add(new ReelElement
            {
                Id = $"reel{i}", Name = $"Reel unit {i}", ReelIndex = i, SymbolsInView = 3, ShowPositionLabels = true,
                X = stripTop + i * (reelWidth + reelGap), Y = 180, Width = reelWidth, Height = 200,
            });
        }
        // Start comes first and is never repeated: 9 buttons when it is a panel input, 10 when it
        // is not.
        var inputs = new[] { startInput }.Concat(PanelInputs.Where(n => n != startInput)).ToArray();
        for (var i = 0; i < inputs.Length; i++)
        {
            var slot = inputs[i];
            var isStart = slot == startInput;
            elements.Add(new ButtonElement
            {
                Id = $"sw{slot}",
                Name = isStart ? "Start" : $"Switch {slot}",
                Caption = isStart ? "START" : $"SW {slot}",
                Input = slot.ToString(System.Globalization.CultureInfo.InvariantCulture),
                LitColour = "#FFE04030",
                Key = isStart ? new KeyChord(32) : null, // Space presses Start
                X = 20 + i * 100,
                Y = 410,
                Width = 92,
                Height = 50,
            });
        }
        // One button per coin, on the coin's standard key.
        var x = 20;
        foreach (var button in Coins)
        {
            elements.Add(new ButtonElement
            {
                Id = "coin-" + button.Caption,
                Name = "Coin " + button.Caption,
                Caption = button.Caption,
                Coin = button.Coin,
                Key = new KeyChord(StandardCoinKeys.For(button.Coin)),
                X = x,
                Y = 520,
                Width = 56,
                Height = 44,
            });
            // 56 wide plus a 10 gap, so the six coins end at x 406.
            x += 66;
        }
        return elements;
    }

    /// <summary>
    /// The alphanumeric display, sixteen cells wide.
    /// </summary>
    private static AlphaDisplayElement Alpha(double x, double y, double width, double height) => new()
    {
        Id = "alpha", Name = "Alpha display", Cells = 16, X = x, Y = y, Width = width, Height = height,
    };

    /// <summary>The title over the glass: the game's own, its version appended when it has one.</summary>
    private static string SetName(GamFile gam, string gamPath)
    {
        var game = gam.Game?.Trim();
        // A missing or blank game name falls back to the file name without its extension.
        var title = game is { Length: > 0 } ? game : GetFileNameWithoutExtension(gamPath);
        var version = gam.Value("Version")?.Trim();
        return version is { Length: > 0 } ? $"{title} {version}" : title;
    }

    /// <summary>
    /// The set's own layout when it names one, imported from its decoded bytes; the returned note
    /// reports a layout that could not be read or imported.
    /// </summary>
    private static (FmlImport? Import, string? Note) Import(byte[]? decoded, GamFile gam)
    {
        var layoutFile = gam.Layout;
        // A set naming no layout gets no import and no note.
        if (layoutFile is not { Length: > 0 })
        {
            return (null, null);
        }
        if (decoded is null)
        {
            return (null, $"Its layout {layoutFile} is not a readable layout file in the set's folder, so the plain glass is shown.");
        }
        try
        {
            // Only the listed exceptions become a note; any other propagates.
            return (FmlImporter.ImportDecoded(decoded, new Mpu5FmlBinding(), layoutFile), null);
        }
        catch (Exception e) when (e is InvalidDataException or NotSupportedException or IOException or ArgumentException or FormatException or SixLabors.ImageSharp.ImageFormatException)
        {
            return (null, $"Its layout {layoutFile} could not be imported ({e.Message}), so the plain glass is shown.");
        }
    }
    /// The open filters an MPU5 set is found under.
    public IReadOnlyList<(string Description, string Pattern)> ProgramFilters { get; } = [("MPU5 game set (*.gam)", "*.gam")];

    /// The open filters an MPU5 program image is found under.
    public IReadOnlyList<(string Description, string Pattern)> ImageFilters { get; } =
    [
        ("MPU5 program image (*.bin;*.hex;*.p1)", "*.bin;*.hex;*.p1"),
    ];
}
