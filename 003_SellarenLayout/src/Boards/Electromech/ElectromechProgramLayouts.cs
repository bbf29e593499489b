using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Sellaren.Core.Boards.Electrocoin;
using Sellaren.Core.Boards.Electromech;
using Sellaren.Core.Boards.Electromech.Netlist;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.Electromech;

/// <summary>
/// Claims ELECTRO game sets (.gam) and bare circuits, and builds a starter layout for them: a reel
/// window per reel and a button per wired switch, with a profile drafted from the circuit, or the
/// set's own .fml layout when it has a readable one.
///
/// Rebinding a layout to another circuit is not supported yet.
/// </summary>
public sealed class ElectromechProgramLayouts : IProgramLayouts
{
    /// <summary>
    /// These sizes also set the title width, the reel centring and the button grid in Elements.
    /// </summary>
    private const double Width = 940, Height = 600;

    public string BoardKey => ElectromechBoardSet.BoardKey;

    public bool ClaimsProgram(string path) =>
        string.Equals(Path.GetExtension(path), ".gam", StringComparison.OrdinalIgnoreCase) &&
        ClaimsGamSystem(GamFile.ReadSystem(path));

    public bool ClaimsImage(ReadOnlySpan<byte> image, string fileName) => EmNetlist.LooksLikeNetlist(image);

    public bool ClaimsGamSystem(string? system) => string.Equals(system?.Trim(), "ELECTRO", StringComparison.OrdinalIgnoreCase);

    public bool BuildsStarters => true;

    public bool RebindsPrograms => false;

    public (LayoutBundle Bundle, string MachineName) StarterFor(string programPath, ProgramLayoutContext context)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(programPath);

        // Anything that is not a .gam is taken as a bare circuit. A .gam is synthesised for it so
        // the rest of the method runs the same way.
        bool bare = !BareProgram.IsGam(programPath);
        GamFile gam;
        ElectromechBoardSet set;
        try
        {
            gam = bare ? BareProgram.Synthesise("ELECTRO", Path.GetFileName(programPath)) : GamFile.Load(programPath);
            set = bare ? ElectromechBoardSet.FromImage(programPath) : ElectromechBoardSet.FromGam(programPath);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or FormatException
                                        or UnauthorizedAccessException or ArgumentException)
        {
            // Only the listed exception types are rewrapped with the file name. Any other
            // exception passes through unchanged.
            throw new ProgramLayoutException(
                $"'{Path.GetFileName(programPath)}' could not be opened as an ELECTRO {(bare ? "circuit" : "game set")}: {ex.Message}",
                ex);
        }

        // One ROM file: the netlist doubles as it, under the name the .gam gives it, so
        // ClaimsImage finds it again on reopen.
        var roms = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase)
        {
            [Path.ChangeExtension(Path.GetFileName(gam.Rom.Trim()), ".bin")] = set.Netlist
        };

        // A fresh Id is made on every call, so two starters for the same set are separate layouts.
        // ROMs are bound by SHA-256 of the netlist bytes.
        var manifest = new LayoutManifest
        {
            Id = Guid.NewGuid().ToString("N"),
            Name = set.Name,
            Board = BoardKey,
            CanvasWidth = Width,
            CanvasHeight = Height,
            BackgroundColour = "#FF101018",
            Roms = roms.Select(r => new RomBinding(RomRole.Game, AssetHash.Sha256Hex(r.Value))).ToList(),
            Elements = Elements(set)
        };

        (FmlImport? import, string? fontNotes) = ImportLayout(programPath, gam, set.Profile);
        Dictionary<string, byte[]>? assets = null;
        if (import is not null)
        {
            // The imported layout is applied over the generated manifest, and its assets replace
            // the null asset set.
            manifest = import.ApplyTo(manifest, [], null);
            assets = import.Assets;
        }

        // The profile travels in the bundle whether or not a layout came with it, so the board opens
        // with the answers already worked: which switch starts a game, which coins and payouts are
        // wired, and where each reel stops, instead of asking Machine -> Configuration about all of it.
        var bundle = new LayoutBundle(manifest, assets, roms)
        {
            ProfileJson = ElectromechBoardSet.ProfileJson(set.Profile, set.Name)
        };

        string kept = bare
                          ? $"A plain starter layout was built for {set.Name} from its circuit alone, with a profile drafted from it. Machine > Configuration sets the rest."
                          : import is null
                                ? $"A starter layout was built for {set.Name}, with a profile drafted from its circuit."
                                : $"The layout {gam.Layout} was imported for {set.Name}, with a profile drafted from its circuit.";

        if (import is not null)
        {
            // Fonts are gathered only for an imported layout. They are looked for beside the
            // program file and among the context's font files.
            Layout.Fonts.LayoutFontFiles.Found fonts = Layout.Fonts.LayoutFontFiles.Collect(
                manifest, Path.GetDirectoryName(Path.GetFullPath(programPath))!, context.FontFiles);
            bundle.WithOtherEntries(fonts.Entries);
            if (fonts.Missing.Count > 0)
            {
                // A null fontNotes concatenates as empty, and Trim drops the leading space that
                // leaves.
                fontNotes = (fontNotes + " It is lettered in " + string.Join(", ", fonts.Missing)
                             + ", not found on this PC, so another typeface is drawn instead.").Trim();
            }
        }

        return (bundle, fontNotes is null ? kept : $"{kept} {fontNotes}");
    }

    public Task<ProgramRebind> RebindProgramAsync(LayoutBundle source, string sourcePath,
                                                  string programPath, string destinationPath,
                                                  ProgramLayoutContext context) =>
        throw new ProgramLayoutException(
            "ELECTRO layouts cannot be rebound to another circuit yet.");

    /// <summary>
    /// The layout the circuit stands for: a title, one reel window per reel, and one button for each
    /// switch the circuit wires, carrying its coin value where the profile gives one.
    /// </summary>
    public static IReadOnlyList<LayoutElement> Elements(ElectromechBoardSet set)
    {
        ArgumentNullException.ThrowIfNull(set);

        ElectromechBoard machine = set.CreateElectromechBoard();
        var elements = new List<LayoutElement>
        {
            new TextLabelElement
            {
                Id = "title", Name = "Title", Text = set.Name,
                FontSize = 26, Bold = true, Colour = "#FFFFD24A", Align = TextAlign.Center,
                X = 20, Y = 14, Width = Width - 40, Height = 38
            }
        };

        // Math.Max keeps the centring sum positive when the circuit has no reels. The loop below
        // still adds none. With 4 reels: 4*100 + 3*12 = 436, so left = (940 - 436) / 2 = 252.
        int reels = Math.Max(1, machine.Circuit.Reels.Count);
        double window = 100, gap = 12;
        double left = (Width - (reels * window + (reels - 1) * gap)) / 2;
        for (int reel = 0; reel < machine.Circuit.Reels.Count; reel++)
        {
            elements.Add(new ReelElement
            {
                Id = $"reel{reel}", Name = $"Reel {reel + 1}", ReelIndex = reel,
                SymbolsInView = 3, ShowPositionLabels = true,
                X = left + reel * (window + gap), Y = 70, Width = window, Height = 240
            });
        }

        // Buttons run six to a row, 150 apart, in rows 60 apart starting at y 340. Switch 7 lands
        // at x 170, y 400.
        for (int input = 0; input < machine.Circuit.Switches.Count; input++)
        {
            string name = machine.Circuit.Switches[input].Name;
            // The first coin on this switch gives the button's value. With no such coin it is
            // null.
            int? pence = set.Profile.Coins.FirstOrDefault(c => c.Switch == input)?.Pence;

            elements.Add(new ButtonElement
            {
                Id = $"switch{input}", Name = name, Caption = name,
                Input = input.ToString(System.Globalization.CultureInfo.InvariantCulture),
                CoinPence = pence,
                X = 20 + (input % 6) * 150, Y = 340 + (input / 6) * 60, Width = 140, Height = 48
            });
        }

        return elements;
    }

    /// <summary>The .fml that backs this .gam, read and checked, or a note saying why not.</summary>
    private static (FmlImport? Import, string? Note) ImportLayout(string gamPath, GamFile gam, ElectromechProfile profile)
    {
        string? name = gam.Layout;
        // A .gam that names no layout gives neither an import nor a note.
        if (name is not { Length: > 0 })
        {
            return (null, null);
        }

        string? found = SetFolder.Find(gamPath, name);
        if (found is null || !FmlImporter.IsLayoutFile(found))
        {
            return (null, $"Its layout {name} is not a readable .fml in the set's folder, so the plain glass is shown.");
        }

        try
        {
            // The profile's start switch and coins are passed to the binding for the imported
            // layout.
            return (new FmlImporter().Import(found, new ElectromechFmlBinding(profile.StartSwitch, profile.Coins)), null);
        }
        catch (Exception ex) when (ex is InvalidDataException or NotSupportedException
                                        or IOException or UnauthorizedAccessException
                                        or ArgumentException or FormatException
                                        or SixLabors.ImageSharp.ImageFormatException)
        {
            // Import failures of the listed kinds become a note, and the starter is still built
            // with the plain glass.
            return (null, $"Its layout {name} could not be imported ({ex.Message}), so the plain glass is shown.");
        }
    }

    public IReadOnlyList<(string Description, string Pattern)> ProgramFilters { get; } =
        [("ELECTRO game set (*.gam)", "*.gam")];
}
