/*
 * Builds starter layout bundles for MACH2000E programs, given either a .gam game set or a bare
 * joined program image. StarterFor loads the board set, generates a manifest whose elements come
 * from Elements, and, for a game set naming a readable .fml, lays the imported layout over that
 * manifest and gathers its fonts. The bundle carries the joined program as its only program entry
 * plus profile JSON drafted from the set, and a user message explains which path was taken.
 * Rebinding to another set is always refused.
 */
using System.IO;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Fonts;
using Sellaren.Layout.Import;
using Sellaren.Core.Buttons;
using Sellaren.Core.Boards.Mach2000;
using System.Globalization;
using System.Threading.Tasks;

namespace Sellaren.Layout.Boards.Mach2000;

/// <summary>Starter layouts for Mach 2000 Revolution game sets and joined program images.</summary>
public sealed class Mach2000RevolutionProgramLayouts : IProgramLayouts
{
    /// <summary>
    /// Canvas size in layout units; Width also centres the reel row in Elements.
    /// </summary>
    private const double Width = 940;
    private const double Height = 640;

    public string BoardKey => "mach2000e";

    /// <summary>
    /// Only .gam files whose system reads MACH2000E are claimed here; bare .bin images are not.
    /// </summary>
    public bool ClaimsProgram(string path)
        => string.Equals(Path.GetExtension(path), ".gam", StringComparison.OrdinalIgnoreCase)
           && ClaimsGamSystem(GamFile.ReadSystem(path));

    public bool ClaimsGamSystem(string? system)
        => string.Equals(system?.Trim(), "MACH2000E", StringComparison.OrdinalIgnoreCase);

    public bool BuildsStarters => true;

    public bool RebindsPrograms => false;

    public (LayoutBundle Bundle, string MachineName) StarterFor(string programPath, ProgramLayoutContext context)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(programPath);
        // Anything that is not a .gam is treated as a bare joined image, and a GamFile is
        // synthesised for it.
        var bare = !BareProgram.IsGam(programPath);
        GamFile gam;
        Mach2000RevolutionBoardSet set;
        try
        {
            gam = bare ? BareProgram.Synthesise("MACH2000E", Path.GetFileName(programPath)) : GamFile.Load(programPath);
            set = bare ? Mach2000RevolutionBoardSet.FromImage(programPath) : Mach2000RevolutionBoardSet.FromGam(programPath);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or FormatException or UnauthorizedAccessException or ArgumentException)
        {
            // Only the listed exception types are wrapped; any other exception propagates
            // unchanged.
            throw new ProgramLayoutException($"'{Path.GetFileName(programPath)}' could not be opened as a MACH2000E {(bare ? "program image" : "game set")}: {ex.Message}", ex);
        }

        var program = set.ProgramJoined;
        // The stored program entry is this name plus ".bin": the image's own name for a bare file,
        // otherwise the first program file named by the set.
        var programName = Path.GetFileNameWithoutExtension(bare ? programPath : Mach2000RevolutionBoardSet.ProgramFiles(gam).Item1);
        var manifest = new LayoutManifest
        {
            Id = Guid.NewGuid().ToString("N"),
            Name = set.Name,
            Board = "mach2000e",
            CanvasWidth = Width,
            CanvasHeight = Height,
            BackgroundColour = "#FF101018",
            Roms = [new RomBinding(RomRole.Game, AssetHash.Sha256Hex(program))],
            Elements = Elements(set),
        };

        FmlImport? import = null;
        string? note = null;
        // Only a game set can name a layout to import.
        if (!bare)
            (import, note) = ImportLayout(programPath, gam);

        Dictionary<string, byte[]>? assets = null;
        if (import is not null)
        {
            // The imported layout replaces the generated manifest, and its assets become the
            // bundle's asset map.
            manifest = import.ApplyTo(manifest, Array.Empty<LayoutElement>(), null);
            assets = import.Assets;
        }

        var bundle = new LayoutBundle(manifest, assets, new Dictionary<string, byte[]> { [programName + ".bin"] = program }, null)
        {
            ProfileJson = Mach2000RevolutionBoardSet.ProfileJson(set.Profile, set.Name),
        };

        // An import takes precedence, then the bare-image case, then a plain starter for a game
        // set.
        var message = import is not null
            ? $"The layout {gam.Layout} was imported for {set.Name}, with a profile drafted from its set."
            : bare
                ? "A plain starter layout was built for " + set.Name + " from its joined program image (master then slave); coins, Start and reels are the MACH2000A's. Machine > Configuration sets them."
                : "A starter layout was built for " + set.Name + ", with a profile drafted from its set.";

        if (import is not null)
        {
            // Fonts are sought beside the program file and in the context's font files; each
            // missing name is added to the note.
            var fonts = LayoutFontFiles.Collect(manifest, Path.GetDirectoryName(Path.GetFullPath(programPath)), context.FontFiles);
            bundle.WithOtherEntries(fonts.Entries);
            if (fonts.Missing.Count > 0)
                note = (note + " It is lettered in " + string.Join(", ", fonts.Missing) + ", not found on this PC, so another typeface is drawn instead.").Trim();
        }

        return (bundle, note is null ? message : message + " " + note);
    }

    /// <summary>
    /// Always throws, in line with RebindsPrograms being false.
    /// </summary>
    public Task<ProgramRebind> RebindProgramAsync(LayoutBundle source, string sourcePath, string programPath, string destinationPath, ProgramLayoutContext context)
        => throw new ProgramLayoutException("MACH2000E layouts cannot be rebound to another game set yet.");

    public static IReadOnlyList<LayoutElement> Elements(Mach2000RevolutionBoardSet set)
    {
        ArgumentNullException.ThrowIfNull(set);
        var elements = new List<LayoutElement>
        {
            new TextLabelElement
            {
                Id = "title", Name = "Title", Text = set.Name, FontSize = 26, Bold = true, Colour = "#FFFFD24A",
                Align = TextAlign.Center, X = 20, Y = 14, Width = 900, Height = 38,
            },
        };

        // The reel count is clamped to 1 to 4. With 3 reels, left = (940 - 300 - 24) / 2 = 308, so
        // the reels sit at 308, 420 and 532, leaving a 308 margin on each side.
        var reels = Math.Clamp(set.Profile.Reels, 1, 4);
        var left = (Width - reels * 100 - (reels - 1) * 12) / 2;
        for (var r = 0; r < reels; r++)
        {
            elements.Add(new ReelElement
            {
                Id = $"reel{r}", Name = $"Reel {r + 1}", ReelIndex = r, SymbolsInView = 3, ShowPositionLabels = true,
                X = left + r * 112, Y = 130, Width = 100, Height = 240,
            });
        }

        (string Caption, CabinetButton Button, int Input, int Key)[] buttons =
        [
            ("HOLD 1", CabinetButton.Hold1, 3, 90),
            ("HOLD 2", CabinetButton.Hold2, 4, 88),
            ("HOLD 3", CabinetButton.Hold3, 5, 67),
            ("COLLECT", CabinetButton.Collect, 7, 66),
            ("START", CabinetButton.Start, set.Profile.StartInput >= 0 ? set.Profile.StartInput : 0, 32),
        ];
        // Hold and Collect use fixed inputs; Start uses the profile's StartInput, or input 0 when
        // that is -1.
        for (var i = 0; i < buttons.Length; i++)
        {
            // Buttons are 100 wide at a 110 step from x = 20, so the five span 20 to 560.
            elements.Add(new ButtonElement
            {
                Id = "btn" + i.ToString(CultureInfo.InvariantCulture),
                Name = buttons[i].Caption,
                Caption = buttons[i].Caption,
                Input = buttons[i].Input.ToString(CultureInfo.InvariantCulture),
                Key = new KeyChord(buttons[i].Key, 0),
                Button = buttons[i].Button,
                LitColour = "#FFE04030",
                X = 20 + i * 110, Y = 470, Width = 100, Height = 60,
            });
        }

        var x = 20.0;
        foreach (var (_, pence) in set.Profile.Coins())
        {
            // When no Denomination matches the pence value, the raw pence value is carried in
            // CoinPence instead.
            var denomination = Mach2000Panel.Denomination(pence);
            elements.Add(new ButtonElement
            {
                Id = "coin" + pence.ToString(CultureInfo.InvariantCulture),
                Name = "Coin " + Mach2000Panel.CoinLabel(pence),
                Caption = Mach2000Panel.CoinLabel(pence),
                Coin = denomination,
                CoinPence = denomination.HasValue ? null : pence,
                X = x, Y = 550, Width = 56, Height = 44,
            });
            // Coin buttons are 56 wide at a 66 step, placed at 20, 86, 152 and so on.
            x += 66;
        }

        return elements;
    }

    private static (FmlImport?, string?) ImportLayout(string gamPath, GamFile gam)
    {
        // With no layout named, there is neither an import nor a note.
        if (gam.Layout is not { Length: > 0 } layout)
            return (null, null);
        var path = SetFolder.Find(gamPath, layout);
        if (path is null || !FmlImporter.IsLayoutFile(path))
            return (null, "Its layout " + layout + " is not a readable .fml in the set's folder, so the plain glass is shown.");
        try
        {
            return (new FmlImporter(null).Import(path, new Mach2000RevolutionFmlBinding()), null);
        }
        catch (Exception ex) when (ex is InvalidDataException or NotSupportedException or IOException or UnauthorizedAccessException or ArgumentException or FormatException or SixLabors.ImageSharp.ImageFormatException)
        {
            return (null, $"Its layout {layout} could not be imported ({ex.Message}), so the plain glass is shown.");
        }
    }

    /// <summary>
    /// File-dialog filters: game sets for programs, joined images for bare .bin files.
    /// </summary>
    public IReadOnlyList<(string Description, string Pattern)> ProgramFilters { get; } = [("MACH2000E game set (*.gam)", "*.gam")];

    public IReadOnlyList<(string Description, string Pattern)> ImageFilters { get; } = [("MACH2000E joined program image (*.bin)", "*.bin")];
}
