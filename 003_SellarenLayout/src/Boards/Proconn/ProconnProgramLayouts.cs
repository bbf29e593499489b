using System.Globalization;
using Sellaren.Core.Buttons;
using Sellaren.Core.Money;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Fonts;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.Proconn;

/// <summary>
/// Builds a working PROCONN cabinet for a loaded game set.
/// </summary>
public sealed class ProconnProgramLayouts : IProgramLayouts
{
    /// <summary>The logical width, in units.</summary>
    private const double Width = 940;

    /// <summary>The logical height, in units.</summary>
    private const double Height = 640;

    /// <inheritdoc />
    public string BoardKey => "proconn";

    /// <inheritdoc />
    public bool ClaimsProgram(string path) =>
        string.Equals(Path.GetExtension(path), ".gam", StringComparison.OrdinalIgnoreCase)
        && ClaimsGamSystem(GamFile.ReadSystem(path));

    /// <inheritdoc />
    public bool ClaimsGamSystem(string system) =>
        string.Equals(system?.Trim(), "PROCONN", StringComparison.OrdinalIgnoreCase);

    /// <inheritdoc />
    public bool KnowsProgram(string programSha1) => ProconnKnownRamMaps.Find(programSha1) is not null;

    /// <inheritdoc />
    public bool ClaimsImage(ReadOnlySpan<byte> image, string fileName) => ProconnBoardSet.StartsLikeProgram(image);

    /// <inheritdoc />
    public IReadOnlyList<(string Description, string Pattern)> ProgramFilters { get; } =
        [("PROCONN game set (*.gam)", "*.gam")];

    /// <inheritdoc />
    public IReadOnlyList<(string Description, string Pattern)> ImageFilters { get; } =
        [("PROCONN program image (*.bin)", "*.bin")];

    /// <inheritdoc />
    public bool BuildsStarters => true;

    /// <inheritdoc />
    public bool RebindsPrograms => false;

    /// <inheritdoc />
    public (LayoutBundle Bundle, string MachineName) StarterFor(string programPath, ProgramLayoutContext context)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(programPath);

        // Anything that is not a .gam file is handled as a bare program image. It has no sound
        // ROM, no artwork and no layout import.
        var fromImage = !BareProgram.IsGam(programPath);
        GamFile gam;
        ProconnBoardSet set;
        try
        {
            // A synthesised set description for a bare image lets the rest of this method read
            // gam.Rom and gam.Layout the same way in both cases.
            gam = fromImage ? BareProgram.Synthesise("PROCONN", Path.GetFileName(programPath)) : GamFile.Load(programPath);
            set = fromImage ? ProconnBoardSet.FromImage(programPath) : ProconnBoardSet.FromGam(programPath, ram: null);
        }
        catch (Exception e) when (e is IOException or InvalidDataException or FormatException or UnauthorizedAccessException or ArgumentException)
        {
            // Only these open and format failures are reported as ProgramLayoutException; any
            // other exception propagates unchanged.
            throw new ProgramLayoutException(
                $"'{Path.GetFileName(programPath)}' could not be opened as a PROCONN {(fromImage ? "program image" : "game set")}: {e.Message}", e);
        }

        // The sound ROM, where the set has one, is stored beside the program ROM under its own name.
        var romName = Path.GetFileNameWithoutExtension(gam.Rom.Trim());
        // The program ROM takes the set's Rom name with its extension replaced, so "abc.p1" is
        // stored as "abc.bin". Keys ignore case.
        var roms = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase) { [romName + ".bin"] = set.ProgramRom };
        var soundRom = set.SoundRom;
        if (soundRom is not null)
        {
            roms[romName + "-sound.bin"] = soundRom;
        }

        // Each binding's role comes only from the "-sound.bin" suffix given above, so the two
        // stored names must keep that distinction.
        var manifest = new LayoutManifest
        {
            Id = Guid.NewGuid().ToString("N"),
            Name = set.Name,
            Board = "proconn",
            CanvasWidth = Width,
            CanvasHeight = Height,
            BackgroundColour = "#FF101018",
            Roms = roms.Select(r => new RomBinding(
                r.Key.EndsWith("-sound.bin", StringComparison.OrdinalIgnoreCase) ? RomRole.Sound : RomRole.Program,
                AssetHash.Sha256Hex(r.Value))).ToList(),
            Elements = Elements(set),
        };

        // A whole set carries its cabinet's artwork and control names; a bare image does not.
        FmlImport? imported;
        string? importNote;
        if (fromImage)
        {
            imported = null;
            importNote = null;
        }
        else
        {
            (imported, importNote) = ImportLayout(programPath, gam, set.Profile.CoinMech);
        }
        Dictionary<string, byte[]>? artwork = null;
        if (imported is not null)
        {
            // PROCONN owns every control, so the imported cabinet's POUND key is freed.
            imported = imported with { Elements = Mpu5.Mpu5ProgramLayouts.FreePoundKey(imported.Elements) };
            // HiddenCoins reads the elements after FreePoundKey has run, so its key allocation
            // sees the buttons as they will be stored.
            manifest = imported.ApplyTo(manifest, HiddenCoins(set, imported.Elements, imported.CanvasHeight));
            // Name the buttons the cabinet shows as the game wires them, and let each say whether the
            // game honours it.
            var start = set.Profile.StartInput >= 0 ? set.Profile.StartInput : set.Profile.Autoplay?.Start;
            // A negative StartInput means none is set. The autoplay start is used instead, and
            // that may itself be null.
            manifest = FmlButtonRoles.Name(manifest, FmlButtonRoles.Of(start, set.Profile.Autoplay?.Holds));
            artwork = imported.Assets;
        }

        var bundle = new LayoutBundle(manifest, artwork, roms)
        {
            ProfileJson = ProconnBoardSet.ProfileJson(set.Profile, set.Name),
        }.WithOtherEntries(set.FactoryEntries());

        var message = imported is not null
            ? $"The layout {gam.Layout} was imported for {set.Name}, with a profile generated from its set."
            : fromImage
                ? $"A plain starter layout was built for {set.Name} from its program image; DIPs are off and no sound " +
                  "ROM or battery RAM is fitted. Machine > Configuration sets them."
                : $"A starter layout was built for {set.Name}, with a profile generated from its set.";
        if (imported is not null)
        {
            // Fonts are collected only for an imported layout. The search covers the set's own
            // folder alongside the font files the context supplies.
            var found = LayoutFontFiles.Collect(manifest, Path.GetDirectoryName(Path.GetFullPath(programPath)), context.FontFiles);
            bundle.WithOtherEntries(found.Entries);
            if (found.Missing.Count > 0)
            {
                // importNote may be null here. Interpolation renders it as empty, and Trim drops
                // the leading space that leaves.
                importNote = $"{importNote} It is lettered in {string.Join(", ", found.Missing)}, not found on this PC, so another typeface is drawn instead.".Trim();
            }
        }

        // Any import or font note follows the main message after a single space.
        return (bundle, importNote is null ? message : $"{message} {importNote}");
    }

    /// <inheritdoc />
    public Task<ProgramRebind> RebindProgramAsync(LayoutBundle source, string sourcePath, string programPath, string destinationPath, ProgramLayoutContext context) =>
        throw new ProgramLayoutException("PROCONN layouts cannot be rebound to another game set yet.");

    /// <summary>
    /// Lays out the cabinet's panel: the title, the message display, the LED digits, the credit
    /// readout, the reels the set's profile asks for (at most five), the hold and start buttons,
    /// and one button for each coin the set's mechanism takes.
    /// </summary>
    public static IReadOnlyList<LayoutElement> Elements(ProconnBoardSet set)
    {
        ArgumentNullException.ThrowIfNull(set);

        var elements = new List<LayoutElement>
        {
            new TextLabelElement
            {
                Id = "title", Name = "Title", Text = set.Name, FontSize = 26, Bold = true, Colour = "#FFFFD24A",
                Align = TextAlign.Center, X = 20, Y = 14, Width = Width - 40, Height = 38,
            },
            new AlphaDisplayElement { Id = "alpha", Name = "Display", Cells = 16, X = 170, Y = 56, Width = 600, Height = 44 },
            new SegmentDisplayElement { Id = "leds", Name = "LED digits", Channel = 0, Digits = 8, X = 330, Y = 104, Width = 280, Height = 22 },
            new MoneyReadoutElement { Id = "credit", Name = "Credit", Source = MoneyReadoutSource.Credit, X = 330, Y = 400, Width = 280, Height = 40 },
        };
        // The count is clamped to 1 to 5 reels. Five reels take 5×100 + 4×12 = 548 units, so the
        // first starts at (940 − 548) / 2 = 196 and the last ends at 196 + 4×112 + 100 = 744.
        var reels = Math.Clamp(set.Profile.Reels, 1, 5);
        var first = (Width - (reels * 100) - ((reels - 1) * 12)) / 2;
        for (var reel = 0; reel < reels; reel++)
        {
            elements.Add(new ReelElement
            {
                Id = "reel" + reel.ToString(CultureInfo.InvariantCulture), Name = "Reel " + (reel + 1), ReelIndex = reel,
                SymbolsInView = 3, ShowPositionLabels = true, X = first + (reel * 112), Y = 130, Width = 100, Height = 240,
            });
        }

        // Input is null when ProconnPanel gives this button no line under the set's profile.
        ButtonElement Line(int index, string name, CabinetButton button, int key) => new()
        {
            Id = "btn" + index.ToString(CultureInfo.InvariantCulture), Name = name, Caption = name, Button = button,
            Input = ProconnPanel.Input(button, set.Profile)?.ToString(CultureInfo.InvariantCulture), Key = new(key), LitColour = "#FFE04030",
        };
        IReadOnlyList<(string Name, CabinetButton Button, int Key)> buttons =
        [
            ("HOLD 1", CabinetButton.Hold1, 90), ("HOLD 2", CabinetButton.Hold2, 88), ("HOLD 3", CabinetButton.Hold3, 67),
            ("BUTTON 17", CabinetButton.Spare1, 65), ("BUTTON 19", CabinetButton.Spare2, 83), ("START", CabinetButton.Start, 32),
        ];
        for (var index = 0; index < buttons.Count; index++)
        {
            var (name, button, key) = buttons[index];
            // Six buttons are spaced 110 apart. The last starts at 20 + 5×110 = 570 and ends at
            // 670, inside the 940 width.
            elements.Add(Line(index, name, button, key) with { X = 20 + (index * 110), Y = 470, Width = 100, Height = 60 });
        }

        var coinX = 20.0;
        // Coin buttons run 66 apart with no wrapping, so at most 14 fit: the fourteenth starts at
        // 20 + 13×66 = 878 and ends at 934.
        foreach (var (_, pence) in set.Profile.CoinTable())
        {
            elements.Add(CoinButton(pence, coinX, 550, 56, 44, hidden: false));
            coinX += 66;
        }

        return elements;
    }

    /// <summary>One coin button, with the key the cabinet's own imagery uses for its coin.</summary>
    private static ButtonElement CoinButton(int pence, double x, double y, double width, double height, bool hidden) => new()
    {
        Id = "coin" + pence.ToString(CultureInfo.InvariantCulture), Name = "Coin " + ProconnPanel.CoinLabel(pence),
        Caption = ProconnPanel.CoinLabel(pence), Coin = ProconnPanel.Denomination(pence),
        CoinPence = ProconnPanel.Denomination(pence).HasValue ? null : pence,
        Key = ProconnPanel.Denomination(pence) is { } denomination ? new(StandardCoinKeys.For(denomination)) : null,
        HideInViewMode = hidden, X = x, Y = y, Width = width, Height = height,
    };

    /// <summary>
    /// The set's coin buttons that the imported layout lacks, hidden in view mode along the foot of
    /// the canvas, each with a key no imported button already takes.
    /// </summary>
    private static IEnumerable<LayoutElement> HiddenCoins(ProconnBoardSet set, IReadOnlyList<LayoutElement> imported, double canvasHeight)
    {
        // These are the pence values the imported buttons already cover, through either a standard
        // Coin or a raw CoinPence. Buttons with neither count as 0 and are dropped.
        var exercised = imported.OfType<ButtonElement>().Select(b => b.Coin is { } c ? ProconnPanel.Pence(c) : b.CoinPence ?? 0).Where(p => p > 0).ToHashSet();
        // The allocator is seeded with every key an imported button already holds, so a hidden
        // coin never shares one.
        var keyFor = StandardCoinKeys.Allocator(imported.OfType<ButtonElement>().Where(b => b.Key is not null).Select(b => b.Key!.Key).ToHashSet());
        var x = 4.0;
        foreach (var (_, pence) in set.Profile.CoinTable().Where(c => !exercised.Contains(c.Pence)))
        {
            // The row sits 24 units above the canvas foot, clamped at 0 for a shorter canvas. The
            // allocated key replaces the standard one CoinButton set.
            yield return CoinButton(pence, x, Math.Max(0, canvasHeight - 24), 40, 20, hidden: true) with { Key = keyFor(ProconnPanel.Denomination(pence)) };
            x += 44;
        }
    }

    /// <summary>
    /// Imports the cabinet's own layout, which the set names but does not hold.
    /// </summary>
    /// <remarks>
    /// A layout that cannot be found, read or rendered falls back to the plain glass rather than
    /// blocking the board.
    /// </remarks>
    private static (FmlImport? Layout, string? Warning) ImportLayout(string gamPath, GamFile gam, string? coinMech)
    {
        var named = gam.Layout;
        // A set that names no layout gets the plain glass with no warning.
        if (named is null || named.Length <= 0)
        {
            return (null, null);
        }

        var path = SetFolder.Find(gamPath, named);
        if (path is null || !FmlImporter.IsLayoutFile(path))
        {
            // A missing or unrecognised layout file yields a warning, not an exception, so the
            // starter is still built.
            return (null, $"Its layout {named} is not a readable .fml in the set's folder, so the plain glass is shown.");
        }

        try
        {
            // The binding is given the set's coin mechanism, which may be null.
            return (new FmlImporter().Import(path, new ProconnFmlBinding(coinMech)), null);
        }
        catch (Exception e) when (e is InvalidDataException or NotSupportedException or IOException
            or UnauthorizedAccessException or ArgumentException or FormatException or SixLabors.ImageSharp.ImageFormatException)
        {
            return (null, $"Its layout {named} could not be imported ({e.Message}), so the plain glass is shown.");
        }
    }
}
