using System.Globalization;
using System.Numerics;
using Sellaren.Core.Money;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Import;
using Sellaren.Layout.Fonts;

namespace Sellaren.Layout.Boards.Mpu4;

/// <summary>
/// A starter layout for an MPU4 game: nothing has to be drawn before a window can be opened. Two
/// paths build it. Naming a <c>.gam</c> lays it out for the machine with its real switch panel and
/// a profile generated from its set; pointing at the program image on its own lays out the plain
/// glass, since a binary carries no DIPs to read any panel from.
/// </summary>
public sealed class Mpu4ProgramLayouts : IProgramLayouts
{
    private const double Width = 940, Height = 1060;
    private const int Lamps = 128, LampsPerRow = 16;

    /// <summary>The chips a program has to address before it is taken for this board's.</summary>
    public const int MinimumChips = 6;

    /// <summary>The chip accesses a program has to make before it is taken for this board's.</summary>
    public const int MinimumChipAccesses = 48;

    /// <inheritdoc/>
    public string BoardKey => "mpu4";

    /// <inheritdoc/>
    public bool ClaimsProgram(string path)
        => string.Equals(Path.GetExtension(path), ".gam", StringComparison.OrdinalIgnoreCase)
           && ClaimsGamSystem(GamFile.ReadSystem(path));

    /// <inheritdoc/>
    public bool ClaimsGamSystem(string? system) => system == null || system.Equals("MPU4", StringComparison.OrdinalIgnoreCase);

    /// <inheritdoc/>
    public bool KnowsProgram(string programSha1)
        => Mpu4KnownRamMaps.Find(programSha1) != null || KnownMoney.Find(BoardKey, programSha1, null) != null;

    /// <inheritdoc/>
    public bool ClaimsImage(ReadOnlySpan<byte> image, string fileName) => LooksLikeMpu4(image);

    /// <summary>
    /// Claims by reading, not by name. The releases ship hex, bin and both p-file flavours, so the
    /// extension says nothing.
    /// </summary>
    public static bool LooksLikeMpu4(ReadOnlySpan<byte> image)
    {
        var size = image.Length;
        // Only powers of two from 16K to 1M pass. Example: 0x18000 bytes fails even though it is
        // in range.
        if (size is < 0x4000 or > 0x100000 || !BitOperations.IsPow2(size)) return false;
        // The top 64K holds the vectors, so it is tried first. The first 64K is also tried for
        // images larger than that. An image of 64K or less is checked whole.
        return PageLooksLikeMpu4(image[Math.Max(0, size - 0x10000)..])
               || (size > 0x10000 && PageLooksLikeMpu4(image[..0x10000]));
    }

    private static bool PageLooksLikeMpu4(ReadOnlySpan<byte> page) => PageRunsCode(page) && AddressesMpu4Chips(page);

    /// <summary>
    /// True when the code addresses at least six of the machine's chips.
    /// Deliberately low-bar: a heuristic, not a disassembler.
    /// </summary>
    public static bool AddressesMpu4Chips(ReadOnlySpan<byte> page)
    {
        // Only pages 0x09-0x0F are counted, so just the first seven slots fill; the eighth stays
        // zero and never adds to the distinct count.
        Span<int> chips = stackalloc int[8];
        var accesses = 0;
        // Every byte position is tried, not only instruction boundaries, so operand and data bytes
        // can match too. The i + 2 bound keeps both operand bytes inside the page.
        for (var i = 0; i + 2 < page.Length; i++)
        {
            byte opcode = page[i];
            // TST, CLR, LDA, STA, LDB, STB, LDD and STD by extended address.
            var operand = opcode is 0x7d or 0x7f or 0xB6 or 0xB7 or 0xF6 or 0xF7 or 0xFC or 0xFD;
            if (!operand) continue;
            var page8 = page[i + 1];
            var offset = page[i + 2];
            // Pages 0x09-0x0F; the first holds eight registers, the others four.
            if (page8 < 0x09 || page8 > 0x0F) continue;
            if (offset > (page8 == 0x09 ? 7 : 3)) continue;
            chips[page8 - 0x09]++;
            accesses++;
        }
        var distinct = 0;
        foreach (var count in chips) distinct += count > 0 ? 1 : 0;
        // Six of the seven pages and 48 matching accesses are both needed. Example: 100 accesses
        // spread over only five pages fail.
        return distinct >= MinimumChips && accesses >= MinimumChipAccesses;
    }

    private static bool PageRunsCode(ReadOnlySpan<byte> page)
    {
        var pageBase = 0x10000 - page.Length;
        var map = new byte[0x10000];
        Array.Fill(map, (byte)0xFF);
        page.CopyTo(map.AsSpan(pageBase));
        var reset = (map[0xFFFE] << 8) | map[0xFFFF];
        // The 6809 reads its reset vector big-endian from 0xFFFE. A vector below the page's base
        // would point into the 0xFF fill, and one at 0xFFF0 or above would point into the vector
        // table, so both are rejected. Example: a 16K page has base 0xC000, so reset must lie in
        // 0xC000-0xFFEF.
        if (reset < Math.Max(0x1000, pageBase) || reset >= 0xFFF0) return false;
        // A real program decodes cleanly from its vector and reaches one of these within a few
        // instructions; the 0xFF fill and another architecture both fail.
        var disassembler = new Sellaren.Core.Cpu.M6809.Mc6809Disassembler(a => map[a]);
        var pc = reset;
        var clean = 0;
        // The pc bound stops the walk at the top of the map instead of letting the ushort cast
        // wrap to zero.
        while (clean < 32 && pc <= 0xFFFF)
        {
            var instruction = disassembler.Disassemble((ushort)pc);
            if (instruction.Mnemonic.StartsWith('X') || instruction.Operands.Contains("inv", StringComparison.Ordinal)) break;
            clean++;
            // An unconditional change of flow still counts as clean, but decoding stops there
            // because the next bytes need not be code.
            if (instruction.Mnemonic is "JMP" or "BRA" or "RTS" or "RTI" or "SWI" or "LBRA" or "SWI2" or "SWI3") break;
            pc += instruction.Length;
        }
        return clean >= 6;
    }

    /// <inheritdoc/>
    public IReadOnlyList<(string Description, string Pattern)> ProgramFilters { get; } =
        [("MPU4 game set (*.gam)", "*.gam")];

    /// <inheritdoc/>
    public IReadOnlyList<(string Description, string Pattern)> ImageFilters { get; } =
        [("MPU4 program (*.hex;*.bin;*.p1;*.p2)", "*.hex;*.bin;*.p1;*.p2")];

    /// <inheritdoc/>
    public bool BuildsStarters => true;

    /// <inheritdoc/>
    public bool RebindsPrograms => false;

    /// <inheritdoc/>
    public (LayoutBundle Bundle, string MachineName) StarterFor(
        string programPath, ProgramLayoutContext context)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(programPath);
        // Anything that is not a .gam is treated as a bare program image.
        var image = !BareProgram.IsGam(programPath);
        Mpu4SetFiles files;
        Mpu4BoardSet set;
        try
        {
            files = image ? Mpu4SetFiles.ForImage(programPath) : Mpu4SetFiles.Find(programPath);
            set = image ? Mpu4BoardSet.FromImage(programPath) : Mpu4BoardSet.FromGam(programPath);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or FormatException
            or UnauthorizedAccessException or ArgumentException or InvalidOperationException)
        {
            // Named, and pointing at the file that failed.
            throw new ProgramLayoutException(
                $"'{Path.GetFileName(programPath)}' could not be opened as an MPU4 " +
                $"{(image ? "program image" : "game set")}: {ex.Message}", ex);
        }

        var key = Path.GetFileNameWithoutExtension(files.ProgramPath);
        var sets = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase)
        {
            [key + ".bin"] = set.ProgramRom,
        };
        if (files.SoundPaths.Count > 0)
        {
            // The sound ROMs are joined end to end in the order SoundPaths lists them.
            sets[key + "-sound.bin"] = files.SoundPaths.SelectMany(RomImage.Load).ToArray();
        }

        // The role is read back from the name's suffix: only the "-sound.bin" entry is a sound
        // ROM.
        var roms = sets
            .Select(r => new RomBinding(
                r.Key.EndsWith("-sound.bin", StringComparison.OrdinalIgnoreCase)
                    ? RomRole.Sound : RomRole.Program,
                AssetHash.Sha256Hex(r.Value)))
            .ToList();
        var manifest = new LayoutManifest
        {
            Id = Guid.NewGuid().ToString("N"),
            Name = set.Name,
            Board = "mpu4",
            CanvasWidth = Width,
            CanvasHeight = Height,
            BackgroundColour = "#FF101018",
            Roms = roms,
            Elements = Elements(set),
        };
        // The bare image, and a .gam whose layout has since gone, produce the same plain glass. The
        // lamps, reels and meters do not depend on where the artwork came from.
        var imported = image
            ? null
            : ImportLayout(programPath, files, set.Profile.CoinMech);
        FmlImport? fml = imported?.Import;
        string? error = imported?.Error;
        Dictionary<string, byte[]>? artwork = null;
        if (fml != null)
        {
            // The artwork replaces the glass; every element the game needs and the layout lacks is
            // added in a hidden strip along the bottom of the canvas.
            manifest = fml.ApplyTo(manifest, Unplaced(set, fml.Elements, fml.CanvasHeight));
            // The imported buttons are named for the panel's roles.
            manifest = FmlButtonRoles.Name(manifest, Mpu4Panel.Roles);
            artwork = fml.Assets;
        }
        var bundle = new LayoutBundle(manifest, artwork, sets)
        {
            ProfileJson = Mpu4BoardSet.ProfileJson(set.Profile, set.Name),
        };
        // The meter readings the set's .gam carries, where it carries any.
        var meters = Mpu4MeterReadings.FromGam(files.Gam);
        if (meters != null) bundle.OtherEntries["meters.json"] = meters.ToJson();
        // The machine's battery-backed RAM, where the set comes with one.
        var battery = files.BatteryPath;
        if (battery != null)
        {
            bundle.OtherEntries["mpu4/factory.ram"] = File.ReadAllBytes(battery);
        }
        // Only meters or battery RAM mark the bundle as carrying embedded content; this check runs
        // before the fonts are added.
        if (bundle.OtherEntries.ContainsKey("meters.json") || bundle.OtherEntries.ContainsKey("mpu4/factory.ram"))
        {
            bundle.Manifest = bundle.Manifest with
            {
                RequiredFeatures = [.. bundle.Manifest.RequiredFeatures, "embeddedContent"],
            };
        }
        var notes = fml != null
            ? $"The layout {files.Gam.Layout} was imported for {set.Name}, with a profile " +
              $"generated from its set."
            : image
                ? "A plain starter layout was built for " + set.Name + " from its program image; "
                  + "DIPs are off and no sound ROM is fitted. Machine > Configuration sets them."
                : $"A starter layout was built for {set.Name}, with a profile generated from its set.";
        if (fml != null)
        {
            // The typefaces the layout is lettered in travel inside the bundle; one this computer
            // does not have is named in the notes.
            var fonts = LayoutFontFiles.Collect(
                manifest, Path.GetDirectoryName(Path.GetFullPath(programPath)), context.FontFiles);
            bundle.WithOtherEntries(fonts.Entries);
            if (fonts.Missing.Count > 0)
            {
                var named = string.Join(", ", fonts.Missing);
                var were = fonts.Missing.Count == 1 ? "was" : "were";
                // Trim drops the leading space when there was no earlier error.
                error = $"{error} It is lettered in {named}, which {were} not found on this PC, so another typeface is drawn instead.".Trim();
            }
        }
        return (bundle, error is null ? notes : notes + " " + error);
    }

    // The set's own layout, imported with its reel positions; where it cannot be, the error says
    // why the plain glass is shown instead.
    private static (FmlImport Import, string? Error)? ImportLayout(
        string gamPath, Mpu4SetFiles files, string? coinMech)
    {
        var name = files.Gam.Layout;
        // No layout named is not an error: null gives the plain glass with no note.
        if (name is null || name.Length == 0) return null;
        var dir = Path.GetDirectoryName(Path.GetFullPath(gamPath))!;
        var layoutPath = SetFolder.Find(gamPath, name);
        if (layoutPath is null)
        {
            // The import is null with an error, so the caller falls back to the plain glass and
            // appends the reason to its notes.
            return (null!, $"Its layout {name} is not in the set's folder, so the plain glass is shown.");
        }
        if (!FmlImporter.IsLayoutFile(layoutPath))
        {
            return (null!, $"Its layout {name} is a {Path.GetExtension(layoutPath)} file, which is not read yet, so the plain glass is shown.");
        }
        try
        {
            return (
                new FmlImporter(null).Import(layoutPath, new Mpu4FmlBinding(coinMech, files.Gam.ReelPositions) { OptoFollowsTab = true }),
                null);
        }
        catch (Exception ex) when (ex is InvalidDataException or NotSupportedException
            or IOException or UnauthorizedAccessException or ArgumentException or FormatException
            or SixLabors.ImageSharp.ImageFormatException)
        {
            return (null!, $"Its layout {name} could not be imported ({ex.Message}), so the plain glass is shown.");
        }
    }

    /// <inheritdoc/>
    public Task<ProgramRebind> RebindProgramAsync(
        LayoutBundle source, string sourcePath, string programPath, string destinationPath,
        ProgramLayoutContext context)
        => throw new ProgramLayoutException(
            "MPU4 layouts cannot be rebound to another game set yet.");

    /// <summary>The glass a new MPU4 layout starts from.</summary>
    public static IReadOnlyList<LayoutElement> Elements(Mpu4BoardSet set)
    {
        ArgumentNullException.ThrowIfNull(set);
        List<LayoutElement> elements =
        [
            new TextLabelElement
            {
                Id = "title", Name = "Title", Text = set.Name, FontSize = 26, Bold = true,
                Colour = "#FFFFD24A", Align = TextAlign.Center,
                X = 20, Y = 14, Width = 900, Height = 38,
            },
            // The alpha display sits above the reels, as it does on the cabinet.
            new AlphaDisplayElement
            {
                Id = "alpha", Name = "Alpha display", Cells = LampsPerRow,
                X = 170, Y = 60, Width = 600, Height = 60,
            },
            new SegmentDisplayElement
            {
                Id = "leds", Name = "LED digits", Channel = 1, Digits = 8,
                X = 270, Y = 130, Width = 400, Height = 50,
            },
        ];
        // The reels, centred on the glass.
        var reels = Math.Clamp(set.Profile.Reels, 1, 6);
        const double reelWidth = 140;
        const double reelGap = 16;
        // Example: 5 reels take 5 × 140 + 4 × 16 = 764, leaving (940 - 764) / 2 = 88 either side.
        // 6 reels leave 10.
        var reelLeft = (Width - reels * reelWidth - (reels - 1) * reelGap) / 2;
        for (var i = 0; i < reels; i++)
        {
            elements.Add(new ReelElement
            {
                Id = $"reel{i}", Name = $"Reel {i + 1}", ReelIndex = i,
                SymbolsInView = 3, ShowPositionLabels = true,
                X = reelLeft + i * (reelWidth + reelGap), Y = 200,
                Width = reelWidth, Height = 260,
            });
        }
        // The credit and bank meters under the reels.
        elements.Add(new MoneyReadoutElement
        {
            Id = "credit", Name = "Credit", Source = MoneyReadoutSource.Credit,
            X = 170, Y = 480, Width = 280, Height = 40,
        });
        elements.Add(new MoneyReadoutElement
        {
            Id = "bank", Name = "Bank", Source = MoneyReadoutSource.Bank,
            X = 490, Y = 480, Width = 280, Height = 40,
        });
        // Every lamp in a grid, sixteen to a row.
        const double lampX0 = 105;
        for (var i = 0; i < Lamps; i++)
        {
            // Lamp i is bit i % 8 of group i / 8. Example: lamp 19 is (2, 3). The 128 lamps fill
            // groups 0-15.
            elements.Add(new LampElement
            {
                Id = $"lamp{i:D3}", Name = $"Lamp {i}", Lamp = new LampBinding(i / 8, i % 8),
                Caption = i.ToString(CultureInfo.InvariantCulture),
                FontSize = 11, OnColour = "#FFFFD24A", OffColour = "#FF2A2418",
                X = lampX0 + (i % LampsPerRow) * 46, Y = 540 + (i / LampsPerRow) * 36,
                Width = 40, Height = 30,
            });
        }

        // The player buttons under the lamps, and the service buttons below them.
        const string busy = "#FFE04030";

        AddButtons(elements, Mpu4Panel.PlayerButtons, y: 848, width: 90, height: 60, busy);
        AddButtons(elements, Mpu4Panel.ServiceButtons, y: 928, width: 110, height: 44, "#FF5060A0");

        // The coin keys avoid every key the panel's buttons take.
        var coinKey = StandardCoinKeys.Allocator(new HashSet<int>(
            Mpu4Panel.PlayerButtons.Concat(Mpu4Panel.ServiceButtons).Select(b => b.Key)));

        // The coins at the right end of the service row.
        const double coinWidth = 56, coinGap = 10;
        var patterns = Mpu4CoinMechs.Patterns(set.Profile.CoinMech);
        // The coins are right-aligned. Example: 4 coins start at 940 - 20 - 4 × 66 = 656, and the
        // last ends at 910.
        var x = Width - 20 - patterns.Count * (coinWidth + coinGap);
        for (var i = 0; i < patterns.Count; i++)
        {
            var c = patterns[i];
            var pence = c.Pence;
            elements.Add(new ButtonElement
            {
                Id = $"coin{pence}", Name = "Coin " + c.Label, Caption = c.Label,
                Coin = c.Denomination, CoinPence = c.Denomination is null ? pence : null,
                Key = coinKey(c.Denomination),
                X = x + i * (coinWidth + coinGap), Y = 928, Width = coinWidth, Height = 44,
            });
        }
        return elements;
    }

    private static void AddButtons(List<LayoutElement> elements,
        IReadOnlyList<Mpu4PanelButton> buttons, double y, double width, double height, string colour)
    {
        const double gap = 10, left = 20;
        var x = left;
        foreach (var b in buttons)
        {
            elements.Add(new ButtonElement
            {
                Id = b.Id, Name = b.Caption, Caption = b.Caption,
                Button = b.Button, Toggle = b.Latched,
                Input = b.Input.ToString(CultureInfo.InvariantCulture),
                Key = new KeyChord(b.Key), LitColour = colour,
                X = x, Y = y, Width = width, Height = height,
            });
            // Buttons run left to right from x = 20, one width plus 10 apart. Example: player
            // buttons are 100 apart.
            x += width + gap;
        }
    }

    // The service buttons and coins an imported layout has no button for, in a hidden strip along
    // the bottom of its canvas.
    private static IEnumerable<LayoutElement> Unplaced(
        Mpu4BoardSet set, IReadOnlyList<LayoutElement> imported, double canvasHeight)
    {
        var taken = imported.OfType<ButtonElement>().Where(b => b.Key is not null)
            .Select(b => b.Key!.Key).ToHashSet();

        // Missing buttons are one uniform strip along the bottom of the canvas.
        const double stripHeight = 20, stripMargin = 4;
        var inputsTaken = imported.OfType<ButtonElement>().Where(b => b.Input is not null)
            .Select(b => b.Input!).ToHashSet(StringComparer.Ordinal);
        // A coin counts as placed by its pence, taken from the denomination where there is one. A
        // button with neither gives 0, which is dropped.
        var coinInputTaken = imported.OfType<ButtonElement>()
            .Select(b => (b.Coin is not null ? Mpu4Panel.Pence(b.Coin.Value) : b.CoinPence) ?? 0)
            .Where(p => p > 0).ToHashSet();
        // The strip sits 4 above the canvas bottom, clamped at 0 for a short canvas. Example:
        // height 1060 gives y = 1036.
        var cellY = Math.Max(0, canvasHeight - stripHeight - stripMargin);
        var cellX = stripMargin;
        foreach (var b in Mpu4Panel.ServiceButtons)
        {
            // Already on a switch: the layout has a button for it.
            if (inputsTaken.Contains(b.Input.ToString(CultureInfo.InvariantCulture))) continue;
            yield return new ButtonElement
            {
                Id = $"svc-{b.Id}", Name = b.Caption, Caption = b.Caption,
                Button = b.Button, Toggle = b.Latched,
                Input = b.Input.ToString(CultureInfo.InvariantCulture),
                Key = Key(b.Key), HideInViewMode = true,
                X = cellX, Y = cellY, Width = 60, Height = stripHeight,
            };
            // Each service cell is 60 wide plus a 4 gap. Coins follow on from the same x.
            cellX += 64;
        }

        // This runs after the service loop because the method is an iterator, so the keys given to
        // service buttons are already in taken before coins get theirs.
        var coinKey = StandardCoinKeys.Allocator(taken);
        var patterns = Mpu4CoinMechs.Patterns(set.Profile.CoinMech);
        const double coinCellWidth = 40;
        foreach (var p in patterns)
        {
            var pence = p.Pence;
            if (coinInputTaken.Contains(pence)) continue;
            yield return new ButtonElement
            {
                Id = $"coin{pence}", Name = "Coin " + p.Label, Caption = p.Label,
                Coin = p.Denomination, CoinPence = p.Denomination is null ? pence : null,
                Key = coinKey(p.Denomination), HideInViewMode = true,
                X = cellX, Y = cellY, Width = coinCellWidth, Height = stripHeight,
            };
            cellX += coinCellWidth + stripMargin;
        }

        // A key only where no button of the layout already takes it.
        KeyChord? Key(int key) => taken.Add(key) ? new KeyChord(key) : null;
    }
}
