using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Sellaren.Core.Boards.Scorpion4;
using Sellaren.Core.Money;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Import;
using Sellaren.Layout.Import.Fml;
using Sellaren.Layout.Library;

namespace Sellaren.Layout.Boards.Scorpion4;

/// <summary>
/// The program-bundle identity of the Scorpion 4 board: claiming a game, deriving its profile from
/// the set alongside it (or from the set itself), and building a plain starter layout (<c>DOCUMENTATION.md</c>,
/// §4, §12, decision 7). A <c>.gam</c> names its system; a bare image is identified by the ROM itself.
/// The image bundle is the program ROM followed, when the profile names a dot-matrix ROM, by that ROM.
/// </summary>
public sealed class Scorpion4ProgramLayouts : IProgramLayouts
{
    // The canvas is the front glass of a 940 × 900 cabinet.
    private const double Width = 940;
    private const double Height = 900;

    /// <summary>FML form section number of the random-number-module choice.</summary>
    public const uint RandomModuleSection = 74u;

    /// <summary>FML form section number of the LED drive mode (the lamp panel's version numbers).</summary>
    public const uint LedModeSection = 56u;

    /// <summary>
    /// The FML form sections holding the committed serial hopper types: byte 0 of section 94 and section
    /// 97, each a number counted from zero (TSK51509), and both persisted in section 144 as two
    /// int32s. They travel in the layout, not in the program.
    /// </summary>
    public const uint HopperTypeSection = 94u, Hopper2TypeSection = 97u, HopperTypesSection = 144u;

    /// <summary>
    /// The committed serial hopper types from the layout's form, as the MFME device ids the profile
    /// keeps, or <c>null</c> when nothing is committed.
    /// </summary>
    public static int[]? PayUnitTypes(FmlSections sections)
    {
        ArgumentNullException.ThrowIfNull(sections);
        // Both hoppers default to MFME type 1, so one committed section still yields a full pair.
        // The form counts types from zero and MFME ids count from one, hence the +1 below.
        int[] types = { 1, 1 };
        bool any = false;
        if (sections.Int(HopperTypeSection) is { } h1) { types[0] = h1 + 1; any = true; }
        if (sections.Int(Hopper2TypeSection) is { } h2) { types[1] = h2 + 1; any = true; }
        // The persisted pair is read last so it overrides sections 94 and 97. Its int32s are taken
        // as stored (no +1), in the machine's byte order. Anything shorter than two int32s (8
        // bytes) is ignored.
        var persisted = sections.Get(HopperTypesSection);
        if (persisted is not null && persisted.Length >= 8)
        {
            types[0] = BitConverter.ToInt32(persisted, 0);
            types[1] = BitConverter.ToInt32(persisted, 4);
            any = true;
        }
        // A null result leaves the profile's own hopper types untouched.
        return any ? types : null;
    }

    /// <inheritdoc />
    public string BoardKey => "scorpion4";

    /// <inheritdoc />
    public bool ClaimsProgram(string path) =>
        string.Equals(Path.GetExtension(path), ".gam", StringComparison.OrdinalIgnoreCase)
        && ClaimsGamSystem(GamFile.ReadSystem(path));

    /// <inheritdoc />
    public bool KnowsProgram(string programSha1) =>
        Scorpion4KnownRamMaps.Find(programSha1) is not null
        || Scorpion4KnownRamMaps.FindAccounting(programSha1) is not null;

    /// <inheritdoc />
    public bool ClaimsImage(ReadOnlySpan<byte> image, string fileName) =>
        Scorpion4Rom.LooksLikeScorpion4(image);

    /// <inheritdoc />
    public bool ClaimsGamSystem(string? system) =>
        string.Equals(system?.Trim(), "SCORPION4", StringComparison.OrdinalIgnoreCase);

    /// <inheritdoc />
    public bool BuildsStarters => true;

    /// <inheritdoc />
    /// <remarks>Scorpion 4 layouts are not rebound to another game set.</remarks>
    public bool RebindsPrograms => false;

    /// <inheritdoc />
    public (LayoutBundle Bundle, string MachineName) StarterFor(
        string programPath,
        ProgramLayoutContext context)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(programPath);

        // A twin game shares a glass: its starter is the composition (`DOCUMENTATION.md`, §14.4).
        if (!BareProgram.IsGam(programPath) || Scorpion4LinkGroup.Of(programPath) is not { } group)
        {
            return SingleStarter(programPath);
        }

        // Each game in a group gets its own starter. This game's starter is reused at its index
        // rather than built twice, and only its summary is reported.
        int at = group.IndexOf(programPath);
        (LayoutBundle starter, string summary) = SingleStarter(programPath);
        var sets = new List<Scorpion4BoardSet>(group.Units.Count);
        for (int i = 0; i < group.Units.Count; i++)
        {
            sets.Add(i == at
                ? Scorpion4BoardSet.Load(starter)
                : Scorpion4BoardSet.Load(SingleStarter(group.Units[i].GamPath).Bundle));
        }

        // Index 0 of a link group is the top box, and every other unit is a player.
        string on = at == 0
            ? "the top box's glass"
            : $"this player's glass (LinkType {group.Units[at].LinkType})";
        return (
            Scorpion4LinkBoardSet.Compose(
                starter, sets, group.Units.Select(u => u.LinkType).ToArray(), at),
            $"{summary} It is one of a linked group of {group.Units.Count} machines, all run together,"
            + $" shown on {on}.");
    }

    /// <inheritdoc />
    /// <remarks>Only the linking unit names its slaves: there are no addresses to read.</remarks>
    public string? PlayedFrom(string programPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(programPath);
        // Only the linking unit at index 0 names another unit to play from (the first slave).
        // Slaves and unlinked games get null.
        return Scorpion4LinkGroup.Of(programPath) is { } group && group.IndexOf(programPath) == 0
            ? group.Units[1].GamPath
            : null;
    }

    /// <inheritdoc />
    public LinkedUnit? LinkRole(string programPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(programPath);
        // Outside a link group a game has no role, so null here is not the same as Slave.
        return Scorpion4LinkGroup.Of(programPath) is not { } group
            ? null
            : group.IndexOf(programPath) == 0 ? LinkedUnit.Master : LinkedUnit.Slave;
    }

    /// <summary>One game's own starter: the boot image, its set's autoplay wiring and profile.</summary>
    private (LayoutBundle Bundle, string Summary) SingleStarter(string programPath)
    {
        // Anything that is not a .gam is opened as a raw program image.
        bool image = !BareProgram.IsGam(programPath);
        Scorpion4BoardSet set;
        try
        {
            // Only the listed exception types are rewrapped with the file name. Any other
            // exception propagates unchanged.
            set = image
                ? Scorpion4BoardSet.FromImage(programPath)
                : Scorpion4BoardSet.FromGam(programPath);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or FormatException
                                   or UnauthorizedAccessException or ArgumentException)
        {
            throw new ProgramLayoutException(
                $"'{Path.GetFileName(programPath)}' could not be opened as a Scorpion 4 {(image ? "program image" : "game set")}: {ex.Message}", ex);
        }

        // Its layout, when one sits in the set's folder, is the glass to show (`DOCUMENTATION.md`, §14.2),
        // and supplies the settings the profile cannot be derived without.
        string? named = image ? null : GamFile.Load(programPath)?.Layout;
        // Only a .gam names a layout, and it is looked up in the set's own folder. An empty name
        // means no layout.
        string? fmlPath = named is { Length: > 0 } ? SetFolder.Find(programPath, named) : null;
        // A file that is found but is not a layout file is dropped, and the plain glass is built
        // instead.
        fmlPath = fmlPath is not null && FmlImporter.IsLayoutFile(fmlPath) ? fmlPath : null;

        Scorpion4Profile profile = set.Profile;
        FmlImport? imported = null;
        string booted = image
            ? $"A plain starter layout was built for {set.Name} from its program image;"
              + " DIPs are off and no sound ROM is fitted. The game's own keys must be set in"
              + " Machine > Configuration before it will play: a Scorpion 4 program refuses a"
              + " jackpot key it does not accept (STAKE KEY ERR 91), and a game with a data logger"
              + " needs it on. Pairs of ROM files are fitted there too."
            : $"A starter layout was built for {set.Name}, with a profile generated from its set.";
        if (fmlPath is not null)
        {
            try
            {
                // The coin lines come from the set's own profile, before the layout completes it.
                imported = new FmlImporter().Import(fmlPath, new Scorpion4FmlBinding(profile.CoinLinePence()));
                // The profile is completed from the form first. The layout's Start is only taken
                // afterwards, and only if the completed profile still names none. Because profile
                // is assigned only after both steps succeed, a failure leaves the set's profile as
                // it was.
                profile = WithLayoutStart(CompleteProfile(profile, fmlPath), imported.Elements);
                booted = $"The layout {Path.GetFileName(fmlPath)} was imported for {set.Name},"
                         + " with a profile generated from its set.";
            }
            catch (Exception ex) when (ex is InvalidDataException or NotSupportedException
                                       or IOException or ArgumentException or FormatException)
            {
                // Clearing imported makes the code below build and keep the plain elements, with
                // no layout assets.
                imported = null;
                booted += $" Its layout could not be imported ({ex.Message}), so the plain glass is shown.";
            }
        }

        string name = Path.GetFileNameWithoutExtension(programPath);
        // When the profile names a dot-matrix ROM, that ROM rides after the program ROM
        // (`DOCUMENTATION.md`, §16.5).
        byte[] program = set.DotMatrixRom is { } high && profile.DotMatrixRomSha1 is not null
            ? [.. set.ProgramRom, .. high]
            : set.ProgramRom;
        // ROM keys are case-insensitive. The "-sound.bin" suffix is what marks the sound role in
        // the manifest below.
        var roms = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase) { [name + ".bin"] = program };
        if (set.SoundRom is not null)
        {
            roms[name + "-sound.bin"] = set.SoundRom;
        }

        // Every starter gets a fresh id (32 hex digits, no dashes), even when it is built from the
        // same game.
        LayoutManifest manifest = new()
        {
            Id = Guid.NewGuid().ToString("N"),
            Name = set.Name,
            Board = BoardKey,
            CanvasWidth = Width,
            CanvasHeight = Height,
            BackgroundColour = "#FF101018",
            Roms = roms.Select(r => new RomBinding(
                    r.Key.EndsWith("-sound.bin", StringComparison.OrdinalIgnoreCase)
                        ? RomRole.Sound
                        : RomRole.Program,
                    AssetHash.Sha256Hex(r.Value)))
                .ToList(),
            Elements = Plain(set.Name, profile),
        };

        Dictionary<string, byte[]>? assets = null;
        if (imported is not null)
        {
            manifest = imported.ApplyTo(
                manifest,
                Unplaced(profile, imported.Elements, imported.CanvasHeight),
                canvasHeight: null);
            // Start is named from the explicit start input first and the autoplay Start second.
            // Plain() uses the opposite preference.
            manifest = FmlButtonRoles.Name(manifest, FmlButtonRoles.Of(
                profile.StartInput ?? profile.Autoplay?.Start,
                profile.Autoplay?.Holds,
                profile.Autoplay?.Collect));
            assets = imported.Assets;
        }

        // The profile JSON carries the completed profile, including anything taken from the
        // layout.
        var bundle = new LayoutBundle(manifest, assets, roms, null)
        {
            ProfileJson = Scorpion4BoardSet.ProfileJson(profile, set.Name),
        }.WithOtherEntries(set.FactoryEntries());
        return (bundle, booted);
    }

    /// <summary>
    /// Takes the layout's Start button when the device profile does not already name one (`DOCUMENTATION.md`,
    /// §14.3). Only plain buttons count — no toggles, coins or notes: the one on the space bar, 0x20, or,
    /// when none is on the space bar, the one called Start (TSK52678).
    /// </summary>
    public static Scorpion4Profile WithLayoutStart(
        Scorpion4Profile profile,
        IReadOnlyList<LayoutElement> imported)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(imported);
        // A Start the profile already names always wins over the layout.
        if (profile.StartInput is not null || profile.Autoplay?.Start is not null)
        {
            return profile;
        }
        // Toggles, coin buttons and note buttons are never candidates for Start.
        ButtonElement[] buttons = imported.OfType<ButtonElement>()
            .Where(e => !e.Toggle && e.Coin is null && e.CoinPence is null && e.Note is null && e.NotePence is null)
            .ToArray();
        // An input counts only as a plain run of decimal digits, with no sign or whitespace;
        // anything else is dropped. Distinct makes several buttons on one switch count as one.
        int[] Inputs(IEnumerable<ButtonElement> matching) =>
            matching.Select(e => int.TryParse(
                e.Input, NumberStyles.None, CultureInfo.InvariantCulture, out int n) ? n : -1)
            .Where(n => n >= 0).Distinct().ToArray();
        // Only the bare space bar counts (key 32, no modifiers).
        int[] bySpace = Inputs(buttons.Where(e => e.Key is { Key: 32, Modifiers: 0 }));
        // Exactly one switch is needed. Two or more on the space bar is ambiguous and also blocks
        // the caption fallback.
        if (bySpace.Length == 1)
        {
            return profile with
            {
                StartInput = bySpace[0],
                Provenance = profile.Provenance
                             + $"; Start on switch {bySpace[0]}, the layout button on the space bar",
            };
        }
        // Only when no button sits on the space bar is a caption of Start taken as evidence.
        int[] byCaption = bySpace.Length == 0
            ? Inputs(buttons.Where(e => string.Equals(
                (string.IsNullOrEmpty(e.Caption) ? e.Name : e.Caption)?.ReplaceLineEndings(" ").Trim(),
                "Start", StringComparison.OrdinalIgnoreCase)))
            : [];
        if (byCaption.Length == 1)
        {
            return profile with
            {
                StartInput = byCaption[0],
                Provenance = profile.Provenance
                             + $"; Start on switch {byCaption[0]}, the layout button called Start",
            };
        }
        // No candidate, or an ambiguous one, leaves the profile unchanged.
        return profile;
    }

    /// <inheritdoc />
    /// <remarks>Scorpion 4 boards do not exist without their ROMs (<c>DOCUMENTATION.md</c>, §12 decision 7).</remarks>
    public Task<ProgramRebind> RebindProgramAsync(
        LayoutBundle source,
        string sourcePath,
        string programPath,
        string destinationPath,
        ProgramLayoutContext context) =>
        throw new ProgramLayoutException("Scorpion 4 layouts cannot be rebound to another game set yet.");

    /// <summary>
    /// Adds what a form's own file says to an imported profile: the hopper option byte, the random-number
    /// module, the LED drive mode, the serial hopper types, the switches saved closed, the reels drawn
    /// and their optos — settings a layout holds but the program image does not (<c>TSK47753</c>).
    /// </summary>
    public static Scorpion4Profile CompleteProfile(Scorpion4Profile profile, string fmlPath)
    {
        ArgumentNullException.ThrowIfNull(profile);
        byte[] clear = new EclFmlDecryptor().Decrypt(File.ReadAllBytes(fmlPath));
        FmlSections sections = FmlSections.Read(clear);
        // When the form's records cannot be read, the stream after the sections is read for record
        // type 26 instead.
        var records = FmlImporter.FormRecords(clear, sections)
            ?? FmlStreamReader.Read(clear, sections.End, [26]);
        var changes = new List<string>();
        if (sections.Int(24) is { } option)
        {
            profile = profile with { HopperOption = option };
            changes.Add(string.Create(CultureInfo.InvariantCulture,
                $"hopper option ${option:X2} from the layout"));
        }
        // The random number module (`DOCUMENTATION.md`, §16.7).
        if (sections.Int(RandomModuleSection) is { } module && module != 0)
        {
            profile = profile with { RandomModule = module };
            changes.Add(string.Create(CultureInfo.InvariantCulture, $"random number module type {module}"
                        + $" on DUART 1 channel A, as the layout sets it (section {RandomModuleSection})"));
        }
        // The drive mode, as the layout says it (`DOCUMENTATION.md`, §14.5).
        if (sections.Int(LedModeSection) is { } mode && mode is > 0 and <= 3)
        {
            profile = profile with { LedMode = mode };
            changes.Add(string.Create(CultureInfo.InvariantCulture,
                $"LED digits in S4LEDS mode {mode}, as the layout sets it (section {LedModeSection})"));
        }
        if (PayUnitTypes(sections) is { } payTypes)
        {
            profile = profile with { PayUnitTypes = payTypes };
            changes.Add(string.Create(CultureInfo.InvariantCulture,
                $"serial hoppers of MFME type {payTypes[0]} and {payTypes[1]} (1 SCH2, 2 SCH3, 3 SCH5),"
                + $" as the layout sets them"));
        }
        // The switches the form has saved closed, where the code can read them (`DOCUMENTATION.md`, §16.6.1).
        int[] closed = records
            .Where(r => r.Type == 20 && r.SpecificInt(1, 0) == 1
                        && r.Common.ContainsKey(24))
            .Select(r => (int)r.Int(24, 0))
            .Where(Scorpion4FmlBinding.Readable).Distinct().OrderBy(n => n).ToArray();
        if (closed.Length > 0)
        {
            profile = profile.WithSwitchesClosed(closed);
            changes.Add("switches " + string.Join(", ", closed) + " closed, as the layout saved them");
        }
        // The reels it draws: a layout can draw more reels than the profile counts.
        int reelCount = records
            .Where(r => r.Type is 3 or 6 or 8)
            .Select(r => (int)r.Int(5, 0) + 1).DefaultIfEmpty(0).Max();
        // The count only ever grows, and is capped at 8 to match the clamp in Plain().
        if (reelCount > profile.Reels && reelCount <= 8)
        {
            changes.Add(string.Create(CultureInfo.InvariantCulture,
                $"{reelCount} reels: the layout draws reel {reelCount - 1}"));
            profile = profile with { Reels = reelCount };
        }
        // The reel optos the layout records.
        var optos = FmlReelOptoProfile.FromRecords(records, profile.Reels);
        if (optos.Count > 0)
        {
            profile = profile with { ReelOptos = optos };
            changes.Add("reel optos from the layout: " + string.Join(", ", optos.Select(o =>
                    string.Create(CultureInfo.InvariantCulture,
                        $"reel {o.Reel} type {o.OptoType} ({o.IndexStart}, {o.IndexEnd})")
                    + (o.Steps != 96 ? $" {o.Steps} steps" : string.Empty))));
        }

        // Provenance is only extended when something was actually taken from the layout.
        return changes.Count == 0
            ? profile
            : profile with { Provenance = profile.Provenance + "; " + string.Join("; ", changes) };
    }

    /// <summary>The buttons a profile wires that the layout never drew: the service buttons and any coin
    /// line, in a row along the foot of the glass (<c>DOCUMENTATION.md</c>, §16.6).</summary>
    private static IEnumerable<LayoutElement> Unplaced(
        Scorpion4Profile profile,
        IReadOnlyList<LayoutElement> imported,
        double canvasHeight)
    {
        ButtonElement[] drawn = imported.OfType<ButtonElement>().ToArray();
        // Service buttons are matched against drawn inputs by their invariant decimal text.
        var inputs = new HashSet<string>(drawn.Select(b => b.Input), StringComparer.Ordinal);
        // A drawn coin whose pence cannot be resolved counts as 0. It hides no coin line.
        var coins = new HashSet<int>(drawn.Select(b => b.Coin is { } k
            ? Scorpion4Panel.Pence(k) ?? 0
            : b.CoinPence ?? 0));
        var keys = new HashSet<int>(drawn.Where(b => b.Key is not null).Select(b => b.Key!.Key));
        // The row sits 24 units above the glass foot, never above the top. Buttons are 60 wide on
        // a 64 pitch.
        double x = 4, y = Math.Max(0, canvasHeight - 24);
        foreach ((string id, string caption, int input, int key) in Scorpion4Panel.ServiceButtons
                     .Where(b => !inputs.Contains(b.Input.ToString(CultureInfo.InvariantCulture))))
        {
            // keys.Add both tests and reserves a key. A key already used by the layout leaves the
            // button keyless.
            yield return Service(id, caption, input, x, y, 60, 20, keys.Add(key) ? new KeyChord(key) : null) with
            {
                HideInViewMode = true,
            };
            x += 64;
        }
        // Coin keys share the same set, so they also avoid keys the layout or service buttons
        // hold.
        Func<CoinDenomination?, KeyChord?> keyFor = StandardKey(keys);
        foreach (int pence in profile.CoinPence().Where(p => !coins.Contains(p)))
        {
            yield return Coin(pence, x, y, 40, 20, keyFor) with { HideInViewMode = true };
            x += 44;
        }
    }

    /// <summary>The skeleton layout: a title, the alpha and money areas (which exist on every cabinet),
    /// the reels and the lamps the profile declares, and the buttons the profile wires with the standard keys.</summary>
    private static IReadOnlyList<LayoutElement> Plain(string name, Scorpion4Profile profile)
    {
        var elements = new List<LayoutElement>
        {
            new TextLabelElement
            {
                Id = "title",
                Name = "Title",
                Text = name,
                FontSize = 26,
                Bold = true,
                Colour = "#FFFFD24A",
                Align = TextAlign.Center,
                X = 20,
                Y = 14,
                Width = 900,
                Height = 38,
            },
            new AlphaDisplayElement
            {
                Id = "alpha",
                Name = "Alpha display",
                Cells = 16,
                X = 170,
                Y = 60,
                Width = 600,
                Height = 60,
            },
            new MoneyReadoutElement
            {
                Id = "credit",
                Name = "Credit",
                Source = MoneyReadoutSource.Credit,
                X = 170,
                Y = 400,
                Width = 280,
                Height = 40,
            },
            new MoneyReadoutElement
            {
                Id = "bank",
                Name = "Bank",
                Source = MoneyReadoutSource.Bank,
                X = 490,
                Y = 400,
                Width = 280,
                Height = 40,
            },
        };

        // Between 1 and 8 reels are drawn, whatever the profile says.
        int reels = Math.Clamp(profile.Reels, 1, 8);
        // For example, 3 reels give min(140, 289.3) = 140 wide at x = (940 − 420 − 32) / 2 = 244.
        // 8 reels give 98.5 wide starting at x = 20.
        double reelWidth = Math.Min(140, (Height - (reels - 1) * 16) / reels);
        double reelX = (Width - reels * reelWidth - (reels - 1) * 16) / 2;
        for (int reel = 0; reel < reels; reel++)
        {
            elements.Add(new ReelElement
            {
                Id = "reel" + reel,
                Name = "Reel " + (reel + 1),
                ReelIndex = reel,
                SymbolsInView = 3,
                ShowPositionLabels = true,
                X = reelX + reel * (reelWidth + 16),
                Y = 130,
                Width = reelWidth,
                Height = 260,
            });
        }

        // Every lamp the board drives, 256 of them in rows of 32 (`DOCUMENTATION.md`, §14.5).
        for (int byte_ = 0; byte_ < 256; byte_++)
        {
            // Lamp n is bit n % 8 of byte n / 8. With 32 to a row, the grid runs 8 rows from y 460
            // to 642.
            elements.Add(new LampElement
            {
                Id = $"lamp{byte_:D3}",
                Name = $"Lamp {byte_}",
                Lamp = new LampBinding(byte_ / 8, byte_ % 8),
                Caption = byte_.ToString(CultureInfo.InvariantCulture),
                FontSize = 9,
                OnColour = "#FFFFD24A",
                OffColour = "#FF2A2418",
                X = 20 + byte_ % 32 * 28,
                Y = 460 + byte_ / 32 * 26,
                Width = 26,
                Height = 22,
            });
        }

        // The front panel, player by player (TSK52663): Start, the holds the profile wires, and the
        // collect — each with its key.
        var taken = new HashSet<int> { 32 };
        double playX = 20;
        // When the profile names no Start, switch 0x11 is used.
        int start = profile.Autoplay?.Start ?? profile.StartInput ?? 0x11;
        elements.Add(Player("start", "START", start, playX, 690, new KeyChord(32)));
        playX += 106;
        var holds = profile.Autoplay?.Holds ?? [];
        const string HoldKeys = "ZXCVB";
        // At most five holds are drawn, keyed Z, X, C, V, B. Further holds get no button.
        for (int h = 0; h < holds.Count && h < HoldKeys.Length; h++)
        {
            taken.Add(HoldKeys[h]);
            elements.Add(Player($"hold{h + 1}", $"HOLD {h + 1}", holds[h], playX, 690, new KeyChord(HoldKeys[h])));
            playX += 106;
        }

        if (profile.Autoplay?.Collect is { } collect)
        {
            taken.Add('N');
            elements.Add(Player("collect", "COLLECT", collect, playX, 690, new KeyChord('N')));
        }

        // The six service buttons: push-latching through the port latch (`DOCUMENTATION.md`, §14.6).
        double x = 20;
        // Service keys are taken before coin keys are handed out, so a coin never steals one.
        foreach ((string id, string caption, int input, int key) in Scorpion4Panel.ServiceButtons)
        {
            taken.Add(key);
            elements.Add(Service(id, caption, input, x, 760, 96, 40, new KeyChord(key)));
            x += 106;
        }

        // Coin lines get their standard key only if no player or service button already holds it.
        Func<CoinDenomination?, KeyChord?> keyFor = StandardKey(taken);
        int[] drawn = profile.CoinPence().ToArray();

        // Along the bottom, right-aligned, the way every cabinet of the family draws them
        // (`DOCUMENTATION.md`, §16.6).
        double coinX = 920 - drawn.Length * 66;
        // The coins are right-aligned to x 920 on a 66 pitch. For example, 4 coins start at 656
        // and the last ends at 910.
        foreach (int pence in drawn)
        {
            elements.Add(Coin(pence, coinX, 820, 56, 44, keyFor));
            coinX += 66;
        }

        return elements;
    }

    /// <summary>A player's button the way the form draws it: labelled and coloured for the switch, and
    /// keyed to the console's own (TSK52663).</summary>
    private static ButtonElement Player(
        string id,
        string caption,
        int input,
        double x,
        double y,
        KeyChord key)
        => new()
        {
            Id = id,
            Name = caption,
            Caption = caption,
            Input = input.ToString(CultureInfo.InvariantCulture),
            Key = key,
            LitColour = "#FFE04030",
            X = x,
            Y = y,
            Width = 96,
            Height = 56,
        };

    /// <summary>
    /// Service buttons latch (Toggle) and, unlike player buttons, may have no key.
    /// </summary>
    private static ButtonElement Service(
        string id,
        string caption,
        int input,
        double x,
        double y,
        double width,
        double height,
        KeyChord? key)
        => new()
        {
            Id = id,
            Name = caption,
            Caption = caption,
            Toggle = true,
            Input = input.ToString(CultureInfo.InvariantCulture),
            Key = key,
            LitColour = "#FF5060A0",
            X = x,
            Y = y,
            Width = width,
            Height = height,
        };

    /// <summary>A coin line's button: a known coin by its denomination, any other by its pence.</summary>
    private static ButtonElement Coin(
        int pence,
        double x,
        double y,
        double width,
        double height,
        Func<CoinDenomination?, KeyChord?> keyFor)
    {
        // A pence value with no known denomination is stored as CoinPence and never gets a
        // standard key.
        CoinDenomination? denomination = Scorpion4Panel.Denomination(pence);
        return new ButtonElement
        {
            Id = $"coin{pence}",
            Name = "Coin " + Scorpion4Panel.CoinLabel(pence),
            Caption = Scorpion4Panel.CoinLabel(pence),
            Coin = denomination,
            CoinPence = denomination is null ? pence : null,
            Key = keyFor(denomination),
            X = x,
            Y = y,
            Width = width,
            Height = height,
        };
    }

    /// <summary>The standard key of each coin line, offered only while it is free.</summary>
    private static Func<CoinDenomination?, KeyChord?> StandardKey(ISet<int> taken) =>
        coin =>
        {
            // The first coin to claim a key keeps it. A later coin with the same standard key gets
            // none.
            if (coin is not { } denomination || !taken.Add(StandardCoinKeys.For(denomination)))
            {
                return null;
            }

            return new KeyChord(StandardCoinKeys.For(denomination));
        };

    /// <inheritdoc />
    public IReadOnlyList<(string Description, string Pattern)> ProgramFilters { get; } =
    [
        ("Scorpion 4 game set (*.gam)", "*.gam"),
    ];

    /// <inheritdoc />
    public IReadOnlyList<(string Description, string Pattern)> ImageFilters { get; } =
    [
        ("Scorpion 4 program image (*.bin)", "*.bin"),
    ];
}
