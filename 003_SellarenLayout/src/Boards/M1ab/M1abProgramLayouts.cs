using System.Globalization;
using Sellaren.Core.Boards.M1ab;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.M1ab;

/// <summary>
/// The M1A/B implementation of <see cref="IProgramLayouts"/>. A plain starter is the one
/// panel from <see cref="M1abPanel"/>, whatever it implements; where the set carries an MFME .fml it
/// replaces it with that layout, imported the way the dialogue import is and bound in four ways per the
/// roadmap: reels from the program's REEL lines, DIPs from its DIP lines, coins from its actual MVF,
/// and the button roles named from the machine's own map keyed by board input.
/// </summary>
public sealed class M1abProgramLayouts : IProgramLayouts
{
    public string BoardKey => "m1ab";

    public IReadOnlyList<(string Description, string Pattern)> ProgramFilters { get; } =
        [("M1A/B game set (*.gam)", "*.gam")];

    /// <summary>A raw program image: a file with no .gam to say which board it belongs to.</summary>
    public IReadOnlyList<(string Description, string Pattern)> ImageFilters { get; } =
        [("M1A/B program image (*.bin)", "*.bin")];

    /// <summary>A .gam whose System= line names <c>M1AB</c>.</summary>
    public bool ClaimsProgram(string path) =>
        string.Equals(Path.GetExtension(path), ".gam", StringComparison.OrdinalIgnoreCase)
        && ClaimsGamSystem(GamFile.ReadSystem(path));

    public bool ClaimsGamSystem(string? system) =>
        string.Equals(system?.Trim(), "M1AB", StringComparison.OrdinalIgnoreCase);

    /// <summary>An .fml beside the set is looked for only for a .gam, so a
    /// plain program image always comes out with the panel alone and no sound ROM fitted.</summary>
    public bool BuildsStarters => true;

    public bool RebindsPrograms => false;

    public (LayoutBundle Bundle, string MachineName) StarterFor(string programPath, ProgramLayoutContext context)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(programPath);

        // Any path that is not a .gam is opened as a raw program image.
        bool fromImage = !BareProgram.IsGam(programPath);
        M1abBoardSet @set;
        try
        {
            @set = fromImage
                ? M1abBoardSet.FromImage(programPath)
                : M1abBoardSet.FromGam(programPath);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or FormatException
                                        or UnauthorizedAccessException or ArgumentException)
        {
            throw new ProgramLayoutException(
                $"'{Path.GetFileName(programPath)}' could not be opened as a M1A/B " +
                $"{(fromImage ? "program image" : "game set")}: {ex.Message}", ex);
        }

        string name = Path.GetFileNameWithoutExtension(programPath);
        // The ROM role below is decided by the "-sound.bin" suffix of these keys, so the two names
        // must keep that suffix apart.
        Dictionary<string, byte[]> references = new(StringComparer.OrdinalIgnoreCase)
        {
            [$"{name}.bin"] = @set.ProgramJoined,
        };
        byte[]? sound = @set.SoundRom;
        if (sound is not null)
            references[$"{name}-sound.bin"] = sound;

        LayoutManifest manifest = new()
        {
            Id = Guid.NewGuid().ToString("N"),
            Name = @set.Name,
            Board = BoardKey,
            CanvasWidth = Width,
            CanvasHeight = Height,
            BackgroundColour = "#FF101018",
            Roms = references
                .Select(r => new RomBinding(
                    r.Key.EndsWith("-sound.bin", StringComparison.OrdinalIgnoreCase)
                        ? RomRole.Sound : RomRole.Program,
                    AssetHash.Sha256Hex(r.Value)))
                .ToList(),
            Elements = Plain(@set),
        };

        // An image never looks for a layout. A .gam without a Layout entry doesn't either, so
        // layoutPath stays null.
        string? layoutPath = fromImage ? null : GamFile.Load(programPath)?.Layout is { Length: > 0 } layout
            ? SetFolder.Find(programPath, layout) : null;
        Dictionary<string, byte[]>? assets = null;
        string note = fromImage
            ? "A plain starter layout was built for " + @set.Name + " from its program image; " +
              "DIPs are off and no sound ROM is fitted. Machine > Configuration sets them."
            : "A starter layout was built for " + @set.Name + ", with a profile generated from its set.";
        if (layoutPath is not null && FmlImporter.IsLayoutFile(layoutPath))
        {
            try
            {
                FmlImport imported = new FmlImporter().Import(layoutPath, new M1abFmlBinding(@set.Profile.Coins));
                manifest = imported.ApplyTo(manifest, Unplaced(@set, imported.Elements, imported.CanvasHeight));
                manifest = FmlButtonRoles.Name(manifest, FmlButtonRoles.Of(
                    @set.Profile.StartInput is >= 0 and var input ? input : @set.Profile.Autoplay?.Start,
                    @set.Profile.Autoplay?.Holds, @set.Profile.Autoplay?.Collect));
                assets = imported.Assets;
                // The note is replaced only after every import step has succeeded. A failure
                // appends to the starter note instead.
                note = $"The layout {Path.GetFileName(layoutPath)} was imported for {@set.Name}, with a profile generated from its set.";
            }
            catch (Exception ex) when (ex is InvalidDataException or NotSupportedException
                or IOException or ArgumentException or FormatException)
            {
                note += " Its layout could not be imported (" + ex.Message + "), so the plain glass is shown.";
            }
        }

        return (new LayoutBundle(manifest, assets, references, null)
            {
                ProfileJson = M1abBoardSet.ProfileJson(@set.Profile, @set.Name),
            }.WithOtherEntries(@set.FactoryEntries()),
            note);
    }

    /// <summary>
    /// Always throws; RebindsPrograms is false to match.
    /// </summary>
    public Task<ProgramRebind> RebindProgramAsync(LayoutBundle source, string sourcePath, string programPath,
        string destinationPath, ProgramLayoutContext context) =>
        throw new ProgramLayoutException("M1A/B layouts cannot be rebound to another game set yet.");

    private const double Width = 940;
    private const double Height = 900;

    /// <summary>
    /// The imported layout's buttons carry their machine inputs, so a button the layout left out is
    /// added for the standard buttons whose input the machine fits anyway, and a service coin for
    /// every MVF pence the layout has no button for.
    /// </summary>
    private static IEnumerable<LayoutElement> Unplaced(M1abBoardSet @set,
        IReadOnlyList<LayoutElement> imported, double canvasHeight)
    {
        ButtonElement[] buttons = imported.OfType<ButtonElement>().ToArray();
        HashSet<string> inputs = new(buttons.Select(b => b.Input), StringComparer.Ordinal);
        // Standard coins are compared by their pence value. A button whose denomination has no
        // pence value, or that has neither Coin nor CoinPence, counts as 0.
        HashSet<int> coins = new(buttons.Select(b => b.Coin is { } c ? M1abPanel.Pence(c) ?? 0 : b.CoinPence ?? 0));
        HashSet<int> keys = new(buttons.Where(b => b.Key is not null).Select(b => b.Key!.Key));

        // Added buttons line up 24 units above the bottom of the imported canvas, clamped at 0 for
        // short canvases, each 4 units apart.
        double x = 4, y = Math.Max(0, canvasHeight - 24);
        foreach (M1abPanelButton b in M1abPanel.ServiceButtons.Where(
                     b => !inputs.Contains(b.Input.ToString(CultureInfo.InvariantCulture))))
        {
            // keys.Add both tests and reserves a key. A service button whose key a layout button
            // already uses gets no key, and the coins below cannot take it either.
            yield return Button(b, x, y, 60, 20, keys.Add(b.Key) ? new KeyChord(b.Key, 0) : null) with { HideInViewMode = true, };
            x += 64;
        }
        // keyFor shares the keys set, so a coin never gets a key already on a button.
        Func<Sellaren.Core.Money.CoinDenomination?, KeyChord?> keyFor = StandardKey(keys);
        foreach ((int _, int pence) in @set.Profile.Coins.Where(c => !coins.Contains(c.Pence)))
        {
            yield return Coin(pence, x, y, 40, 20, keyFor) with { HideInViewMode = true, };
            x += 44;
        }
    }

    /// <summary>The panel the set only has a program image for: the reels, the lamps, the alpha
    /// display's 16 cells, credit and bank, player buttons, service buttons and the MVF's coins.</summary>
    private static IReadOnlyList<LayoutElement> Plain(M1abBoardSet @set)
    {
        List<LayoutElement> elements =
        [
            new TextLabelElement { Id = "title", Name = "Title", Text = @set.Name, FontSize = 26, Bold = true,
                Colour = "#FFFFD24A", Align = TextAlign.Center, X = 20, Y = 14, Width = Width - 40, Height = 38 },
            new AlphaDisplayElement { Id = "alpha", Name = "Alpha display", Cells = 16,
                X = 170, Y = 60, Width = 600, Height = 60 },
            new MoneyReadoutElement { Id = "credit", Name = "Credit", Source = MoneyReadoutSource.Credit,
                X = 170, Y = 400, Width = 280, Height = 40 },
            new MoneyReadoutElement { Id = "bank", Name = "Bank", Source = MoneyReadoutSource.Bank,
                X = 490, Y = 400, Width = 280, Height = 40 },
        ];
        int reels = Math.Clamp(@set.Profile.Reels, 1, 6);
        // Centres the reels, each 140 wide with 16 between them. Six reels take 920, so left is
        // 10; three take 452, so left is 244.
        double left = (Width - reels * 140 - (reels - 1) * 16) / 2;
        for (int reel = 0; reel < reels; reel++)
        {
            elements.Add(new ReelElement
            {
                Id = $"reel{reel}", Name = $"Reel {reel + 1}", ReelIndex = reel, SymbolsInView = 3,
                ShowPositionLabels = true, X = left + reel * 156, Y = 130, Width = 140, Height = 260,
            });
        }
        // The 256 lamp lines, as plain lamps.
        for (int line = 0; line < 256; line++)
        {
            elements.Add(new LampElement
            {
                Id = $"lamp{line:D3}", Name = $"Lamp {line}", Lamp = new LampBinding(line / 8, line % 8),
                Caption = line.ToString(CultureInfo.InvariantCulture), FontSize = 9,
                OnColour = "#FFFFD24A", OffColour = "#FF2A2418",
                X = 20 + (line % 32) * 28, Y = 460 + (line / 32) * 26, Width = 26, Height = 22,
            });
        }

        double x = 20;
        foreach (M1abPanelButton b in M1abPanel.PlayerButtons.Concat(M1abPanel.ServiceButtons))
        {
            // Latched buttons sit 70 lower than the others.
            elements.Add(Button(b, x, 680 + (b.Latched ? 70 : 0), 96, 56, new KeyChord(b.Key, 0)));
            // x goes back to 20 after the last player button, so the service buttons start again
            // at the left edge.
            x = ReferenceEquals(b, M1abPanel.PlayerButtons[^1]) ? 20 : x + 106;
        }
        // Seeded with every panel button's key, so a coin never shares one.
        Func<Sellaren.Core.Money.CoinDenomination?, KeyChord?> keyFor = StandardKey(new HashSet<int>(
            M1abPanel.PlayerButtons.Concat(M1abPanel.ServiceButtons).Select(b => b.Key)));
        // Right-aligns the coins with 20 spare: four coins start at 940 - 20 - 264 = 656.
        double cx = Width - 20 - @set.Profile.Coins.Count * 66;
        foreach ((int _, int pence) in @set.Profile.Coins)
        {
            elements.Add(Coin(pence, cx, 820, 56, 44, keyFor));
            cx += 66;
        }
        return elements;
    }

    private static ButtonElement Button(M1abPanelButton b, double x, double y, double width, double height,
        KeyChord? key) => new()
    {
        Id = b.Id, Name = b.Caption, Caption = b.Caption, Button = b.Button, Toggle = b.Latched,
        Input = b.Input.ToString(CultureInfo.InvariantCulture), Key = key,
        LitColour = b.Latched ? "#FF5060A0" : "#FFE04030",
        X = x, Y = y, Width = width, Height = height,
    };

    private static ButtonElement Coin(int pence, double x, double y, double width, double height,
        Func<Sellaren.Core.Money.CoinDenomination?, KeyChord?> keyFor) => new()
    {
        Id = $"coin{pence}", Name = "Coin " + M1abPanel.CoinLabel(pence),
        Caption = M1abPanel.CoinLabel(pence), Coin = M1abPanel.Denomination(pence),
        CoinPence = M1abPanel.Denomination(pence) is null ? pence : null,
        Key = keyFor(M1abPanel.Denomination(pence)),
        X = x, Y = y, Width = width, Height = height,
    };

    /// <summary>
    /// A coin gets its recognisable database key when that is not already a button's, and no key at
    /// all when it would collide: some machines' coins already sit on the control deck's buttons,
    /// and the binding stays whatever it was, so the machine loses nothing.
    /// </summary>
    private static Func<Sellaren.Core.Money.CoinDenomination?, KeyChord?> StandardKey(ISet<int> taken) =>
        coin =>
        {
            // A null coin gets no key. Add reserves the key, so a second coin with the same
            // standard key gets none.
            if (coin is not { } c || !taken.Add(StandardCoinKeys.For(c)))
                return null;
            return new KeyChord(StandardCoinKeys.For(c), 0);
        };
}
