using System.Globalization;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.Sys83;

/// <summary>
/// Bundled System 83 layouts. Claims .gam sets whose system is SYS83. Builds a starter layout
/// for a game set or a bare program image. Rebinding a layout to another game set is not offered.
/// </summary>
public sealed class Sys83ProgramLayouts : IProgramLayouts
{
    private const double Width = 940;
    private const double Height = 900;

    public string BoardKey => "sys83";

    public bool ClaimsProgram(string path) =>
        string.Equals(Path.GetExtension(path), ".gam", StringComparison.OrdinalIgnoreCase)
            && ClaimsGamSystem(GamFile.ReadSystem(path));

    /// <summary>
    /// A .gam's system line names the board. <c>"SYS83"</c> is claimed, case-insensitively and
    /// ignoring surrounding whitespace.
    /// </summary>
    public bool ClaimsGamSystem(string? system) =>
        string.Equals(system?.Trim(), "SYS83", StringComparison.OrdinalIgnoreCase);

    public bool BuildsStarters => true;
    public bool RebindsPrograms => false;
    /// <summary>
    /// A raw .bin/.p1 image or a .gam set gets a plain layout with a generated profile. When the
    /// .gam names an FML layout found beside it, that layout is imported instead. The panel
    /// buttons and coins it leaves out are added beside it.
    /// </summary>
    public (LayoutBundle Bundle, string MachineName) StarterFor(string programPath, ProgramLayoutContext? context)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(programPath);
        // Anything that is not a .gam is read as a bare program image.
        var bare = !BareProgram.IsGam(programPath);
        Sys83BoardSet set;
        try
        {
            set = bare ? Sys83BoardSet.FromImage(programPath) : Sys83BoardSet.FromGam(programPath, null);
        }
        catch (Exception e) when (e is IOException or InvalidDataException or FormatException
            or UnauthorizedAccessException or ArgumentException)
        {
            throw new ProgramLayoutException($"'{Path.GetFileName(programPath)}' could not be opened as a System 83 {(bare ? "program image" : "game set")}: {e.Message}", e);
        }
        var setName = Path.GetFileNameWithoutExtension(programPath);
        // The joined program is always stored as "<set name>.bin", whether the input was a .gam or
        // a .p1.
        var program = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase)
        {
            [setName + ".bin"] = set.ProgramJoined,
        };
        var roms = program.Select(r => new RomBinding(RomRole.Game, AssetHash.Sha256Hex(r.Value))).ToList();
        var manifest = new LayoutManifest
        {
            Id = Guid.NewGuid().ToString("N"),
            Name = set.Name,
            Board = BoardKey,
            CanvasWidth = Width,
            CanvasHeight = Height,
            BackgroundColour = "#FF101018",
            Roms = roms,
            Elements = Plain(set),
        };
        var gam = bare ? null : GamFile.Load(programPath);
        var layoutName = gam?.Layout;
        // An FML layout is used only when the .gam names one, it is found beside the set, and it
        // reads as a layout file; otherwise the plain layout stays.
        var layoutPath = layoutName is { Length: > 0 } && SetFolder.Find(programPath, layoutName) is { } layoutFile
            && FmlImporter.IsLayoutFile(layoutFile) ? layoutFile : null;
        Dictionary<string, byte[]>? layoutAssets = null;
        var message = bare
            ? $"A plain starter layout was built for {set.Name} from its program image; DIPs are off and no battery RAM is fitted. Machine > Configuration sets them."
            : $"A starter layout was built for {set.Name}, with a profile generated from its set.";
        if (layoutPath is not null)
        {
            try
            {
                var imported = new FmlImporter().Import(layoutPath, new Sys83FmlBinding(set.Profile.Coins));
                // The canvas height passed in is the imported one, so the missing buttons land
                // along the imported layout's bottom edge.
                manifest = imported.ApplyTo(manifest,
                    Unplaced(set, imported.Elements, imported.CanvasHeight));
                manifest = FmlButtonRoles.Name(manifest,
                    FmlButtonRoles.Of(set.Profile.StartInput >= 0 ? set.Profile.StartInput : set.Profile.Autoplay?.Start,
                        set.Profile.Autoplay?.Holds, set.Profile.Autoplay?.Collect));
                layoutAssets = imported.Assets;
                message = $"The layout {Path.GetFileName(layoutPath)} was imported for {set.Name}, with a profile generated from its set.";
            }
            catch (Exception e) when (e is InvalidDataException or NotSupportedException or IOException
                or ArgumentException or FormatException)
            {
                message += $" Its layout could not be imported ({e.Message}), so the plain glass is shown.";
            }
        }
        return (new LayoutBundle(manifest, layoutAssets, program, null)
        {
            ProfileJson = Sys83BoardSet.ProfileJson(set.Profile, set.Name),
        }.WithOtherEntries(set.FactoryEntries()), message);
    }

    /// <summary>
    /// Always throws; RebindsPrograms is false.
    /// </summary>
    public Task<ProgramRebind> RebindProgramAsync(LayoutBundle source, string sourcePath, string programPath,
        string destinationPath, ProgramLayoutContext? context) =>
        throw new ProgramLayoutException("System 83 layouts cannot be rebound to another game set yet.");

    /// <summary>
    /// The service buttons and coins the imported layout does not have, in a row along its bottom
    /// edge and hidden in view mode. A service button keeps its own key when that is still free.
    /// A coin takes the key <see cref="StandardKey"/> gives it.
    /// </summary>
    private static IEnumerable<LayoutElement> Unplaced(Sys83BoardSet set, IReadOnlyList<LayoutElement> imported,
        double canvasHeight)
    {
        var buttons = imported.OfType<ButtonElement>().ToArray();
        var inputs = new HashSet<string>(buttons.Select(b => b.Input), StringComparer.Ordinal);
        // Buttons without a coin add 0 here. A coin with no known pence value also adds 0.
        var coins = new HashSet<int>(buttons.Select(b => b.Coin is { } c ? Sys83Panel.Pence(c) ?? 0 : b.CoinPence ?? 0));
        // This set is shared by the service buttons and coins below, so nothing added here reuses
        // a key the imported layout or an earlier addition holds.
        var keys = new HashSet<int>(buttons.Where(b => b.Key is not null).Select(b => b.Key!.Key));

        const double keyW = 60, keyH = 20, gap = 4;
        var x = gap;
        // With a 900-high canvas the row sits at y = 876. Max keeps it at 0 or below on a canvas
        // shorter than a key.
        var y = Math.Max(0, canvasHeight - keyH - gap);
        foreach (var b in Sys83Panel.ServiceButtons.Where(b => !inputs.Contains(b.Input.ToString(CultureInfo.InvariantCulture))))
        {
            // keys.Add both tests and reserves the key; when it is already taken the button is
            // placed with no key.
            yield return Button(b, x, y, keyW, keyH, keys.Add(b.Key) ? new KeyChord(b.Key) : null) with { HideInViewMode = true };
            x += keyW + gap;
        }
        Func<global::Sellaren.Core.Money.CoinDenomination?, KeyChord> keyFor = StandardKey(keys);
        foreach (var c in set.Profile.Coins.Where(c => !coins.Contains(c.Pence)))
        {
            // Coin keys are 40 wide, two thirds of a service key.
            yield return Coin(c.Pence, x, y, keyW * 2 / 3, keyH, keyFor) with { HideInViewMode = true };
            x += keyW * 2 / 3 + gap;
        }
    }

    /// <summary>One element per reel and per lamp, the alpha and LED displays, the credit and
    /// bank readouts, and every panel button. Player buttons sit in one row, latched ones in the
    /// row below. The profile's coins sit at the bottom right.</summary>
    private static IReadOnlyList<LayoutElement> Plain(Sys83BoardSet set)
    {
        // A profile reel count outside 1 to 4 is clamped here.
        var reels = Math.Clamp(set.Profile.Reels, 1, 4);
        var elements = new List<LayoutElement>
        {
            new TextLabelElement { Id = "title", Name = "Title", Text = set.Name, FontSize = 26, Bold = true, Colour = "#FFFFD24A", Align = TextAlign.Center, X = 20, Y = 14, Width = Width - 40, Height = 38 },
            new AlphaDisplayElement { Id = "alpha", Name = "Alpha display", Cells = 16, X = 170, Y = 60, Width = 600, Height = 60 },
            new MoneyReadoutElement { Id = "credit", Name = "Credit", Source = MoneyReadoutSource.Credit, X = 170, Y = 400, Width = 280, Height = 40 },
            new MoneyReadoutElement { Id = "bank", Name = "Bank", Source = MoneyReadoutSource.Bank, X = 490, Y = 400, Width = 280, Height = 40 },
            new SegmentDisplayElement { Id = "leds", Name = "LED digits", Channel = 0, Digits = 14, X = 170, Y = 600, Width = 600, Height = 50 },
        };
        var reelWidth = 140.0;
        var reelGap = 16.0;
        // Centres the reel strip: for 4 reels, (940 - 560 - 48) / 2 = 166.
        var row = (Width - (reels * reelWidth) - ((reels - 1) * reelGap)) / 2;
        for (var i = 0; i < reels; i++)
            elements.Add(new ReelElement
            {
                Id = $"reel{i}", Name = $"Reel {i + 1}", ReelIndex = i, SymbolsInView = 3, ShowPositionLabels = true,
                X = row + (i * (reelWidth + reelGap)), Y = 130, Width = reelWidth, Height = 260,
            });
        // Lamp i binds to (i / 8, i % 8), so lamp 137 is (17, 1). Rows of 32 give five rows, the
        // last holding lamps 128 to 137.
        for (var i = 0; i < 138; i++)
            elements.Add(new LampElement
            {
                Id = $"lamp{i:D3}", Name = $"Lamp {i}", Lamp = new LampBinding(i / 8, i % 8),
                Caption = i.ToString(CultureInfo.InvariantCulture), FontSize = 9, OnColour = "#FFFFD24A", OffColour = "#FF2A2418",
                X = 20 + ((i % 32) * 28), Y = 460 + ((i / 32) * 26), Width = 26, Height = 22,
            });
        const double bw = 96, bh = 56, gap = 10;
        double bx = 20;
        foreach (var b in Sys83Panel.PlayerButtons.Concat(Sys83Panel.ServiceButtons))
        {
            elements.Add(Button(b, bx, 680 + (b.Latched ? 70 : 0), bw, bh, new KeyChord(b.Key)));
            // After the last player button x returns to 20, so service buttons start their own
            // run. Latched buttons sit 70 lower.
            bx = b == Sys83Panel.PlayerButtons[^1] ? 20 : bx + bw + gap;
        }
        // Coins cannot take any key the panel buttons use.
        Func<global::Sellaren.Core.Money.CoinDenomination?, KeyChord> keyFor = StandardKey(
            new HashSet<int>(Sys83Panel.PlayerButtons.Concat(Sys83Panel.ServiceButtons).Select(b => b.Key)));
        const double cw = 56, ch = 44, cgap = 10;
        // Right-aligns the coins: with 3 coins the first starts at 940 - 20 - 198 = 722.
        var coinX = Width - (2 * cgap) - (set.Profile.Coins.Count * (cw + cgap));
        foreach (var c in set.Profile.Coins)
        {
            elements.Add(Coin(c.Pence, coinX, 820, cw, ch, keyFor));
            coinX += cw + cgap;
        }

        return elements;
    }

    private static ButtonElement Button(Sys83PanelButton b, double x, double y, double width, double height,
        KeyChord? key) => new()
    {
        Id = b.Id, Name = b.Caption, Caption = b.Caption, Button = b.Button,
        Toggle = b.Latched, ClosedAtPowerOn = b.ClosedAtPowerOn,
        Input = b.Input.ToString(CultureInfo.InvariantCulture), Key = key,
        LitColour = b.Latched ? "#FF5060A0" : "#FFE04030",
        X = x, Y = y, Width = width, Height = height,
    };

    private static ButtonElement Coin(int pence, double x, double y, double width, double height,
        Func<global::Sellaren.Core.Money.CoinDenomination?, KeyChord> keyFor) => new()
    {
        Id = $"coin{pence}", Name = $"Coin {Sys83Panel.CoinLabel(pence)}", Caption = Sys83Panel.CoinLabel(pence),
        Coin = Sys83Panel.Denomination(pence), CoinPence = Sys83Panel.Denomination(pence) is null ? pence : null,
        Key = keyFor(Sys83Panel.Denomination(pence)),
        X = x, Y = y, Width = width, Height = height,
    };

    /// <summary>
    /// The keyboard key a coin takes: its denomination's standard key when that is still free,
    /// and nothing when that key is taken or the pence value has no standard denomination.
    /// </summary>
    private static Func<global::Sellaren.Core.Money.CoinDenomination?, KeyChord> StandardKey(ISet<int> taken) =>
        coin =>
        {
            // Add reserves the key, so when two coins share a denomination only the first gets it.
            if (coin is not { } denomination || !taken.Add(StandardCoinKeys.For(denomination)))
                return null;
            return new KeyChord(StandardCoinKeys.For(denomination));
        };

    public IReadOnlyList<(string Description, string Pattern)> ProgramFilters { get; } =
        [("System 83 game set (*.gam)", "*.gam")];

    public IReadOnlyList<(string Description, string Pattern)> ImageFilters { get; } =
        [("System 83 program image (*.bin;*.p1)", "*.bin;*.p1")];
}
