/*
 * Builds starter layout bundles for Pluto 5 programs, from either a .gam game set or a bare
 * program image. StarterFor loads the input into a board set and, for a set, decodes its layout
 * file and uses it to add to the profile through CompleteProfile. It then builds a manifest whose
 * glass comes from Elements. When the layout also imports, the imported glass is laid over that
 * manifest, together with whatever Unplaced adds for it. Pluto5ReelOptoProfile turns the layout's
 * reel records into per-reel optocoupler windows, and a single note string gathers what was built,
 * what the layout added and why an import fell back to plain glass.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using Sellaren.Core.Buttons;
using Sellaren.Core.Money;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.Pluto5;

/// <summary>Pluto 5. A game loads from its .gam set, whose layout file is imported when it can
/// be read; a bare program image builds the plain starter.</summary>
public sealed class Pluto5ProgramLayouts : IProgramLayouts
{
    /// <summary>
    /// Stored as the manifest's Board, so bundles built here name this key.
    /// </summary>
    public string BoardKey => "pluto5";

    public IReadOnlyList<(string Description, string Pattern)> ProgramFilters { get; } = new[]
    { ("Pluto 5 game set (*.gam)", "*.gam") };
    public IReadOnlyList<(string Description, string Pattern)> ImageFilters { get; } = new[]
    { ("Pluto 5 program image (*.bin)", "*.bin") };
    /// <summary>
    /// The system field is read only after the extension matches, so a file of another type is
    /// never opened.
    /// </summary>
    public bool ClaimsProgram(string path) =>
        string.Equals(Path.GetExtension(path), ".gam", StringComparison.OrdinalIgnoreCase)
        && ClaimsGamSystem(GamFile.ReadSystem(path));

    /// <summary>
    /// A missing system field gives null here, which never equals the board name, so such a set is
    /// not claimed; surrounding spaces and letter case are ignored.
    /// </summary>
    public bool ClaimsGamSystem(string? system) =>
        string.Equals(system?.Trim(), "PLUTO5", StringComparison.OrdinalIgnoreCase);

    public bool BuildsStarters => true;
    /// <summary>
    /// Kept false because RebindProgramAsync below always throws.
    /// </summary>
    public bool RebindsPrograms => false;

    const double Width = 940, Height = 640;

    /// <summary>
    /// Switch inputs shown as plain buttons when the profile has no automatic-player list of its
    /// own.
    /// </summary>
    static readonly int[] OtherInputs = [36, 55, 61, 63];
    public (LayoutBundle Bundle, string MachineName) StarterFor(
        string programPath, ProgramLayoutContext context)
    {
        // Anything that is not a .gam set counts as a bare image, so an empty path must be stopped
        // first.
        ArgumentException.ThrowIfNullOrWhiteSpace(programPath);
        // Opening a file as the layout's program: a bare program image is accepted as-is.
        var bare = !BareProgram.IsGam(programPath);
        Pluto5BoardSet boardSet;
        GamFile gam;
        byte[]? decoded;
        try
        {
            // A bare image gets a .gam built in memory, so the later steps can treat both inputs
            // the same way.
            gam = bare ? BareProgram.Synthesise("PLUTO5", Path.GetFileName(programPath))
                       : Sellaren.Layout.Import.GamFile.Load(programPath);
            boardSet = bare ? Pluto5BoardSet.FromImage(programPath)
                            : Pluto5BoardSet.FromGam(programPath);
        }
        catch (Exception error) when (error is IOException or InvalidDataException
            or FormatException or UnauthorizedAccessException or ArgumentException)
        {
            // Only the listed load failures are rewrapped with the file name and the kind of
            // input; any other exception passes through unchanged.
            throw new ProgramLayoutException(
                $"'{Path.GetFileName(programPath)}' could not be opened as a Pluto 5 {(bare ? "program image" : "game set")}: {error.Message}", error);
        }
        // A bare image has no layout file, so it never reaches CompleteProfile or the import
        // below.
        decoded = bare ? null : Pluto5BoardSet.DecodedLayout(programPath, gam);
        var profile = boardSet.Profile;
        var notes = new List<string>();
        if (decoded is not null)
        {
            // A layout file that decodes but cannot be parsed leaves the profile unchanged, so the
            // starter is still built.
            try { profile = CompleteProfile(profile, decoded, notes); }
            catch (InvalidDataException) { } // the profile stays as the set gave it
        }

        var title = SetName(gam, programPath, boardSet.Name);
        var image = boardSet.ProgramJoined;
        // With no Rom entry the image is stored as program.bin.
        var name = Path.GetFileNameWithoutExtension(gam.Rom ?? "program");
        var roms = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase)
        {
            [name + ".bin"] = image,
        };
        var manifest = new LayoutManifest
        {
            Id = Guid.NewGuid().ToString("N"),
            Name = title,
            Board = BoardKey,
            CanvasWidth = Width,
            CanvasHeight = Height,
            BackgroundColour = "#FF101018",
            Roms = [new RomBinding(RomRole.Game, AssetHash.Sha256Hex(image))],
            Elements = Elements(title, profile),
        };
        // Runs for both inputs; with no decoded layout it returns no import, and a note only when
        // the set names a layout.
        var (fmlImport, importNote) = Import(decoded, gam);
        Dictionary<string, byte[]>? assets = null;
        if (fmlImport is not null)
        {
            var unplaced = Unplaced(fmlImport.Elements, fmlImport.CanvasWidth, fmlImport.CanvasHeight).ToArray();
            var below = unplaced.Where(e => e.Y >= fmlImport.CanvasHeight).ToArray();
            // The canvas grows only to take elements placed below it. For example, on a 600-high
            // canvas with no alpha display, the display goes at y 610 and is 60 high, so the
            // canvas becomes 680. The note buttons sit inside the foot and never force growth.
            double? height = below.Length is 0 ? fmlImport.CanvasHeight : below.Max(e => e.Y + e.Height) + 10;
            manifest = fmlImport.ApplyTo(manifest, unplaced, canvasHeight: height);
            // The start input falls back to the automatic player's start switch when the profile
            // has no fixed one.
            manifest = FmlButtonRoles.Name(manifest, FmlButtonRoles.Of(
                profile.StartInput >= 0 ? profile.StartInput : profile.Autoplay?.Start,
                profile.Autoplay?.Holds, profile.Autoplay?.Collect));
            assets = fmlImport.Assets;
        }
        var bundle = new LayoutBundle(manifest, assets, roms, null)
        {
            ProfileJson = Pluto5BoardSet.ProfileJson(profile, title),
        }.WithOtherEntries(boardSet.FactoryEntries());
        var noteBuilder = new StringBuilder(
            bare ? $"A plain starter layout was built for {title} from its program image; "
                   + "DIPs are off, all six reel drives are fitted, the SEC meter is fitted when "
                   + "the program tests one, and switches held closed and reel optos come only from "
                   + "the known-ROM table. Machine > Configuration sets them."
            : fmlImport is null ? $"A starter layout was built for {title}, with a profile generated from its set."
            : $"The layout {gam.Layout} was imported for {title}, with a profile generated from its set.");
        // Each note from CompleteProfile is added as its own sentence.
        foreach (var added in notes)
            noteBuilder.Append(' ').Append(added).Append('.');
        // The profile's missing automatic-player mapping is reported for every kind of input.
        if (profile.Autoplay is null)
            noteBuilder.Append(" The game's money is not mapped yet, so the automatic player cannot run it.");
        if (importNote is not null)
            noteBuilder.Append(' ').Append(importNote);
        return (bundle, noteBuilder.ToString());
    }

    public Task<ProgramRebind> RebindProgramAsync(LayoutBundle source, string sourcePath, string programPath,
        string destinationPath, ProgramLayoutContext context)
        => throw new ProgramLayoutException("Pluto 5 layouts cannot be rebound to another game set yet.");

    /// <summary>Adds what the decoded layout file states about a set: the switches it saves
    /// closed and each reel's optocoupler, both noted in the profile's provenance.</summary>
    public static Pluto5Profile CompleteProfile(Pluto5Profile profile, byte[] decoded, IList<string> notes)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(decoded);
        ArgumentNullException.ThrowIfNull(notes);
        // Records come from the form records when there are any; otherwise the stream is read from
        // the end of the section table.
        var toc = FmlSections.Read(decoded);
        var records = FmlImporter.FormRecords(decoded, toc)
            ?? FmlStreamReader.Read(decoded, toc.End);
        var fromLayout = new List<string>();
        // The switches the layout saves as held closed.
        var held = records
            .Where(r => r.Type is 20 && r.SpecificInt(1) == 1 && r.Common.ContainsKey(24))
            .Select(r => (int)r.Int(24)).Where(i => i is >= 0 and < 96).Distinct().Order().ToArray();
        if (held.Length > 0)
        {
            profile = profile.WithSwitchesClosed(held);
            var list = string.Join(", ", held);
            fromLayout.Add($"switches {list} closed, as the layout saved them");
            notes.Add($"Switches {list} start closed, as the layout saved them");
        }
        // Each reel's optocoupler type and inversion as the layout states them.
        var reelOptos = Pluto5ReelOptoProfile.FromRecords(records, profile.Reels);
        if (reelOptos.Count > 0)
        {
            profile = profile with { ReelOptos = reelOptos };
            var text = string.Join(", ", reelOptos.Select(o => string.Create(CultureInfo.InvariantCulture,
                $"reel {o.Reel} type {o.OptoType} ({o.IndexStart}, {o.IndexEnd}){(o.Inverted ? " inverted" : string.Empty)}")));
            fromLayout.Add($"reel optos from the layout: {text}");
            notes.Add($"Reel optos from the layout: {text}");
        }
        // Provenance changes only when the layout added something, and each addition is joined on
        // with "; ".
        return fromLayout.Count is 0 ? profile
            : profile with { Provenance = $"{profile.Provenance}; {string.Join("; ", fromLayout)}" };
    }

    /// <summary>The alpha display and note buttons an imported layout lacks: the display below
    /// its canvas, the note buttons along its foot. A keyboard key is only bound where no
    /// imported button already holds it.</summary>
    internal static IEnumerable<LayoutElement> Unplaced(IReadOnlyList<LayoutElement> imported,
        double canvasWidth, double canvasHeight)
    {
        // The display is at most 600 wide and is kept 10 px clear of each side. On an 800-wide
        // canvas it is 600 wide at x 100, and on a 500-wide canvas it is 480 wide at x 10, placed
        // 10 below the canvas.
        if (!imported.OfType<AlphaDisplayElement>().Any())
            yield return Alpha((canvasWidth - Math.Min(600, canvasWidth - 20)) / 2,
                canvasHeight + 10, Math.Min(600, canvasWidth - 20), 60);
        var manufactured = imported.OfType<ButtonElement>().ToArray();
        // Denominations that already have an imported button are skipped, and keys that are
        // already in use are recorded.
        var notes = new HashSet<NoteDenomination>(manufactured
            .Where(b => b.Note is not null).Select(b => b.Note!.Value));
        var keys = new HashSet<int>(manufactured.Where(b => b.Key is not null).Select(b => b.Key!.Key));
        const double size = 40, pitch = 44;
        var x = 4.0;
        // Note buttons are 20 high and sit in the canvas's bottom 24 px, or at 0 on a canvas
        // shorter than that.
        var foot = Math.Max(0, canvasHeight - 24);
        for (var i = 0; i < Pluto5FmlBinding.NoteLines.Count; i++)
        {
            var denomination = Pluto5FmlBinding.NoteLines[i].Note;
            if (notes.Contains(denomination))
                continue;
            // NoteKeys is matched to the board's note lines by position, so the same note always
            // gets the same key.
            var key = NoteKeys[i];
            // Add returns false for a key some button already holds, so the new button is left
            // without a key rather than sharing one. Only the buttons placed here advance x, so
            // skipped notes leave no gaps.
            yield return Note(denomination, x, foot, size, 20, keys.Add(key) ? new KeyChord(key) : null)
                with { HideInViewMode = true };
            x += pitch;
        }
    }

    /// <summary>
    /// Builds the fixed 940 by 640 plain glass: title, alpha display, LED digits, reels, switch
    /// buttons and note buttons, each in a set position.
    /// </summary>
    public static IReadOnlyList<LayoutElement> Elements(string name, Pluto5Profile profile)
    {
        ArgumentNullException.ThrowIfNull(profile);
        var elements = new List<LayoutElement>
        {
            new TextLabelElement { Id = "title", Name = "Title", Text = name,
                FontSize = 26, Bold = true, Colour = "#FFFFD24A", Align = TextAlign.Center,
                X = 20, Y = 14, Width = Width - 40, Height = 38 },
            Alpha(170, 60, 600, 60),
            new SegmentDisplayElement { Id = "leds", Name = "LED digits", Channel = 1, Digits = 16,
                X = 70, Y = 130, Width = Width - 140, Height = 40 },
        };
        const double ReelW = 120, ReelH = 200, Gap = 16;
        var reels = Math.Clamp(profile.Reels, 1, 6);
        // Reels are centred on the canvas. With 3 reels the row is 3 × 120 + 2 × 16 = 392 wide, so
        // left is (940 − 392) / 2 = 274; with 6 reels it is 800 wide and starts at 70.
        var left = (Width - reels * ReelW - (reels - 1) * Gap) / 2;
        for (var r = 0; r < reels; r++)
            elements.Add(new ReelElement { Id = $"reel{r}", Name = $"Reel {r + 1}",
                ReelIndex = r, SymbolsInView = 3, ShowPositionLabels = true,
                X = left + r * (ReelW + Gap), Y = 180, Width = ReelW, Height = ReelH });
        // Switches 37, 48 and 49 are used when the profile or the automatic player gives no
        // number.
        var start = profile.StartInput >= 0 ? profile.StartInput : 37;
        var transfer = profile.Autoplay?.Transfer ?? 48;
        var collect = profile.Autoplay?.Collect ?? 49;
        var buttons = new List<(int Switch, string Name, string Caption, KeyChord? Key, CabinetButton Button)>
        {
            (start, "Start", "START", new KeyChord(32), CabinetButton.None),
            (transfer, "Transfer", "TRANSFER", new KeyChord(84), CabinetButton.None),
            (collect, "Collect", "COLLECT", new KeyChord(67), CabinetButton.Collect),
        };
        // The other inputs the program polls, as plain switch buttons.
        foreach (var other in (profile.Autoplay?.Other ?? OtherInputs).Where(
            n => n != start && n != transfer && n != collect))
            buttons.Add((other, $"Switch {other}", $"SW {other}", null, CabinetButton.None));
        // Buttons run left to right, 100 apart, in list order: start, transfer, collect, then the
        // others.
        for (var i = 0; i < buttons.Count; i++)
        {
            var (inputBit, switchName, caption, key, button) = buttons[i];
            elements.Add(new ButtonElement { Id = $"sw{inputBit}",
                Name = switchName, Caption = caption, Button = button,
                Input = inputBit.ToString(CultureInfo.InvariantCulture),
                LitColour = "#FFE04030", Key = key, X = 20 + i * 100, Y = 410, Width = 92, Height = 50 });
        }
        // A button for each note the board takes, along the foot.
        var noteX = 20.0;
        for (var n = 0; n < Pluto5FmlBinding.NoteLines.Count; n++)
        {
            elements.Add(Note(Pluto5FmlBinding.NoteLines[n].Note, noteX, 520, 56, 44, new KeyChord(NoteKeys[n])));
            noteX += 66;
        }
        return elements;
    }

    /// <summary>
    /// One key per note line, matched by index in both Unplaced and Elements.
    /// </summary>
    static readonly int[] NoteKeys = [53, 54, 55];

    static ButtonElement Note(NoteDenomination note, double x, double y, double width, double height, KeyChord? key) => new()
    { Id = $"note-{NoteDenominations.Pence(note)}", Name = $"Note {NoteDenominations.Label(note)}",
        Caption = NoteDenominations.Label(note), Note = note, Key = key, X = x, Y = y, Width = width, Height = height };

    /// <summary>
    /// Both the plain glass and Unplaced use the Id alpha, so there is only ever one alpha display.
    /// </summary>
    static AlphaDisplayElement Alpha(double x, double y, double width, double height) => new()
    {
        Id = "alpha", Name = "Alpha display", Cells = 16,
        X = x, Y = y, Width = width, Height = height,
    };

    /// <summary>The set's title: the board set's name, or the file's when it has none, followed
    /// by the .gam's Version when one is given.</summary>
    static string SetName(GamFile gam, string gamPath, string fallback)
    {
        // For a bare image the fallback name is the image file's name, because the path passed in
        // is the image path.
        var name = string.IsNullOrWhiteSpace(fallback) ? Path.GetFileNameWithoutExtension(gamPath) : fallback;
        // Only a Version that is not blank after trimming is added, joined with a single space.
        return gam.Value("Version")?.Trim() is { Length: > 0 } version ? name + " " + version : name;
    }

    static (FmlImport? Import, string? Note) Import(byte[]? decoded, GamFile gam)
    {
        var layout = gam.Layout;
        // A set that names no layout returns no note, so the message stays quiet about layouts.
        if (string.IsNullOrEmpty(layout))
            return (null, null);
        if (decoded is null)
            return (null, $"Its layout {layout} is not a readable layout file in the set's folder, so the plain glass is shown.");
        try
        {
            // Only import failures of the listed kinds become a note; any other exception
            // propagates out of StarterFor.
            return (FmlImporter.ImportDecoded(decoded, new Pluto5FmlBinding(), layout), null);
        }
        catch (Exception error) when (error is InvalidDataException or NotSupportedException
            or IOException or ArgumentException or FormatException or SixLabors.ImageSharp.ImageFormatException)
        {
            return (null, $"Its layout {layout} could not be imported ({error.Message}), so the plain glass is shown.");
        }
    }
}

/// <summary>A reel's optocoupler: its type, the index window it reads at rest, and whether its
/// signal is inverted.</summary>
public sealed record Pluto5ReelOptoProfile
{
    public int Reel { get; init; }
    public int OptoType { get; init; }
    /// <summary>
    /// The defaults match type 0's window, so a record built without OfType reads like type 0.
    /// </summary>
    public int IndexStart { get; init; } = 6;
    public int IndexEnd { get; init; } = 8;
    public bool Inverted { get; init; }

    /// <summary>Each optocoupler type's (start, end) window, by type number.</summary>
    static readonly (int Start, int End)[] Table =
    [
        (6, 8), (4, 6), (1, 4), (0, 4), (6, 10), (0, 2), (118, 2), (2, 4),
        (2, 14), (4, 8), (0, 7), (0, 2),
    ];

    /// <summary>The at-rest window of an optocoupler type; an unknown type falls back to
    /// type 0's window, 6 to 8.</summary>
    public static (int Start, int End) Windows(int optoType) =>
        optoType >= 0 && optoType < Table.Length ? Table[optoType] : Table[0];

    /// <summary>One reel's profile for an optocoupler type, with that type's window.</summary>
    public static Pluto5ReelOptoProfile OfType(int reel, int optoType, bool inverted = false)
    {
        // The window comes from Windows, so an unknown type keeps its own number but gets type 0's
        // window.
        var (start, end) = Windows(optoType);
        return new Pluto5ReelOptoProfile
        {
            Reel = reel,
            OptoType = optoType,
            IndexStart = start,
            IndexEnd = end,
            Inverted = inverted,
        };
    }

    /// <summary>One profile per reel named by the layout's reel records, in reel order: the
    /// first record for a reel wins, and reels outside the count are skipped.</summary>
    public static IReadOnlyList<Pluto5ReelOptoProfile> FromRecords(
        IReadOnlyList<FmlRecord> records, int reels)
    {
        ArgumentNullException.ThrowIfNull(records);
        var named = new Dictionary<int, Pluto5ReelOptoProfile>();
        // From each reel record, common field 5 gives the reel, its first specific value gives the
        // opto type, and a non-zero field 60 marks the signal as inverted.
        foreach (var record in records.Where(r => r.Type is FmlStreamReader.Types.Reel))
        {
            var reel = (int)record.Int(5);
            // A reel number that is negative, at or above the count, or already seen is skipped,
            // so the first record for a reel wins.
            if (reel < 0 || reel >= reels || named.ContainsKey(reel))
                continue;
            named[reel] = OfType(reel, (int)record.SpecificInt(1), record.Int(60) != 0);
        }
        // Sorted by reel number, so record order does not decide the output order, and reels with
        // no record are simply absent.
        return named.Values.OrderBy(o => o.Reel).ToArray();
    }
}
