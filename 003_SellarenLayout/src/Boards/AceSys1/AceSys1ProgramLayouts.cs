using System.Globalization;
using SixLabors.ImageSharp;
using Sellaren.Core.Buttons;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Fonts;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.AceSys1;

/// <summary>
/// System 1 program handling for <see cref="LayoutCatalog"/>: opening the board's <c>.gam</c> files and
/// program images by their reset code, and starter layouts out of the profile the generator derives.
/// </summary>
public sealed class AceSys1ProgramLayouts : IProgramLayouts
{
    /// <summary>The starter layout's canvas width.</summary>
    private const double Width = 940;

    /// <summary>The starter layout's canvas height.</summary>
    private const double Height = 640;

    /// <inheritdoc />
    public string BoardKey => "acesys1";

    public bool ClaimsProgram(string path)
    {
        // The extension is checked first, so only .gam files are opened to read their system line.
        return string.Equals(Path.GetExtension(path), ".gam", StringComparison.OrdinalIgnoreCase)
            && ClaimsGamSystem(GamFile.ReadSystem(path));
    }

    public bool ClaimsGamSystem(string? system)
    {
        // A null or absent system line never claims the file.
        return string.Equals(system?.Trim(), "SYS1", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Whether the program's autoplay map is known.</summary>
    public bool KnowsProgram(string programSha1)
    {
        return AceSys1KnownRamMaps.Find(programSha1) != null;
    }

    /// <summary>Image files are claimed by the reset code they carry.</summary>
    public bool ClaimsImage(ReadOnlySpan<byte> image, string fileName)
    {
        return AceSys1BoardSet.StartsWithResetCode(image);
    }

    /// <inheritdoc />
    public bool BuildsStarters => true;

    /// <inheritdoc />
    public bool RebindsPrograms => false;

    public IReadOnlyList<(string Description, string Pattern)> ProgramFilters { get; } = [("System 1 game set (*.gam)", "*.gam")];

    public IReadOnlyList<(string Description, string Pattern)> ImageFilters { get; } = [("System 1 program image (*.bin)", "*.bin")];

    /// <inheritdoc />
    public (LayoutBundle Bundle, string MachineName) StarterFor(string programPath, ProgramLayoutContext context)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(programPath);

        // Anything that is not a .gam is treated as a plain image and gets a synthesised .gam
        // record. Bare images never import a layout.
        var bare = !BareProgram.IsGam(programPath);

        GamFile gam;
        AceSys1BoardSet set;

        try
        {
            gam = bare ? BareProgram.Synthesise("SYS1", Path.GetFileName(programPath)) : GamFile.Load(programPath);
            set = bare ? AceSys1BoardSet.FromImage(programPath) : AceSys1BoardSet.FromGam(programPath);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or FormatException or UnauthorizedAccessException or ArgumentException)
        {
            // Only the listed exception types are wrapped with the file name. Any other exception
            // propagates unchanged.
            throw new ProgramLayoutException($"'{Path.GetFileName(programPath)}' could not be opened as a System 1 {(bare ? "program image" : "game set")}: {ex.Message}", ex);
        }

        var program = set.ProgramRom;

        // The image is the program with the name the game manager shows.
        var programName = Path.GetFileNameWithoutExtension(gam.Values("ROM")[0].Trim());

        var manifest = new LayoutManifest
        {
            Id = Guid.NewGuid().ToString("N"),
            Name = set.Name,
            Board = "acesys1",
            CanvasWidth = Width, CanvasHeight = Height, BackgroundColour = "#FF101018",
            Roms = [new RomBinding(RomRole.Game, AssetHash.Sha256Hex(program))],
            Elements = Elements(set),
        };

        // The set's own .fml runs through the same importer the set manager uses; a set without one keeps
        // the generated starter.
        var (imported, reason) = bare ? (null, null) : ImportLayout(programPath, gam, StepsPerTurn(set.Profile));
        Dictionary<string, byte[]>? assets = null;

        if (imported is not null)
        {
            // Hidden coins are worked out against the imported elements, so a denomination that
            // already has an imported button is not added twice.
            manifest = imported.ApplyTo(manifest, HiddenCoins(set, imported.Elements, imported.CanvasHeight));

            // The set's own controls wear the panel's labels.
            manifest = FmlButtonRoles.Name(manifest, FmlButtonRoles.Of(set.Profile.StartInput >= 0 ? set.Profile.StartInput : set.Profile.Autoplay?.Start,
                set.Profile.Autoplay?.Holds,
                set.Profile.Autoplay?.Collect));

            assets = imported.Assets;
        }

        // The program is always stored as the .gam's ROM name with ".bin", whatever the source
        // file's extension.
        var bundle = new LayoutBundle(manifest, assets, new Dictionary<string, byte[]> { [programName + ".bin"] = program })
        {
            ProfileJson = AceSys1BoardSet.ProfileJson(set.Profile, set.Name),
        };

        var ready = imported is null ? (bare
            ? $"A plain starter layout was built for {set.Name} from its program image; DIPs are off and the reels are the board's default. Machine > Configuration sets them."
            : $"A starter layout was built for {set.Name}, with a profile generated from its set.")
            : $"The layout {gam.Layout} was imported for {set.Name}, with a profile generated from its set.";

        // The layout's fonts are carried along when they are found; the missing ones are named.
        if (imported is not null)
        {
            // Fonts are looked up beside the program file as well as in the context's font files.
            var found = LayoutFontFiles.Collect(manifest, Path.GetDirectoryName(Path.GetFullPath(programPath)), context.FontFiles);

            bundle.WithOtherEntries(found.Entries);

            if (found.Missing.Count > 0)
            {
                // With reason null the concatenation starts with a space, and Trim removes it.
                reason = (reason + $" It is lettered in {string.Join(", ", found.Missing)}, not found on this PC, so another typeface is drawn instead.").Trim();
            }
        }

        var status = reason is null ? ready : $"{ready} {reason}";

        return (bundle, status);
    }

    /// <inheritdoc />
    public Task<ProgramRebind> RebindProgramAsync(LayoutBundle source, string sourcePath, string programPath,
        string destinationPath, ProgramLayoutContext context)
    {
        throw new ProgramLayoutException("System 1 layouts cannot be rebound to another game set yet.");
    }

    /// <summary>
    /// The starter layout: the title, the LED digits, the credit readout, the reels, the five panel buttons
    /// and a button for each coin the set pays in.
    /// </summary>
    public static IReadOnlyList<LayoutElement> Elements(AceSys1BoardSet set)
    {
        ArgumentNullException.ThrowIfNull(set);

        var elements = new List<LayoutElement>
        {
            new TextLabelElement
            {
                Id = "title", Name = "Title", Text = set.Name,
                FontSize = 26, Bold = true, Colour = "#FFFFD24A", Align = TextAlign.Center,
                X = 20, Y = 14, Width = 900, Height = 38,
            },
            new SegmentDisplayElement
            {
                Id = "leds", Name = "LED digits", Channel = 0, Digits = 16,
                X = 20, Y = 104, Width = 900, Height = 22,
            },
            new MoneyReadoutElement
            {
                Id = "credit", Name = "Credit", Source = MoneyReadoutSource.Credit,
                X = 330, Y = 400, Width = 280, Height = 40,
            },
        };

        // The clamp keeps one to four reels on the canvas even when the profile says 0 or more
        // than 4.
        var reels = Math.Clamp(set.Profile.Reels, 1, 4);
        // This centres the reels, which are 100 wide with 12 between. Four reels take 436, so left
        // = (940 - 436) / 2 = 252, and reel i sits at 252 + 112i.
        var left = (Width - (reels * 100 + (reels - 1) * 12)) / 2;

        for (var i = 0; i < reels; i++)
        {
            elements.Add(new ReelElement
            {
                Id = $"reel{i}", Name = $"Reel {i + 1}", ReelIndex = i,
                SymbolsInView = 3, ShowPositionLabels = true,
                X = left + i * 112, Y = 130, Width = 100, Height = 240,
            });
        }

        (string caption, CabinetButton button, int key)[] buttons =
        {
            ("HOLD 1", CabinetButton.Hold1, 90),
            ("HOLD 2", CabinetButton.Hold2, 88),
            ("HOLD 3", CabinetButton.Hold3, 67),
            ("COLLECT", CabinetButton.Collect, 66),
            ("START", CabinetButton.Start, 32),
        };

        for (var i = 0; i < buttons.Length; i++)
        {
            // The input is null when the panel has none for this button and profile. The button's
            // Input then stays null.
            var input = AceSys1Panel.Input(buttons[i].button, set.Profile);

            elements.Add(new ButtonElement
            {
                Id = "btn" + i.ToString(CultureInfo.InvariantCulture), Name = buttons[i].caption, Caption = buttons[i].caption,
                Button = buttons[i].button, Input = input?.ToString(CultureInfo.InvariantCulture), Key = new KeyChord(buttons[i].key),
                LitColour = "#FFE04030",
                X = 20 + i * 110, Y = 470, Width = 100, Height = 60,
            });
        }

        var x = 20.0;

        foreach (var (_, pence) in set.Profile.Coins())
        {
            elements.Add(CoinButton(pence, x, 550, 56, 44, hidden: false));
            // Coins are laid out 66 apart from x = 20, in the order Coins() returns them.
            x += 66;
        }

        return elements;
    }

    /// <summary>
    /// One coin or note button, bound to its denomination. A denomination with no standard coin keeps its
    /// pence and no key.
    /// </summary>
    private static ButtonElement CoinButton(int pence, double x, double y, double width, double height, bool hidden)
    {
        var coin = new ButtonElement
        {
            Id = "coin" + pence.ToString(CultureInfo.InvariantCulture),
            Name = "Coin " + AceSys1Panel.CoinLabel(pence),
            Caption = AceSys1Panel.CoinLabel(pence),
            Coin = AceSys1Panel.Denomination(pence),
            CoinPence = AceSys1Panel.Denomination(pence) is null ? pence : null,
            Key = AceSys1Panel.Denomination(pence) is { } standard ? new KeyChord(StandardCoinKeys.For(standard)) : null,
            HideInViewMode = hidden,
            X = x, Y = y, Width = width, Height = height,
        };

        return coin;
    }

    /// <summary>
    /// A hidden coin button for each denomination the set pays in that no imported button already presses,
    /// laid on the canvas's bottom edge and keyed by <see cref="StandardCoinKeys"/>.
    /// </summary>
    private static IEnumerable<LayoutElement> HiddenCoins(AceSys1BoardSet set, IReadOnlyList<LayoutElement> imported, double canvasHeight)
    {
        var buttons = imported.OfType<ButtonElement>().ToArray();
        // A button with neither a standard coin nor CoinPence counts as 0 pence and is excluded.
        var coins = new HashSet<int>(buttons.Select(b => b.Coin is { } standard ? AceSys1Panel.Pence(standard) : b.CoinPence ?? 0).Where(p => p > 0));
        // The allocator is handed every key the imported buttons already use.
        var keyFor = StandardCoinKeys.Allocator(new HashSet<int>(buttons.Where(b => b.Key is not null).Select(b => b.Key!.Key)));
        var x = 4.0;

        foreach (var (_, pence) in set.Profile.Coins().Where(c => !coins.Contains(c.Item2)))
        {
            // Math.Max keeps the strip at y >= 0 on a canvas shorter than 24. The standard key
            // from CoinButton is replaced by the allocator's key.
            yield return CoinButton(pence, x, Math.Max(0, canvasHeight - 24), 40, 20, hidden: true) with
            {
                Key = keyFor(AceSys1Panel.Denomination(pence)),
            };

            x += 44;
        }
    }

    /// <summary>The steps a turn of the set's first reel, 120 when the profile gives none.</summary>
    public static int StepsPerTurn(AceSys1Profile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);

        // Only the first reel counts. Null, empty or non-positive steps give 120.
        return profile.ReelSteps is [var first, ..] && first > 0 ? first : 120;
    }

    /// <summary>
    /// The set's own layout, imported with <see cref="AceSys1FmlBinding"/> and its assets, or two nulls when
    /// the set names none. <paramref name="reason"/> says why a named layout was not imported.
    /// </summary>
    private static (FmlImport? import, string? reason) ImportLayout(string gamPath, GamFile gam, int stepsPerTurn)
    {
        var layout = gam.Layout;

        if (string.IsNullOrEmpty(layout))
        {
            return (null, null);
        }

        // A missing file and a file that is not an .fml both take the plain-glass path below.
        var layoutPath = SetFolder.Find(gamPath, layout);

        if (layoutPath is null || !FmlImporter.IsLayoutFile(layoutPath))
        {
            return (null, $"Its layout {layout} is not a readable .fml in the set's folder, so the plain glass is shown.");
        }

        try
        {
            return (new FmlImporter().Import(layoutPath, new AceSys1FmlBinding(stepsPerTurn)), null);
        }
        catch (Exception ex) when (ex is InvalidDataException or NotSupportedException or IOException
            or UnauthorizedAccessException or ArgumentException or FormatException or
            ImageFormatException)
        {
            // A corrupt layout or image never refuses the whole set: the starter glass is shown instead.
            return (null, $"Its layout {layout} could not be imported ({ex.Message}), so the plain glass is shown.");
        }
    }
}
