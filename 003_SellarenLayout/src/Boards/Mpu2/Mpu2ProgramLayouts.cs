using Sellaren.Core.Boards.Mpu2;
using Sellaren.Core.Buttons;
using Sellaren.Core.Money;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Fonts;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.Mpu2;

/// <summary>
/// The MPU2 seam: claims a .gam whose first line reads MPU2, and builds a layout for a
/// chosen set. The .gam also carries a .fml layout and its artwork, which is imported
/// where it can be read.
/// </summary>
public sealed class Mpu2ProgramLayouts : IProgramLayouts
{
    /// <summary>
    /// Canvas size for the plain glass. The reel layout below centres on Width.
    /// </summary>
    private const double Width = 760;
    private const double Height = 600;

    public string BoardKey => "mpu2";

    /// <summary>Claims a .gam whose system line reads MPU2. Program images are recognised by
    /// <see cref="ClaimsImage"/>.</summary>
    public bool ClaimsProgram(string path) =>
        string.Equals(Path.GetExtension(path), ".gam", StringComparison.OrdinalIgnoreCase) &&
        ClaimsGamSystem(GamFile.ReadSystem(path));

    /// <summary>
    /// Surrounding spaces and case are ignored.
    /// </summary>
    public bool ClaimsGamSystem(string? system) =>
        system is not null && system.Trim().Equals("MPU2", StringComparison.OrdinalIgnoreCase);

    public bool ClaimsImage(ReadOnlySpan<byte> image, string fileName) =>
        Mpu2BoardSet.LooksLikeProgram(image);

    /// <summary>
    /// An MPU2 starter builds a plain glass layout from a program image, or the imported
    /// one from a .gam.
    /// </summary>
    public bool BuildsStarters => true;

    /// <summary>MPU2 layouts don't change program yet.</summary>
    public bool RebindsPrograms => false;

    public (LayoutBundle Bundle, string MachineName) StarterFor(
        string programPath, ProgramLayoutContext context)
    {
        // Throws on a null, empty or whitespace path before anything is opened.
        ArgumentException.ThrowIfNullOrWhiteSpace(programPath);

        // A .gam brings the whole set - layout, artwork and, where known, the autoplay
        // map; anything else is a program image, and a starter layout is built for it.
        var fromGam = !BareProgram.IsGam(programPath);
        // fromGam is set when the path is not a .gam. That branch synthesises a .gam around the
        // bare image and uses the image as the only program file.
        GamFile gam;
        IReadOnlyList<byte[]> programFiles;
        try
        {
            gam = fromGam
                ? BareProgram.Synthesise("MPU2", Path.GetFileName(programPath))
                : GamFile.Load(programPath);
            programFiles = fromGam
                ? [Mpu2BoardSet.ImageFile(programPath)]
                : Mpu2BoardSet.ProgramFiles(programPath, gam);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or FormatException
            or UnauthorizedAccessException or ArgumentException)
        {
            throw new ProgramLayoutException(
                $"'{Path.GetFileName(programPath)}' could not be opened as an MPU2 " +
                (fromGam ? "program image" : "game set") + $": {ex.Message}", ex);
        }

        // The .gam's own .fml carries the machine's lamp relay, reel optos and meters, so
        // the generated profile is passed over that layout.
        var decoded = fromGam ? null : Mpu2BoardSet.DecodedLayout(programPath, gam);
        // Generate must run before WithLayout so the layout's own settings override the generated
        // ones. Import then binds against this combined profile.
        var profile = Mpu2ProfileGenerator.WithLayout(
            Mpu2ProfileGenerator.Generate(programFiles, gam.Text), decoded);

        var title = gam.Game?.Trim();
        var name = title is { Length: > 0 } ? title : Path.GetFileNameWithoutExtension(programPath);

        // A plain starter has no layout to import.
        var (import, skipped) = Import(decoded, gam, profile);
        // The switches the layout saved closed go on the profile.
        if (import is not null)
        {
            profile = CompleteProfile(profile, import);
        }

        // Battery RAM is only read for a .gam set.
        var board = new Mpu2BoardSet(name, profile, programFiles, fromGam ? null : Mpu2BoardSet.SetRam(programPath));
        // Program files are joined in order. The joined bytes are both hashed for the ROM binding
        // and stored as "<first ROM name>.bin".
        var program = programFiles.SelectMany(f => f).ToArray();
        var programName = Path.GetFileNameWithoutExtension(gam.Values("ROM")[0].Trim());

        var manifest = new LayoutManifest
        {
            Id = Guid.NewGuid().ToString("N"),
            Name = name,
            Board = "mpu2",
            CanvasWidth = Width,
            CanvasHeight = Height,
            BackgroundColour = "#FF101018",
            Roms = [new RomBinding(RomRole.Game, AssetHash.Sha256Hex(program))],
            Elements = Elements(board),
        };

        // The imported buttons get their roles: Start, and the Holds on inputs 9, 10 and 11.
        if (import is not null)
        {
            manifest = import.ApplyTo(manifest, HiddenCoins(board, import.Elements, import.CanvasHeight));
            // 13 is used for Start when no autoplay map gave a start input, since StartInput is
            // then -1.
            manifest = FmlButtonRoles.Name(manifest, FmlButtonRoles.Of(
                profile.StartInput >= 0 ? profile.StartInput : 13,
                [9, 10, 11]));
        }

        var bundle = new LayoutBundle(manifest, import?.Assets,
            new Dictionary<string, byte[]> { [programName + ".bin"] = program }, null)
        {
            ProfileJson = Mpu2BoardSet.ProfileJson(profile, name)
        };
        bundle = bundle.WithOtherEntries(board.FactoryEntries());

        var facts = import is not null
            ? $"The layout {gam.Layout} was imported for {name}, with a profile generated from its set."
            : fromGam
                ? $"A plain starter layout was built for {name} from its program image; " +
                  "all three reels are fitted and no battery RAM is fitted. " +
                  "Machine > Configuration sets them."
                : $"A starter layout was built for {name}, with a profile generated from its set.";
        if (import is not null)
        {
            // The imported lettering names its typefaces; the font files found for them go
            // into the bundle.
            var fonts = LayoutFontFiles.Collect(manifest,
                Path.GetDirectoryName(Path.GetFullPath(programPath))!,
                context.FontFiles);
            bundle = bundle.WithOtherEntries(fonts.Entries);
            if (fonts.Missing.Count > 0)
            {
                // If skipped was null, the concatenation starts with a space, and Trim removes it.
                skipped = (skipped + " It is lettered in " +
                    string.Join(", ", fonts.Missing) +
                    ", not found on this PC, so another typeface is drawn instead.").Trim();
            }
        }
        return (bundle, skipped is null ? facts : $"{facts} {skipped}");
    }

    /// <summary>
    /// Rebinding an MPU2 layout to another game set is not supported yet.
    /// </summary>
    public Task<ProgramRebind> RebindProgramAsync(
        LayoutBundle source, string? sourcePath,
        string programPath, string destinationPath, ProgramLayoutContext context) =>
        throw new ProgramLayoutException(
            "MPU2 layouts cannot be rebound to another game set yet.");

    /// <summary>
    /// Closes on the profile the switches the imported layout saved closed, and says so in
    /// its provenance.
    /// </summary>
    public static Mpu2Profile CompleteProfile(Mpu2Profile profile, FmlImport import)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(import);

        // Switches that InputSwitch maps to no bank (Bank below 0) are dropped.
        var keys = import.ClosedSwitches.Where(i => Mpu2Board.InputSwitch(i).Byte >= 0).ToArray();
        if (keys.Length == 0)
        {
            // Nothing to close, so the profile and its provenance stay untouched.
            return profile;
        }
        var facts = $"switches {string.Join(", ", keys)} closed, as the layout saved them";
        return profile.WithSwitchesClosed(keys) with
        {
            Provenance = string.Join("; ", new[] { profile.Provenance, facts }
                .Where(n => !string.IsNullOrEmpty(n))),
        };
    }

    /// <summary>
    /// The plain glass: a title, a window over each reel, the three holds and Start with
    /// their keys, and a coin button for each of the board's coin lines.
    /// </summary>
    public static IReadOnlyList<LayoutElement> Elements(Mpu2BoardSet set)
    {
        ArgumentNullException.ThrowIfNull(set);
        var elements = new List<LayoutElement>
        {
            new TextLabelElement { Id = "title", Name = "Title", Text = set.Name, FontSize = 26,
                Bold = true, Colour = "#FFFFD24A", Align = TextAlign.Center,
                X = 20, Y = 14, Width = 720, Height = 38 },
        };

        // The glass draws one to three reels whatever the profile says.
        var reelCount = Math.Clamp(set.Profile.Reels, 1, 3);
        // Reels are 120 wide with 16 gaps, so each starts 136 after the last. For three: (760 -
        // 360 - 32) / 2 = 184, giving reels at 184, 320 and 456 and an equal 184 margin on the
        // right.
        var firstReel = (Width - reelCount * 120.0 - (reelCount - 1) * 16) / 2;
        for (var i = 0; i < reelCount; i++)
        {
            elements.Add(new ReelElement
            {
                Id = $"reel{i}", Name = $"Reel {i + 1}", ReelIndex = i,
                SymbolsInView = 3, ShowPositionLabels = true,
                X = firstReel + i * 136, Y = 80, Width = 120, Height = 240,
            });
        }

        // The holds on keys 1, 2 and 3, Start on the space bar.
        var glass = new[]
        {
            ("HOLD 1", CabinetButton.Hold1, 49),
            ("HOLD 2", CabinetButton.Hold2, 50),
            ("HOLD 3", CabinetButton.Hold3, 51),
            ("START", CabinetButton.Start, 32),
        };
        for (var i = 0; i < glass.Length; i++)
        {
            // A button with no panel input for this profile is left unbound.
            var input = Mpu2Panel.Input(glass[i].Item2, set.Profile);
            var button = new ButtonElement
            {
                Id = "btn" + i.ToString(System.Globalization.CultureInfo.InvariantCulture),
                Name = glass[i].Item1, Caption = glass[i].Item1,
                Button = glass[i].Item2,
                Input = input is { } glassInput ? glassInput.ToString(System.Globalization.CultureInfo.InvariantCulture) : null,
                Key = new KeyChord(glass[i].Item3),
                LitColour = "#FFE04030",
                X = 60 + i * 120, Y = 400, Width = 100, Height = 60,
            };
            elements.Add(button);
        }

        // A coin button for each of the board's coin lines, below the holds.
        double coinX = 60;
        foreach (var (_, pence) in set.Profile.CoinLines())
        {
            elements.Add(CoinButton(pence, coinX, 500, 56, 44, hidden: false));
            // Each coin button is 56 wide, and a 10 gap follows.
            coinX += 66;
        }
        return elements;
    }

    /// <summary>
    /// Known denominations get a Coin value and a standard key. Anything else carries its raw pence
    /// and no key.
    /// </summary>
    private static ButtonElement CoinButton(
        int pence, double x, double y, double width, double height, bool hidden) => new()
    {
        Id = "coin" + pence.ToString(System.Globalization.CultureInfo.InvariantCulture),
        Name = "Coin " + Mpu2Panel.CoinLabel(pence),
        Caption = Mpu2Panel.CoinLabel(pence),
        Coin = Mpu2Panel.Denomination(pence),
        CoinPence = Mpu2Panel.Denomination(pence) is null ? pence : null,
        Key = Mpu2Panel.Denomination(pence) is { } denomination
            ? new KeyChord(StandardCoinKeys.For(denomination)) : null,
        HideInViewMode = hidden,
        X = x, Y = y, Width = width, Height = height,
    };

    /// <summary>
    /// The hidden coin buttons for the coin lines the .fml's own buttons leave out, as
    /// <see cref="FmlImport.ApplyTo"/>'s extra elements, each on a key the layout doesn't
    /// already use.
    /// </summary>
    private static IEnumerable<LayoutElement> HiddenCoins(
        Mpu2BoardSet set, IReadOnlyList<LayoutElement> imported, double canvasHeight)
    {
        // As an iterator, none of this runs until ApplyTo enumerates it, and each enumeration
        // builds a fresh key allocator.
        var buttons = imported.OfType<ButtonElement>().ToArray();
        // Coin lines are matched by pence value. A line whose value already appears on any
        // imported button gets no hidden button.
        var coins = new HashSet<int>(buttons.Select(
            b => b.Coin is { } c ? Mpu2Panel.Pence(c) : (b.CoinPence ?? 0)).Where(p => p > 0));
        // Keys the layout's buttons already use stay theirs.
        var keyFor = StandardCoinKeys.Allocator(
            new HashSet<int>(buttons.Where(b => b.Key is not null)
                .Select(b => b.Key!.Key)));
        // Hidden buttons are 40 wide and spaced 44 apart from x = 4. Their y is clamped to 0 on a
        // canvas shorter than 24.
        double x = 4;
        foreach (var (_, pence) in set.Profile.CoinLines().Where(c => !coins.Contains(c.Item2)))
        {
            // A small hidden button along the bottom edge.
            yield return CoinButton(pence, x, Math.Max(0, canvasHeight - 24),
                40, 20, hidden: true) with
                { Key = keyFor(Mpu2Panel.Denomination(pence)) };
            x += 44;
        }
    }

    /// <summary>Imports a set's .fml against this board's switches; when it can't be read
    /// the glass shows plain, with the reason said in the layout's own notes.
    /// <paramref name="decoded"/> is the .fml's decoded form, read beside the .gam by
    /// <see cref="Mpu2BoardSet.DecodedLayout(string, GamFile)"/>.</summary>
    private static (FmlImport? Import, string? Notes) Import(
        byte[]? decoded, GamFile gam, Mpu2Profile profile)
    {
        var name = gam.Layout;
        // With no layout named, there is nothing to import and nothing to report.
        if (name is not { Length: > 0 })
        {
            return (null, null);
        }
        if (decoded is null)
        {
            return (null, $"Its layout {name} is not a readable .fml in the set's folder, so the plain glass is shown.");
        }

        // Only the listed failures fall back to plain glass with a note; others propagate to the
        // caller.
        try
        {
            return (FmlImporter.ImportDecoded(decoded, new Mpu2FmlBinding(profile), name), null);
        }
        catch (Exception ex) when (ex is InvalidDataException or NotSupportedException or IOException
            or ArgumentException or FormatException or SixLabors.ImageSharp.ImageFormatException)
        {
            return (null, $"Its layout {name} could not be imported ({ex.Message}), so the plain glass is shown.");
        }
    }

    public IReadOnlyList<(string Description, string Pattern)> ProgramFilters { get; } =
        [("MPU2 game set (*.gam)", "*.gam")];

    public IReadOnlyList<(string Description, string Pattern)> ImageFilters { get; } =
        [("MPU2 program image (*.bin;*.p1)", "*.bin;*.p1")];
}
