/*
 * Builds starter layout bundles for IGT S-Plus programs, either from a .gam set or from a bare
 * program image for which a .gam is synthesised. StarterFor loads the set and draws a default
 * surface with Elements. If the .gam names a readable .fml, that layout is imported over the
 * surface, and a hidden coin key is added when the artwork has none for the profile's coin. The
 * bundle carries the joined program under the .gam's ROM name, the generated profile JSON, the
 * set's factory entries and, for imported layouts, font files. Notes about saved RAM, layouts or
 * fonts are appended to the returned summary.
 */
using Sellaren.Core.Buttons;
using Sellaren.Core.Money;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.Splus;

/// <summary>
/// IGT S-Plus: a program set is a .gam naming the program, or a bare program image from which a set is synthesised.
/// </summary>
public sealed class SplusProgramLayouts : IProgramLayouts
{
    /// <summary>
    /// Canvas size in layout units. Elements centres the reels and sizes the title against Width.
    /// </summary>
    private const double Width = 940, Height = 640;

    public string BoardKey => "igtsplus";
    /// <summary>
    /// A path is claimed only when its extension is .gam, ignoring case, and its system entry
    /// passes ClaimsGamSystem.
    /// </summary>
    public bool ClaimsProgram(string path) => string.Equals(Path.GetExtension(path), ".gam", StringComparison.OrdinalIgnoreCase)
        && ClaimsGamSystem(GamFile.ReadSystem(path));

    /// <summary>
    /// A null system never matches; otherwise the trimmed value must equal IGTS+ ignoring case.
    /// </summary>
    public bool ClaimsGamSystem(string? system) => string.Equals(system?.Trim(), "IGTS+", StringComparison.OrdinalIgnoreCase);

    public bool BuildsStarters => true;
    public bool RebindsPrograms => false;

    public IReadOnlyList<(string Description, string Pattern)> ProgramFilters { get; } = [("S-Plus game set (*.gam)", "*.gam")];
    public IReadOnlyList<(string Description, string Pattern)> ImageFilters { get; } = [("S-Plus program image (*.bin)", "*.bin")];

    public (LayoutBundle Bundle, string MachineName) StarterFor(string programPath, ProgramLayoutContext context)
    {
        // This check sits outside the try, so a blank path throws ArgumentException itself rather
        // than a ProgramLayoutException.
        ArgumentException.ThrowIfNullOrWhiteSpace(programPath);
        // Anything BareProgram does not recognise as a .gam is treated as a raw image, so both gam
        // and set come from the image.
        var bare = !BareProgram.IsGam(programPath);
        GamFile gam;
        SplusBoardSet set;
        try
        {
            gam = bare ? BareProgram.Synthesise("IGTS+", Path.GetFileName(programPath)) : GamFile.Load(programPath);
            set = bare ? SplusBoardSet.FromImage(programPath) : SplusBoardSet.FromGam(programPath, null);
        }
        catch (Exception e) when (e is IOException or InvalidDataException or FormatException or UnauthorizedAccessException or ArgumentException)
        {
            // Only file, format and argument failures are wrapped; any other exception passes
            // through unchanged.
            throw new ProgramLayoutException($"'{Path.GetFileName(programPath)}' could not be opened as an S-Plus {(bare ? "program image" : "game set")}: {e.Message}", e);
        }

        var program = set.ProgramJoined;
        // The first ROM value names the program entry with its folder and extension removed; for
        // example, roms/abc.bin gives abc and the entry abc.bin.
        var positions = Path.GetFileNameWithoutExtension(gam.Values("ROM")[0].Trim());
        // A new Guid is made on each call, so every starter gets its own id.
        var manifest = new LayoutManifest
        {
            Id = Guid.NewGuid().ToString("N"), Name = set.Name, Board = "igtsplus",
            CanvasWidth = Width, CanvasHeight = Height, BackgroundColour = "#FF101018",
            Roms = [new RomBinding(RomRole.Game, AssetHash.Sha256Hex(program))],
            Elements = Elements(set),
        };

        // The coin pence and the autoplay spin input go into the SplusFmlBinding used for the
        // import.
        var imported = ImportLayout(programPath, gam, set.Profile.CoinPence, set.Profile.Autoplay?.Spin);
        Dictionary<string, byte[]>? importedAssets = null;
        var notes = imported.Note;
        if (imported.Import is { } fml)
        {
            // HiddenCoin receives the imported elements and canvas height, so any added coin is
            // checked against, and placed on, the imported artwork.
            manifest = fml.ApplyTo(manifest, HiddenCoin(set, fml.Elements, fml.CanvasHeight));
            importedAssets = fml.Assets;
        }

        // The program bytes stored here are the same bytes hashed for the Game ROM binding above.
        var bundle = new LayoutBundle(manifest, importedAssets, new Dictionary<string, byte[]> { [positions + ".bin"] = program })
        {
            ProfileJson = SplusBoardSet.ProfileJson(set.Profile, set.Name),
        }.WithOtherEntries(set.FactoryEntries());

        // The bare case is tested first, so its text is chosen whatever the import returned.
        var summary = bare ? $"A plain starter layout was built for {set.Name} from its program image; DIPs are off and no saved RAM or EEPROM is fitted. Machine > Configuration sets them."
            : imported.Import is null ? $"A starter layout was built for {set.Name}, with a profile generated from its set."
            : $"The layout {gam.Layout} was imported for {set.Name}, with a profile generated from its set.";
        if (set.Battery is null)
        {
            // When notes was null, this builds a string with a leading space, which Trim removes.
            notes = (notes + " " + (bare ? "The program" : "The set has no saved RAM, and the program") + " does not play from cleared RAM (it stops on error 61).").Trim();
        }

        if (imported.Import is not null)
        {
            // Fonts are gathered using the program's folder and context.FontFiles; any that cannot
            // be found are listed in the notes.
            var fonts = Fonts.LayoutFontFiles.Collect(manifest, Path.GetDirectoryName(Path.GetFullPath(programPath))!, context.FontFiles);
            bundle.WithOtherEntries(fonts.Entries);
            if (fonts.Missing.Count > 0) notes = (notes + " It is lettered in " + string.Join(", ", fonts.Missing) + ", not found on this PC, so another typeface is drawn instead.").Trim();
        }
        // With no notes, the summary is returned alone.
        return (bundle, string.IsNullOrEmpty(notes) ? summary : summary + " " + notes);
    }

    /// <summary>
    /// This always throws, matching RebindsPrograms being false.
    /// </summary>
    public Task<ProgramRebind> RebindProgramAsync(LayoutBundle source, string sourcePath, string programPath, string destinationPath, ProgramLayoutContext context) =>
        throw new ProgramLayoutException("S-Plus layouts cannot be rebound to another game set yet.");

    /// <summary>The starter surface: the reels, three rows of sixteen segment digits, the button bank, and a coin where there is one.</summary>
    public static IReadOnlyList<LayoutElement> Elements(SplusBoardSet set)
    {
        ArgumentNullException.ThrowIfNull(set);
        List<LayoutElement> elements = [new TextLabelElement
        {
            Id = "title", Name = "Title", Text = set.Name, FontSize = 26, Bold = true, Colour = "#FFFFD24A", Align = TextAlign.Center, X = 20, Y = 14, Width = Width - 40, Height = 38,
        }];

        // A profile reel count below 1 or above 5 is clamped into that range.
        var reels = Math.Clamp(set.Profile.Reels, 1, 5);
        var cellW = 100.0;
        var gap = 12.0;
        // With 5 reels: (940 - 500 - 48) / 2 = 196. Reels then sit 112 apart, so the last starts
        // at 644 and ends at 744.
        var left = (Width - (reels * cellW) - (reels - 1) * gap) / 2;
        for (var reel = 0; reel < reels; reel++)
        {
            elements.Add(new ReelElement
            {
                Id = $"reel{reel}", Name = $"Reel {reel + 1}", ReelIndex = reel, SymbolsInView = 3,
                ShowPositionLabels = true, X = left + reel * (cellW + gap), Y = 130, Width = cellW, Height = 240,
            });
        }

        // The three rows read channel 0 at digit offsets 0, 16 and 32, at y 385, 411 and 437.
        for (var row = 0; row < 3; row++)
        {
            elements.Add(new SegmentDisplayElement
            {
                Id = "digits" + row.ToString(System.Globalization.CultureInfo.InvariantCulture), Name = $"Digits {16 * row + 1} to {16 * row + 16}", Channel = 0,
                Digits = 16, DigitOffset = 16 * row, X = 70, Y = 385 + row * 26, Width = 800, Height = 24,
            });
        }

        (string Label, CabinetButton Button, int Key)[] stations =
        [
            ("BET ONE", CabinetButton.BetOne, 0x5A), ("MAX BET", CabinetButton.BetMax, 0x58),
            ("CASH OUT", CabinetButton.CashOut, 0x42), ("SPIN", CabinetButton.Play, 0x20),
        ];
        for (var i = 0; i < stations.Length; i++)
        {
            // The profile may give no input for a button; the element's Input string is then null.
            var input = SplusPanel.Input(stations[i].Button, set.Profile);
            elements.Add(new ButtonElement
            {
                Id = "btn" + i.ToString(System.Globalization.CultureInfo.InvariantCulture), Name = stations[i].Label, Caption = stations[i].Label,
                Button = stations[i].Button, Input = input?.ToString(System.Globalization.CultureInfo.InvariantCulture), Key = new KeyChord(stations[i].Key), LitColour = "#FFE04030",
                X = 20 + i * 130, Y = 480, Width = 120, Height = 60,
            });
        }

        // A coin button is drawn only when the profile's coin pence is positive.
        if (set.Profile.CoinPence > 0)
        {
            elements.Add(CoinButton(set.Profile.CoinPence, 20, 560, 56, 44, hidden: false));
        }

        return elements;
    }

    /// <summary>The credit key, scaled beside the buttons, or hidden at the panel's corner.</summary>
    private static ButtonElement CoinButton(int pence, double x, double y, double width, double height, bool hidden)
    {
        ButtonElement button = new() { Id = "coin" + pence, Name = "Coin " + SplusPanel.CoinLabel(pence), Caption = SplusPanel.CoinLabel(pence), Coin = SplusPanel.Denomination(pence) };
        // A recognised denomination gets its standard key and no CoinPence. An unrecognised pence
        // value keeps CoinPence and gets no key.
        return button with
        {
            CoinPence = button.Coin is null ? pence : null,
            Key = button.Coin is { } known ? new KeyChord(StandardCoinKeys.For(known)) : null,
            HideInViewMode = hidden,
            X = x,
            Y = y,
            Width = width,
            Height = height,
        };
    }

    /// <summary>The credit key a layout that drew none of its own is given, hidden in its bottom corner.</summary>
    private static IEnumerable<LayoutElement> HiddenCoin(SplusBoardSet set, IReadOnlyList<LayoutElement> imported, double canvasHeight)
    {
        var pence = set.Profile.CoinPence;
        var inUse = imported.OfType<ButtonElement>().ToArray();
        // No coin is added when the pence is not positive or an imported button already pays that
        // amount. That amount is taken from the button's denomination, or else from its CoinPence,
        // or 0.
        if (pence <= 0 || inUse.Any(b => (b.Coin is { } known ? SplusPanel.Pence(known) : b.CoinPence ?? 0) == pence))
        {
            yield break;
        }

        // Allocate against the keys the artwork already owns.
        var allocate = StandardCoinKeys.Allocator(new HashSet<int>(inUse.Where(b => b.Key is not null).Select(b => b.Key!.Key)));
        // The coin is placed 4 in and 24 above the bottom, clamped at 0, so on a 640-high canvas y
        // is 616. The allocated key replaces the one CoinButton assigned.
        yield return CoinButton(pence, 4, Math.Max(0, canvasHeight - 24), 40, 20, hidden: true) with { Key = allocate(SplusPanel.Denomination(pence)) };
    }

    /// <summary>
    /// The .fml beside the program, when the .gam names one that is there.
    /// </summary>
    private static (FmlImport? Import, string? Note) ImportLayout(string gamPath, GamFile gam, int coinPence, int? spinInput)
    {
        var relative = gam.Layout;
        // When no layout is named, there is neither an import nor a note, so the starter surface
        // stands without comment.
        if (relative is null || relative.Length == 0)
        {
            return (null, null);
        }

        // The named layout is resolved through SetFolder relative to the .gam's path.
        var path = SetFolder.Find(gamPath, relative);
        if (path is null || !FmlImporter.IsLayoutFile(path))
        {
            return (null, $"Its layout {relative} is not a readable .fml in the set's folder, so the plain glass is shown.");
        }

        try
        {
            // Import failures of the listed kinds, including ImageSharp format errors, become a
            // note carrying the message rather than an exception.
            return (new FmlImporter().Import(path, new SplusFmlBinding(coinPence, spinInput)), null);
        }
        catch (Exception e) when (e is InvalidDataException or NotSupportedException or IOException or UnauthorizedAccessException or ArgumentException or FormatException or SixLabors.ImageSharp.ImageFormatException)
        {
            return (null, $"Its layout {relative} could not be imported ({e.Message}), so the plain glass is shown.");
        }
    }
}
