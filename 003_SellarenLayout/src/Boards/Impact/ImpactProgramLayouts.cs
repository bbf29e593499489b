/*
 * Builds a starter layout bundle for an IMPACT game from either a .gam set or a bare program
 * image. StarterFor opens the set, packs its program and any sound ROM under names taken from the
 * file, and fills a manifest with the plain panel from Plain. When the .gam names a layout file
 * found in its folder, that layout is imported over the manifest, Unplaced adds the service and
 * coin buttons it lacks, and the buttons get roles from the profile. StandardKey hands out coin
 * keys from a shared set, so no two buttons share one.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Sellaren.Core.Money;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.Impact;

/// <summary>
/// Builds starter layout bundles for IMPACT game sets and program images.
/// </summary>
public sealed class ImpactProgramLayouts : IProgramLayouts
{
    /// <summary>
    /// Plain centres the reels on Width; Height is only recorded in the manifest.
    /// </summary>
    const double Width = 940, Height = 960;     // the Impact panel's canvas size

    public string BoardKey => "impact";

    public IReadOnlyList<(string Description, string Pattern)> ProgramFilters { get; } =
    [
        ("IMPACT game set (*.gam)", "*.gam"),
    ];

    public IReadOnlyList<(string Description, string Pattern)> ImageFilters { get; } =
    [
        ("IMPACT program image (*.bin;*.hex)", "*.bin;*.hex"),
    ];

    /// <summary>
    /// A .gam is claimed only when the system it declares is IMPACT, ignoring case and surrounding
    /// spaces. Any other extension is rejected without reading the file.
    /// </summary>
    public bool ClaimsProgram(string path)
        => string.Equals(Path.GetExtension(path), ".gam", StringComparison.OrdinalIgnoreCase)
           && ClaimsGamSystem(GamFile.ReadSystem(path));

    public bool ClaimsGamSystem(string? system) =>
        string.Equals(system?.Trim(), "IMPACT", StringComparison.OrdinalIgnoreCase);

    public bool BuildsStarters => true;

    public bool RebindsPrograms => false;

    public (LayoutBundle Bundle, string MachineName) StarterFor(string programPath, ProgramLayoutContext context)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(programPath);
        // The .gam is optional: a bare program image builds the plain starter.
        bool gam = BareProgram.IsGam(programPath);
        ImpactBoardSet set;
        // Only the listed open failures are rewrapped as ProgramLayoutException with the file
        // name. Any other exception passes through unchanged.
        try
        {
            set = gam ? ImpactBoardSet.FromGam(programPath) : ImpactBoardSet.FromImage(programPath);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or FormatException
            or UnauthorizedAccessException or ArgumentException)
        {
            throw new ProgramLayoutException(
                $"'{Path.GetFileName(programPath)}' could not be opened as a IMPACT " +
                (gam ? "game set" : "program image") + $": {ex.Message}", ex);
        }
        string setName = Path.GetFileNameWithoutExtension(programPath);
        // Keys ignore case, and each ROM's role is later chosen from the -sound.bin suffix. So
        // these names decide whether the manifest binds a ROM as program or sound.
        var bundleRoms = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase)
        {
            [setName + ".bin"] = set.ProgramImage,
        };
        if (set.SoundRom is { } sound0)
            bundleRoms[setName + "-sound.bin"] = sound0;
        var manifest = new LayoutManifest
        {
            Id = Guid.NewGuid().ToString("N"),
            Name = set.Name,
            Board = BoardKey,
            CanvasWidth = Width,
            CanvasHeight = Height,
            BackgroundColour = "#FF101018",
            Roms = [.. bundleRoms.Select(r => new RomBinding(
                r.Key.EndsWith("-sound.bin", StringComparison.OrdinalIgnoreCase) ? RomRole.Sound : RomRole.Program,
                AssetHash.Sha256Hex(r.Value)))],
            Elements = Plain(set),
        };
        // The set's own layout, where its folder names one that imports: a graphics pack then
        // draws the real panel instead of the plain glass. Whatever does not map stays as the
        // starter's controls; a layout that fails to import falls back the same way.
        var gamFile = gam ? GamFile.Load(programPath) : null;
        var layoutName = gamFile is null ? null : gamFile.Layout;
        var layoutPath = layoutName is { Length: > 0 }
            ? SetFolder.Find(programPath, layoutName) : null;
        // A layout is tried only for a .gam that names a non-empty layout which SetFolder finds
        // and the importer recognises. A bare image skips this and keeps the plain manifest.
        var layoutFile = layoutPath is not null && FmlImporter.IsLayoutFile(layoutPath) ? layoutPath : null;
        Dictionary<string, byte[]>? layoutAssets = null;
        string message = !gam
            ? "A plain starter layout was built for " + set.Name + " from its program image; " +
              "DIPs are off, the stake and jackpot keys are the lowest pair the program accepts, " +
              "and no sound ROM is fitted. Machine > Configuration sets them."
            : $"A starter layout was built for {set.Name}, with a profile generated from its set.";
        if (layoutFile is not null)
        {
            try
            {
                var layout = new FmlImporter().Import(layoutFile, new ImpactFmlBinding(set.Profile.Coins));
                // Unplaced is measured against the imported elements and the imported canvas
                // height, so controls the layout already carries are not added twice.
                manifest = layout.ApplyTo(manifest, Unplaced(set, layout.Elements, layout.CanvasHeight));
                // The layout's buttons take their roles from the profile's start input and holds.
                manifest = FmlButtonRoles.Name(manifest, FmlButtonRoles.Of(
                    set.Profile.StartInput >= 0 ? set.Profile.StartInput : set.Profile.Autoplay?.Start,
                    set.Profile.Autoplay?.Holds));
                // Assets are taken only after the import and the role naming have both succeeded.
                // If either throws, the bundle has no layout assets.
                layoutAssets = layout.Assets;
                message = $"The layout {Path.GetFileName(layoutFile)} was imported for {set.Name}, " +
                    "with a profile generated from its set.";
            }
            catch (Exception ex) when (ex is InvalidDataException or NotSupportedException
                or IOException or ArgumentException or FormatException)
            {
                // The import error is folded into the message rather than thrown, and a bundle is
                // still returned.
                message += " Its layout could not be imported (" + ex.Message + "), so the plain glass is shown.";
            }
        }
        return (new LayoutBundle(manifest, layoutAssets, bundleRoms)
        {
            ProfileJson = ImpactBoardSet.ProfileJson(set.Profile, set.Name),
        }.WithOtherEntries(set.FactoryEntries()), message);
    }

    /// <summary>
    /// Always throws, matching RebindsPrograms returning false.
    /// </summary>
    public Task<ProgramRebind> RebindProgramAsync(LayoutBundle source, string sourcePath, string programPath,
        string destinationPath, ProgramLayoutContext context)
        => throw new ProgramLayoutException("IMPACT layouts cannot be rebound to another game set yet.");

    /// <summary>
    /// The controls a set's layout does not already carry, kept positionless at the foot of
    /// the canvas so they remain operable in edit mode and drag onto the glass.
    /// </summary>
    static IEnumerable<LayoutElement> Unplaced(ImpactBoardSet set,
        IReadOnlyList<LayoutElement> imported, double canvasHeight)
    {
        // These are the inputs, coin values and keys the imported buttons already hold. A button
        // with neither a known denomination nor pence counts as coin 0.
        var buttonOf = imported.OfType<ButtonElement>().ToArray();
        var inputs = new HashSet<string>(buttonOf.Select(b => b.Input), StringComparer.Ordinal);
        var coins = new HashSet<int>(buttonOf.Select(b => b.Coin is { } coin
            ? ImpactPanel.Pence(coin) ?? 0
            : b.CoinPence ?? 0));
        var keys = new HashSet<int>(buttonOf.Where(b => b.Key is not null).Select(b => b.Key!.Key));
        const double gap = 4;
        // The controls go in one row 24 units above the canvas foot, clamped at 0. Service buttons
        // come first at 64-unit steps, then coins at 44-unit steps.
        double y = Math.Max(0, canvasHeight - 24);
        double x = gap;
        foreach (var service in ImpactPanel.ServiceButtons.Where(
            b => !inputs.Contains(b.Input.ToString(CultureInfo.InvariantCulture))))
        {
            // keys.Add both tests and claims the key, so a service key the layout already uses is
            // left unbound. StandardKey shares the same set, so coin buttons cannot take it
            // either.
            yield return Button(service, x, y, 60, 20, keys.Add(service.Key) ? new KeyChord(service.Key) : null) with
            {
                HideInViewMode = true,
            };
            x += 60 + 4;
        }
        var keyFor = StandardKey(keys);
        foreach ((_, int pence) in set.Profile.Coins.Where(c => !coins.Contains(c.Pence)))
        {
            yield return Coin(pence, x, y, 40, 20, keyFor) with
            {
                HideInViewMode = true,
            };
            x += 40 + 4;
        }
    }

    /// <summary>Every element the panel carries, with default keys and plain positions:
    /// the title, displays and money readouts, the reels, a grid of 256 lamps, the
    /// player and service buttons, and one button per accepted coin.</summary>
    static IReadOnlyList<LayoutElement> Plain(ImpactBoardSet set)
    {
        var elements = new List<LayoutElement>
        {
            new TextLabelElement { Id = "title", Name = "Title", Text = set.Name, FontSize = 26, Bold = true,
                Colour = "#FFFFD24A", Align = TextAlign.Center, X = 20, Y = 14, Width = 900, Height = 38 },
            new AlphaDisplayElement { Id = "alpha", Name = "Alpha display", Cells = 16, X = 170, Y = 60, Width = 600, Height = 60 },
            new SegmentDisplayElement { Id = "leds", Name = "LED digits", Channel = 0, Digits = 16,
                X = 170, Y = 880, Width = 600, Height = 60 },
            new MoneyReadoutElement { Id = "credit", Name = "Credit", Source = MoneyReadoutSource.Credit,
                X = 170, Y = 400, Width = 280, Height = 40 },
            new MoneyReadoutElement { Id = "bank", Name = "Bank", Source = MoneyReadoutSource.Bank,
                X = 490, Y = 400, Width = 280, Height = 40 },
        };
        // The reels are centred. With 6 reels, (940 - 840 - 80) / 2 = 10, so they sit at x 10, 166
        // … 790 and the last ends at 930; with 3, the first is at 244.
        int reels = Math.Clamp(set.Profile.Reels, 1, 6);
        double first = (Width - reels * 140 - (reels - 1) * 16) / 2;
        for (int reel = 0; reel < reels; reel++)
            elements.Add(new ReelElement { Id = $"reel{reel}", Name = $"Reel {reel + 1}", ReelIndex = reel,
                SymbolsInView = 3, ShowPositionLabels = true, X = first + reel * 156, Y = 130, Width = 140, Height = 260 });
        // The 256 lamps form 32 columns by eight rows on a 28 by 26 pitch. Lamp 37 binds (4, 5)
        // and sits at x 160, y 486.
        for (int lamp = 0; lamp < 256; lamp++)
            elements.Add(new LampElement { Id = $"lamp{lamp:D3}", Name = $"Lamp {lamp}",
                Lamp = new LampBinding(lamp / 8, lamp % 8), Caption = lamp.ToString(CultureInfo.InvariantCulture), FontSize = 9,
                OnColour = "#FFFFD24A", OffColour = "#FF2A2418", X = 20 + lamp % 32 * 28, Y = 460 + lamp / 32 * 26, Width = 26, Height = 22 });
        double x = 20;
        foreach (var button in ImpactPanel.PlayerButtons.Concat(ImpactPanel.ServiceButtons))
        {
            // Latched buttons sit 70 units below the momentary row.
            elements.Add(Button(button, x, 680 + (button.Latched ? 70 : 0), 96, 56, new KeyChord(button.Key)));
            // After the last player button, x returns to 20, so the service buttons start a second
            // run from the left.
            x = button == ImpactPanel.PlayerButtons[^1] ? 20 : x + 106;
        }
        // The standard game keys any coin button takes that no function button holds.
        var keyFor = StandardKey(new HashSet<int>(
            ImpactPanel.PlayerButtons.Concat(ImpactPanel.ServiceButtons).Select(b => b.Key)));
        // The coins are right-aligned, the last ending at 910: four coins sit at 656, 722, 788 and
        // 854.
        double coinX = 920 - set.Profile.Coins.Count * 66;
        foreach ((_, int pence) in set.Profile.Coins)
        {
            elements.Add(Coin(pence, coinX, 820, 56, 44, keyFor));
            coinX += 66;
        }
        return elements;
    }

    static ButtonElement Button(ImpactPanelButton button, double x, double y, double width, double height, KeyChord? key) =>
        new()
        {
            Id = button.Id,
            Name = button.Caption,
            Caption = button.Caption,
            Button = button.Button,
            Toggle = button.Latched,
            Input = button.Input.ToString(CultureInfo.InvariantCulture),
            Key = key,
            LitColour = button.Latched ? "#FF5060A0" : "#FFE04030",
            X = x,
            Y = y,
            Width = width,
            Height = height,
        };

    static ButtonElement Coin(int pence, double x, double y, double width, double height,
        Func<CoinDenomination?, KeyChord?> keyFor)
    {
        // A pence value with no known denomination keeps its raw pence in CoinPence. Because
        // keyFor then receives null, that button gets no key.
        var denomination = ImpactPanel.Denomination(pence);
        return new ButtonElement
        {
            Id = $"coin{pence}",
            Name = "Coin " + ImpactPanel.CoinLabel(pence),
            Caption = ImpactPanel.CoinLabel(pence),
            Coin = denomination,
            CoinPence = denomination is null ? pence : null,
            Key = keyFor(denomination),
            X = x,
            Y = y,
            Width = width,
            Height = height,
        };
    }

    // A denomination takes its standard coin key unless another button already holds it,
    // so each coin button keeps a distinct key.
    static Func<CoinDenomination?, KeyChord?> StandardKey(ISet<int> taken) => coin =>
    {
        // Add fails when another button already holds the key, which gives null. On success the
        // key stays reserved, so later coins cannot reuse it.
        if (coin is not { } square || !taken.Add(StandardCoinKeys.For(square))) return null;
        return new KeyChord(StandardCoinKeys.For(square));
    };
}
