using Sellaren.Layout.Bundles;
using Sellaren.Layout.Fonts;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.Mps2;

/// <summary>
/// The MPS2 board definition: claims the game sets and builds the layout for one. The starter is
/// plain glass: a title, LED digits, the reels, a credit readout, a row of HOLD 1/2/3, COLLECT and
/// START, and the set's coins below.
/// </summary>
public sealed class Mps2ProgramLayouts : IProgramLayouts
{
    /// <summary>
    /// This is the canvas size of the plain glass. The reel row is centred on Width, and the title
    /// spans it less 40.
    /// </summary>
    private const double Width = 940, Height = 640;

    /// <summary>
    /// CompleteProfile never records this input closed, whatever the imported layout saved.
    /// </summary>
    private const int HopperOptoInput = 31;

    public string BoardKey => "mps2";

    /// <summary>
    /// The extension is tested first, so only .gam files are opened to read their system.
    /// </summary>
    public bool ClaimsProgram(string path) =>
        string.Equals(Path.GetExtension(path), ".gam", StringComparison.OrdinalIgnoreCase)
            && ClaimsGamSystem(GamFile.ReadSystem(path));

    /// <summary>
    /// A null system is not claimed; any system starting with MPS2, in any letter case, is.
    /// </summary>
    public bool ClaimsGamSystem(string system) =>
        system is not null && system.StartsWith("MPS2", StringComparison.OrdinalIgnoreCase);

    // A program is known when an autoplay map exists for its image.
    public bool KnowsProgram(string programSha1) =>
        Mps2KnownRamMaps.Find(programSha1) is not null;

    /// <summary>
    /// Whether a bare dump is an MPS2 program: it starts with the board's reset vector. The file's
    /// name is not needed.
    /// </summary>
    public bool ClaimsImage(ReadOnlySpan<byte> image, string fileName) =>
        Mps2BoardSet.StartsWithResetVector(image);

    /// <summary>The reset-vector mismatch a layout's program image would report at open; null when it parses.</summary>
    public string? ProgramMismatch(string programPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(programPath);
        // Only game sets are checked. A bare image, or a set whose program cannot be read, reports
        // no mismatch rather than throwing.
        if (!BareProgram.IsGam(programPath))
        {
            return null;
        }
        byte[] image;
        try
        {
            image = Mps2BoardSet.ReadProgram(programPath, GamFile.Load(programPath));
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or FormatException or System.UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
        return Mps2BoardSet.ResetVectorMismatch(image);
    }

    public bool BuildsStarters => true;
    public bool RebindsPrograms => false;

    /// <summary>
    /// The starter built for a program. A .gam is one game set: its ROM file the program, its REEL
    /// lines the reels, its layout file imported where it has one, and a profile generated for it.
    /// A bare image is one program in no set: the plain glass, and DIPs off until Machine &gt;
    /// Configuration sets them.
    /// </summary>
    public (LayoutBundle Bundle, string MachineName) StarterFor(string programPath, ProgramLayoutContext context)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(programPath);
        bool bare = !BareProgram.IsGam(programPath);
        GamFile gam;
        Mps2BoardSet set;
        try
        {
            // A bare image gets a synthesised GamFile, so the code below has one in both cases.
            gam = bare ? BareProgram.Synthesise("MPS2", Path.GetFileName(programPath)) : GamFile.Load(programPath);
            set = bare ? Mps2BoardSet.FromImage(programPath)
                       : Mps2BoardSet.FromGam(programPath);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or FormatException or System.UnauthorizedAccessException or ArgumentException)
        {
            // Read failures become a ProgramLayoutException that names the file and whether it was
            // taken as an image or a set.
            throw new ProgramLayoutException(
                $"'{Path.GetFileName(programPath)}' could not be opened as an MPS2 {(bare ? "program image" : "game set")}: {ex.Message}", ex);
        }
        byte[] programRom = set.ProgramRom;
        // This indexes the first ROM line, so a set with none throws here. E.g. 'game.p1' makes
        // the bundle entry 'game.bin'.
        string programName = Path.GetFileNameWithoutExtension(gam.Values("ROM")[0].Trim());

        // Each starter gets a fresh Id. The ROM is bound by the SHA-256 of its image, while the
        // profile's known-game lookup uses SHA-1.
        var manifest = new LayoutManifest
        {
            Id = Guid.NewGuid().ToString("N"),
            Name = set.Name,
            Board = "mps2",
            CanvasWidth = Width,
            CanvasHeight = Height,
            BackgroundColour = "#FF101018",
            Roms = new[]
            {
                new RomBinding(RomRole.Game, AssetHash.Sha256Hex(programRom)),
            },
            Elements = Elements(set),
        };

        // The layout the set was saved with, when it has one and it is an .fml: its art and
        // controls replace the plain glass, and the profile is completed from it.
        FmlImport? import = null;
        string? note = null;
        // A bare image has no set folder, so only a .gam can bring its own layout.
        if (!bare)
        {
            (import, note) = ImportLayout(programPath, gam);
        }
        Dictionary<string, byte[]>? assets = null;
        Mps2Profile profile = set.Profile;
        if (import is not null)
        {
            // A set with no REEL lines whose layout draws no reel either has none fitted.
            if (gam.Values("REEL").Count == 0 && !import.Elements.OfType<ReelElement>().Any())
            {
                // This overrides the four reels the generator falls back to when no REEL line
                // exists. It must come before CompleteProfile, which keeps Reels as it finds them.
                profile = profile with
                {
                    Reels = 0,
                    Provenance = profile.Provenance + "; the layout draws no reel either, so none is fitted",
                };
            }
            profile = CompleteProfile(profile, import);
            // The imported art replaces the starter's glass and buttons; the ROM binding, the name
            // and the file-name ROM map are the starter's.
            manifest = import.ApplyTo(manifest, HiddenCoins(set, import.Elements, import.CanvasHeight));
            // The layout's buttons are named by the inputs the board wires to start, the holds and
            // collect, and Start is given its key.
            manifest = Import.FmlButtonRoles.KeyStart(Import.FmlButtonRoles.Name(manifest,
                Import.FmlButtonRoles.Of(Mps2Panel.Input(Sellaren.Core.Buttons.CabinetButton.Start, set.Profile),
                    new[]
                    {
                        Sellaren.Core.Buttons.CabinetButton.Hold1,
                        Sellaren.Core.Buttons.CabinetButton.Hold2,
                        Sellaren.Core.Buttons.CabinetButton.Hold3,
                    }.Select(i => Mps2Panel.Input(i, set.Profile) ?? -1).ToList(),
                    Mps2Panel.Input(Sellaren.Core.Buttons.CabinetButton.Collect, set.Profile))));
            // The plain glass carries no assets; only an imported layout brings art.
            assets = import.Assets;
        }
        var bundle = new LayoutBundle(manifest, assets,
            new Dictionary<string, byte[]> { [programName + ".bin"] = programRom })
        {
            ProfileJson = Mps2BoardSet.ProfileJson(profile, set.Name),
        };
        string starterNote = import is not null
            ? $"The layout {gam.Layout} was imported for {set.Name}, with a profile generated from its set."
            : bare
                ? $"A plain starter layout was built for {set.Name} from its program image; " +
                  "DIPs are off and the reels are the board's default. Machine > Configuration sets them."
                : $"A starter layout was built for {set.Name}, with a profile generated from its set.";
        if (import is not null)
        {
            // Fonts are looked for only for imported layouts, in the set's folder and the
            // context's font files. The ones found are added to the bundle.
            LayoutFontFiles.Found found = LayoutFontFiles.Collect(manifest,
                Path.GetDirectoryName(Path.GetFullPath(programPath))!, context.FontFiles);
            bundle.WithOtherEntries(found.Entries);
            if (found.Missing.Count > 0)
            {
                // Trim drops the leading space left when note was null.
                note = ($"{note} It is lettered in {string.Join(", ", found.Missing)}, " +
                        "not found on this PC, so another typeface is drawn instead.").Trim();
            }
        }
        // This is checked for bare images too. A mismatch only adds a warning, and the starter is
        // still returned.
        string? reset = Mps2BoardSet.ResetVectorMismatch(programRom);
        if (reset is not null)
        {
            note = $"{note} Warning: {reset}, so it is unlikely to run.".Trim();
        }
        return (bundle, note is null ? starterNote : $"{starterNote} {note}");
    }

    /// <summary>
    /// This always throws, matching RebindsPrograms being false.
    /// </summary>
    public Task<ProgramRebind> RebindProgramAsync(LayoutBundle source, string sourcePath, string programPath,
        string destinationPath, ProgramLayoutContext context) =>
        throw new ProgramLayoutException("MPS2 layouts cannot be rebound to another game set yet.");

    public IReadOnlyList<(string Description, string Pattern)> ProgramFilters { get; } =
        new[] { ("MPS2 game set (*.gam)", "*.gam") };

    public IReadOnlyList<(string Description, string Pattern)> ImageFilters { get; } =
        new[] { ("MPS2 program image (*.bin)", "*.bin") };

    /// <summary>
    /// The starter's elements: a header, LED digits, a credit readout, the reels, the standard
    /// control row, and a coin row for the set's own mechanisms. The reel count is the profile's,
    /// held to between one and eight.
    /// </summary>
    public static IReadOnlyList<LayoutElement> Elements(Mps2BoardSet set)
    {
        ArgumentNullException.ThrowIfNull(set);
        var elements = new List<LayoutElement>
        {
            new TextLabelElement { Id = "title", Name = "Title", Text = set.Name, FontSize = 26, Bold = true,
                Colour = "#FFFFD24A", Align = TextAlign.Center, X = 20, Y = 14, Width = Width - 40, Height = 38 },
            new SegmentDisplayElement { Id = "leds", Name = "LED digits", Channel = 0, Digits = 16,
                X = 170, Y = 60, Width = 600, Height = 50 },
            new MoneyReadoutElement { Id = "credit", Name = "Credit", Source = MoneyReadoutSource.Credit,
                X = 330, Y = 400, Width = 280, Height = 40 },
        };
        // A profile may hold 0 reels, yet the glass always draws at least one. E.g. 4 reels span
        // 4*100 + 3*12 = 436, so left = (940 - 436) / 2 = 252.
        int reels = Math.Clamp(set.Profile.Reels, 1, 8);
        const double reelWidth = 100, gap = 12;
        double left = (Width - (reels * reelWidth + (reels - 1) * gap)) / 2;
        for (int i = 0; i < reels; i++)
        {
            elements.Add(new ReelElement
            {
                Id = "reel" + i, Name = "Reel " + (i + 1), ReelIndex = i,
                SymbolsInView = 3, ShowPositionLabels = true,
                X = left + i * (reelWidth + gap), Y = 130, Width = reelWidth, Height = 240,
            });
        }
        // Arguments resolve through the board's selectors: the panel indices are where the standard
        // MPS2 layout wires them; the players' shortcut keys are keyboard numbers, not those indices.
        (string Caption, Sellaren.Core.Buttons.CabinetButton Switch, int Key)[] controls =
        {
            ("HOLD 1", Sellaren.Core.Buttons.CabinetButton.Hold1, 90), // Z
            ("HOLD 2", Sellaren.Core.Buttons.CabinetButton.Hold2, 88), // X
            ("HOLD 3", Sellaren.Core.Buttons.CabinetButton.Hold3, 67), // C
            ("COLLECT", Sellaren.Core.Buttons.CabinetButton.Collect, 66), // B
            ("START", Sellaren.Core.Buttons.CabinetButton.Start, 32), // SPACE
        };
        for (int i = 0; i < controls.Length; i++)
        {
            // A switch the panel has no index for gets a button with no Input.
            int? index = Mps2Panel.Input(controls[i].Switch, set.Profile);
            elements.Add(new ButtonElement
            {
                Id = "btn" + i.ToString(System.Globalization.CultureInfo.InvariantCulture), Name = controls[i].Caption,
                Caption = controls[i].Caption,
                Button = controls[i].Switch,
                Input = index is int n ? n.ToString(System.Globalization.CultureInfo.InvariantCulture) : null,
                Key = new KeyChord(controls[i].Key),
                LitColour = "#FFE04030", X = 20 + i * 110, Y = 470, Width = 100, Height = 60,
            });
        }
        // The coins the profile gates.
        double cx = 20;
        // Coins are placed in the profile's order, 66 apart from x = 20 and each 56 wide.
        foreach (var (_, value) in set.Profile.Coins())
        {
            elements.Add(CoinButton(value, cx, 550, 56, 44, false));
            cx += 66;
        }
        return elements;
    }

    /// <summary>
    /// A coin button by value in pence: the board's denomination where it names one, with that
    /// denomination's standard key; otherwise the pence themselves and no key.
    /// </summary>
    private static ButtonElement CoinButton(int pence, double x, double y, double width, double height,
        bool hidden)
    {
        return new ButtonElement
        {
            Id = "coin" + pence.ToString(System.Globalization.CultureInfo.InvariantCulture),
            Name = "Coin " + Mps2Panel.CoinLabel(pence),
            Caption = Mps2Panel.CoinLabel(pence),
            Coin = Mps2Panel.Denomination(pence),
            // Pence only where no denomination names the coin; the standard key where one does.
            CoinPence = Mps2Panel.Denomination(pence) is { } d ? null : pence,
            Key = Mps2Panel.Denomination(pence) is { } c
                ? new KeyChord(Import.StandardCoinKeys.For(c))
                : null,
            // Only HiddenCoins passes true, so the starter's own coin row stays visible.
            HideInViewMode = hidden,
            X = x,
            Y = y,
            Width = width,
            Height = height,
        };
    }

    /// <summary>
    /// Completes a set's profile from the layout file it was saved with: a switch the layout saved
    /// closed is recorded closed, except the hopper opto and the coin inputs.
    /// </summary>
    public static Mps2Profile CompleteProfile(Mps2Profile profile, FmlImport import)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(import);
        // A profile with no coin inputs of its own is filtered against the board's standard set.
        IReadOnlyList<int> coins = profile.CoinInputs ?? Mps2KnownRamMaps.CoinInputs;
        // Only inputs 0 to 31 fit the four switch bytes. The hopper opto and the coin inputs are
        // never recorded closed.
        int[] closed = import.ClosedSwitches
            .Where(i => i is >= 0 and < 32 && i != HopperOptoInput && !coins.Contains(i))
            .ToArray();
        // With nothing to record, the same profile is returned and no provenance note is added.
        if (closed.Length == 0)
        {
            return profile;
        }
        // Switches is stored as space-separated hex bytes, e.g. "00 04 00 00"; a malformed string
        // makes FromHexString throw FormatException. Resize pads a shorter value to four bytes and
        // cuts a longer one.
        var bits = profile.Switches is { Length: > 0 } s
            ? Convert.FromHexString(s.Replace(" ", string.Empty))
            : new byte[4];
        Array.Resize(ref bits, 4);
        foreach (int i in closed)
        {
            // Switch 10 sets byte 1, bit 2, so an empty profile becomes "00 04 00 00".
            bits[i / 8] |= (byte)(1 << (i % 8));
        }
        string note = "switches " + string.Join(", ", closed) + " closed, as the layout saved them";
        return profile with
        {
            Switches = string.Join(' ', bits.Select(b => b.ToString("X2",
                System.Globalization.CultureInfo.InvariantCulture))),
            Provenance = string.Join("; ", new[] { profile.Provenance, note }
                .Where(n => !string.IsNullOrEmpty(n))),
        };
    }

    /// <summary>
    /// Hidden coin buttons for the set's coins that the imported layout has no button for, along
    /// the bottom of its canvas.
    /// </summary>
    private static IEnumerable<LayoutElement> HiddenCoins(Mps2BoardSet set,
        IReadOnlyList<LayoutElement> imported, double canvasHeight)
    {
        ButtonElement[] coins = imported.OfType<ButtonElement>().ToArray();
        // A coin is matched by its pence, whether the button names a denomination or raw pence.
        // Buttons with neither are ignored.
        var taken = new HashSet<int>(coins.Select(b => b.Coin is { } d ? Mps2Panel.Pence(d) : b.CoinPence ?? 0).Where(p => p > 0));
        // Keys the layout's buttons already use are not handed out again.
        System.Func<Sellaren.Core.Money.CoinDenomination?, KeyChord?> keyFor = StandardCoinKeys.Allocator(
            new HashSet<int>(coins.Where(b => b.Key is not null).Select(b => b.Key!.Key)));
        // Hidden buttons run from x = 4, 44 apart and 24 above the canvas bottom, held at 0 on a
        // canvas shorter than that.
        double x = 4;
        foreach (var (_, value) in set.Profile.Coins())
        {
            if (taken.Contains(value))
            {
                continue;
            }
            // CoinButton's standard key is replaced by the allocator's key.
            yield return CoinButton(value, x, Math.Max(0, canvasHeight - 24), 40, 20, true) with
            {
                Key = keyFor(Mps2Panel.Denomination(value)),
            };
            x += 44;
        }
    }

    /// <summary>
    /// The set's own layout file, when it names one and it is readable.
    /// </summary>
    private static (FmlImport? Import, string? Note) ImportLayout(string gamPath, GamFile gam)
    {
        string name = gam.Layout;
        // When no layout is named, no note is given and the plain glass is used.
        if (name is null or { Length: 0 })
        {
            return (null, null);
        }
        string? file = SetFolder.Find(gamPath, name);
        if (file is null || !FmlImporter.IsLayoutFile(file))
        {
            return (null, $"Its layout {name} is not a readable .fml in the set's folder, so the plain glass is shown.");
        }
        try
        {
            // An import failure becomes a note, not an exception, so the starter still builds on
            // the plain glass.
            return (new FmlImporter().Import(file, new Mps2FmlBinding()), null);
        }
        catch (Exception ex) when (ex is InvalidDataException or NotSupportedException or IOException
            or System.UnauthorizedAccessException or ArgumentException or FormatException
            or SixLabors.ImageSharp.ImageFormatException)
        {
            return (null, $"Its layout {name} could not be imported ({ex.Message}), so the plain glass is shown.");
        }
    }
}
