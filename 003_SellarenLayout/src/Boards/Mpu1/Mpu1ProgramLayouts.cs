/*
 * Builds starter layout bundles for MPU1 games from either a .gam game set or a bare program
 * image, and decides which files this board claims. StarterFor loads the board set, binds its
 * program ROM by SHA-256 hash into a new manifest filled by Elements, and then, for a .gam, lets
 * GamLayoutImport apply an imported layout over it. An import also folds its closed switches into
 * the profile's switch mask and collects the font files the layout uses. The returned message is
 * assembled from sentences that Sentence drops when empty, and rebinding always throws.
 */
using System.Globalization;
using System.IO;
using Sellaren.Core.Boards.Mpu1;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Fonts;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.Mpu1;

/// <summary>Builds layouts for MPU1 melodie games from their <c>.gam</c> sets and claims those archives.</summary>
public sealed class Mpu1ProgramLayouts : IProgramLayouts
{
    /// <summary>
    /// Canvas size used by the manifest, and Width also centres the reel row in Elements.
    /// </summary>
    private const double Width = 940;
    private const double Height = 620;

    /// <inheritdoc />
    public string BoardKey => "mpu1";

    /// <inheritdoc />
    public IReadOnlyList<(string Description, string Pattern)> ProgramFilters { get; } = [("MPU1 game set (*.gam)", "*.gam")];

    /// <inheritdoc />
    public IReadOnlyList<(string Description, string Pattern)> ImageFilters { get; } =
        [("MPU1 program image (*.p1;*.bin)", "*.p1;*.bin")];

    /// <inheritdoc />
    public bool ClaimsProgram(string path) =>
        string.Equals(Path.GetExtension(path), ".gam", StringComparison.OrdinalIgnoreCase) &&
        ClaimsGamSystem(GamFile.ReadSystem(path));

    /// <summary>Whether a .gam's system name marks it as MPU1. Exposed so the host can dispatch a board
    /// from a .gam it only needed to read, without decoding every game archive it enumerates.</summary>
    public bool ClaimsGamSystem(string? system) => string.Equals(system?.Trim(), "MPU1", StringComparison.OrdinalIgnoreCase);

    /// <inheritdoc />
    public bool ClaimsImage(ReadOnlySpan<byte> image, string fileName) => Mpu1Rom.IsKnownWholeGame(image);

    /// <inheritdoc />
    public bool BuildsStarters => true;

    /// <inheritdoc />
    public bool RebindsPrograms => false;

    /// <inheritdoc />
    public (LayoutBundle Bundle, string MachineName) StarterFor(string programPath, ProgramLayoutContext context)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(programPath);
        // This flag picks the loader, the wording of any load error, and which final message is
        // returned; only game sets attempt a layout import.
        bool isGame = BareProgram.IsGam(programPath);

        byte[] main;
        string name;
        Mpu1Profile? profile = null;
        Mpu1BoardSet set;
        try
        {
            set = isGame ? Mpu1BoardSet.FromGam(programPath) : Mpu1BoardSet.FromImage(programPath);
            main = set.ProgramRom;
            name = set.Name;
            profile = set.Profile;
        }
        catch (Exception e) when (e is IOException or InvalidDataException or FormatException or UnauthorizedAccessException or ArgumentException)
        {
            // Only these load failures are rewrapped, naming the file and the kind it was read as;
            // any other exception passes through unchanged.
            throw new ProgramLayoutException(
                $"'{Path.GetFileName(programPath)}' could not be opened as an MPU1 {(isGame ? "game set" : "program image")}: {e.Message}", e);
        }

        // The single ROM entry takes the program's base name with .bin, so "club.gam" gives
        // "club.bin"; lookups on it ignore case.
        string[] roms = [Path.GetFileNameWithoutExtension(programPath) + ".bin"];
        var images = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase) { [roms[0]] = main };
        // Every call gets a fresh Id, and the ROM is bound by its content hash rather than by file
        // name.
        LayoutManifest manifest = new()
        {
            Id = Guid.NewGuid().ToString("N"), Name = name, Board = BoardKey,
            CanvasWidth = Width, CanvasHeight = Height, BackgroundColour = "#FF101018",
            Roms = [.. images.Select(r => new RomBinding(RomRole.Game, AssetHash.Sha256Hex(r.Value)))],
            Elements = Elements(set!),
        };
        // An image set has no .gam, so both imported and note stay null and the plain starter
        // layout is kept.
        GamFile? gam = isGame ? GamFile.Load(programPath) : null;
        FmlImport? imported = null; string? note = null;
        if (gam != null)
            (imported, note) = GamLayoutImport.Import(programPath, gam, new Mpu1FmlBinding());
        Dictionary<string, byte[]>? assets = null;
        if (imported is { } result)
        {
            manifest = result.ApplyTo(manifest, [], null);
            assets = result.Assets;
            // Only switch indices 0 to 7 count, each setting its own bit: closed switches 0 and 5
            // give 1 | 32 = 33. A zero mask leaves the profile's switches untouched.
            int closed = result.ClosedSwitches.Where(i => i is >= 0 and < 8).Aggregate(0, (bits, i) => bits | 1 << i);
            if (closed != 0) profile = profile! with { Switches = closed };
        }
        // The profile JSON and the set's factory entries travel in the bundle alongside the ROM
        // image and any imported assets.
        LayoutBundle bundle = new LayoutBundle(manifest, assets, images, null)
        {
            ProfileJson = Mpu1BoardSet.ProfileJson(profile!, name!),
        }.WithOtherEntries(set!.FactoryEntries());
        if (imported != null)
        {
            LayoutFontFiles.Found fonts = LayoutFontFiles.Collect(
                manifest, Path.GetDirectoryName(Path.GetFullPath(programPath)), context.FontFiles);
            bundle.WithOtherEntries(fonts.Entries);
            // A missing-font note replaces whatever note the import returned.
            if (fonts.Missing.Count > 0) note = $"It is lettered in {string.Join(", ", fonts.Missing)}, not found on this PC, so another typeface is drawn instead.";
            // The machine message names the imported layout and appends the import's sidecar
            // summary and the note, each only when it is not blank.
            return (bundle, $"The layout {gam!.Layout} was imported for {set.Name} ({set.Profile.Wiring} wiring).{Sentence(imported!.SidecarSummary)}{Sentence(note)}");
        }
        // For a .gam with no import, the fallback sentence is used only when the import gave no
        // note of its own.
        return (bundle, isGame
            ? $"A plain starter layout was built for {set.Name} ({set.Profile.Wiring} wiring).{Sentence(note ?? "Its .gam names no layout.")}"
            : $"A plain starter layout was built for {set.Name} from its program image ({set.Profile.Wiring} wiring); no battery RAM is fitted. Machine > Configuration sets the rest.");
    }

    /// <summary>
    /// Adds a leading space so pieces join into one message; null or blank text yields nothing.
    /// </summary>
    private static string Sentence(string? text) => string.IsNullOrWhiteSpace(text) ? string.Empty : " " + text;

    /// <inheritdoc />
    public Task<ProgramRebind> RebindProgramAsync(LayoutBundle source, string sourcePath, string programPath, string destinationPath, ProgramLayoutContext context)
        => throw new ProgramLayoutException("MPU1 layouts cannot be rebound to another game set yet.");

    /// <summary>The switch captions for a board's operator switches, low bit first.</summary>
    public static IReadOnlyList<string> SwitchNames(Mpu1Wiring wiring) => wiring == Mpu1Wiring.MultipickBanked
        ? ["Respin", "Hold A", "Hold B", "Hold C", "Gamble", "Start", "Collect", "Refill key"]
        : ["Token tube empty", "Match/Hold 1", "Match/Hold 2", "Match/Hold 3", "Cancel", "Start", "Collect", "Refill key"];

    /// <summary>A plain starter layout for a board: the reels actually fitted, plus switches, coins and lamps.</summary>
    public static IReadOnlyList<LayoutElement> Elements(Mpu1BoardSet set)
    {
        // set is dereferenced at once for its name, profile and wiring.
        ArgumentNullException.ThrowIfNull(set);
        List<LayoutElement> elements =
        [
            new TextLabelElement { Id = "title", Name = "Title", Text = set.Name, FontSize = 26, Bold = true,
                Colour = "#FFFFD24A", Align = TextAlign.Center, X = 20, Y = 14, Width = 900, Height = 38 },
        ];
        // The reel count is clamped to 1 to 4. The row is centred at 112 units per reel: for 3
        // reels, left = (940 - 300 - 24) / 2 = 308, so the reels sit at 308, 420 and 532.
        int reels = Math.Clamp(set.Profile.Reels, 1, 4);
        double left = (Width - reels * 100 - (reels - 1) * 12) / 2;
        for (int i = 0; i < reels; i++)
            elements.Add(new ReelElement
            {
                Id = $"reel{i}", Name = i == 0 ? "Number reel" : $"Reel {(char)('A' + i - 1)}", ReelIndex = i,
                SymbolsInView = 3, ShowPositionLabels = true,
                X = left + i * 112, Y = 70, Width = 100, Height = 240,
            });
        // Each switch button's input is its index, which matches its bit in the switch mask.
        // Buttons go four per row: switch 5 lands at X = 245, Y = 400.
        IReadOnlyList<string> switches = SwitchNames(set.Profile.Wiring);
        for (int i = 0; i < switches.Count; i++)
            elements.Add(new ButtonElement
            {
                Id = $"switch{i}", Name = switches[i], Caption = switches[i],
                Input = i.ToString(CultureInfo.InvariantCulture), X = 20 + i % 4 * 225, Y = 340 + i / 4 * 60, Width = 210, Height = 48,
            });
        (string Name, int? Pence)[] coins = [("5p", 5), ("10p", 10), ("Token", null), ("50p", 50)];
        // Coins take inputs 8 to 11, after the eight switches; the token carries no pence value.
        for (int i = 0; i < coins.Length; i++)
            elements.Add(new ButtonElement
            {
                Id = $"coin{i}", Name = coins[i].Name, Caption = coins[i].Name, CoinPence = coins[i].Pence,
                Input = (8 + i).ToString(CultureInfo.InvariantCulture), X = 20 + i * 225, Y = 480, Width = 210, Height = 48,
            });
        // Thirteen lamps are bound as (i / 8, i % 8), so lamp 9 is (1, 1). They sit in one row
        // ending at X = 900.
        for (int i = 0; i < 13; i++)
            elements.Add(new LampElement
            {
                Id = $"lamp{i}", Name = $"Lamp {i}", Lamp = new LampBinding(i / 8, i % 8),
                X = 20 + i * 70, Y = 560, Width = 60, Height = 40,
            });
        return elements;
    }
}
