using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using SixLabors.ImageSharp;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Fonts;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.Pyramid;

/// <summary>
/// The layouts for PHOENIX game sets, driven on the Pyramid board: a title, an alpha display and
/// one reel per drive.
/// </summary>
public sealed class PyramidProgramLayouts : IProgramLayouts
{
    /// <inheritdoc />
    public string BoardKey => "pyramid";

    /// <summary>The play surface, 940×560.</summary>
    private const double Width = 940, Height = 560;

    /// <inheritdoc />
    /// <remarks>Only a <c>.gam</c> whose <c>SYSTEM</c> line is <c>PHOENIX</c>.</remarks>
    public bool ClaimsProgram(string path) =>
        string.Equals(Path.GetExtension(path), ".gam", StringComparison.OrdinalIgnoreCase)
        && ClaimsGamSystem(GamFile.ReadSystem(path));

    /// <inheritdoc />
    public bool ClaimsGamSystem(string? system) =>
        string.Equals(system?.Trim(), "PHOENIX", StringComparison.OrdinalIgnoreCase);

    /// <inheritdoc />
    public bool BuildsStarters => true;

    /// <inheritdoc />
    /// <remarks>Their runnable format is a <c>.gam</c>, which the consolidate's siblings do not cover.</remarks>
    public bool RebindsPrograms => false;

    /// <summary>The filters for a picked <c>.gam</c>.</summary>
    public IReadOnlyList<(string Description, string Pattern)> ProgramFilters { get; } =
    [
        ("PHOENIX game set (*.gam)", "*.gam"),
    ];

    /// <summary>The filters for a picked program image, a <c>.bin</c> next to one.</summary>
    public IReadOnlyList<(string Description, string Pattern)> ImageFilters { get; } =
    [
        ("PHOENIX program image (*.bin)", "*.bin"),
    ];

    /// <inheritdoc />
    public (LayoutBundle Bundle, string MachineName) StarterFor(string programPath, ProgramLayoutContext context)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(programPath);

        // Any path that is not a .gam is taken as a bare program image.
        var bare = !BareProgram.IsGam(programPath);
        GamFile gam;
        PyramidBoardSet set;
        try
        {
            // A bare program image carries no catalogue, so it is given a minimal stand-in and
            // its board set built straight from the image.
            gam = bare
                ? BareProgram.Synthesise("PHOENIX", Path.GetFileName(programPath))
                : GamFile.Load(programPath);
            set = bare ? PyramidBoardSet.FromImage(programPath) : PyramidBoardSet.FromGam(programPath);
        }
        catch (Exception exception) when (exception is IOException or InvalidDataException or FormatException
                                              or UnauthorizedAccessException or ArgumentException)
        {
            // Only the listed failures are reworded as a ProgramLayoutException; any other
            // exception passes through unchanged.
            throw new ProgramLayoutException(
                $"'{Path.GetFileName(programPath)}' could not be opened as a PHOENIX {(bare ? "program image" : "game set")}: {exception.Message}", exception);
        }

        // The ROM key is the first ROM entry's bare file name with ".bin" put back, so
        // "roms/abc.hex" becomes "abc.bin".
        var rom = Path.GetFileNameWithoutExtension(gam.Values("ROM")[0].Trim());
        var roms = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase)
        {
            [rom + ".bin"] = set.ProgramRom,
        };
        // Each call gets a fresh id, 32 hex digits with no hyphens, so two starters for the same
        // set never share one.
        var manifest = new LayoutManifest
        {
            Id = Guid.NewGuid().ToString("N"),
            Name = set.Name,
            Board = "pyramid",
            CanvasWidth = Width,
            CanvasHeight = Height,
            BackgroundColour = "#FF101018",
            Roms = [.. roms.Select(r => new RomBinding(RomRole.Game, AssetHash.Sha256Hex(r.Value)))],
            Elements = Elements(set),
        };
        var layoutImport = ImportLayout(programPath, gam);
        var imported = layoutImport.Import;
        var note = layoutImport.Warning;
        Dictionary<string, byte[]>? assets = null;
        if (imported is not null)
        {
            // An imported layout is applied over the built starter, which is its base.
            manifest = imported.ApplyTo(manifest, [], null);
            assets = imported.Assets;
        }

        var bundle = new LayoutBundle(manifest, assets, roms, null) { ProfileJson = PyramidBoardSet.ProfileJson(set.Profile, set.Name) }
            .WithOtherEntries(set.FactoryEntries());
        // A bare image takes precedence over an import in choosing the message.
        var status = bare
            ? "A plain starter layout was built for " + set.Name + " from its program image; no battery is fitted and the reels are the board's default. Machine > Configuration sets them."
            : imported is not null
                ? $"The layout {gam.Layout} was imported for {set.Name}, with a profile generated from its set."
                : "A starter layout was built for " + set.Name + ", with a profile generated from its set.";
        // Fonts are gathered only for an imported layout; the starter's own elements do not need
        // them.
        if (imported is not null)
        {
            // Carry the layout's fonts in too, or the lettering comes out as a different typeface.
            var fonts = LayoutFontFiles.Collect(manifest,
                Path.GetDirectoryName(Path.GetFullPath(programPath)), context.FontFiles);
            bundle.WithOtherEntries(fonts.Entries);
            if (fonts.Missing.Count > 0)
            {
                // Trim drops the leading space left when note was null, since null plus a string
                // is just that string.
                note = (note + " It is lettered in " + string.Join(", ", fonts.Missing) + ", not found on this PC, so another typeface is drawn instead.").Trim();
            }
        }

        // Any warning is appended after the status, never in place of it.
        return (bundle, note is null ? status : status + " " + note);
    }

    /// <inheritdoc />
    /// <remarks>The runnable files here are a <c>.gam</c>, refused by the consolidate's guard before it is called.</remarks>
    public Task<ProgramRebind> RebindProgramAsync(
        LayoutBundle source, string sourcePath, string programPath, string destinationPath, ProgramLayoutContext context) =>
        throw new ProgramLayoutException("PHOENIX layouts cannot be rebound to another game set yet.");

    /// <summary>
    /// The layout elements of a PHOENIX board set: the title, the displays, and one reel per drive.
    /// </summary>
    public static IReadOnlyList<LayoutElement> Elements(PyramidBoardSet set)
    {
        ArgumentNullException.ThrowIfNull(set);
        var elements = new List<LayoutElement>
        {
            new TextLabelElement
            {
                Id = "title", Name = "Title", Text = set.Name, FontSize = 26, Bold = true,
                Colour = "#FFFFD24A", Align = TextAlign.Center, X = 20, Y = 14, Width = 900, Height = 38,
            },
            new AlphaDisplayElement
            {
                Id = "alpha", Name = "Alpha display", Cells = 14,
                X = 170, Y = 60, Width = 600, Height = 60,
            },
        };

        // The drives sit across the glass in order, centred.
        var reels = Math.Clamp(set.Profile.Reels, 1, 4);
        var gap = 12d;
        var reelWidth = 100d;
        // The row is centred on the 940 width. With 4 reels it spans 4×100 + 3×12 = 436, so left =
        // (940 − 436) / 2 = 252, and the reels sit at x = 252, 364, 476 and 588.
        var left = (Width - ((reels * reelWidth) + ((reels - 1) * gap))) / 2d;
        // ReelIndex counts from 0, while the visible name counts from 1.
        for (var reel = 0; reel < reels; reel++)
        {
            elements.Add(new ReelElement
            {
                Id = $"reel{reel}", Name = $"Reel {reel + 1}", ReelIndex = reel,
                SymbolsInView = 3, ShowPositionLabels = true,
                X = left + (reel * (reelWidth + gap)), Y = 150, Width = reelWidth, Height = 240,
            });
        }

        return elements;
    }

    /// <summary>
    /// Imports the set's .fml when its .gam names one and the file is to hand. A game may have no
    /// layout, or a file that cannot be read; that is reported rather than broken, because the
    /// program stands on its own.
    /// </summary>
    private static (FmlImport? Import, string? Warning) ImportLayout(string gamPath, GamFile gam)
    {
        var name = gam.Layout;
        // A set that names no layout is not an error, so it returns no import and no warning.
        if (name is null or { Length: 0 })
        {
            return (null, null);
        }

        _ = Path.GetDirectoryName(Path.GetFullPath(gamPath));
        var found = SetFolder.Find(gamPath, name);
        // A named layout that is missing or not an .fml gives a warning, and the starter is used.
        if (found is null || !FmlImporter.IsLayoutFile(found))
        {
            return (null, $"Its layout {name} is not a readable .fml in the set's folder, so the plain glass is shown.");
        }

        try
        {
            return (new FmlImporter().Import(found, new PyramidFmlBinding()), null);
        }
        catch (Exception exception) when (exception is InvalidDataException or NotSupportedException
                                              or IOException or UnauthorizedAccessException or ArgumentException
                                              or FormatException or SixLabors.ImageSharp.ImageFormatException)
        {
            // The listed read and format failures become a warning, so the starter still gets
            // built; any other exception propagates.
            return (null, $"Its layout {name} could not be imported ({exception.Message}), so the plain glass is shown.");
        }
    }
}
