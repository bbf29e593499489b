/*
 * Recognises Scorpion 2 game sets and program images and builds a starter layout bundle for one.
 * StarterFor loads the board set from a .gam file or a bare image and stores the game ROM, plus
 * any sound ROM, under names taken from the file. It builds a manifest whose elements come from
 * Plain. If the .gam names a layout file that FmlImporter recognises, that layout is applied to
 * the manifest, and Unplaced adds the service buttons and coins the import lacks. Button, Coin and
 * StandardKey are shared by both paths; StandardKey gives out a coin key only if its key set
 * doesn't already hold it.
 */
using Sellaren.Core;
using Sellaren.Core.Boards.Scorpion2;
using Sellaren.Core.Money;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.Scorpion2;

/// <summary>
/// The Scorpion 2 board's layout service: claims its game sets and program images and builds
/// starter layouts for them.
/// </summary>
public sealed class Scorpion2ProgramLayouts : IProgramLayouts
{
    public IReadOnlyList<(string Description, string Pattern)> ProgramFilters { get; } = [("Scorpion 2 game set (*.gam)", "*.gam")];

    public IReadOnlyList<(string Description, string Pattern)> ImageFilters { get; } = [("Scorpion 2 program image (*.bin)", "*.bin")];

    public string BoardKey => "scorpion2";
    private const double Width = 940, Height = 900;
    /// <summary>
    /// Minimum score from Scorpion2Rom.Plausibility that an image must reach before ClaimsImage
    /// accepts it.
    /// </summary>
    private const int PlausibleImage = 500;

    public bool ClaimsProgram(string path) =>
        string.Equals(Path.GetExtension(path), ".gam", StringComparison.OrdinalIgnoreCase)
        && ClaimsGamSystem(Import.GamFile.ReadSystem(path));

    public bool KnowsProgram(string programSha1) => Scorpion2KnownRamMaps.Find(programSha1) is not null;

    public bool ClaimsImage(ReadOnlySpan<byte> image, string fileName)
    {
        // Only 32 KiB or 64 KiB images are considered; any other size is rejected before it is
        // decoded.
        if (image.Length is not (32768 or 65536)) return false;
        var program = Scorpion2Rom.BuildImage(image.ToArray());
        // The image is scored both as built and after Descramble, and the better score counts, so
        // a scrambled image can be claimed as well as a plain one.
        return Math.Max(Scorpion2Rom.Plausibility(program),
            Scorpion2Rom.Plausibility(Scorpion2Rom.Descramble(program))) >= PlausibleImage;
    }

    public bool ClaimsGamSystem(string? system) => string.Equals(system?.Trim(), "SCORPION2", StringComparison.OrdinalIgnoreCase);

    public bool BuildsStarters => true;

    public bool RebindsPrograms => false;

    public (LayoutBundle Bundle, string MachineName) StarterFor(string programPath, ProgramLayoutContext context)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(programPath);
        // Any path that BareProgram does not recognise as a .gam is loaded as a bare program
        // image; this choice also sets the error wording and the note.
        var bare = !BareProgram.IsGam(programPath);
        Scorpion2BoardSet set;
        try
        {
            set = bare ? Scorpion2BoardSet.FromImage(programPath) : Scorpion2BoardSet.FromGam(programPath);
        }
        catch (Exception error) when (error is IOException or InvalidDataException or FormatException or UnauthorizedAccessException or ArgumentException)
        {
            // Only the exception types listed above are wrapped with the file name; any other
            // exception propagates unchanged.
            throw new ProgramLayoutException($"'{Path.GetFileName(programPath)}' could not be opened as a Scorpion 2 {(bare ? "program image" : "game set")}: {error.Message}", error);
        }
        var baseName = Path.GetFileNameWithoutExtension(programPath);
        // Keys are file names compared without case. The game ROM is always present, and a sound
        // ROM is added under a "-sound.bin" name.
        var yours = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase) { [baseName + ".bin"] = set.GameRomJoined };
        if (set.SoundRom is { } sound) yours[baseName + "-sound.bin"] = sound;
        var manifest = new LayoutManifest
        {
            Id = Guid.NewGuid().ToString("N"),
            Name = set.Name,
            Board = BoardKey,
            CanvasWidth = Width, CanvasHeight = Height,
            BackgroundColour = "#FF101018",
            Roms = yours.Select(r => new RomBinding(r.Key.EndsWith("-sound.bin", StringComparison.OrdinalIgnoreCase) ? RomRole.Sound : RomRole.Game, AssetHash.Sha256Hex(r.Value))).ToList(),
            Elements = Plain(set),
        };
        var gam = bare ? null : Import.GamFile.Load(programPath);
        string? layout = null;
        // A layout is looked for only when the .gam names a non-empty one, and it is used only if
        // it is found and FmlImporter accepts it.
        if (gam?.Layout is { Length: > 0 } layoutName)
        {
            var candidate = SetFolder.Find(programPath, layoutName);
            layout = candidate is not null && FmlImporter.IsLayoutFile(candidate) ? candidate : null;
        }
        string? file = layout;
        Dictionary<string, byte[]>? assets = null;
        var note = bare
            ? $"A plain starter layout was built for {set.Name} from its program image; DIPs are off and no sound ROM is fitted. Machine > Configuration sets them."
            : $"A starter layout was built for {set.Name}, with a profile generated from its set.";
        if (file is not null)
        {
            try
            {
                // The profile's coin list is passed to the binding so that imported coin buttons
                // can be matched to the set's coins.
                var fml = new FmlImporter().Import(file, new Scorpion2FmlBinding(set.Profile.Coins));
                manifest = fml.ApplyTo(manifest, Unplaced(set, fml.Elements, fml.CanvasHeight));
                // A negative StartInput means the set has no start input of its own, so the
                // autoplay start input is used in its place.
                manifest = FmlButtonRoles.Name(manifest, FmlButtonRoles.Of(set.Profile.StartInput >= 0 ? set.Profile.StartInput : set.Profile.Autoplay?.Start,
                    set.Profile.Autoplay?.Holds, set.Profile.Autoplay?.Collect));
                assets = fml.Assets;
                note = $"The layout {Path.GetFileName(file)} was imported for {set.Name}, with a profile generated from its set.";
            }
            catch (Exception error) when (error is InvalidDataException or NotSupportedException or IOException or ArgumentException or FormatException)
            {
                // After one of these failures no imported assets are kept and the note is
                // extended. The manifest keeps whatever step last completed.
                note += $" Its layout could not be imported ({error.Message}), so the plain glass is shown.";
            }
        }
        // The bundle carries the manifest, any imported assets, the ROMs, the profile JSON and the
        // set's factory entries.
        return (new LayoutBundle(manifest, assets, yours, null) { ProfileJson = Scorpion2BoardSet.ProfileJson(set.Profile, set.Name) }.WithOtherEntries(set.FactoryEntries()), note);
    }

    /// <summary>
    /// This always throws, which agrees with RebindsPrograms returning false.
    /// </summary>
    public Task<ProgramRebind> RebindProgramAsync(LayoutBundle source, string sourcePath, string programPath, string destinationPath, ProgramLayoutContext context)
        => throw new ProgramLayoutException("Scorpion 2 layouts cannot be rebound to another game set yet.");

    /// <summary>The game's buttons that don't come from the imported layout, stacked along the bottom of the canvas.</summary>
    private static IEnumerable<LayoutElement> Unplaced(Scorpion2BoardSet set, IReadOnlyList<LayoutElement> imported, double canvasHeight)
    {
        var buttons = imported.OfType<ButtonElement>().ToArray();
        var inputs = new HashSet<string>(buttons.Select(b => b.Input), StringComparer.Ordinal);
        // Coin values already placed are collected in pence. A button maps through its
        // denomination or its CoinPence value, and falls back to 0 when it has neither.
        var coins = new HashSet<int>(buttons.Select(b => b.Coin is { } placed ? Scorpion2Panel.Pence(placed) ?? 0 : b.CoinPence ?? 0));
        var keys = new HashSet<int>(buttons.Where(b => b.Key is not null).Select(b => b.Key!.Key));
        // The row sits 24 units above the canvas bottom and never above 0; on a 900-high canvas y
        // is 876.
        double x = 4, y = Math.Max(0, canvasHeight - 24);
        foreach (var service in Scorpion2Panel.ServiceButtons.Where(b => !inputs.Contains(b.Input.ToString(System.Globalization.CultureInfo.InvariantCulture))))
        {
            // HideInViewMode keeps these added buttons out of view mode.
            yield return Button(service, x, y, 60, 20, keys.Add(service.Key) ? new(service.Key) : null) with { HideInViewMode = true };
            x += 64;
        }
        var keyFor = StandardKey(keys);
        // Only the profile coins whose pence value isn't already on an imported button are added.
        foreach (var (_, pence) in set.Profile.Coins.Where(c => !coins.Contains(c.Item2)))
        {
            yield return Coin(pence, x, y, 40, 20, keyFor) with { HideInViewMode = true };
            x += 44;
        }
    }

    private static IReadOnlyList<LayoutElement> Plain(Scorpion2BoardSet set)
    {
        var elements = new List<LayoutElement>
        {
            new TextLabelElement { Id = "title", Name = "Title", Text = set.Name, FontSize = 26, Bold = true, Colour = "#FFFFD24A",
                Align = TextAlign.Center, X = 20, Y = 14, Width = Width - 40, Height = 38 },
            set.DotMatrixRom is null
                ? new AlphaDisplayElement { Id = "alpha", Name = "Alpha display", Cells = 16, X = 170, Y = 60, Width = 600, Height = 60 }
                : new DotGridDisplayElement { Id = "dotmatrix", Name = "Dot-matrix display", Columns = 65, Rows = 21, DotPitch = 3, DotSize = 2, MarginX = 1, MarginY = 1,
                    NaturalWidth = 65 * 3 + 1, NaturalHeight = 21 * 3 + 1, X = 372, Y = 58, Width = 65 * 3 + 1, Height = 21 * 3 + 1 },
            new MoneyReadoutElement { Id = "credit", Name = "Credit", Source = MoneyReadoutSource.Credit, X = 170, Y = 400, Width = 280, Height = 40 },
            new MoneyReadoutElement { Id = "bank", Name = "Bank", Source = MoneyReadoutSource.Bank, X = 490, Y = 400, Width = 280, Height = 40 },
        };
        // The reel count is clamped to 1 to 6 so that the row fits the 940-wide canvas.
        var reels = Math.Clamp(set.Profile.Reels, 1, 6);
        // This centres the reel row. For 3 reels, left = (940 - 420 - 32) / 2 = 244, so the reels
        // start at 244, 400 and 556.
        double left = (Width - (reels * 140) - ((reels - 1) * 16)) / 2;
        for (var i = 0; i < reels; i++)
        {
            elements.Add(new ReelElement
            {
                Id = $"reel{i}", Name = $"Reel {i + 1}", ReelIndex = i, SymbolsInView = 3, ShowPositionLabels = true,
                X = left + ((140 + 16) * i), Y = 130, Width = 140, Height = 260,
            });
        }
        // This lays out 256 lamps in 8 rows of 32. Bit 77 is row 2, column 13, at x 384 and y 512,
        // and it binds to LampBinding(9, 5).
        for (var row = 0; row * 32 < 256; row++)
        {
            for (var column = 0; column < 32 && row * 32 + column < 256; column++)
            {
                var bit = row * 32 + column;
                elements.Add(new LampElement
                {
                    Id = $"lamp{bit:D3}", Name = $"Lamp {bit}", Lamp = new LampBinding(bit / 8, bit % 8),
                    Caption = bit.ToString(System.Globalization.CultureInfo.InvariantCulture), FontSize = 9, OnColour = "#FFFFD24A", OffColour = "#FF2A2418",
                    X = 20 + ((column % 32) * 28), Y = 460 + (row * 26), Width = 26, Height = 22,
                });
            }
        }
        double x = 20;
        foreach (var panel in Scorpion2Panel.PlayerButtons.Concat(Scorpion2Panel.ServiceButtons))
        {
            // Latched buttons are placed 70 units lower, in a second row.
            elements.Add(Button(panel, x, 680 + (panel.Latched ? 70 : 0), 96, 56, new KeyChord(panel.Key)));
            // After the last player button, x returns to 20 so the service buttons start again
            // from the left.
            x = panel == Scorpion2Panel.PlayerButtons[^1] ? 20 : x + 106;
        }
        // Every panel key is reserved first, so a coin is never given a key that a panel button
        // already uses.
        var keyFor = StandardKey(new HashSet<int>(Scorpion2Panel.PlayerButtons.Concat(Scorpion2Panel.ServiceButtons).Select(b => b.Key)));
        // The coins are right-aligned to end at 920; 4 coins start at 920 - 264 = 656.
        double coinX = 920 - (set.Profile.Coins.Count * 66);
        foreach (var (_, pence) in set.Profile.Coins)
        {
            elements.Add(Coin(pence, coinX, 820, 56, 44, keyFor));
            coinX += 66;
        }
        return elements;
    }

    private static ButtonElement Button(Scorpion2PanelButton button, double x, double y, double width, double height, KeyChord? key) => new()
    {
        Id = button.Id, Name = button.Caption, Caption = button.Caption, Button = button.Button, Toggle = button.Latched,
        Input = button.Input.ToString(System.Globalization.CultureInfo.InvariantCulture),
        Key = key, LitColour = button.Latched ? "#FF5060A0" : "#FFE04030", X = x, Y = y, Width = width, Height = height,
    };

    private static ButtonElement Coin(int pence, double x, double y, double width, double height, Func<CoinDenomination?, KeyChord?> keyFor) => new()
    {
        Id = $"coin{pence}", Name = $"Coin {Scorpion2Panel.CoinLabel(pence)}", Caption = Scorpion2Panel.CoinLabel(pence),
        Coin = Scorpion2Panel.Denomination(pence), CoinPence = Scorpion2Panel.Denomination(pence) is null ? pence : null,
        Key = keyFor(Scorpion2Panel.Denomination(pence)), X = x, Y = y, Width = width, Height = height,
    };

    private static Func<CoinDenomination?, KeyChord?> StandardKey(ISet<int> taken) => coin =>
    {
        // Non-standard coins get no key, and a key already in the set is not handed out twice,
        // because Add also reserves it.
        if (coin is not { } denomination || !taken.Add(StandardCoinKeys.For(denomination))) return null;
        return new KeyChord(StandardCoinKeys.For(denomination));
    };

}
