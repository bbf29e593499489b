using System.Globalization;
using Sellaren.Core.Money;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Import;
using Sellaren.Layout.Library;

namespace Sellaren.Layout.Boards.Astra;

/// <summary>
/// Astra System A1 program layouts: starter layouts for game sets and for program images.
/// </summary>
public sealed class AstraProgramLayouts : IProgramLayouts
{
    /// <summary>
    /// The plain starter's canvas size; Plain centres the digits and reels against Width, so with
    /// 940 the 800-wide digit row starts at x = 70.
    /// </summary>
    private const double Width = 940;

    private const double Height = 760;

    /// <summary>The key code of the space bar.</summary>
    private const int SpaceKey = 32;

    /// <summary>The system name of every Astra game set.</summary>
    public const string GamSystem = "ASTRASYSA1";

    /// <inheritdoc />
    public string BoardKey => "astra";

    /// <inheritdoc />
    public IReadOnlyList<(string Description, string Pattern)> ProgramFilters { get; } =
        [("Astra System A1 game set (*.gam)", "*.gam")];

    /// <inheritdoc />
    public IReadOnlyList<(string Description, string Pattern)> ImageFilters { get; } =
        [("Astra System A1 program image (*.bin;*.u1)", "*.bin;*.u1")];

    /// <inheritdoc />
    public bool ClaimsProgram(string path) =>
        string.Equals(Path.GetExtension(path), ".gam", StringComparison.OrdinalIgnoreCase)
        && ClaimsGamSystem(GamFile.ReadSystem(path));

    /// <inheritdoc />
    public bool ClaimsGamSystem(string? system) =>
        string.Equals(system?.Trim(), GamSystem, StringComparison.OrdinalIgnoreCase);

    /// <inheritdoc />
    public bool BuildsStarters => true;

    /// <inheritdoc />
    public bool RebindsPrograms => false;

    /// <inheritdoc />
    /// <remarks>A game in a linked group is built as a single game, then composed with its
    /// group and shown on its own player's glass.</remarks>
    public (LayoutBundle Bundle, string MachineName) StarterFor(
        string programPath, ProgramLayoutContext context)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(programPath);
        if (!BareProgram.IsGam(programPath))
        {
            // A bare program image is built as a single game.
            return SingleStarter(programPath, bare: true);
        }

        // Anything that is not found in a linked group, including a game set that cannot be read
        // while looking, is built as a single game.
        if (LinkMaster(programPath) is not (var master, var index))
        {
            return SingleStarter(programPath);
        }

        AstraLinkGroup group;
        try
        {
            group = AstraLinkGroup.FromGam(master);
        }
        catch (Exception e) when (e is IOException or InvalidDataException or FormatException
            or UnauthorizedAccessException or ArgumentException)
        {
            throw new ProgramLayoutException(
                $"The linked group '{Path.GetFileName(master)}' could not be opened: {e.Message}", e);
        }

        // Built as a single game, then composed into its linked group.
        var (single, diagnostic) = SingleStarter(programPath);
        // Index 0 is the master itself; partners are numbered from 1.
        var panel = index == 0
            ? "the master's glass"
            : $"this player's glass (player {index}); a player does not run alone";
        return
            (AstraLinkBoardSet.Compose(single, group, index),
             diagnostic + $" It is one of a linked group of {group.Units.Count} machines, all run" +
             $" together, shown on {panel}.");
    }

    /// <inheritdoc />
    /// <remarks>For the master of a linked group, the first partner game it names;
    /// otherwise none.</remarks>
    public string? PlayedFrom(string programPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(programPath);
        // Only a group's master has a game it is played from; partners and single games give none.
        if (LinkMaster(programPath) is not (var master, var index) || index != 0)
        {
            return null;
        }

        try
        {
            var folder = Path.GetDirectoryName(master)!;
            // A master that names no partners gives null here rather than failing.
            var first = AstraLinkGroup.SlaveGams(GamFile.Load(master))?.ElementAtOrDefault(0);
            return first is null
                ? null
                : Path.GetFullPath(Path.Combine(
                    folder, first.Replace('\\', Path.DirectorySeparatorChar)));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }

    /// <inheritdoc />
    /// <remarks>The group's master is player one, every other game of the group player two.</remarks>
    public LinkedUnit? LinkRole(string programPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(programPath);
        // Every partner is player two, whatever its place in the group.
        return LinkMaster(programPath) is var (_, index)
            ? index == 0 ? LinkedUnit.PlayerOne : LinkedUnit.PlayerTwo
            : null;
    }

    /// <summary>The master game of the game's linked group and the game's place in it
    /// (0 for the master itself), or none.</summary>
    private static (string File, int Index)? LinkMaster(string gamPath)
    {
        try
        {
            var path = Path.GetFullPath(gamPath);

            // A game that launches its group is the group's master.
            var gam = GamFile.Load(path);
            if (AstraLinkGroup.LaunchesGroup(gam))
            {
                return (path, 0);
            }

            // A game of link type 1 is not searched for among other masters and is built alone.
            if (AstraLinkGroup.LinkType(gam) == 1)
            {
                return null;
            }

            // Otherwise a master in the same folder may name this game as one of its partners.
            var folder = Path.GetDirectoryName(path)!;
            // The first master found that names this game decides its group and place.
            foreach (var file in Directory.GetFiles(folder, "*.gam"))
            {
                // Full paths are compared case-insensitively, so the game is never taken as its
                // own master.
                if (string.Equals(Path.GetFullPath(file), path, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var other = GamFile.Load(file);
                if (!AstraLinkGroup.LaunchesGroup(other))
                {
                    continue;
                }

                var partners = AstraLinkGroup.SlaveGams(other);
                for (var i = 0; i < partners.Count; i++)
                {
                    if (string.Equals(
                        Path.GetFullPath(Path.Combine(
                            folder, partners[i].Replace('\\', Path.DirectorySeparatorChar))),
                        path, StringComparison.OrdinalIgnoreCase))
                    {
                        // Add one because 0 is kept for the master; the first named partner is
                        // player 1.
                        return (file, i + 1);
                    }
                }
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            // Unreadable: built as a single game.
        }
        return null;
    }

    private (LayoutBundle Bundle, string CaptionNote) SingleStarter(
        string programPath, bool bare = false)
    {
        AstraBoardSet set;
        GamFile gam;
        try
        {
            gam = bare
                ? BareProgram.Synthesise(GamSystem, Path.GetFileName(programPath))
                : GamFile.Load(programPath);
            set = bare
                ? AstraBoardSet.FromImage(programPath)
                : AstraBoardSet.FromGam(programPath);
        }
        catch (Exception e) when (e is IOException or InvalidDataException or FormatException
            or UnauthorizedAccessException or ArgumentException)
        {
            throw new ProgramLayoutException(
                $"'{Path.GetFileName(programPath)}' could not be opened as an Astra " +
                $"{(bare ? "program image" : "game set")}: {e.Message}", e);
        }

        var profile = set.Profile;
        // The ROM key follows the set's named ROM when it has one, so a Rom of "GAME.U1" gives
        // "GAME.bin", and "GAME-sound.bin" for the sound ROM.
        var baseName = Path.GetFileNameWithoutExtension(gam.Rom ?? programPath);
        var roms = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase)
        {
            [baseName + ".bin"] = set.ProgramRom,
        };
        var bindings = new List<RomBinding>
        {
            new(RomRole.Game, AssetHash.Sha256Hex(set.ProgramRom)),
        };
        if (set.SoundRom is { } sound)
        {
            roms[baseName + "-sound.bin"] = sound;
            bindings.Add(new RomBinding(RomRole.Sound, AssetHash.Sha256Hex(sound)));
        }

        // A new id is made on every call, so two starters from the same set never share an id.
        LayoutManifest manifest = new()
        {
            Id = Guid.NewGuid().ToString("N"),
            Name = set.Name,
            Board = BoardKey,
            CanvasWidth = Width,
            CanvasHeight = Height,
            BackgroundColour = "#FF101018",
            Roms = bindings,
            Elements = Plain(set.Name, profile),
        };

        // The game's own layout, when it has one, replaces the plain starter.
        LayoutManifest built = manifest;
        Dictionary<string, byte[]>? importedAssets = null;
        // This caption note is returned with the bundle; the steps below only append to it.
        var row = bare
            ? $"A plain starter layout was built for {set.Name} from its program image; DIPs and keys are 0, " +
              "four reels are fitted and no sound ROM is fitted. Machine > Configuration sets them."
            : $"A starter layout was built for {set.Name}, with a profile generated from its set.";
        // A bare program image has no layout of its own.
        var layoutPath = bare ? null : AstraBoardSet.LayoutPath(programPath, gam);
        var decodedLayout = layoutPath is not null
            ? AstraLayoutOptions.Decode(layoutPath) : null;
        if (layoutPath is not null && decodedLayout is { } layoutBytes)
        {
            try
            {
                AstraFmlBinding binding = new();
                var import = FmlImporter.ImportDecoded(
                    layoutBytes, binding, Path.GetFileName(layoutPath));

                // The layout completes the profile: its switches, reel optos, coins and start button.
                profile = WithLayoutStart(
                    Complete(profile, layoutBytes, binding), import.Elements);
                built = import.ApplyTo(built, Unplaced(profile, import.Elements, import.CanvasHeight));

                // Toggle buttons the layout tests as buttons open at power-on.
                built = built with
                {
                    Elements = ButtonsOpenAtPowerOn(built.Elements,
                        ButtonInputs(AstraLayoutOptions.Records(
                            layoutBytes, FmlSections.Read(layoutBytes)))),
                };
                // Button roles are named from the final profile, after the layout may have
                // supplied the start switch.
                built = FmlButtonRoles.Name(built, FmlButtonRoles.Of(
                    profile.StartInput ?? profile.Autoplay?.Start,
                    profile.Autoplay?.Holds, profile.Autoplay?.Collect));
                importedAssets = import.Assets;
                row = $"The layout {Path.GetFileName(layoutPath)} was imported for {set.Name}, with a " +
                      "profile generated from its set.";
            }
            catch (Exception e) when (e is InvalidDataException or NotSupportedException
                or IOException or ArgumentException or FormatException
                or SixLabors.ImageSharp.ImageFormatException)
            {
                // A malformed or unsupported layout leaves the plain layout in its place, and
                // the row says why.
                row += $" Its layout could not be imported ({e.Message}), so the plain glass is shown.";
            }
        }
        else if (gam.Layout is { Length: > 0 } named)
        {
            row += $" Its layout {named} is not a readable layout file in the set's folder, " +
                   "so the plain glass is shown.";
        }

        // Without an autoplay mapping the game cannot be run automatically.
        if (profile.Autoplay is null)
        {
            row += " The game's credit is not mapped yet, so the automatic player cannot run it.";
        }

        var otherEntries = set.FactoryEntries();
        return (new LayoutBundle(built, importedAssets, roms, null)
        {
            ProfileJson = AstraBoardSet.ProfileJson(profile, set.Name),
        }.WithOtherEntries(otherEntries), row);
    }

    /// <inheritdoc />
    /// <remarks>Astra layouts cannot be rebound to another game set.</remarks>
    public Task<ProgramRebind> RebindProgramAsync(
        LayoutBundle source, string sourcePath, string programPath,
        string destinationPath, ProgramLayoutContext context) =>
        throw new ProgramLayoutException("Astra layouts cannot be rebound to another game set yet.");

    /// <summary>The profile with its start switch taken from the layout: the single input
    /// whose non-coin button sits on the space bar, when the profile has neither a start
    /// input nor an autoplay mapping.</summary>
    public static AstraProfile WithLayoutStart(AstraProfile profile, IReadOnlyList<LayoutElement> imported)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(imported);
        // The profile's own start input or autoplay mapping always wins over the layout.
        if (profile.StartInput is not null || profile.Autoplay is not null)
        {
            return profile;
        }

        // Only an unmodified space bar counts, and coin buttons are left out; NumberStyles.None
        // accepts plain digits only, so an input with a sign or spaces becomes -1 and is dropped.
        var layoutButtons = imported.OfType<ButtonElement>()
            .Where(b => b.Key is { Key: SpaceKey, Modifiers: 0 }
                     && !b.Coin.HasValue && !b.CoinPence.HasValue)
            .Select(b => int.TryParse(b.Input, NumberStyles.None, CultureInfo.InvariantCulture, out var n)
                ? n : -1)
            .Where(n => n >= 0)
            .Distinct()
            .ToArray();
        // No such button, or several different inputs on the space bar, is ambiguous, and the
        // profile is kept as it was.
        if (layoutButtons.Length != 1)
        {
            return profile;
        }

        return profile with
        {
            StartInput = layoutButtons[0],
            Provenance = profile.Provenance + $"; Start on switch {layoutButtons[0]}, the layout button on the space bar",
        };
    }

    /// <summary>The profile completed from the game's own layout: its door and saved
    /// switches, its reel optos, and its coins when the set's program is not one of the
    /// known single-line games.</summary>
    public static AstraProfile Complete(
        AstraProfile profile, byte[] decoded, AstraFmlBinding binding)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(decoded);
        ArgumentNullException.ThrowIfNull(binding);

        var sections = FmlSections.Read(decoded);
        var records = AstraLayoutOptions.Records(decoded, sections);
        List<string> notes = [];

        profile = WithLayoutSwitches(profile, sections, records, notes);

        // The layout's reel records decide the reel optos.
        var reelOptos = FmlReelOptoProfile.FromRecords(records, profile.Reels);
        if (reelOptos.Count > 0)
        {
            profile = profile with { ReelOptos = reelOptos };
            notes.Add("reel optos from the layout's reel records");
        }

        // A known single-line program takes its coins from that list, and the layout's coins are
        // then ignored.
        if (AstraKnownRoms.SingleLineCoins(profile.ProgramRomSha1) is { } known)
        {
            profile = AstraProfileGenerator.WithSingleLineCoins(profile, known);
        }
        else if (binding.Coins.Count > 0 || binding.SawCodedCoin)
        {
            profile = profile with
            {
                Coins = binding.Coins.Count > 0 ? binding.Coins : null,
                CodedCoins = profile.CodedCoins || binding.SawCodedCoin,
            };
            notes.Add("coins from the layout: " +
                      string.Join(", ", binding.Coins.Select(
                          c => string.Create(CultureInfo.InvariantCulture, $"{c.Pence}p ${c.Lines:X2}"))));
        }

        return notes.Count > 0
            ? profile with { Provenance = profile.Provenance + "; " + string.Join("; ", notes) }
            : profile;
    }

    /// <summary>The profile with the switches the layout closes: the door switches named in
    /// its sections, and the switches its records save closed. Each change is noted.
    /// </summary>
    public static AstraProfile WithLayoutSwitches(
        AstraProfile profile, FmlSections sections,
        IReadOnlyList<FmlRecord> records, List<string> notes)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(sections);
        ArgumentNullException.ThrowIfNull(records);
        ArgumentNullException.ThrowIfNull(notes);

        // The door switches the layout's sections name.
        if (AstraLayoutOptions.DoorSwitchesOf(sections) is { Count: > 0 } doors &&
            profile.WithSwitchesClosed(doors) is { } afterDoors && afterDoors.Switches != profile.Switches)
        {
            profile = afterDoors;
            notes.Add("switches " + string.Join(", ", doors) +
                      " closed for the shut doors, from the layout's sections 31 and 32");
        }

        // Saved switches are applied after the door switches, on the profile that already has the
        // doors closed.
        if (SavedClosed(records) is { Count: > 0 } saved &&
            profile.WithSwitchesClosed(saved) is { } afterSaved && afterSaved.Switches != profile.Switches)
        {
            profile = afterSaved;
            notes.Add("switches " + string.Join(", ", saved) +
                      " closed, as the layout saved them");
        }

        return profile;
    }

    /// <summary>The switches a layout saves closed: the readable inputs of its type-20
    /// records whose first value is 1, leaving out the inputs it tests as buttons.</summary>
    public static IReadOnlyList<int> SavedClosed(IReadOnlyList<FmlRecord> records)
    {
        ArgumentNullException.ThrowIfNull(records);

        var buttons = ButtonInputs(records);
        List<int> saved = [];
        saved.AddRange(records
            .Where(r => r.Type == 20
                        && r.SpecificInt(1, 0) == 1 && r.Common.ContainsKey(24))
            .Select(r => (int)r.Int(24))
            .Where(AstraFmlBinding.Readable)
            .Where(i => !buttons.Contains(i)).Distinct().Order());
        return saved;
    }

    /// <summary>The inputs the layout tests as buttons: those of its type-4 and type-5
    /// sensor records that carry an input and a value, except where the condition is 1.</summary>
    public static HashSet<int> ButtonInputs(IReadOnlyList<FmlRecord> records)
    {
        ArgumentNullException.ThrowIfNull(records);
        HashSet<int> names = [];
        foreach (var input in records
            .Where(r => r.Type is 4 or 5
                        && r.Common.ContainsKey(24)
                        && r.Common.ContainsKey(22)
                        && r.Int(25) != 1)
            .Select(r => (int)r.Int(24)))
        {
            names.Add(input);
        }
        return names;
    }

    /// <summary>The elements with every toggle button closed at power-on opened, where the
    /// layout tests its input as a button.</summary>
    private static IReadOnlyList<LayoutElement> ButtonsOpenAtPowerOn(
        IReadOnlyList<LayoutElement> elements, HashSet<int> buttons) => [.. elements.Select(e =>
            e is ButtonElement { Toggle: true, ClosedAtPowerOn: true } button
            && int.TryParse(button.Input, NumberStyles.None, CultureInfo.InvariantCulture,
                out var input) && buttons.Contains(input) ? button with { ClosedAtPowerOn = false } : e)];

    /// <summary>What a layout lacks of the machine's hardware: the alpha display, and a
    /// credit key for any coin the set knows where the layout had none.</summary>
    private static IEnumerable<LayoutElement> Unplaced(
        AstraProfile profile, IReadOnlyList<LayoutElement> imported, double canvasHeight)
    {
        if (!imported.OfType<AlphaDisplayElement>().Any())
        {
            // Placed 10 below the imported canvas's height, at the same size as the plain layout's
            // display.
            yield return new AlphaDisplayElement
            {
                Id = "alpha", Name = "Alpha display", Cells = 16,
                X = 170, Y = canvasHeight + 10, Width = 600, Height = 60,
            };
        }

        var buttons = imported.OfType<ButtonElement>().ToArray();
        // Pence of the layout's coin buttons; a non-coin button, or a coin Pence cannot read, adds
        // 0.
        HashSet<int> couldBe = new(buttons.Select(b => b.Coin is { } coin
            ? AstraFmlBinding.Pence(coin) ?? 0 : b.CoinPence ?? 0));
        // New coin keys avoid every key the layout already binds.
        var keyFor = StandardCoinKeys.Allocator(
            new HashSet<int>(buttons.Where(b => b.Key is not null).Select(b => b.Key!.Key)));
        // The extra coin buttons run along the bottom-left, 24 above the canvas bottom and never
        // above 0, stepping 44: 40 wide with a gap of 4.
        double x = 4, y = Math.Max(0, canvasHeight - 24);
        foreach (var (pence, _) in profile.CoinLines().Where(c => !couldBe.Contains(c.Pence)))
        {
            // A coin the layout has no button for gets a small keyed button, hidden in view mode.
            yield return Coin(pence, x, y, 40, 20, keyFor(AstraFmlBinding.Denomination(pence)))
                with { HideInViewMode = true };
            x += 44;
        }
    }

    /// <summary>The plain starter layout, for a game with no layout of its own yet.</summary>
    public static IReadOnlyList<LayoutElement> Plain(string name, AstraProfile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        List<LayoutElement> elements =
        [
            new TextLabelElement
            {
                Id = "title", Name = "Title", Text = name, FontSize = 26, Bold = true,
                Colour = "#FFFFD24A", Align = TextAlign.Center,
                X = 20, Y = 14, Width = Width - 40, Height = 38,
            },
            new AlphaDisplayElement
            {
                Id = "alpha", Name = "Alpha display", Cells = 16,
                X = 170, Y = 60, Width = 600, Height = 60,
            },
            new SegmentDisplayElement
            {
                Id = "digits", Name = "Digits", Channel = 1,
                Digits = 16, X = (Width - 800) / 2, Y = 130, Width = 800, Height = 40,
            },
            new MoneyReadoutElement
            {
                Id = "credit", Name = "Credit", Source = MoneyReadoutSource.Credit,
                X = 170, Y = 470, Width = 280, Height = 40,
            },
            new MoneyReadoutElement
            {
                Id = "bank", Name = "Bank", Source = MoneyReadoutSource.Bank,
                X = 490, Y = 470, Width = 280, Height = 40,
            },
        ];

        const int reelWidth = 130, reelGap = 16;
        // At most six reels are drawn and at least one, so the row always fits the 940 canvas.
        var reels = Math.Clamp(profile.Reels, 1, 6);
        // For four reels: (940 − 4 × 130 − 3 × 16) / 2 = 186; six reels start at 40.
        var reelFirstX = (Width - (reels * reelWidth) - ((reels - 1) * reelGap)) / 2;
        for (var r = 0; r < reels; r++)
        {
            elements.Add(new ReelElement
            {
                Id = $"reel{r}", Name = $"Reel {r + 1}", ReelIndex = r,
                SymbolsInView = 3, ShowPositionLabels = true,
                X = reelFirstX + r * (reelWidth + reelGap), Y = 190, Width = reelWidth, Height = 260,
            });
        }

        const double margin = 20, keyWidth = 96, keyGap = 10;
        // The start switch on the space bar, the holds on the number keys from 1, and every
        // other autoplay switch unkeyed; one button per switch.
        List<(int Switch, string Caption, int? Key)> keys = [];
        var sensors = profile.Autoplay;
        // When an autoplay mapping exists its start is used, even if empty, and StartInput is not
        // consulted.
        if ((sensors is null ? profile.StartInput : sensors.Start) is { } startInput)
        {
            keys.Add((startInput, "START", SpaceKey));
        }

        var hold = 0;
        foreach (var input in profile.Autoplay?.Holds ?? [])
        {
            // Hold 1 gets key code 49, the '1' key, hold 2 gets 50, and so on.
            keys.Add((input, $"HOLD {++hold}", 48 + hold));
        }

        keys.AddRange(profile.Autoplay?.Other.Select(s => (s, $"SW {s}", (int?)null)) ?? []);

        double keyUnit = margin;
        // Only the first entry for a switch gets a button, so start outranks a hold, and a hold
        // outranks an other switch, on the same switch.
        foreach (var (input, caption, key) in keys.DistinctBy(k => k.Switch))
        {
            elements.Add(new ButtonElement
            {
                Id = $"sw{input}", Name = caption, Caption = caption,
                Input = input.ToString(CultureInfo.InvariantCulture),
                Key = key is { } keyCode ? new KeyChord(keyCode) : null,
                LitColour = "#FFE04030",
                X = keyUnit, Y = 540, Width = keyWidth, Height = 56,
            });
            keyUnit += keyWidth + keyGap;
        }

        // Coin keys are chosen around the keys already given to the switch buttons.
        var keyFor = StandardCoinKeys.Allocator(new HashSet<int>(keys
            .Where(k => k.Key is not null).Select(k => k.Key!.Value)));
        double x = margin;
        foreach (var (pence, _) in profile.CoinLines())
        {
            elements.Add(Coin(pence, x, 640, 56, 44, keyFor(AstraFmlBinding.Denomination(pence))));
            // Coin buttons step 66: 56 wide with a gap of 10.
            x += 66;
        }

        return elements;
    }

    private static ButtonElement Coin(int pence, double x, double y, double width, double height,
                                      KeyChord key) => new()
    {
        Id = $"coin{pence}", Name = "Coin " + Label(pence), Caption = Label(pence),
        // A standard denomination, or the exact pence where there is none.
        Coin = AstraFmlBinding.Denomination(pence),
        CoinPence = AstraFmlBinding.Denomination(pence) is null ? pence : null,
        Key = key, X = x, Y = y, Width = width, Height = height,
    };

    /// <summary>
    /// Whole pounds show as pounds, the rest as pence: 200 gives "£2", 150 gives "150p".
    /// </summary>
    private static string Label(int pence) =>
        pence >= 100 && pence % 100 == 0
            ? "£" + (pence / 100).ToString(CultureInfo.InvariantCulture)
            : pence.ToString(CultureInfo.InvariantCulture) + "p";
}
