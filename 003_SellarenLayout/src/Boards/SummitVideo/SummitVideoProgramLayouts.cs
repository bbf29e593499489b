/*
 * Recognises Push-Over inputs (a set that SummitVideoBoardSet.IsSet accepts, or a `.gam` whose
 * System is SUMMITVIDEO) and turns them into a starter layout bundle. StarterFor loads the board
 * set and stores its joined program as the bundle's one game asset. It then lays out the title,
 * the monitor and the panel buttons from Elements on a fixed canvas. For a claimed `.gam` it
 * imports the FML layout over that manifest and packs any fonts it finds. It returns the bundle
 * with a summary built from import notes, file mismatches and font warnings, and it always refuses
 * rebinding.
 */
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Fonts;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.SummitVideo;

/// <summary>The Push-Over program-ROM and starter rules, held by the registry.</summary>
public sealed class SummitVideoProgramLayouts : IProgramLayouts
{
    /// <summary>
    /// Elements relies on these: the 256-wide monitor sits at X = (560 - 256) / 2 = 152, and the
    /// five-column button grid ends at 20 + 4 * 104 + 96 = 532.
    /// </summary>
    private const double Width = 560d;
    private const double Height = 560d;

    public string BoardKey => "summitvideo";

    // A Push-Over set (pushover.zip or its ROMs), or a .gam that names SUMMITVIDEO.
    public bool ClaimsProgram(string? path) =>
        SummitVideoBoardSet.IsSet(path) ||
        (System.IO.Path.GetExtension(path) is { } extension
            && string.Equals(extension, ".gam", System.StringComparison.OrdinalIgnoreCase)
            && GamFile.ReadSystem(path) is { } system
            && ClaimsGamSystem(system));

    public bool ClaimsGamSystem(string? system) =>
        string.Equals(system?.Trim(), "SUMMITVIDEO", System.StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Only a System of exactly SUMMIT, compared case-insensitively and without trimming, gets a
    /// reason; every other value, SUMMITVIDEO included, returns null.
    /// </summary>
    public string? NotEmulatedReason(string? system)
    {
        if (!string.Equals(system, "SUMMIT", System.StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        return "This game set is for Summit Coin's 8035 reel board (System SUMMIT), which SELLAREN does not emulate "
            + "yet. SELLAREN runs Summit Coin's video board (System SUMMITVIDEO, Push-Over).";
    }

    public bool BuildsStarters => true;
    public bool RebindsPrograms => false;

    /// <summary>
    /// Built once from the board set's file lists and appended to errors where one file cannot
    /// stand for the whole set.
    /// </summary>
    private static readonly string NeedsWholeSet =
        $"it needs the program ROMs {string.Join(", ", SummitVideoBoardSet.ProgramFiles)} and the character ROMs "
        + $"{string.Join(", ", SummitVideoBoardSet.GraphicsFiles)}. Open MAME's pushover.zip, or po40.bin "
        + "with the other six beside it.";

    /// <summary>
    /// A starter: the set's board profile, the title, the video screen and the front-panel buttons. A
    /// `.gam` this registry claims has its layout imported over the starter, with the fonts it is
    /// lettered in packed beside it when they are found.
    /// </summary>
    public (LayoutBundle Bundle, string MachineName) StarterFor(string programPath, ProgramLayoutContext context)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(programPath);
        // Marks a `.gam` this registry claims; the same flag later decides whether the FML import
        // runs and which summary wording is used.
        var gam = BareProgram.IsGam(programPath) && ClaimsProgram(programPath);
        if (!SummitVideoBoardSet.IsSet(programPath) && !gam)
        {
            // A `.gam` this registry doesn't claim falls through here, and its `ROMn` names are not a set.
            throw new ProgramLayoutException(
                $"'{System.IO.Path.GetFileName(programPath)}' is a bare program image, and the {BoardKey} board "
                + $"(Push-Over) cannot start from one file: {NeedsWholeSet}");
        }
        // A missing file is rethrown with the NeedsWholeSet hint; I/O, data, access and argument
        // failures keep only their message; any other exception passes through unchanged.
        SummitVideoBoardSet set;
        try
        {
            set = SummitVideoBoardSet.FromFiles(programPath);
        }
        catch (System.IO.FileNotFoundException exception)
        {
            throw new ProgramLayoutException(
                $"'{System.IO.Path.GetFileName(programPath)}' could not be opened as Push-Over: {exception.Message} {NeedsWholeSet}",
                exception);
        }
        catch (Exception exception) when (exception is System.IO.IOException or System.IO.InvalidDataException
            or System.UnauthorizedAccessException or ArgumentException)
        {
            throw new ProgramLayoutException(
                $"'{System.IO.Path.GetFileName(programPath)}' could not be opened as Push-Over: {exception.Message}", exception);
        }
        // Case-insensitive, with po40.bin holding the joined program, so the manifest gets exactly
        // one Game ROM binding, keyed by that data's SHA-256.
        var assets = new Dictionary<string, byte[]>(System.StringComparer.OrdinalIgnoreCase)
        {
            ["po40.bin"] = set.ProgramRom,
        };
        // The Guid's "N" format is 32 hex digits without hyphens, so each starter gets a fresh id.
        var manifest = new LayoutManifest
        {
            Id = System.Guid.NewGuid().ToString("N"),
            Name = set.Name,
            Board = BoardKey,
            CanvasWidth = Width,
            CanvasHeight = Height,
            BackgroundColour = "#FF101018",
            Roms = [.. assets.Select(r => new RomBinding(RomRole.Game, AssetHash.Sha256Hex(r.Value)))],
            Elements = Elements(set),
        };
        var imported = gam ? GamFile.Load(programPath) : null;
        FmlImport? fml = null;
        string? warning = null;
        if (imported is not null)
        {
            (fml, warning) = GamLayoutImport.Import(programPath, imported, new SummitVideoFmlBinding());
        }
        // Stays null without an import, so the bundle then carries no FML assets.
        Dictionary<string, byte[]>? assetsForFml = null;
        if (fml is not null)
        {
            var fmlName = imported!.Game?.Trim();
            // The title becomes the `.gam`'s trimmed Game value, or the set's name when that is
            // blank.
            manifest = fml.ApplyTo(manifest with { Name = fmlName is { Length: > 0 } value ? value : manifest.Name }, [], null);
            assetsForFml = fml.Assets;
        }
        // A starter keeps the Push-Over ROM files as well as the bundle's one program file.
        var bundle = new LayoutBundle(manifest, assetsForFml, assets, null)
            {
                ProfileJson = SummitVideoBoardSet.ProfileJson(set.Profile, set.Name),
            }
            .WithOtherEntries(set.FactoryEntries());
        // Fonts are looked for beside the `.gam` and in the context's font files; a missing
        // typeface replaces any warning the import returned.
        if (fml is not null)
        {
            var found = LayoutFontFiles.Collect(manifest, System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(programPath)),
                context.FontFiles);
            bundle = bundle.WithOtherEntries(found.Entries);
            if (found.Missing.Count > 0)
            {
                warning =
                    $"It is lettered in {string.Join(", ", found.Missing)}, not found on this PC, so another typeface is drawn instead.";
            }
        }
        // Three wordings: imported layout with its sidecar note, a claimed `.gam` whose import
        // gave no layout, or a plain set.
        var summary = fml is not null
            ? $"The layout {imported!.Layout} was imported for {set.Name}.{Sentence(fml.SidecarSummary)}"
            : gam
                ? $"A plain starter layout was built for {set.Name}."
                : $"A starter layout was built for {set.Name}.";
        // Mismatches name files that differ from MAME's pushover.
        if (set.Mismatches.Count > 0)
        {
            summary += $" These files differ from MAME's pushover: {string.Join(", ", set.Mismatches)}.";
        }
        return (bundle, summary + Sentence(warning));
    }

    /// <summary>
    /// Adds a leading space so pieces join as sentences; null or blank text adds nothing.
    /// </summary>
    private static string Sentence(string? text) =>
        string.IsNullOrWhiteSpace(text) ? string.Empty : " " + text;

    public Task<ProgramRebind?> RebindProgramAsync(
        LayoutBundle source, string? sourcePath, string programPath, string destinationPath, ProgramLayoutContext context) =>
        throw new ProgramLayoutException("Push-Over layouts cannot be rebound to another set.");

    /// <summary>
    /// The title, the monitor, and the front-panel buttons below it: holds, cancel, start, the
    /// right/left/down/up selects, test, and the coin inputs.
    /// </summary>
    public static IReadOnlyList<LayoutElement> Elements(SummitVideoBoardSet set)
    {
        ArgumentNullException.ThrowIfNull(set);
        var list = new List<LayoutElement>
        {
            new TextLabelElement { Id = "title", Name = "Title", Text = set.Name,
                FontSize = 24, Bold = true, Colour = "#FFFFD24A", Align = TextAlign.Center,
                X = 20, Y = 8, Width = 520, Height = 34 },
            new VideoScreenElement { Id = "monitor", Name = "Monitor", Source = 0, Fit = ImageFit.Uniform,
                X = (Width - 256) / 2, Y = 48, Width = 256, Height = 256 },
        };
        // Five buttons per row: index 7 (DOWN) gets X = 20 + (7 % 5) * 104 = 228 and Y = 320 + (7
        // / 5) * 70 = 390; the last row of the 13 buttons sits at Y = 460 and ends at 520.
        for (var i = 0; i < Panel.Length; i++)
        {
            list.Add(new ButtonElement
            {
                Id = "btn" + i.ToString(System.Globalization.CultureInfo.InvariantCulture),
                Name = Panel[i].Label, Caption = Panel[i].Label,
                Input = Panel[i].Bit.ToString(System.Globalization.CultureInfo.InvariantCulture),
                X = 20 + (i % 5) * 104, Y = 320 + (i / 5) * 70, Width = 96, Height = 60,
            });
        }
        return list;
    }

    /// <summary>
    /// File-dialog filters for the three inputs ClaimsProgram accepts.
    /// </summary>
    public IReadOnlyList<(string Description, string Pattern)> ProgramFilters { get; } =
    [
        ("Push-Over (MAME pushover.zip)", "*.zip"), ("Push-Over program ROM (po40.bin)", "po40.bin"),
        ("SUMMITVIDEO game set (*.gam)", "*.gam"),
    ];

    /// <summary>Each front-panel button's caption and the input bit it presses.</summary>
    private static readonly (string Label, int Bit)[] Panel =
    [
        ("HOLD 1", 3), ("HOLD 2", 4), ("HOLD 3", 5), ("CANCEL", 18),
        ("START", 24), ("RIGHT", 8), ("LEFT", 10), ("DOWN", 12), ("UP", 13),
        ("TEST", 0), ("50p", 26), ("TOKEN", 28), ("CASH", 29),
    ];
}
