using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Sellaren.Core.Boards.Scorpion5;
using Sellaren.Core.Money;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.Scorpion5;

/// <summary>
/// Starter layouts for Scorpion 5 game sets (.gam) and program images. A set's own layout is
/// imported when it reads; otherwise a plain glass is built from the set's profile.
/// </summary>
public sealed partial class Scorpion5ProgramLayouts : IProgramLayouts
{
    /// <summary>Scorpion 5's canvas.</summary>
    private const double Width = 940, Height = 760;

    public string BoardKey => "scorpion5";

    /// <summary>
    /// Only a .gam whose system line names SCORPION5 is claimed; a bare image is never claimed
    /// here, whatever it holds.
    /// </summary>
    public bool ClaimsProgram(string path) =>
        string.Equals(Path.GetExtension(path), ".gam", StringComparison.OrdinalIgnoreCase)
        && ClaimsGamSystem(GamFile.ReadSystem(path));

    /// <summary>
    /// Surrounding whitespace and case are ignored; a missing system never matches.
    /// </summary>
    public bool ClaimsGamSystem(string? system) =>
        string.Equals(system?.Trim(), "SCORPION5", StringComparison.OrdinalIgnoreCase);

    /// <summary>The program belongs to a known set.</summary>
    public bool KnowsProgram(string programSha1) => Scorpion5KnownRoms.Find(programSha1) is not null;

    public bool BuildsStarters => true;

    public bool RebindsPrograms => false;

    public IReadOnlyList<(string Description, string Pattern)> ProgramFilters { get; } = [("Scorpion 5 game set (*.gam)", "*.gam")];

    public IReadOnlyList<(string Description, string Pattern)> ImageFilters { get; } = [("Scorpion 5 program image (*.bin;*.hex;*.p1)", "*.bin;*.hex;*.p1")];

    /// <summary>A starter layout for an image or a set the importer has no layout for.</summary>
    /// <param name="programPath">The set (.gam) or program image (.bin/.hex/.p1) opened.</param>
    /// <param name="context">What was decided upstream; <see cref="ProgramLayoutContext.Empty"/>
    /// when the caller has not looked the program up.</param>
    public (LayoutBundle Bundle, string MachineName) StarterFor(string programPath, ProgramLayoutContext context)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(programPath);
        var bare = !BareProgram.IsGam(programPath);

        Scorpion5BoardSet set;
        GamFile payload;
        try
        {
            // A bare image gets a synthesised SCORPION5 set, so the rest of the method always has
            // a GamFile.
            payload = bare ? BareProgram.Synthesise("SCORPION5", Path.GetFileName(programPath)) : GamFile.Load(programPath);
            set = bare ? Scorpion5BoardSet.FromImage(programPath) : Scorpion5BoardSet.FromGam(programPath);
        }
        catch (Exception e) when (e is IOException or InvalidDataException or FormatException or UnauthorizedAccessException or ArgumentException)
        {
            // Only these read and format failures become a ProgramLayoutException; any other
            // exception propagates unchanged.
            throw new ProgramLayoutException(
                $"'{Path.GetFileName(programPath)}' could not be opened as a Scorpion 5 {(bare ? "program image" : "game set")}: {e.Message}", e);
        }

        // Bare images have no layout to decode, so Import yields no import for them.
        var decoded = bare ? null : Mpu5.Mpu5BoardSet.DecodedLayout(programPath, payload);
        var binding = new Scorpion5FmlBinding();
        var (import, importNote) = Import(decoded, payload, binding);
        // The null-forgiving operator holds because Import returns an import only when decoded is
        // non-null.
        var profile = import is null ? set.Profile : CompleteProfile(set.Profile, decoded!, binding);

        var name = Path.GetFileNameWithoutExtension(programPath);
        // Entry names are case-insensitive. The sound entry exists only when the set carries a
        // sound ROM.
        var program = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase) { [name + ".bin"] = set.ProgramJoined };
        var sound = set.SoundJoined;
        if (sound is not null) program[name + "-sound.bin"] = sound;

        var manifest = new LayoutManifest
        {
            Id = Guid.NewGuid().ToString("N"),
            Name = set.Name,
            Board = BoardKey,
            CanvasWidth = Width,
            CanvasHeight = Height,
            BackgroundColour = "#FF101018",
            Roms = [.. program.Select(r => new RomBinding(r.Key.EndsWith("-sound.bin", StringComparison.OrdinalIgnoreCase) ? RomRole.Sound : RomRole.Program, AssetHash.Sha256Hex(r.Value)))],
            Elements = Plain(set.Name, profile),
        };

        Dictionary<string, byte[]>? assets = null;
        if (import is not null)
        {
            // The '#' key is freed from the imported buttons.
            import = import with { Elements = Mpu5.Mpu5ProgramLayouts.FreePoundKey(import.Elements) };

            // Features the imported glass lacks go below its drawing.
            var imported = Unplaced(import.Elements, import.CanvasWidth, import.CanvasHeight).ToArray();
            var below = imported.Where(e => e.Y >= import.CanvasHeight).ToArray();
            // Extra features start 10 below the lowest element already under the canvas. For
            // example, with canvas height 600 and the alpha added at Y 610 with height 60, they
            // start at 680. With nothing below, they start at the canvas height.
            var extrasTop = below.Length == 0 ? import.CanvasHeight : below.Max(e => e.Y + e.Height) + 10;
            manifest = import.ApplyTo(manifest, imported, extrasTop);
            // A negative StartInput means none is set, so the autoplay's Start is named instead,
            // if there is one.
            manifest = FmlButtonRoles.Name(manifest,
                FmlButtonRoles.Of(profile.StartInput >= 0 ? profile.StartInput : profile.Autoplay?.Start, profile.Autoplay?.Holds, profile.Autoplay?.Collect));
            // Only an imported layout brings assets; the plain glass has none.
            assets = import.Assets;
        }

        var bundle = new LayoutBundle(manifest, assets, program)
        {
            ProfileJson = Scorpion5BoardSet.ProfileJson(profile, set.Name),
        }.WithOtherEntries(set.FactoryEntries());
        var note = new StringBuilder(import is not null
            ? $"The layout {payload.Layout} was imported for {set.Name}, with a profile generated from its set."
            : bare
            ? $"A plain starter layout was built for {set.Name} from its program image; DIPs are off and no sound ROM is fitted. "
              + "The game's own reels, keys and Start switch must be set in Machine > Configuration before it will play: the image names none of them, so the starter has no reels, keys 0 and Start on switch 18."
            : $"A starter layout was built for {set.Name}, with a profile generated from its set.");
        // A set is only testable once its battery RAM is present: without it the machine
        // starts from cleared RAM and stops at 'RAM ERR 53'.
        if (set.Battery is null) note.Append(" The set has no battery RAM (.ram), so the game starts from cleared RAM and stops at RAM ERR 53.");
        if (profile.Autoplay is null) note.Append(" The game's credit is not mapped yet, so the automatic player cannot run it.");
        if (importNote is not null) note.Append(' ').Append(importNote);
        return (bundle, note.ToString());
    }

    /// <summary>
    /// This always throws, which matches RebindsPrograms being false.
    /// </summary>
    public Task<ProgramRebind> RebindProgramAsync(LayoutBundle source, string? sourcePath, string programPath, string destinationPath, ProgramLayoutContext context) =>
        throw new ProgramLayoutException("Scorpion 5 layouts cannot be rebound to another game set yet.");

    /// <summary>
    /// The set's profile, completed from its saved layout: the switches the layout saved
    /// closed, the Start switch when the game's credit is not mapped, and the reel optos that
    /// differ from an optical, non-inverted 96-step reel. Each addition is told in the
    /// provenance.
    /// </summary>
    public static Scorpion5Profile CompleteProfile(Scorpion5Profile profile, byte[] decoded, Scorpion5FmlBinding binding)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(decoded);
        ArgumentNullException.ThrowIfNull(binding);
        var records = FmlStreamReader.Read(decoded, FmlSections.Read(decoded).End, binding.ExtraCommonU32, null, binding.ExtraSpecific);
        var notes = new List<string>();
        // A button record counts as saved closed when specific field 1 is 1 and common field 24
        // holds a readable switch. Each switch is listed once, in ascending order.
        var closed = records
            .Where(r => r.Type == FmlRecordType.Button && r.SpecificInt(1) == 1 && r.Common.ContainsKey(24) && Scorpion5Panel.Readable((int)r.Int(24)))
            .Select(r => (int)r.Int(24)).Distinct().Order().ToArray();
        if (closed.Length != 0)
        {
            profile = profile with { SwitchesClosed = closed };
            notes.Add($"switches {string.Join(", ", closed)} closed, as the layout saved them");
        }

        // Start is only inferred while the credit is unmapped; a mapped autoplay keeps its own
        // Start.
        if (profile.Autoplay is null)
        {
            // The button captioned START is the game's own Start, wherever the designer put it.
            var start = records.FirstOrDefault(r => r.Common.ContainsKey(24) && Scorpion5Panel.Readable((int)r.Int(24)) && StartCaption().IsMatch(r.Caption ?? ""));
            // The profile is changed only when the captioned switch differs from the current
            // Start.
            if (start is not null && (int)start.Int(24) != profile.StartInput)
            {
                profile = profile with { StartInput = (int)start.Int(24) };
                notes.Add($"Start is switch {(int)start.Int(24)}, the layout's button captioned Start");
            }
            else if (start is null && profile.StartInput == 18 && !records.Any(r => r.Common.ContainsKey(24) && Scorpion5Panel.Readable((int)r.Int(24)) && StartCaption().IsMatch(r.Caption ?? "")))
            {
                // No button is captioned Start: the one on the Space key starts games.
                var space = records.FirstOrDefault(r => r.Common.ContainsKey(24) && Scorpion5Panel.Readable((int)r.Int(24)) && OnSpace(r));
                if (space is not null && (int)space.Int(24) != profile.StartInput)
                {
                    profile = profile with { StartInput = (int)space.Int(24) };
                    notes.Add($"Start is switch {(int)space.Int(24)}, the layout's button on Space (no button is captioned Start)");
                }
            }
        }

        // Only optos that differ from an optical, non-inverted 96-step reel are kept. For example,
        // a 48-step reel is recorded and a plain 96-step one is not.
        var optos = FmlReelOptoProfile.FromRecords(records, profile.Reels).Where(o => o.OptoType != 0 || o.Inverted || o.Steps != 96).ToArray();
        if (optos.Length != 0)
        {
            profile = profile with { ReelOptos = optos };
            notes.Add("reel optos from the layout: " + string.Join(", ", optos.Select(o => o.Describe())));
        }

        // Notes are appended to the provenance, separated by "; ". With no notes the profile is
        // returned unchanged.
        return notes.Count == 0 ? profile : profile with { Provenance = $"{profile.Provenance}; {string.Join("; ", notes)}" };
    }

    /// <summary>Features the imported glass lacks, placed below it: the alpha display when
    /// none was declared, then each service button and coin channel the glass does not have,
    /// hidden in view mode. A key already in use on the glass is not given twice.</summary>
    internal static IEnumerable<LayoutElement> Unplaced(IReadOnlyList<LayoutElement> imported,
        double canvasWidth, double canvasHeight)
    {
        if (!imported.OfType<AlphaDisplayElement>().Any())
        {
            // The display is at most 600 wide, with 10 spare on each side. For example, a canvas
            // 500 wide gives width 480 at X 10.
            var width = Math.Min(600, canvasWidth - 20);
            yield return Alpha((canvasWidth - width) / 2, canvasHeight + 10, width, 60);
        }

        var buttons = imported.OfType<ButtonElement>().ToArray();
        var inputs = new HashSet<string>(buttons.Select(b => b.Input), StringComparer.Ordinal);
        // Coins already on the glass are compared in pence. A denomination without a pence value
        // counts as 0 and is dropped.
        var coins = new HashSet<int>(buttons.Select(b => b.Coin is { } c ? Scorpion5Panel.Pence(c) ?? 0 : b.CoinPence ?? 0).Where(p => p > 0));
        var keys = new HashSet<int>(buttons.Where(b => b.Key is not null).Select(b => b.Key!.Key));

        const double tile = 60, height = 20, gap = 4;
        var x = gap;
        // The row is clamped at 0, so a canvas shorter than the tile still draws at the top. A
        // canvas of 760 gives Y 736.
        var y = Math.Max(0, canvasHeight - height - gap);
        foreach (var b in Scorpion5Panel.ServiceButtons.Where(b => !inputs.Contains(b.Input.ToString(CultureInfo.InvariantCulture))))
        {
            // HashSet.Add fails when the glass already uses the key, so the button gets none. A
            // successful add also reserves the key for the coin allocator below, so service
            // buttons must be placed before coins.
            var free = keys.Add(b.Key) ? new KeyChord(b.Key) : null;
            yield return Button(b, x, y, tile, height, free) with { HideInViewMode = true };
            x += tile + gap;
        }

        var keyFor = StandardCoinKeys.Allocator(keys);
        foreach (var pence in Scorpion5Panel.CoinValues.Where(p => !coins.Contains(p)))
        {
            // Coin tiles are 20 narrower than service tiles.
            yield return Coin(pence, x, y, tile - 20, height, keyFor) with { HideInViewMode = true };
            x += tile - 20 + gap;
        }
    }

    /// <summary>A plain starter: the glass for a program image or a set the importer has no
    /// layout for, in the profile's own wiring.</summary>
    public static IReadOnlyList<LayoutElement> Plain(string name, Scorpion5Profile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        var columns = new List<LayoutElement>
        {
            new TextLabelElement { Id = "title", Name = "Title", Text = name, FontSize = 26, Bold = true, Colour = "#FFFFD24A", Align = TextAlign.Center, X = 20, Y = 14, Width = 900, Height = 38 },
            Alpha(170, 60, 600, 60),
            new SegmentDisplayElement { Id = "leds", Name = "LED digits", Channel = 1, Digits = 8, X = 270, Y = 130, Width = 400, Height = 40 },
            new MoneyReadoutElement { Id = "credit", Name = "Credit", Source = MoneyReadoutSource.Credit, X = 170, Y = 440, Width = 280, Height = 40 },
            new MoneyReadoutElement { Id = "bank", Name = "Bank", Source = MoneyReadoutSource.Bank, X = 490, Y = 440, Width = 280, Height = 40 },
        };
        // The reel count is clamped to 1 to 6, so a profile with no reels still draws one.
        var reels = Math.Clamp(profile.Reels, 1, 6);
        // The reels are centred with a gap of 16 between them. For example, 3 reels give (940 -
        // 360 - 32) / 2 = 274.
        var reelX = (Width - reels * 120 - (reels - 1) * 16) / 2;
        for (var i = 0; i < reels; i++)
        {
            columns.Add(new ReelElement { Id = $"reel{i}", Name = $"Reel {i + 1}", ReelIndex = i, SymbolsInView = 3, ShowPositionLabels = true, X = reelX + i * (120 + 16), Y = 180, Width = 120, Height = 240 });
        }

        // The whole panel: the player buttons, with Start on the profile's own switch, then
        // the service buttons from the left again; latched buttons and input 97 sit a row lower.
        var x0 = 20d;
        var buttons = Scorpion5Panel.PlayerButtons.Select(b => b.Button == Sellaren.Core.Buttons.CabinetButton.Play ? b with { Input = profile.StartInput } : b)
            .Concat(Scorpion5Panel.ServiceButtons).ToArray();
        foreach (var panel in buttons)
        {
            // Latched buttons and input 97 drop 70 to Y 580, a row below the others at 510.
            columns.Add(Button(panel, x0, 510 + (panel.Latched || panel.Input == 97 ? 70 : 0), 96, 56, new KeyChord(panel.Key)));
            // After the last player button, x goes back to 20 so the service buttons start again
            // from the left.
            x0 = panel == buttons[Scorpion5Panel.PlayerButtons.Count - 1] ? 20 : x0 + 96 + 10;
        }

        // The coin channels, right-aligned along the bottom.
        var keyFor = StandardCoinKeys.Allocator(new HashSet<int>(buttons.Select(b => b.Key)));
        // The coins are right-aligned with a 20 margin on a 66 pitch. For example, 5 coins start
        // at 940 - 20 - 330 = 590.
        var cx = Width - 20 - Scorpion5Panel.CoinValues.Count * 66;
        foreach (var pence in Scorpion5Panel.CoinValues)
        {
            columns.Add(Coin(pence, cx, 690, 56, 44, keyFor));
            cx += 64 + 2;
        }

        return columns;
    }

    /// <summary>The 16-cell alpha display.</summary>
    private static AlphaDisplayElement Alpha(double x, double y, double width, double height) =>
        new() { Id = "alpha", Name = "Alpha display", Cells = 16, X = x, Y = y, Width = width, Height = height };

    private static ButtonElement Button(Scorpion5PanelButton b, double x, double y, double width, double height, KeyChord? key) => new()
    {
        Id = b.Id, Name = b.Caption, Caption = b.Caption, Button = b.Button, Toggle = b.Latched, Input = b.Input.ToString(CultureInfo.InvariantCulture),
        Key = key, LitColour = b.Latched ? "#FF5060A0" : "#FFE04030", X = x, Y = y, Width = width, Height = height,
    };

    /// <summary>
    /// A value with a known denomination sets Coin; otherwise the raw pence go in CoinPence.
    /// </summary>
    private static ButtonElement Coin(int pence, double x, double y, double width, double height, Func<CoinDenomination?, KeyChord> keyFor) => new()
    {
        Id = $"coin{pence}", Name = "Coin " + Scorpion5Panel.CoinLabel(pence), Caption = Scorpion5Panel.CoinLabel(pence),
        Coin = Scorpion5Panel.Denomination(pence), CoinPence = Scorpion5Panel.Denomination(pence) is null ? pence : null, Key = keyFor(Scorpion5Panel.Denomination(pence)),
        X = x, Y = y, Width = width, Height = height,
    };

    private static (FmlImport? Import, string? Note) Import(byte[]? decoded, GamFile gam, Scorpion5FmlBinding binding)
    {
        var file = gam.Layout;
        // A set that names no layout is not an error: no import and no note.
        if (file is not { Length: > 0 }) return (null, null);
        if (decoded is null) return (null, $"Its layout {file} is not a readable layout file in the set's folder, so the plain glass is shown.");
        try
        {
            return (FmlImporter.ImportDecoded(decoded, binding, file), null);
        }
        catch (Exception e) when (e is InvalidDataException or NotSupportedException or IOException or ArgumentException or FormatException or SixLabors.ImageSharp.ImageFormatException)
        {
            return (null, $"Its layout {file} could not be imported ({e.Message}), so the plain glass is shown.");
        }
    }

    /// <summary>A button the layout put on the Space key.</summary>
    private static bool OnSpace(FmlRecord r) => r.Int(22) == 32 || (r.Int(42) != 0 && r.Int(43) == 32);

    /// <summary>
    /// The word-boundary match takes "Start" or "START/HOLD" but not "RESTART".
    /// </summary>
    [GeneratedRegex(@"\bSTART\b", RegexOptions.IgnoreCase)]
    private static partial Regex StartCaption();
}
