/*
 * Supplies the System 85 board's layout support: .gam files whose system line reads SYS85 are
 * claimed, and StarterFor turns a .gam or a program image into a starter bundle. StarterFor loads
 * a board set, keys its program and optional sound ROM by the input's file stem, and builds a
 * manifest whose elements come from Plain. If the .gam names a layout file in its set folder, that
 * import replaces the plain elements, and Unplaced appends whatever service buttons and coins it
 * lacks. The helpers Button, Coin and StandardKey are shared by both paths.
 */
using Sellaren.Core.Money;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.Sys85;

/// <summary>
/// The System 85 board's program layouts. This type claims SYS85 .gam game sets. It
/// builds a starter bundle from a .gam or a program image, using either the plain glass
/// or the set's imported .fml layout, with a profile generated from the set.
/// </summary>
public sealed partial class Sys85ProgramLayouts : IProgramLayouts
{
    /// <summary>
    /// Plain's geometry assumes this canvas: the title spans Width - 40, and the reels are centred
    /// on Width.
    /// </summary>
    private const double Width = 940, Height = 900;

    public string BoardKey => "sys85";

    public IReadOnlyList<(string Description, string Pattern)> ProgramFilters { get; } =
        [("System 85 game set (*.gam)", "*.gam")];

    public IReadOnlyList<(string Description, string Pattern)> ImageFilters { get; } =
        [("System 85 program image (*.bin;*.p1)", "*.bin;*.p1")];

    /// <summary>
    /// The &amp;&amp; short-circuits, so only files with a .gam extension (any case) are opened to
    /// read their system line.
    /// </summary>
    public bool ClaimsProgram(string path) =>
        Path.GetExtension(path).Equals(".gam", StringComparison.OrdinalIgnoreCase) &&
        ClaimsGamSystem(GamFile.ReadSystem(path));

    /// <summary>
    /// Trimmed and case-insensitive, so " sys85 " is claimed; a null system never is.
    /// </summary>
    public bool ClaimsGamSystem(string? system) =>
        string.Equals(system?.Trim(), "SYS85", StringComparison.OrdinalIgnoreCase);

    public bool BuildsStarters => true;

    public bool RebindsPrograms => false;

    public (LayoutBundle Bundle, string MachineName) StarterFor(string programPath, ProgramLayoutContext context)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(programPath);
        // Any path that BareProgram.IsGam rejects is loaded as a program image.
        var isImage = !BareProgram.IsGam(programPath);
        Sys85BoardSet set;
        try
        {
            // Only the exception types listed below are rewrapped with the file name; any other
            // type propagates unchanged.
            set = isImage ? Sys85BoardSet.FromImage(programPath) : Sys85BoardSet.FromGam(programPath);
        }
        catch (Exception e) when (e is IOException or InvalidDataException or FormatException or UnauthorizedAccessException or ArgumentException)
        {
            throw new ProgramLayoutException(
                $"'{Path.GetFileName(programPath)}' could not be opened as a System 85 {(isImage ? "program image" : "game set")}: {e.Message}", e);
        }
        // Program files named like the image, plus the sound program as <name>-sound.bin.
        var stem = Path.GetFileNameWithoutExtension(programPath);
        // Keys derive from the input's stem: "Game.gam" gives "Game.bin" and, when a sound ROM
        // exists, "Game-sound.bin"; lookups ignore case.
        var programRoms = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase) { [stem + ".bin"] = set.ProgramJoined };
        if (set.SoundRom is { } sound)
        {
            programRoms[stem + "-sound.bin"] = sound;
        }
        // Each ROM's role comes from its key's "-sound.bin" suffix, and its binding carries the
        // SHA-256 of its bytes.
        var manifest = new LayoutManifest
        {
            Id = Guid.NewGuid().ToString("N"),
            Name = set.Name,
            Board = BoardKey,
            CanvasWidth = Width,
            CanvasHeight = Height,
            BackgroundColour = "#FF101018",
            Roms = [.. programRoms.Select(r => new RomBinding(r.Key.EndsWith("-sound.bin", StringComparison.OrdinalIgnoreCase) ? RomRole.Audio : RomRole.Program, AssetHash.Sha256Hex(r.Value)))],
            Elements = Plain(set),
        };
        // A .gam may name a layout file, found through its set folder.
        // A .bin image has no folder and no .gam: the plain layout built above stays.
        var fml = isImage ? null : GamFile.Load(programPath)?.Layout is { Length: > 0 } name
            ? SetFolder.Find(programPath, name) : null;
        // This stays null unless an import completes, so the bundle gets imported assets only on
        // success.
        FmlImport? imported = null;
        var summary = isImage
            ? $"A plain starter layout was built for {set.Name} from its program image; DIPs are off and no sound ROM or battery RAM is fitted. Machine > Configuration sets them."
            : $"A starter layout was built for {set.Name}, with a profile generated from its set.";
        // If no layout file is found, or it is not recognised as one, the plain glass is kept and
        // the summary says nothing of it.
        if (fml != null && FmlImporter.IsLayoutFile(fml))
        {
            try
            {
                imported = new FmlImporter().Import(fml, new Sys85FmlBinding(set.Profile.Coins));
                // Unplaced positions its extras against the imported canvas height, not this
                // class's Height.
                manifest = imported.ApplyTo(manifest, Unplaced(set, imported.Elements, imported.CanvasHeight));
                // The start input is the profile's own if non-negative, otherwise the autoplay
                // map's; holds and collect may be null without a map.
                manifest = FmlButtonRoles.Name(manifest, FmlButtonRoles.Of(
                    set.Profile.StartInput is >= 0 ? set.Profile.StartInput : set.Profile.Autoplay?.Start,
                    set.Profile.Autoplay?.Holds, set.Profile.Autoplay?.Collect));
                summary = $"The layout {Path.GetFileName(fml)} was imported for {set.Name}, with a profile generated from its set.";
            }
            catch (Exception e) when (e is InvalidDataException or NotSupportedException or IOException or ArgumentException or FormatException)
            {
                // Cleared so assets from a failed import are not packed into the bundle.
                imported = null;
                summary += $" Its layout could not be imported ({e.Message}), so the plain glass is shown.";
            }
        }
        // The generated profile travels as JSON beside the manifest, and the set's factory entries
        // are added as extra bundle entries.
        var bundle = new LayoutBundle(manifest, imported?.Assets, programRoms, null) { ProfileJson = Sys85BoardSet.ProfileJson(set.Profile, set.Name) }.WithOtherEntries(set.FactoryEntries());
        return (bundle, summary);
    }

    /// <summary>
    /// Always throws, which agrees with RebindsPrograms returning false.
    /// </summary>
    public Task<ProgramRebind> RebindProgramAsync(LayoutBundle source, string sourcePath, string programPath, string destinationPath, ProgramLayoutContext context) =>
        throw new ProgramLayoutException("System 85 layouts cannot be rebound to another game set yet.");

    /// <summary>Service buttons and profile coins that the imported layout does not place. They are appended along the
    /// bottom of its canvas, each with its standard key where that key is still free, and hidden in View mode.</summary>
    private static IEnumerable<LayoutElement> Unplaced(Sys85BoardSet set, IReadOnlyList<LayoutElement> imported, double canvasHeight)
    {
        var shown = imported.OfType<ButtonElement>().ToArray();
        var inputs = new HashSet<string>(shown.Select(b => b.Input), StringComparer.Ordinal);
        // Each placed coin is reduced to pence, from its denomination or else CoinPence, else 0,
        // so a profile coin already on the layout is matched and skipped.
        var coins = new HashSet<int>(shown.Select(b => b.Coin is { } c ? Sys85Panel.Pence(c) ?? 0 : b.CoinPence ?? 0));
        // Keys already bound are reserved so appended buttons never reuse them.
        var keys = new HashSet<int>(shown.Where(b => b.Key != null).Select(b => b.Key!.Key));
        // For a 900-high canvas, y is 876, leaving 4 below the 20-high buttons; the Math.Max keeps
        // y from going negative.
        double x = 4, y = Math.Max(0, canvasHeight - 24);
        // Buttons are matched by their input number as invariant text, the same form Button
        // writes.
        foreach (var button in Sys85Panel.ServiceButtons.Where(b => !inputs.Contains(b.Input.ToString(System.Globalization.CultureInfo.InvariantCulture))))
        {
            // keys.Add is false when the key is taken, and the button then gets no key; being an
            // iterator, this runs only when the result is enumerated.
            yield return Button(button, x, y, 60, 20, keys.Add(button.Key) ? new KeyChord(button.Key) : null) with { HideInViewMode = true };
            x += 64;
        }
        // keyFor shares the keys set, so coin keys also avoid the service keys just assigned.
        var keyFor = StandardKey(keys);
        foreach (var coin in set.Profile.Coins.Where(c => !coins.Contains(c.Pence)))
        {
            yield return Coin(coin.Pence, x, y, 40, 20, keyFor) with { HideInViewMode = true };
            x += 44;
        }
    }

    /// <summary>The hand-built starter: equal reels across the glass, the 128 lamp latches in rows of 32, the player and
    /// service buttons, and one button per coin switch from the profile.</summary>
    private static IReadOnlyList<LayoutElement> Plain(Sys85BoardSet set)
    {
        var elements = new List<LayoutElement>
        {
            new TextLabelElement { Id = "title", Name = "Title", Text = set.Name, FontSize = 26, Bold = true, Colour = "#FFFFD24A", Align = TextAlign.Center, X = 20, Y = 14, Width = Width - 40, Height = 38 },
            new AlphaDisplayElement { Id = "alpha", Name = "Alpha display", Cells = 16, X = 170, Y = 60, Width = 600, Height = 60 },
            new MoneyReadoutElement { Id = "credit", Name = "Credit", Source = MoneyReadoutSource.Credit, X = 170, Y = 400, Width = 280, Height = 40 },
            new MoneyReadoutElement { Id = "bank", Name = "Bank", Source = MoneyReadoutSource.Bank, X = 490, Y = 400, Width = 280, Height = 40 },
        };
        // Reel width 140 plus gap 16 gives a 156 step; six reels span 6*140 + 5*16 = 920, so left
        // = (940 - 920) / 2 = 10.
        var reels = Math.Clamp(set.Profile.Reels, 1, 6);
        var left = (Width - reels * 140 - (reels - 1) * 16) / 2;
        for (var r = 0; r < reels; r++)
        {
            elements.Add(new ReelElement { Id = $"reel{r}", Name = $"Reel {r + 1}", ReelIndex = r, SymbolsInView = 3, ShowPositionLabels = true, X = left + r * 156, Y = 130, Width = 140, Height = 260 });
        }
        // 128 lamp latches: bytes 0 to 15 of the lamp list, indices 0 to 127 (sys85.md).
        for (var index = 0; index < 128; index++)
        {
            // Lamp 37 binds to byte 4, bit 5, and sits at X = 20 + 5*28 = 160, Y = 460 + 1*26 =
            // 486; four rows of 32 fill the list.
            elements.Add(new LampElement
            {
                Id = $"lamp{index:D3}",
                Name = $"Lamp {index}",
                Lamp = new LampBinding(index / 8, index % 8),
                Caption = index.ToString(System.Globalization.CultureInfo.InvariantCulture),
                FontSize = 9,
                OnColour = "#FFFFD24A",
                OffColour = "#FF2A2418",
                X = 20 + index % 32 * 28,
                Y = 460 + index / 32 * 26,
                Width = 26,
                Height = 22,
            });
        }
        // Buttons step right by 106; latched ones drop 70 lower, and the run restarts at 20 after
        // the last player button.
        double bx = 20;
        foreach (var button in Sys85Panel.PlayerButtons.Concat(Sys85Panel.ServiceButtons))
        {
            elements.Add(Button(button, bx, 680 + (button.Latched ? 70 : 0), 96, 56, new KeyChord(button.Key)));
            bx = button == Sys85Panel.PlayerButtons[^1] ? 20 : bx + 106;
        }
        // Every panel button key is reserved first, so coin keys cannot collide with them.
        var keyFor = StandardKey(new HashSet<int>(Sys85Panel.PlayerButtons.Concat(Sys85Panel.ServiceButtons).Select(b => b.Key)));
        // Coins are right-aligned: three coins start at 920 - 198 = 722 and the last ends at 910.
        double cx = 920 - set.Profile.Coins.Count * 66;
        foreach (var (_, pence) in set.Profile.Coins)
        {
            elements.Add(Coin(pence, cx, 820, 56, 44, keyFor));
            cx += 66;
        }
        return elements;
    }

    /// <summary>
    /// Latched buttons become toggles with the blue lit colour; others light red.
    /// </summary>
    private static ButtonElement Button(Sys85PanelButton b, double x, double y, double width, double height, KeyChord? key) => new()
    {
        Id = b.Id,
        Name = b.Caption,
        Caption = b.Caption,
        Button = b.Button,
        Toggle = b.Latched,
        Input = b.Input.ToString(System.Globalization.CultureInfo.InvariantCulture),
        Key = key,
        LitColour = b.Latched ? "#FF5060A0" : "#FFE04030",
        X = x,
        Y = y,
        Width = width,
        Height = height,
    };

    /// <summary>
    /// CoinPence is set only when no denomination exists, so Unplaced can recover pence either way.
    /// </summary>
    private static ButtonElement Coin(int pence, double x, double y, double width, double height, Func<CoinDenomination?, KeyChord?> keyFor) => new()
    {
        Id = $"coin{pence}",
        Name = $"Coin {Sys85Panel.CoinLabel(pence)}",
        Caption = Sys85Panel.CoinLabel(pence),
        Coin = Sys85Panel.Denomination(pence),
        CoinPence = Sys85Panel.Denomination(pence) is null ? pence : null,
        Key = keyFor(Sys85Panel.Denomination(pence)),
        X = x,
        Y = y,
        Width = width,
        Height = height,
    };

    /// <summary>
    /// A key is given only for a known denomination whose standard key is still free; adding it
    /// marks it taken, so a second coin of that denomination gets none.
    /// </summary>
    private static Func<CoinDenomination?, KeyChord?> StandardKey(ISet<int> taken) => coin =>
        coin is { } c && taken.Add(StandardCoinKeys.For(c)) ? new KeyChord(StandardCoinKeys.For(c)) : null;
}
