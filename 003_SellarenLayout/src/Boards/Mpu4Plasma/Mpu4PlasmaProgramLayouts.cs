/*
 * Builds layout bundles for MPU4 Plasma programs. It recognises a .gam set by its extension and
 * the system it names, and loads either a set or a bare joined program image into a board set.
 * From that it makes a bundle holding the program, a generated profile, factory entries and any
 * meter readings. When a set names its own layout file, ImportLayout runs the FML importer, and
 * Unplaced adds the plasma panel, service buttons and coins that layout lacks. Otherwise Elements
 * draws a fixed starter glass. Rebinding to another set is refused.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Sellaren.Core.Money;
using Sellaren.Layout.Boards.Mpu4;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.Mpu4Plasma;

public sealed class Mpu4PlasmaProgramLayouts : IProgramLayouts
{
    /// <summary>
    /// Compared trimmed and case-insensitively by ClaimsGamSystem, and also given to
    /// BareProgram.Synthesise as the system of a set made up for a bare image.
    /// </summary>
    public const string GamSystem = "MPU4PLASMA";

    /// <summary>
    /// Canvas size of the starter glass; the reel row and lamp grid are centred against Width.
    /// </summary>
    private const double Width = 940;
    private const double Height = 1100;

    /// <summary>
    /// 128 lamps at 16 per row gives 8 rows of lamps in the starter glass.
    /// </summary>
    private const int Lamps = 128;
    private const int LampsPerRow = 16;

    /// <summary>The sample's 128x32 frame is shown four times real size, the way a monitor of the day would have shown it.</summary>
    private const double PanelScale = 4;

    public string BoardKey => "mpu4plasma";

    public IReadOnlyList<(string Description, string Pattern)> ProgramFilters { get; } =
        [("MPU4 Plasma game set (*.gam)", "*.gam")];

    public IReadOnlyList<(string Description, string Pattern)> ImageFilters { get; } =
        [("MPU4 Plasma joined program image (*.bin)", "*.bin")];

    /// <summary>A .gam set whose system is this board's.</summary>
    public bool ClaimsProgram(string path) =>
        string.Equals(Path.GetExtension(path), ".gam", StringComparison.OrdinalIgnoreCase)
        && ClaimsGamSystem(GamFile.ReadSystem(path));

    /// <summary>The system named in a set.</summary>
    public bool ClaimsGamSystem(string? system) =>
        system is not null
        && system.Trim().Equals(GamSystem, StringComparison.OrdinalIgnoreCase);

    public bool BuildsStarters => true;

    /// <summary>
    /// Kept false to match RebindProgramAsync, which throws.
    /// </summary>
    public bool RebindsPrograms => false;

    public (LayoutBundle Bundle, string MachineName) StarterFor(string programPath, ProgramLayoutContext context)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(programPath);

        // Any path that BareProgram.IsGam rejects is treated as a joined image: its set is
        // synthesised from the file name, and its board set is read from the image itself.
        bool bare = !BareProgram.IsGam(programPath);
        GamFile gam;
        Mpu4PlasmaBoardSet set;
        try
        {
            gam = bare ? BareProgram.Synthesise(GamSystem, Path.GetFileName(programPath)) : GamFile.Load(programPath);
            set = bare ? Mpu4PlasmaBoardSet.FromImage(programPath) : Mpu4PlasmaBoardSet.FromGam(programPath, null);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or FormatException or UnauthorizedAccessException or ArgumentException or InvalidOperationException)
        {
            throw new ProgramLayoutException($"'{Path.GetFileName(programPath)}' could not be opened as an MPU4 Plasma {(bare ? "program image" : "game set")}: {ex.Message}", ex);
        }

        byte[] program = set.ProgramJoined;

        // The asset is named after the set's ROM, so Rom "abc.p1" gives "abc.bin"; with no ROM
        // named it is "program.bin".
        string baseName = Path.GetFileNameWithoutExtension(gam.Rom ?? "program");
        var programAssets = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase)
        {
            [baseName + ".bin"] = program,
        };

        // A fresh Id is made on each call, so two starters from one program are separate layouts.
        // The ROM binding is the SHA-256 of the same joined bytes stored under programAssets.
        var manifest = new LayoutManifest
        {
            Id = Guid.NewGuid().ToString("N"),
            Name = set.Name,
            Board = "mpu4plasma",
            CanvasWidth = Width,
            CanvasHeight = Height,
            BackgroundColour = "#FF101018",
            Roms = [new RomBinding(RomRole.Game, AssetHash.Sha256Hex(program))],
            Elements = Elements(set),
        };

        (FmlImport? imported, string? reason) = bare ? (null, null) : ImportLayout(programPath, gam, set.Profile.Mpu4.CoinMech);
        // Bare images never import a layout, since there is no set naming one; the coin mech is
        // passed on so the importer's binding can map coins.
        Dictionary<string, byte[]>? layoutAssets = null;
        if (imported is not null)
        {
            // Unplaced is measured against the imported canvas, not the starter one, so the added
            // controls sit on the imported glass.
            manifest = imported.ApplyTo(manifest, Unplaced(set, imported.Elements, imported.CanvasWidth, imported.CanvasHeight));
            layoutAssets = imported.Assets;
        }

        var bundle = new LayoutBundle(manifest, layoutAssets, programAssets)
        {
            ProfileJson = Mpu4PlasmaBoardSet.ProfileJson(set.Profile, set.Name),
        }.WithOtherEntries(set.FactoryEntries());

        // Only when the set carries meter readings are they written as meters.json, and
        // "embeddedContent" is then appended to whatever features the manifest already requires.
        if (set.MeterReadings is { } meterReadings)
        {
            bundle.OtherEntries["meters.json"] = meterReadings.ToJson();

            bundle.Manifest = bundle.Manifest with
            {
                RequiredFeatures = [.. bundle.Manifest.RequiredFeatures, "embeddedContent"],
            };
        }

        // Three notes are possible: an imported layout, a bare image (with its DIPs and sound ROM
        // unset), or a set given the starter glass.
        var notes = new System.Text.StringBuilder(imported is not null
            ? $"The layout {gam.Layout} was imported for {set.Name}, with a profile generated from its set."
            : bare
                ? $"A plain starter layout was built for {set.Name} from its program image; DIPs are off and no sound ROM is fitted. Machine > Configuration sets them."
                : $"A starter layout was built for {set.Name}, with a profile generated from its set.");

        // Autoplay stays null while the game's credit is unmapped, and the note says so.
        if (set.Profile.Mpu4.Autoplay is null)
        {
            notes.Append(" The game's credit is not mapped yet, so the automatic player cannot run it.");
        }

        if (imported is not null)
        {
            // Fonts are looked for beside the program and in the context's font files. Each found
            // file is added to the bundle, and missing typefaces extend the reason; Trim removes
            // the leading space left when reason was null.
            var found = Fonts.LayoutFontFiles.Collect(bundle.Manifest, Path.GetDirectoryName(Path.GetFullPath(programPath)), context.FontFiles);
            bundle.WithOtherEntries(found.Entries);
            if (found.Missing.Count > 0)
            {
                string typefaces = string.Join(", ", found.Missing);
                string verb = found.Missing.Count == 1 ? "was" : "were";
                reason = $"{reason} It is lettered in {typefaces}, which {verb} not found on this PC, so another typeface is drawn instead.".Trim();
            }
        }

        if (reason is not null)
        {
            notes.Append(' ').Append(reason);
        }

        // The tuple slot named MachineName carries the note text built above.
        return (bundle, notes.ToString());
    }

    public Task<ProgramRebind?> RebindProgramAsync(LayoutBundle source, string sourcePath,
        string programPath, string destinationPath, ProgramLayoutContext context)
    {
        // Always throws, whatever the arguments.
        throw new ProgramLayoutException("MPU4 Plasma layouts cannot be rebound to another game set yet.");
    }

    // ---- The starter layout --------------------------------------------------

    /// <summary>The starter layout: title, plasma panel, LED digits, reels,
    /// money readouts, lamps, buttons and coins.</summary>
    public static IReadOnlyList<LayoutElement> Elements(Mpu4PlasmaBoardSet set)
    {
        ArgumentNullException.ThrowIfNull(set);

        // The 900-wide title leaves 20 on each side of the 940 canvas. The panel is 128x32 times
        // 4, so 512x128, and x 214 centres it: (940 - 512) / 2.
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
                Width = 900,
                Height = 38,
            },

            PlasmaPanel(214, 60, 128 * PanelScale, 32 * PanelScale),

            new SegmentDisplayElement { Id = "leds", Name = "LED digits", Channel = 1, Digits = 8, X = 270, Y = 198, Width = 400, Height = 50 },
        };

        const double reelTop = 258;
        // The profile's reel count is held to 1..6 so the row stays on the canvas.
        int reelCount = Math.Clamp(set.Profile.Mpu4.Reels, 1, 6);
        const double gap = 16, reelHeight = 260;
        // Centres the reel row; with 3 reels the row is 3*140 + 2*16 = 452 wide, so the first reel
        // starts at (940 - 452) / 2 = 244. With 6 reels it is 920 wide and starts at 10.
        double firstReel = (Width - (reelCount * 140 + (reelCount - 1) * gap)) / 2;

        for (int reel = 0; reel < reelCount; reel++)
        {
            elements.Add(new ReelElement
            {
                Id = $"reel{reel}",
                Name = $"Reel {reel + 1}",
                ReelIndex = reel,
                SymbolsInView = 3,
                ShowPositionLabels = true,
                X = firstReel + reel * (140 + gap),
                Y = reelTop,
                Width = 140,
                Height = reelHeight,
            });
        }

        // Money readouts sit 20 below the reels, at 258 + 260 + 20 = 538.
        double moneyY = reelTop + reelHeight + 20;
        elements.Add(new MoneyReadoutElement { Id = "credit", Name = "Credit", Source = MoneyReadoutSource.Credit, X = 170, Y = moneyY, Width = 280, Height = 40 });
        elements.Add(new MoneyReadoutElement { Id = "bank", Name = "Bank", Source = MoneyReadoutSource.Bank, X = 490, Y = moneyY, Width = 280, Height = 40 });

        const double lampGap = 6;
        const double lampWidth = 40, lampHeight = 30, lampStep = lampWidth + lampGap, lampStepY = 36;
        // A row of 16 lamps spans 16*46 - 6 = 730, so lampLeft is (940 - 730) / 2 = 105, and the
        // grid starts 60 below the money at 598.
        const double lampLeft = (Width - ((LampsPerRow * lampStep) - lampGap)) / 2;
        double lampsY = moneyY + 60;
        for (int i = 0; i < Lamps; i++)
        {
            // Each lamp is bound as LampBinding(i / 8, i % 8), so lamp 19 gets (2, 3). Its place
            // on the canvas follows the 16-per-row grid instead, so lamp 19 is in row 1, column 3.
            elements.Add(new LampElement
            {
                Id = $"lamp{i:D3}",
                Name = $"Lamp {i}",
                Lamp = new LampBinding(i / 8, i % 8),
                Caption = i.ToString(CultureInfo.InvariantCulture),
                FontSize = 11,
                OnColour = "#FFFFD24A",
                OffColour = "#FF2A2418",
                X = lampLeft + (i % LampsPerRow) * lampStep,
                Y = lampsY + (i / LampsPerRow) * lampStepY,
                Width = lampWidth,
                Height = lampHeight,
            });
        }

        // Buttons go 20 below the 8 lamp rows: 598 + 8*36 + 20 = 906 for player buttons, and
        // service buttons then sit 80 lower at 986.
        double buttonsY = lampsY + (Lamps / LampsPerRow) * lampStepY + 20;

        AddButtons(elements, Mpu4Panel.PlayerButtons, buttonsY, 90, 60, "#FFE04030");
        buttonsY += 80;
        AddButtons(elements, Mpu4Panel.ServiceButtons, buttonsY, 110, 44, "#FF5060A0");

        // Keys of the player and service buttons are reserved so the coin key allocator does not
        // hand them out again.
        var takenKeys = new HashSet<int>(
            Mpu4Panel.PlayerButtons.Concat(Mpu4Panel.ServiceButtons).Select(b => b.Key));
        Func<CoinDenomination?, KeyChord?> keyFor = StandardCoinKeys.Allocator(takenKeys);
        var pattern = Mpu4CoinMechs.Patterns(set.Profile.Mpu4.CoinMech);
        const double coinWidth = 56, step = 66;
        // Coins are right-aligned on the service row with a 20 margin; four coins start at 940 -
        // 20 - 4*66 = 656.
        double coinLeft = Width - 20 - (pattern.Count * step);
        for (int i = 0; i < pattern.Count; i++)
        {
            // The pattern holds pence; a piece with no CoinDenomination keeps
            // its pence instead.
            int pence = pattern[i].Pence;
            elements.Add(new ButtonElement
            {
                Id = $"coin{pence}",
                Name = "Coin " + Mpu4Panel.CoinLabel(pence),
                Caption = Mpu4Panel.CoinLabel(pence),
                Coin = Mpu4Panel.Denomination(pence),
                CoinPence = Mpu4Panel.Denomination(pence) is null ? pence : null,
                Key = keyFor(Mpu4Panel.Denomination(pence)),
                X = coinLeft + i * step,
                Y = buttonsY,
                Width = coinWidth,
                Height = 44,
            });
        }

        return elements;
    }

    /// <summary>The plasma panel's screen.</summary>
    private static VideoScreenElement PlasmaPanel(double x, double y, double width, double height) => new()
    {
        Id = "plasma",
        Name = "Plasma panel",
        Source = VideoSource.Plasma,
        Fit = ImageFit.Uniform,
        X = x,
        Y = y,
        Width = width,
        Height = height,
    };

    private static void AddButtons(List<LayoutElement> elements, IReadOnlyList<Mpu4PanelButton> buttons,
        double y, double width, double height, string colour)
    {
        // Buttons run left to right from x 20, each one width + 10 along; player buttons 90 wide
        // land at 20, 120, 220 and so on.
        double x = 20;
        foreach (var button in buttons)
        {
            elements.Add(new ButtonElement
            {
                Id = button.Id,
                Name = button.Caption,
                Caption = button.Caption,
                Button = button.Button,
                Toggle = button.Latched,
                Input = button.Input.ToString(CultureInfo.InvariantCulture),
                Key = new KeyChord(button.Key),
                LitColour = colour,
                X = x,
                Y = y,
                Width = width,
                Height = height,
            });
            x += width + 10;
        }
    }

    // ---- A set's own layout --------------------------------------------------

    /// <summary>Imports a set's layout the way a folder or an archive does; a reason to keep the glass is what is returned otherwise.</summary>
    private static (FmlImport? Import, string? Reason) ImportLayout(string gamPath, GamFile gam, string? coinMech)
    {
        string? name = gam.Layout;
        // A set naming no layout gives neither an import nor a reason, so the notes add nothing.
        if (string.IsNullOrEmpty(name))
        {
            return (null, null);
        }

        // A named layout not found by SetFolder.Find keeps the starter glass and explains why.
        string? source = SetFolder.Find(gamPath, name);
        if (source is null)
        {
            return (null, $"Its layout {name} is not in the set's folder, so the plain glass is shown.");
        }

        if (!FmlImporter.IsLayoutFile(source))
        {
            return (null, $"Its layout {name} is a {Path.GetExtension(source)} file, which is not read yet, so the plain glass is shown.");
        }

        // Failures of these types, including image decoding errors from ImageSharp, become a
        // reason and the starter glass is kept; other exceptions escape StarterFor.
        try
        {
            return (new FmlImporter().Import(source, new Mpu4PlasmaFmlBinding(coinMech)), null);
        }
        catch (Exception ex) when (ex is InvalidDataException or NotSupportedException or IOException
                                    or UnauthorizedAccessException or ArgumentException or FormatException
                                    or SixLabors.ImageSharp.ImageFormatException)
        {
            return (null, $"Its layout {name} could not be imported ({ex.Message}), so the plain glass is shown.");
        }
    }

    /// <summary>The panel and the controls an imported layout lacks, laid out beside it.</summary>
    internal static IEnumerable<LayoutElement> Unplaced(Mpu4PlasmaBoardSet set,
        IReadOnlyList<LayoutElement> imported, double canvasWidth, double canvasHeight)
    {
        ArgumentNullException.ThrowIfNull(set);

        // Any video screen in the imported layout counts as the panel. Without one, a panel up to
        // 512 wide and a quarter as tall is centred 10 from the top; a 400 canvas gives 380x95 at
        // x 10.
        bool framed = imported.OfType<VideoScreenElement>().Any();
        if (!framed)
        {
            double panelWidth = Math.Min(canvasWidth - 20, 128 * PanelScale);
            double height = panelWidth * 32 / 128;
            yield return PlasmaPanel((canvasWidth - panelWidth) / 2, 10, panelWidth, height);
        }

        var buttons = imported.OfType<ButtonElement>().ToArray();

        // These sets record what the imported buttons already cover: keys held, inputs named
        // (compared ordinally), and coin values in pence, with zero and unset values dropped.
        var keys = new HashSet<int>(buttons.Where(b => b.Key is not null).Select(b => b.Key!.Key));
        var inputs = new HashSet<string>(buttons.Where(b => b.Input is not null).Select(b => b.Input!), StringComparer.Ordinal);
        var coins = new HashSet<int>(buttons.Select(b => b.Coin is { } c ? Mpu4Panel.Pence(c) : b.CoinPence ?? 0).Where(p => p > 0));

        // Claim gives a key only the first time it is asked for, so a service button whose key is
        // already held gets no key.
        KeyChord? Claim(int key) => keys.Add(key) ? new KeyChord(key) : null;

        // A strip along the bottom of the canvas.
        const double size = 20, gap = 4;
        double left = gap;
        // The strip hugs the bottom edge, 20 high with a 4 gap; a 600 canvas puts it at y 576, and
        // a canvas under 24 high at 0.
        double y = Math.Max(0, canvasHeight - size - gap);

        foreach (var service in Mpu4Panel.ServiceButtons)
        {
            // A service button is skipped when an imported button already drives its input.
            if (inputs.Contains(service.Input.ToString(CultureInfo.InvariantCulture)))
            {
                continue;
            }

            yield return new ButtonElement
            {
                Id = "svc-" + service.Id,
                Name = service.Caption,
                Caption = service.Caption,
                Button = service.Button,
                Toggle = service.Latched,
                Input = service.Input.ToString(CultureInfo.InvariantCulture),
                Key = Claim(service.Key),
                HideInViewMode = true,
                X = left,
                Y = y,
                Width = 60,
                Height = 20,
            };
            // 64 is the 60 width plus the 4 gap, as 44 is below for 40-wide coins.
            left += 64;
        }

        // Created after the service loop, so the allocator sees the keys the service buttons just
        // claimed as well as the imported ones.
        var keyFor = StandardCoinKeys.Allocator(keys);
        foreach (var pattern in Mpu4CoinMechs.Patterns(set.Profile.Mpu4.CoinMech))
        {
            int pence = pattern.Pence;
            // Coins already on the imported glass, matched by pence, are not added again.
            if (coins.Contains(pence))
            {
                continue;
            }

            yield return new ButtonElement
            {
                Id = $"coin{pence}",
                Name = "Coin " + Mpu4Panel.CoinLabel(pence),
                Caption = Mpu4Panel.CoinLabel(pence),
                Coin = Mpu4Panel.Denomination(pence),
                CoinPence = Mpu4Panel.Denomination(pence) is null ? pence : null,
                Key = keyFor(Mpu4Panel.Denomination(pence)),
                HideInViewMode = true,
                X = left,
                Y = y,
                Width = 40,
                Height = 20,
            };
            left += 44;
        }
    }
}
