/*
 * Builds a starter layout bundle for a Scorpion 1 program, given either a .gam game set or a bare
 * program image. StarterFor opens the set, then makes a manifest holding a plain generated glass:
 * title, alpha display, money readouts, reels, 256 lamps, panel buttons and coins. If the .gam
 * names a layout file the importer accepts, that layout is imported instead, its saved-closed
 * switches are folded into the profile, and service buttons and coins it lacks are added along the
 * bottom. Key assignment is shared state: StandardKey hands each coin's standard key out only
 * once, through a set of taken keys that it adds to.
 */
using System.Globalization;

using Sellaren.Core.Boards.Scorpion1;
using Sellaren.Core.Money;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.Scorpion1;

/// <summary>Scorpion 1 starter layouts: 940 x 900.</summary>
public sealed class Scorpion1ProgramLayouts : IProgramLayouts
{
    /// <summary>
    /// The plain glass coordinates assume this canvas; the reel row is centred on Width.
    /// </summary>
    private const double Width = 940, Height = 900;

    public string BoardKey => "scorpion1";

    /// <summary>A Scorpion 1 program is a .gam whose system line names SCORPION1.</summary>
    public bool ClaimsProgram(string path) => string.Equals(Path.GetExtension(path), ".gam", StringComparison.OrdinalIgnoreCase)
        && ClaimsGamSystem(GamFile.ReadSystem(path));

    /// <summary>
    /// Trims and ignores case, so " scorpion1 " matches; a null system line never does.
    /// </summary>
    public bool ClaimsGamSystem(string? system) => string.Equals(system?.Trim(), "SCORPION1", StringComparison.OrdinalIgnoreCase);

    public bool BuildsStarters => true;

    public bool RebindsPrograms => false;

    /// <summary>
    /// The second item returned is the explanatory note built below, which changes depending on
    /// whether a layout was imported or its import failed.
    /// </summary>
    public (LayoutBundle Bundle, string MachineName) StarterFor(string programPath, ProgramLayoutContext context)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(programPath);

        var bare = !BareProgram.IsGam(programPath);
        Scorpion1BoardSet set;
        // Only the listed exception kinds are wrapped with the file name and whether it was read
        // as an image or a set; any other exception propagates unchanged.
        try { set = bare ? Scorpion1BoardSet.FromImage(programPath) : Scorpion1BoardSet.FromGam(programPath); }
        catch (Exception ex) when (ex is IOException or InvalidDataException or FormatException or UnauthorizedAccessException or ArgumentException)
        { throw new ProgramLayoutException($"'{Path.GetFileName(programPath)}' could not be opened as a Scorpion 1 {(bare ? "program image" : "game set")}: {ex.Message}", ex); }

        var stem = Path.GetFileNameWithoutExtension(programPath);
        // ROM entries are named from the program's stem, e.g. "club.gam" gives "club.bin" and
        // "club-sound.bin"; the manifest's RomRole is decided from the "-sound.bin" suffix, so
        // these names must keep it.
        var roms = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase) { [stem + ".bin"] = set.ProgramJoined };
        if (set.SoundRom is { } sound) roms[stem + "-sound.bin"] = sound;
        var bundle = new LayoutManifest
        {
            Id = Guid.NewGuid().ToString("N"),
            Name = set.Name,
            Board = BoardKey,
            CanvasWidth = Width,
            CanvasHeight = Height,
            BackgroundColour = "#FF101018",
            Roms = roms.Select(r => new RomBinding(r.Key.EndsWith("-sound.bin", StringComparison.OrdinalIgnoreCase) ? RomRole.Sound : RomRole.MainCpu, AssetHash.Sha256Hex(r.Value))).ToList(),
            Elements = Plain(set),
        };

        // The set's own .fml, as its .gam names it.
        var file = bare ? null : GamFile.Load(programPath).Layout;
        // A layout is used only when the .gam's Layout line is non-empty, the file is found in the
        // set folder and the importer recognises it; a bare image never has one.
        var layout = file is { Length: > 0 } && SetFolder.Find(programPath, file) is { } found && FmlImporter.IsLayoutFile(found) ? found : null;
        Dictionary<string, byte[]>? assets = null;
        var note = bare ? $"A plain starter layout was built for {set.Name} from its program image; DIPs are off and no sound ROM or battery RAM is fitted. Machine > Configuration sets them."
            : $"A starter layout was built for {set.Name}, with a profile generated from its set.";
        var profile = set.Profile;
        if (layout is not null)
        {
            try
            {
                // The binding is given the profile's coins, so the importer can map the layout's
                // coin buttons to them.
                var import = new FmlImporter().Import(layout, new Scorpion1FmlBinding(set.Profile.Coins));
                // Switches the layout saved closed are closed in the profile too.
                profile = CompleteProfile(profile, import);
                // Unplaced is sized to the imported canvas height, so the added service buttons
                // and coins sit along its bottom edge. Role naming below reads set.Profile, and
                // falls back to the autoplay start input when StartInput is negative.
                bundle = import.ApplyTo(bundle, Unplaced(set, import.Elements, import.CanvasHeight), null);
                // The layout's buttons are named by the roles the profile gives them: start, holds and collect.
                bundle = FmlButtonRoles.Name(bundle, FmlButtonRoles.Of(set.Profile.StartInput >= 0 ? set.Profile.StartInput : set.Profile.Autoplay?.Start, set.Profile.Autoplay?.Holds, set.Profile.Autoplay?.Collect));
                assets = import.Assets;
                note = $"The layout {Path.GetFileName(layout)} was imported for {set.Name}, with a profile generated from its set.";
            }
            catch (Exception ex) when (ex is InvalidDataException or NotSupportedException or IOException or ArgumentException or FormatException)
            { note += " Its layout could not be imported (" + ex.Message + "), so the plain glass is shown."; }
        }
        // The profile JSON is written from the completed profile, so closed switches taken from
        // the layout persist in the bundle, alongside the set's factory entries.
        return (new LayoutBundle(bundle, assets, roms) { ProfileJson = Scorpion1BoardSet.ProfileJson(profile, set.Name) }.WithOtherEntries(set.FactoryEntries()), note);
    }

    /// <summary>
    /// Rebinding always throws; RebindsPrograms reports false to match.
    /// </summary>
    public Task<ProgramRebind> RebindProgramAsync(LayoutBundle source, string sourcePath, string programPath, string destinationPath, ProgramLayoutContext context) =>
        throw new ProgramLayoutException("Scorpion 1 layouts cannot be rebound to another game set yet.");

    /// <summary>Closes in the profile the switches the layout saved closed, leaving out inputs that are no switch and the coin strobe.</summary>
    public static Scorpion1Profile CompleteProfile(Scorpion1Profile profile, FmlImport import)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(import);
        // Inputs whose switch number is negative are not switches and are skipped, as is the
        // profile's coin strobe.
        var closed = import.ClosedSwitches.Where(i => Scorpion1Board.InputSwitch(i).Switch >= 0 && Scorpion1Board.InputSwitch(i).Switch != profile.CoinStrobe).ToArray();
        // With nothing to close, the same profile comes back and its provenance is left as it was.
        if (closed.Length == 0) return profile;
        var note = "switches " + string.Join(", ", closed) + " closed, as the layout saved them";
        // Empty parts are dropped before joining, e.g. "generated; switches 3, 7 closed, as the
        // layout saved them", or just the note when there was no provenance.
        return profile.WithSwitchesClosed(closed) with { Provenance = string.Join("; ", new[] { profile.Provenance, note }.Where(n => !string.IsNullOrEmpty(n))) };
    }

    // ------------------------------------------------------------------------- FML layout path.

    /// <summary>The service buttons and coins of the set's own panel that the imported layout did not place, in a row
    /// along the bottom of the canvas, hidden in view mode.</summary>
    private static IEnumerable<LayoutElement> Unplaced(Scorpion1BoardSet set, IReadOnlyList<LayoutElement> imported, double canvasHeight)
    {
        var buttons = imported.OfType<ButtonElement>().ToArray();
        // Service buttons are matched against the layout's inputs as invariant-culture strings,
        // the same form Button writes.
        var inputs = new HashSet<string>(buttons.Select(b => b.Input), StringComparer.Ordinal);
        // Coins the layout placed, by pence, whether it named a denomination or a pence value.
        var coins = new HashSet<int>(buttons.Select(b => b.Coin is { } c ? Scorpion1Panel.Pence(c) ?? 0 : b.CoinPence ?? 0));
        // Keys the layout's buttons already use.
        var keys = new HashSet<int>(buttons.Where(b => b.Key is not null).Select(b => b.Key!.Key));
        // The row sits 24 px above the canvas bottom, clamped to 0 on a short canvas; each service
        // button advances x by 64 (60 wide plus a 4 px gap), each coin by 44.
        var y = Math.Max(0, canvasHeight - 24);
        var x = 4.0;
        // keys.Add is false when the key is already used, so that button gets no key; the same set
        // then goes to StandardKey, so coins avoid keys the buttons took.
        foreach (var button in Scorpion1Panel.ServiceButtons.Where(b => !inputs.Contains(b.Input.ToString(CultureInfo.InvariantCulture))))
        { yield return Button(button, x, y, 60, 20, keys.Add(button.Key) ? new KeyChord(button.Key, 0) : null) with { HideInViewMode = true }; x += 64; }
        var keyFor = StandardKey(keys);
        // Coins are matched by pence against those the layout placed.
        foreach (var (_, coin) in set.Profile.Coins.Where(c => !coins.Contains(c.Pence)))
        { yield return Coin(coin, x, y, 40, 20, keyFor) with { HideInViewMode = true }; x += 44; }
    }

    private static IReadOnlyList<LayoutElement> Plain(Scorpion1BoardSet set)
    {
        var list = new List<LayoutElement>
        {
            new TextLabelElement { Id = "title", Name = "Title", Text = set.Name, FontSize = 26, Bold = true, Colour = "#FFFFD24A", Align = TextAlign.Center, X = 20, Y = 14, Width = 900, Height = 38 },
            new AlphaDisplayElement { Id = "alpha", Name = "Alpha display", Cells = 16, X = 170, Y = 60, Width = 600, Height = 60 },
            new MoneyReadoutElement { Id = "credit", Name = "Credit", Source = MoneyReadoutSource.Credit, X = 170, Y = 400, Width = 280, Height = 40 },
            new MoneyReadoutElement { Id = "bank", Name = "Bank", Source = MoneyReadoutSource.Bank, X = 490, Y = 400, Width = 280, Height = 40 },
        };
        // Reel count is clamped to 1-6. For 3 reels: (940 - 420 - 32) / 2 = 244, so reels start at
        // 244, 400 and 556, each 140 wide with 16 px gaps.
        var reels = Math.Clamp(set.Profile.Reels, 1, 6);
        var reelLeft = (Width - reels * 140 - (reels - 1) * 16) / 2;
        for (var i = 0; i < reels; i++)
            list.Add(new ReelElement { Id = $"reel{i}", Name = $"Reel {i + 1}", ReelIndex = i, SymbolsInView = 3, ShowPositionLabels = true, X = reelLeft + i * 156, Y = 130, Width = 140, Height = 260 });
        // Lamp n binds column n / 8, bit n % 8 and is drawn 32 to a row; lamp 45 binds (5, 5) and
        // sits at x = 20 + 13 * 28 = 384, y = 460 + 1 * 26 = 486.
        for (var n = 0; n < 256; n++)
            list.Add(new LampElement { Id = $"lamp{n:D3}", Name = $"Lamp {n}", Lamp = new LampBinding(n / 8, n % 8), Caption = n.ToString(CultureInfo.InvariantCulture), FontSize = 9, OnColour = "#FFFFD24A", OffColour = "#FF2A2418", X = 20 + (n % 32) * 28, Y = 460 + (n / 32) * 26, Width = 26, Height = 22 });
        var x = 20.0;
        foreach (var b in Scorpion1Panel.PlayerButtons.Concat(Scorpion1Panel.ServiceButtons))
        {
            // Latched buttons are drawn 70 px lower (y 750) than momentary ones (y 680).
            list.Add(Button(b, x, 680 + (b.Latched ? 70 : 0), 96, 56, new KeyChord(b.Key)));
            // After the last player button x returns to 20, so the service buttons start again
            // from the left.
            x = b == Scorpion1Panel.PlayerButtons[^1] ? 20 : x + 106;
        }
        // The coins sit along the bottom right, each keyed where its standard key is still free.
        var keyFor = StandardKey(new HashSet<int>(Scorpion1Panel.PlayerButtons.Concat(Scorpion1Panel.ServiceButtons).Select(b => b.Key)));
        // Coins end at the right edge near 920: with 4 coins the first starts at 920 - 264 = 656
        // and the last spans 854 to 910.
        var coinLeft = 920 - set.Profile.Coins.Count * 66.0;
        foreach (var (_, coin) in set.Profile.Coins)
        { list.Add(Coin(coin, coinLeft, 820, 56, 44, keyFor)); coinLeft += 66; }
        return list;
    }

    private static ButtonElement Button(Scorpion1PanelButton b, double x, double y, double width, double height, KeyChord? key) => new()
    {
        Id = b.Id, Name = b.Caption, Caption = b.Caption, Button = b.Button, Toggle = b.Latched, Input = b.Input.ToString(CultureInfo.InvariantCulture), Key = key,
        LitColour = b.Latched ? "#FF5060A0" : "#FFE04030", X = x, Y = y, Width = width, Height = height,
    };

    /// <summary>
    /// CoinPence is filled only when the pence matches no denomination, so a coin button carries
    /// one or the other.
    /// </summary>
    private static ButtonElement Coin(int pence, double x, double y, double width, double height, Func<CoinDenomination?, KeyChord?> keyFor) => new()
    {
        Id = $"coin{pence}", Name = "Coin " + Scorpion1Panel.CoinLabel(pence), Caption = Scorpion1Panel.CoinLabel(pence),
        Coin = Scorpion1Panel.Denomination(pence), CoinPence = Scorpion1Panel.Denomination(pence) is null ? pence : null,
        Key = keyFor(Scorpion1Panel.Denomination(pence)), X = x, Y = y, Width = width, Height = height,
    };

    /// <summary>A coin's standard key, given once: a coin with no denomination, or whose key is already taken, gets none.</summary>
    private static Func<CoinDenomination?, KeyChord?> StandardKey(ISet<int> taken) => coin => coin is { } c && taken.Add(StandardCoinKeys.For(c)) ? new KeyChord(StandardCoinKeys.For(c)) : null;

    /// <summary>
    /// Open-dialog filters for a game set; ImageFilters below covers the bare image form.
    /// </summary>
    public IReadOnlyList<(string Description, string Pattern)> ProgramFilters { get; } = [("Scorpion 1 game set (*.gam)", "*.gam")];
    /// <summary>The set's program image on its own.</summary>
    public IReadOnlyList<(string Description, string Pattern)> ImageFilters { get; } = [("Scorpion 1 program image (*.bin)", "*.bin")];
}
