using System.Globalization;
using Sellaren.Core.Buttons;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Fonts;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.Igts2000;

/// <summary>
/// The IGT S2000's board extension: it claims .gam game sets of the IGTS2000 system and
/// builds starter layouts for them, or for a bare joined program image, with a profile
/// generated from the set. Its layouts cannot be rebound to another game set.
/// </summary>
public sealed class Igts2000ProgramLayouts : IProgramLayouts
{
    // The starter layout's canvas.
    private const double Width = 940;
    private const double Height = 640;

    public string BoardKey => "igts2000";

    /// <summary>The .gam filter.</summary>
    public IReadOnlyList<(string Description, string Pattern)> ProgramFilters { get; } =
    [
        ("IGT S2000 game set (*.gam)", "*.gam")
    ];

    /// <summary>The bare program picker's filter (the board's whole image).</summary>
    public IReadOnlyList<(string Description, string Pattern)> ImageFilters { get; } =
        [("IGT S2000 joined image (*.bin)", "*.bin")];

    public bool ClaimsProgram(string path) =>
        string.Equals(Path.GetExtension(path), ".gam", StringComparison.OrdinalIgnoreCase)
        && ClaimsGamSystem(GamFile.ReadSystem(path));

    public bool ClaimsGamSystem(string? system) =>
        string.Equals(system?.Trim(), "IGTS2000", StringComparison.OrdinalIgnoreCase);

    public bool BuildsStarters => true;
    public bool RebindsPrograms => false;

    /// <summary>The starter: the .gam's layout as MFME's importer reads it, with a hidden
    /// coin slot when it has none for the set's coin, or the plain starter layout when the
    /// set has no layout or it cannot be read; a bare whole image is synthesised as a game
    /// of its own and gets the plain starter layout.</summary>
    public (LayoutBundle Bundle, string MachineName) StarterFor(string programPath, ProgramLayoutContext context)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(programPath);
        // Any path that is not a .gam is treated as a bare joined image.
        bool bare = !BareProgram.IsGam(programPath);
        string kind = bare ? "program image" : "game set";

        GamFile game;
        try
        {
            game = bare
                ? BareProgram.Synthesise("IGTS2000", Path.GetFileName(programPath))
                : GamFile.Load(programPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            throw new ProgramLayoutException($"'{Path.GetFileName(programPath)}' could not be opened as an IGT S2000 {kind}: {ex.Message}", ex);
        }

        (FmlImport? imported, string? notice) = bare ? (null, null) : ImportLayout(programPath, game);
        // The set is built from the .gam (with the imported layout's controls) or from the
        // bare whole image.
        Igts2000BoardSet set;
        try
        {
            // The imported layout's buttons are passed in so that the profile's power-on switches
            // follow that layout.
            set = bare
                ? Igts2000BoardSet.FromImage(programPath)
                : Igts2000BoardSet.FromGam(programPath, null,
                    imported is null ? null : imported.Elements.OfType<ButtonElement>());
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or FormatException
            or UnauthorizedAccessException or ArgumentException)
        {
            throw new ProgramLayoutException($"'{Path.GetFileName(programPath)}' could not be opened as an IGT S2000 {kind}: {ex.Message}", ex);
        }

        byte[] joined = set.ProgramJoined;
        // The joined image is stored under the first ROM line's name with .bin in place of its
        // extension.
        string romName = Path.GetFileNameWithoutExtension(game.Values("ROM")[0].Trim());
        var manifest = new LayoutManifest
        {
            Id = Guid.NewGuid().ToString("N"),
            Name = set.Name,
            Board = BoardKey,
            CanvasWidth = Width,
            CanvasHeight = Height,
            BackgroundColour = "#FF101018",
            Roms = [new RomBinding(RomRole.Game, AssetHash.Sha256Hex(joined))],
            Elements = Elements(set)
        };
        Dictionary<string, byte[]>? assets = null;
        if (imported is not null)
        {
            // The imported glass, with a hidden coin slot when it has none for the set's coin.
            manifest = imported.ApplyTo(manifest, HiddenCoin(set, imported.Elements, imported.CanvasHeight), null);
            assets = imported.Assets;
        }

        var bundle = new LayoutBundle(manifest, assets, new Dictionary<string, byte[]> { [romName + ".bin"] = joined }, null)
        {
            ProfileJson = Igts2000BoardSet.ProfileJson(set.Profile, set.Name)
        }.WithOtherEntries(set.FactoryEntries());

        string note = bare
            ? "A plain starter layout was built for " + set.Name + " from its program image; no saved RAM or EEPROM is fitted. Machine > Configuration sets them."
            : imported is not null
                ? $"The layout {game.Layout} was imported for {set.Name}, with a profile generated from its set."
                : "A starter layout was built for " + set.Name + ", with a profile generated from its set.";
        if (set.Battery is null)
        {
            // The Trim removes the leading space left when there was no earlier notice.
            notice = (notice + " " + (bare ? "The program" : "The set has no saved RAM, and the program") + " does not reach attract from cleared RAM.").Trim();
        }
        if (imported is not null)
        {
            // Fonts are looked for only for imported layouts, in the set's own folder and in the
            // context's font files.
            string folder = Path.GetDirectoryName(Path.GetFullPath(programPath))!;
            LayoutFontFiles.Found fonts = LayoutFontFiles.Collect(manifest, folder, context.FontFiles);
            bundle = bundle.WithOtherEntries(fonts.Entries);
            if (fonts.Missing.Count > 0)
            {
                notice = (notice + " It is lettered in " + string.Join(", ", fonts.Missing)
                    + ", not found on this PC, so another typeface is drawn instead.").Trim();
            }
        }

        // The build note always comes first, followed by any notices about the layout, saved RAM
        // or fonts.
        return (bundle, string.IsNullOrEmpty(notice) ? note : note + " " + notice);
    }

    /// <summary>
    /// This always throws, which matches RebindsPrograms being false.
    /// </summary>
    public Task<ProgramRebind> RebindProgramAsync(LayoutBundle source, string sourcePath, string programPath,
        string destinationPath, ProgramLayoutContext context) =>
        throw new ProgramLayoutException("IGT S2000 layouts cannot be rebound to another game set yet.");

    // A coin slot: the coin's value, on the coin key.
    private static ButtonElement CoinButton(int pence, double x, double y, double width, double height, bool hidden) => new()
    {
        Id = "coin" + pence.ToString(System.Globalization.CultureInfo.InvariantCulture),
        Name = "Coin " + Igts2000Panel.CoinLabel(pence),
        Caption = Igts2000Panel.CoinLabel(pence),
        CoinPence = pence,
        Key = new KeyChord(48, 0),
        HideInViewMode = hidden, X = x, Y = y, Width = width, Height = height
    };

    /// <summary>The starter's elements: the set's name as a title, its reels in one row,
    /// two 28-digit segment displays under them, a SPIN button and a coin slot.</summary>
    public static IReadOnlyList<LayoutElement> Elements(Igts2000BoardSet set)
    {
        ArgumentNullException.ThrowIfNull(set);
        var elements = new List<LayoutElement>
        {
            new TextLabelElement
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
                Height = 38
            }
        };

        // The row is laid out for 1 to 5 reels, whatever the profile holds.
        int reels = System.Math.Clamp(set.Profile.Reels, 1, 5);
        double reelTop = 130;
        double reelH = 240;
        double reelGap = 12;
        // reelW is the x of the first reel, which centres the row. With 3 reels: (940 - 300 - 24)
        // / 2 = 308, leaving 308 on each side.
        double reelW = (Width - reels * 100d - (reels - 1) * reelGap) / 2d;
        for (int i = 0; i < reels; i++)
        {
            elements.Add(new ReelElement
            {
                Id = $"reel{i}",
                Name = $"Reel {i + 1}",
                ReelIndex = i,
                SymbolsInView = 3,
                ShowPositionLabels = true,
                X = reelW + i * (100d + reelGap),
                Y = reelTop,
                Width = 100,
                Height = reelH
            });
        }

        // Two 28-digit fields, one under the other, each showing its own half of the
        // display channel's digits.
        for (int i = 0; i < 2; i++)
        {
            // The second field shows digits 29 to 56 of the same channel.
            elements.Add(new SegmentDisplayElement
            {
                Id = "digits" + i.ToString(CultureInfo.InvariantCulture),
                Name = $"Digits {i * 28 + 1} to {i * 28 + 28}",
                Channel = 0,
                Digits = 28,
                DigitOffset = 28 * i,
                X = 70,
                Y = 385 + i * 30,
                Width = Width - 140,
                Height = 26
            });
        }

        elements.Add(new ButtonElement
        {
            Id = "spin",
            Name = "SPIN",
            Caption = "SPIN",
            Button = CabinetButton.Spin,
            Input = 70.ToString(CultureInfo.InvariantCulture),
            Key = new KeyChord(32, 0),
            LitColour = "#FFE04030",
            X = 20,
            Y = 480,
            Width = 120,
            Height = 60
        });
        // The coin slot: the set's coin, else a quarter.
        elements.Add(CoinButton(set.Profile.CoinPence > 0 ? set.Profile.CoinPence : 25, 20, 560, 56, 44, hidden: false));
        return elements;
    }

    /// <summary>A hidden coin slot for the set's coin, added to an imported layout that has
    /// no coin button of that value; it takes the coin key only when no imported button
    /// already has it.</summary>
    private static IEnumerable<LayoutElement> HiddenCoin(Igts2000BoardSet set, IReadOnlyList<LayoutElement> imported, double canvasHeight)
    {
        int pence = set.Profile.CoinPence;
        var coins = imported.OfType<ButtonElement>().ToArray();
        // No slot is added when the profile has no coin, or when the layout already has a button
        // for that value.
        if (pence <= 0 || coins.Any(b => b.CoinPence == pence))
        {
            yield break;
        }

        // When an imported button already has the coin key it alone answers it.
        bool keyTaken = coins.Any(b => b.Key is { Key: 48 });
        // The slot sits at the bottom left of the imported canvas, 24 above its bottom edge, and
        // at 0 on shorter canvases. `with` keeps the rest of CoinButton's settings.
        yield return CoinButton(pence, 4, Math.Max(0, canvasHeight - 24), 40, 20, hidden: true)
            with { Key = keyTaken ? null : new KeyChord(48, 0) };
    }

    /// <summary>The set's own layout, as its Layout line names it in the set's folder. A
    /// layout that is not there (or not a readable .fml), or cannot be imported, is noted
    /// rather than failing the open — the plain glass is then shown.</summary>
    private static (FmlImport? Import, string? Notice) ImportLayout(string gamPath, GamFile game)
    {
        string? layoutName = game.Layout;
        // A set with no Layout line gets the plain starter with no notice.
        if (string.IsNullOrEmpty(layoutName))
        {
            return (null, null);
        }

        string? path = SetFolder.Find(gamPath, layoutName);
        if (path is null || !FmlImporter.IsLayoutFile(path))
        {
            return (null, $"Its layout {layoutName} is not a readable .fml in the set's folder, so the plain glass is shown.");
        }

        try
        {
            // The binding is given 25, the same quarter the profile puts on the coin input.
            var import = new FmlImporter(null).Import(path, new Igts2000FmlBinding(25));
            return (import, null);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException or FormatException
            or InvalidDataException or NotSupportedException or SixLabors.ImageSharp.ImageFormatException)
        {
            return (null, $"Its layout {layoutName} could not be imported ({ex.Message}), so the plain glass is shown.");
        }
    }
}
