using System.IO;
using Sellaren.Core.Boards.Sys5;
using Sellaren.Core.Money;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.Sys5;

/// <summary>
/// System 5's program layouts. A starter is built for either a <c>.gam</c> game set or a bare
/// program image. It has a plain glass of a title, an alpha display, LED digits, credit and
/// bank readouts, reels, a lamp grid, the panel buttons and the coin buttons. When the game
/// set names an FML layout file in its folder, that file is imported instead. The set's
/// program and sound images are stored and bound with the layout.
/// </summary>
public sealed class Sys5ProgramLayouts : IProgramLayouts
{
    private const double Width = 940, Height = 960;

    public string BoardKey => "sys5";

    public IReadOnlyList<(string Description, string Pattern)> ProgramFilters { get; } =
        [("System 5 game set (*.gam)", "*.gam")];
    public IReadOnlyList<(string Description, string Pattern)> ImageFilters { get; } =
        [("System 5 program image (*.bin)", "*.bin")];
    public bool ClaimsProgram(string path) =>
        string.Equals(Path.GetExtension(path), ".gam", StringComparison.OrdinalIgnoreCase)
        && ClaimsGamSystem(GamFile.ReadSystem(path));

    /// <summary>A game set is claimed when its header names the <c>SYS5</c> system.</summary>
    public bool ClaimsGamSystem(string? system) => string.Equals(
        system?.Trim(), "SYS5", StringComparison.OrdinalIgnoreCase);

    public bool BuildsStarters => true;
    public bool RebindsPrograms => false;

    public (LayoutBundle Bundle, string MachineName) StarterFor(
        string programPath, ProgramLayoutContext context)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(programPath);
        // Any extension other than .gam is opened as a bare program image.
        var bare = !BareProgram.IsGam(programPath);
        Sys5BoardSet set;
        try
        {
            set = bare ? Sys5BoardSet.FromImage(programPath)
                : Sys5BoardSet.FromGam(programPath, null);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException
            or FormatException or UnauthorizedAccessException or ArgumentException)
        {
            throw new ProgramLayoutException(
                $"'{Path.GetFileName(programPath)}' could not be opened as a System 5 " +
                $"{(bare ? "program image" : "game set")}: {ex.Message}", ex);
        }

        var program = Path.GetFileNameWithoutExtension(programPath);
        // Keys ignore case. The "-sound.bin" suffix is what gives the sound image RomRole.Sound
        // below.
        var images = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase)
        {
            [program + ".bin"] = set.ProgramImage
        };
        if (set.SoundRom is { } sound) images[program + "-sound.bin"] = sound;
        var manifest = new LayoutManifest
        {
            Id = Guid.NewGuid().ToString("N"), Name = set.Name, Board = BoardKey,
            CanvasWidth = Width, CanvasHeight = Height, BackgroundColour = "#FF101018",
            Roms = [.. images.Select(r => new RomBinding(
                r.Key.EndsWith("-sound.bin", StringComparison.OrdinalIgnoreCase)
                    ? RomRole.Sound : RomRole.Program, AssetHash.Sha256Hex(r.Value)))],
            Elements = Plain(set)
        };

        // The game set may name a layout file in its folder; an FML one is imported.
        var gam = bare ? null : GamFile.Load(programPath);
        var layout = gam?.Layout is { Length: > 0 } name
            ? SetFolder.Find(programPath, name) : null;
        // An import is only attempted when the named file is found and is recognised as an FML
        // layout. Otherwise the plain glass stays.
        var source = layout is not null && FmlImporter.IsLayoutFile(layout) ? layout : null;
        Dictionary<string, byte[]>? assets = null;
        string provenance = bare
            ? $"A plain starter layout was built for {set.Name} from its program image; DIPs are " +
            "off and no sound ROM is fitted. Machine > Configuration sets them."
            : $"A starter layout was built for {set.Name}, with a profile generated from its set.";
        if (source is not null)
        {
            try
            {
                var imported = new FmlImporter().Import(source, new Sys5FmlBinding(set.Profile.Coins));
                // Service buttons and coins that the imported layout lacks are added at the bottom
                // of its canvas.
                manifest = imported.ApplyTo(manifest, Unplaced(set, imported.Elements, imported.CanvasHeight));
                // The imported buttons are named after the profile's start, hold and collect inputs.
                manifest = FmlButtonRoles.Name(manifest, FmlButtonRoles.Of(
                    set.Profile.StartInput >= 0 ? set.Profile.StartInput : set.Profile.Autoplay?.Start,
                    set.Profile.Autoplay?.Holds, set.Profile.Autoplay?.Collect));
                assets = imported.Assets;
                provenance = $"The layout {Path.GetFileName(source)} was imported for " +
                    $"{set.Name}, with a profile generated from its set.";
            }
            catch (Exception ex) when (ex is InvalidDataException or NotSupportedException
                or IOException or ArgumentException or FormatException)
            {
                // Assets stay null on failure, and the failure is added to the provenance text
                // rather than rethrown.
                provenance += " Its layout could not be imported (" + ex.Message +
                    "), so the plain glass is shown.";
            }
        }
        return (new LayoutBundle(manifest, assets, images, null)
        {
            ProfileJson = Sys5BoardSet.ProfileJson(set.Profile, set.Name)
        }.WithOtherEntries(set.FactoryEntries()), provenance);
    }

    public Task<ProgramRebind> RebindProgramAsync(LayoutBundle source, string sourcePath,
        string programPath, string destinationPath, ProgramLayoutContext context) =>
        throw new ProgramLayoutException(
            "System 5 layouts cannot be rebound to another game set yet.");

    // The starters' plain glass: title, displays, credit and bank readouts, the profile's
    // reels, the lamp grid, the panel buttons and one button per coin.
    private static IReadOnlyList<LayoutElement> Plain(Sys5BoardSet set)
    {
        var elements = new List<LayoutElement>
        {
            new TextLabelElement { Id = "title", Name = "Title", Text = set.Name, FontSize = 26,
                Bold = true, Colour = "#FFFFD24A", Align = TextAlign.Center,
                X = 20, Y = 14, Width = 900, Height = 38 },
            new AlphaDisplayElement { Id = "alpha", Name = "Alpha display", Cells = 16,
                X = 170, Y = 60, Width = 600, Height = 60 },
            new SegmentDisplayElement { Id = "leds", Name = "LED digits", Channel = 0,
                Digits = 16, X = 170, Y = 880, Width = 600, Height = 60 },
            new MoneyReadoutElement { Id = "credit", Name = "Credit",
                Source = MoneyReadoutSource.Credit, X = 170, Y = 400, Width = 280, Height = 40 },
            new MoneyReadoutElement { Id = "bank", Name = "Bank",
                Source = MoneyReadoutSource.Bank, X = 490, Y = 400, Width = 280, Height = 40 }
        };
        // Clamped separately from the profile, so the reel loop always draws between one and eight
        // reels.
        var reels = Math.Clamp(set.Profile.Reels, 1, 8);
        const double Gap = 16;
        // Reels are at most 140 wide and are centred on the 940 canvas. Four reels give min(140,
        // 213) = 140, so left = (940 - 560 - 48) / 2 = 166. Eight reels give 98.5 wide, so left =
        // 20.
        var reelWidth = Math.Min(140, (900 - (reels - 1) * Gap) / reels);
        var left = (Width - reels * reelWidth - (reels - 1) * Gap) / 2;
        for (var i = 0; i < reels; i++) elements.Add(new ReelElement
        {
            Id = $"reel{i}", Name = $"Reel {i + 1}", ReelIndex = i, SymbolsInView = 3,
            ShowPositionLabels = true, X = left + i * (reelWidth + Gap), Y = 130,
            Width = reelWidth, Height = 260
        });
        // The 256 lamps are bound as eight lamps to a column, so lamp 37 is (4, 5). They are drawn
        // 32 to a row in eight rows from y 460, and the last row ends at 664, above the buttons at
        // 680.
        for (var index = 0; index < 256; index++) elements.Add(new LampElement
        {
            Id = $"lamp{index:D3}", Name = $"Lamp {index}",
            Lamp = new LampBinding(index / 8, index % 8),
            Caption = index.ToString(System.Globalization.CultureInfo.InvariantCulture),
            FontSize = 9, OnColour = "#FFFFD24A", OffColour = "#FF2A2418",
            X = 20 + index % 32 * 28, Y = 460 + index / 32 * 26, Width = 26, Height = 22
        });
        var x = 20.0;
        foreach (var b in Sys5Panel.PlayerButtons.Concat(Sys5Panel.ServiceButtons))
        {
            // Latched buttons are placed 70 lower than the others, at y 750.
            elements.Add(Button(b, x, 680 + (b.Latched ? 70 : 0), 96, 56, new KeyChord(b.Key)));
            // After the last player button, x goes back to 20, so the service buttons start again
            // from the left edge. Otherwise each button is spaced 106 across.
            x = b == Sys5Panel.PlayerButtons[^1] ? 20 : x + 106;
        }
        // One coin button per coin in the profile, on its standard key where the panel
        // doesn't already use that key.
        var keys = new HashSet<int>(Sys5Panel.PlayerButtons.Concat(Sys5Panel.ServiceButtons)
            .Select(b => b.Key));
        var coinKey = StandardKey(keys);
        // The coins are right-aligned, 66 apart. Three coins start at 722 and the last ends at
        // 910.
        var coinX = 920.0 - set.Profile.Coins.Count * 66;
        foreach (var (_, pence) in set.Profile.Coins)
        {
            elements.Add(Coin(pence, coinX, 820, 56, 44, coinKey));
            coinX += 66;
        }
        return elements;
    }

    private static ButtonElement Button(Sys5PanelButton b, double x, double y,
        double width, double height, KeyChord? key) => new()
        {
            Id = b.Id, Name = b.Caption, Caption = b.Caption, Button = b.Button,
            Toggle = b.Latched,
            Input = b.Input.ToString(System.Globalization.CultureInfo.InvariantCulture),
            Key = key, LitColour = b.Latched ? "#FF5060A0" : "#FFE04030",
            X = x, Y = y, Width = width, Height = height
        };

    private static ButtonElement Coin(int pence, double x, double y, double width,
        double height, Func<CoinDenomination?, KeyChord?> keyFor) => new()
        {
            Id = $"coin{pence}", Name = "Coin " + Sys5Panel.CoinLabel(pence),
            Caption = Sys5Panel.CoinLabel(pence), Coin = Sys5Panel.Denomination(pence),
            CoinPence = Sys5Panel.Denomination(pence) is null ? pence : null,
            Key = keyFor(Sys5Panel.Denomination(pence)),
            X = x, Y = y, Width = width, Height = height
        };

    /// <summary>
    /// taken.Add both tests and claims the key. A coin without a denomination, or whose key is
    /// already used, gets no key, and a second coin with the same denomination gets none.
    /// </summary>
    private static Func<CoinDenomination?, KeyChord?> StandardKey(ISet<int> taken) =>
        coin => coin is { } c && taken.Add(StandardCoinKeys.For(c))
            ? new KeyChord(StandardCoinKeys.For(c)) : null;

    /// <summary>
    /// The service buttons and coins that the imported layout didn't place go in a strip at
    /// the bottom of the canvas, and view mode hides them. Each one gets its standard key when
    /// that key is free, and no key otherwise.
    /// </summary>
    private static IEnumerable<LayoutElement> Unplaced(Sys5BoardSet set,
        IReadOnlyList<LayoutElement> imported, double canvasHeight)
    {
        var placed = imported.OfType<ButtonElement>().ToArray();
        var inputs = new HashSet<string>(placed.Select(b => b.Input), StringComparer.Ordinal);
        // A placed button counts by its coin's pence. Buttons without a coin add 0.
        var taken = new HashSet<int>(placed
            .Select(b => b.Coin is { } c ? Sys5Panel.Pence(c) ?? 0 : b.CoinPence ?? 0));
        var keys = new HashSet<int>(placed.Where(b => b.Key is not null)
            .Select(b => b.Key!.Key));
        var x = 4.0;
        // The strip sits in the bottom 24 units of the imported canvas, but never above y 0.
        var y = Math.Max(0, canvasHeight - 24);
        foreach (var b in Sys5Panel.ServiceButtons.Where(
            b => !inputs.Contains(b.Input.ToString(System.Globalization.CultureInfo.InvariantCulture))))
        {
            // The key is claimed here, so a later coin can't reuse a service button's key.
            yield return Button(b, x, y, 60, 20, keys.Add(b.Key) ? new KeyChord(b.Key) : null) with
            { HideInViewMode = true };
            x += 64;
        }
        var coinKey = StandardKey(keys);
        foreach (var (_, pence) in set.Profile.Coins.Where(c => !taken.Contains(c.Pence)))
        {
            yield return Coin(pence, x, y, 40, 20, coinKey) with { HideInViewMode = true };
            x += 44;
        }
    }
}
