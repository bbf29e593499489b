using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Devices;
using Sellaren.Layout.Fonts;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.Phoenix2;

/// <summary>The PHOENIX2 engine's program-file handling. A program is a .gam, with its program
/// and sample image files beside it; you may open the program image alone, and you get the open
/// price key and no sound ROM (ADR-020).</summary>
public sealed class Phoenix2ProgramLayouts : IProgramLayouts
{
    public string BoardKey => "phoenix2";
    const double Width = 940, Height = 560;

    public IReadOnlyList<(string Description, string Pattern)> ProgramFilters { get; } =
        new[] { ("PHOENIX2 game set (*.gam)", "*.gam") };

    public IReadOnlyList<(string Description, string Pattern)> ImageFilters { get; } =
        new[] { ("PHOENIX2 program image (*.bin)", "*.bin") };

    /// <summary>A .gam is claimed by its SYSTEM line (a plain text read): PHOENIX2 here, PCL Maxi
    /// by the ADR-028 engine of the same layout system (ADR-020 § The second board engine).</summary>
    public bool ClaimsProgram(string path) =>
        string.Equals(Path.GetExtension(path), ".gam", StringComparison.OrdinalIgnoreCase) &&
        ClaimsGamSystem(GamFile.ReadSystem(path));

    /// <summary>Whether a .gam's SYSTEM line names this engine: "PHOENIX2", exactly, whatever the
    /// case.</summary>
    public bool ClaimsGamSystem(string? system) =>
        string.Equals(system?.Trim(), "PHOENIX2", StringComparison.OrdinalIgnoreCase);

    public bool BuildsStarters => true;

    public bool RebindsPrograms => false;

    /// <summary>A starter for a .gam or a program image alone: the game set's factory entries
    /// ride along as the layout's other-entries, and the profile is generated. An image has no
    /// sound ROM and an open price key, set in Machine > Configuration (ADR-020).</summary>
    public (LayoutBundle Bundle, string MachineName) StarterFor(string programPath, ProgramLayoutContext context)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(programPath);
        // Anything that is not a .gam is taken as a program image on its own, and a .gam is
        // synthesised for it so the steps below read one shape of set.
        var bare = !BareProgram.IsGam(programPath);
        GamFile gam;
        Phoenix2BoardSet set;
        try
        {
            gam = bare ? BareProgram.Synthesise("PHOENIX2", Path.GetFileName(programPath)) : GamFile.Load(programPath);
            set = bare ? Phoenix2BoardSet.FromImage(programPath) : Phoenix2BoardSet.FromGam(programPath);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or FormatException or UnauthorizedAccessException or ArgumentException)
        {
            // The file passed the .gam extension and SYSTEM-line test, so what fails here is its
            // content; the app reports this as a file it could not open, never a crash.
            throw new ProgramLayoutException($"'{Path.GetFileName(programPath)}' could not be opened as a PHOENIX2 {(bare ? "program image" : "game set")}: {ex.Message}", ex);
        }
        // The program and sound image are named by the set's own "ROM" entry, and keep those
        // names; "the program and sound images are read by ROM name" (ADR-020).
        var stem = Path.GetFileNameWithoutExtension(gam.Values("ROM")[0].Trim());
        // Keys are case-insensitive; a ROM entry of "game.p1" gives "game.bin" for the program and
        // "game-sound.bin" for the sample image, when the set has one.
        var roms = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase) { [stem + ".bin"] = set.ProgramRom };
        if (set.SampleRom != null) roms[stem + "-sound.bin"] = set.SampleRom;
        // Each ROM's role is read back from its key: only the "-sound.bin" entry is bound as
        // Sound, and the program image is bound as Graph; each binding carries the image's SHA-256
        // hex.
        var manifest = new LayoutManifest
        {
            Id = Guid.NewGuid().ToString("N"),
            Name = set.Name,
            Board = BoardKey,
            CanvasWidth = Width,
            CanvasHeight = Height,
            BackgroundColour = "#FF101018",
            Roms = roms.Select(r => new RomBinding(r.Key.EndsWith("-sound.bin", StringComparison.OrdinalIgnoreCase) ? RomRole.Sound : RomRole.Graph, AssetHash.Sha256Hex(r.Value))).ToList(),
            Elements = Elements(set),
        };
        // A set with no LAYOUT entry gets neither an import nor a note, and keeps the generated
        // title, displays and reels.
        var (imported, note) = ImportLayout(programPath, gam);
        Dictionary<string, byte[]>? assets = null;
        if (imported is not null)
        {
            // The import is applied over the generated manifest rather than replacing it; its
            // artwork travels as the bundle's assets beside the ROMs.
            manifest = imported.ApplyTo(manifest, []);
            assets = imported.Assets;
        }
        // The factory entries always ride along, whether or not a layout was imported.
        var bundle = new LayoutBundle(manifest, assets, roms)
        {
            ProfileJson = Phoenix2BoardSet.ProfileJson(set.Profile, set.Name),
        }.WithOtherEntries(set.FactoryEntries());
        // Three notes: a bare image says the price key and sound are left to Machine >
        // Configuration, an imported layout is named, and otherwise the plain starter is reported.
        var text = bare
            ? "A plain starter layout was built for " + set.Name + " from its program image; the price key is open and no sound ROM is fitted. " +
              "Machine > Configuration sets them."
            : imported is not null
                ? $"The layout {gam.Layout} was imported for {set.Name}, with a profile generated from its set."
                : "A starter layout was built for " + set.Name + ", with a profile generated from its set.";
        // Fonts are gathered only for an imported layout; the generated elements name no typeface
        // of their own.
        if (imported is not null)
        {
            // The layout's own typefaces are part of the layout as much as its artwork: bundle
            // the ones alongside its set and say which could not be found (ADR-050).
            var fontDirectory = Path.GetDirectoryName(Path.GetFullPath(programPath));
            var fonts = LayoutFontFiles.Collect(manifest, fontDirectory, context.FontFiles);
            bundle.WithOtherEntries(fonts.Entries);
            if (fonts.Missing.Count > 0)
                note = (note + " It is lettered in " + string.Join(", ", fonts.Missing) +
                    ", not found on this PC, so another typeface is drawn instead.").Trim();
        }
        // The import or font note, when there is one, follows the main text after a single space.
        return (bundle, note is null ? text : text + " " + note);
    }

    /// <summary>
    /// RebindsPrograms is false, so this always throws.
    /// </summary>
    public Task<ProgramRebind> RebindProgramAsync(LayoutBundle source, string? sourcePath, string programPath,
        string destinationPath, ProgramLayoutContext context) =>
        throw new ProgramLayoutException("PHOENIX2 layouts cannot be rebound to another game set yet.");

    /// <summary>A PHOENIX2 layout: the title, the alpha display, the two error digits, and a reel
    /// element to every reel of the set.</summary>
    public static IReadOnlyList<LayoutElement> Elements(Phoenix2BoardSet set)
    {
        ArgumentNullException.ThrowIfNull(set);
        var elements = new List<LayoutElement>
        {
            new TextLabelElement
            {
                Id = "title",
                Name = "Title",
                Text = set.Name,
                FontSize = 26f,
                Bold = true,
                Colour = "#FFFFD24A",
                Align = TextAlign.Center,
                X = 20d,
                Y = 14d,
                Width = 900d,
                Height = 38d,
            },
            new AlphaDisplayElement
            {
                Id = "alpha",
                Name = "Alpha display",
                Cells = 14,
                X = 170d,
                Y = 60d,
                Width = 600d,
                Height = 60d,
            },
            new SegmentDisplayElement
            {
                Id = "leds",
                Name = "Error digits",
                Channel = 0,
                Digits = 2,
                X = 800d,
                Y = 64d,
                Width = 100d,
                Height = 52d,
            },
        };
        // A profile of 0 reels still gets one reel element, and more than 6 are cut to 6, so the
        // row always fits the 940-wide canvas.
        var reels = Math.Clamp(set.Profile.Reels, 1, 6);
        var gap = 12d;
        // Centres the row of 100-wide reels with 12 between them; 3 reels give (940 - 300 - 24) /
        // 2 = 308, 6 reels give (940 - 600 - 60) / 2 = 140.
        var left = (Width - reels * 100d - (reels - 1) * gap) / 2d;
        for (var i = 0; i < reels; i++)
        {
            elements.Add(new ReelElement
            {
                Id = $"reel{i}",
                Name = $"Reel {i + 1}",
                ReelIndex = i,
                SymbolsInView = 3d,
                ShowPositionLabels = true,
                X = left + i * (100d + gap),
                Y = 150d,
                Width = 100d,
                Height = 240d,
            });
        }
        return elements;
    }

    /// <summary>Imports the set's FML layout. A layout with no readable file imports the same as
    /// before, as the plain glass.</summary>
    private static (FmlImport? Imported, string? Note) ImportLayout(string gamPath, GamFile gam)
    {
        var layout = gam.Layout;
        // Neither an import nor a note: the set names no layout.
        if (layout is null || layout.Length == 0) return (null, null);
        var folder = Path.GetDirectoryName(Path.GetFullPath(gamPath));
        // The same rules that find the program's own images: the layout file may sit under a
        // different case than the .gam's LAYOUT entry names.
        var layoutFile = SetFolder.Find(gamPath, layout);
        // A layout entry whose file is missing, or is not an .fml, still opens the set, with a
        // note in place of the artwork.
        if (layoutFile is null || !FmlImporter.IsLayoutFile(layoutFile))
            return (null, $"Its layout {layout} is not a readable .fml in the set's folder, so the plain glass is shown.");
        try
        {
            // The Phoenix2 binding maps the layout's lamps, switches, digits and reels onto this
            // board.
            return (new FmlImporter().Import(layoutFile, new Phoenix2FmlBinding()), null);
        }
        catch (Exception ex) when (ex is InvalidDataException or NotSupportedException or IOException
            or UnauthorizedAccessException or ArgumentException or FormatException or ImageFormatException)
        {
            // A layout that cannot be read: the starter opens without its artwork rather than
            // refusing the set, and the note says so.
            return (null, $"Its layout {layout} could not be imported ({ex.Message}), so the plain glass is shown.");
        }
    }
}
