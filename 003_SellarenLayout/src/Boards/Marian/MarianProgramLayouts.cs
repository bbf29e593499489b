using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

using Sellaren.Core.Boards.Marian;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Fonts;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.Marian;

/// <summary>
/// MARIAN program layouts: starter layouts only; a layout cannot be rebound to another game set.
/// </summary>
public sealed class MarianProgramLayouts : IProgramLayouts
{
    // The canvas size of the starter layout.
    private const double Width = 940, Height = 640;

    /// <summary>The inputs the starter layout gives a button each, by input number.</summary>
    public static IReadOnlyList<(int Id, string Caption)> Inputs { get; } =
    [
        (3, "Test"), (4, "Door open"), (5, "Operator key"), (6, "Start"),
        (7, "Take cash"),
        (10, "Hold 1"), (9, "Hold 2"), (8, "Hold 3"),
        (13, "Nudge 1"), (12, "Nudge 2"), (11, "Nudge 3"),
        (14, "Take skill games"), (15, "Take nudges"),
        (22, "Practice game"), (23, "Interlock broken"),
        (32, "Tokens empty"), (33, "20p tube empty"), (34, "10p tube empty"),
    ];

    public string BoardKey => "marian";

    /// <summary>
    /// Claims a .gam game set whose header names the MARIAN system.
    /// </summary>
    public bool ClaimsProgram(string path) => string.Equals(Path.GetExtension(path), ".gam", StringComparison.OrdinalIgnoreCase) && ClaimsGamSystem(GamFile.ReadSystem(path));

    /// <summary>
    /// Only an image of exactly 8192 bytes is claimed, whatever its file name.
    /// </summary>
    public bool ClaimsImage(ReadOnlySpan<byte> image, string fileName)
        => image.Length == 8192 && MarianRom.StartsWithResetVector(image);

    public bool ClaimsGamSystem(string? system) => string.Equals(system?.Trim(), "MARIAN", StringComparison.OrdinalIgnoreCase);

    /// <summary>Two boards share "MARIAN"; only the reel board is emulated, so a video set says so rather than loading dead.</summary>
    public string? NotEmulatedReason(string system)
        => string.Equals(system, "MARIANVIDEO", StringComparison.OrdinalIgnoreCase)
            ? "This game set is for Marian's video board (System MARIANVIDEO), which SELLAREN does not emulate yet. SELLAREN runs Marian's reel board (System MARIAN)."
            : null;

    public bool BuildsStarters => true;

    public bool RebindsPrograms => false;

    public (LayoutBundle Bundle, string MachineName) StarterFor(string programPath, ProgramLayoutContext context)
    {
        // A null, empty or blank path throws before anything is opened.
        ArgumentException.ThrowIfNullOrWhiteSpace(programPath);

        // A bare image has no header, so the name and the mapping are invented and the notes say so. A recognised .gam carries
        // its name, its mapping and its fonts in the header.
        var bare = !BareProgram.IsGam(programPath);
        GamFile header;
        MarianBoardSet set;
        try
        {
            header = bare ? BareProgram.Synthesise("MARIAN", Path.GetFileName(programPath)) : GamFile.Load(programPath);
            set = bare ? MarianBoardSet.FromImage(programPath) : MarianBoardSet.FromGam(programPath);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or FormatException or UnauthorizedAccessException or ArgumentException)
        {
            throw new ProgramLayoutException($"'{Path.GetFileName(programPath)}' could not be opened as a MARIAN " +
                (bare ? "program image" : "game set") + ": " + ex.Message, ex);
        }

        // One file is the game set, so it is both the program and the dump.
        var roms = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase)
        {
            [Path.GetFileNameWithoutExtension(programPath) + ".bin"] = set.ProgramRom,
        };

        var manifest = new LayoutManifest
        {
            Id = Guid.NewGuid().ToString("N"),
            Name = set.Name,
            Board = "marian",
            CanvasWidth = Width,
            CanvasHeight = Height,
            BackgroundColour = "#FF101018",
            Roms = roms.Select(r => new RomBinding(RomRole.Game, AssetHash.Sha256Hex(r.Value))).ToList(),
            Elements = Elements(set),
        };

        var profile = set.Profile;

        // Import the layout that ships with the set, at best effort.
        var (import, importNotes) = GamLayoutImport.Import(programPath, header, new MarianFmlBinding());
        Dictionary<string, byte[]>? assets = null;
        if (import != null)
        {
            manifest = import.ApplyTo(manifest, []);
            assets = import.Assets;
            // Switch states are taken from the layout only when one was imported; otherwise the
            // set's profile is used as it stands.
            profile = CompleteProfile(profile, import);
        }

        var bundle = new LayoutBundle(manifest, assets, roms) { ProfileJson = MarianBoardSet.ProfileJson(profile, set.Name) }
            .WithOtherEntries(set.FactoryEntries());

        var notes = bare
            ? $"A plain starter layout was built for {set.Name} from its program image, with three reels and no battery. " +
                $"Machine > Configuration sets them."
            : import == null
                ? $"A starter layout was built for {set.Name}, with a profile drafted from its set."
                : $"The layout {header.Layout} was imported for {set.Name}, with a profile drafted from its set." +
                    (import.SidecarSummary != null ? " " + import.SidecarSummary : string.Empty);

        // The layout's fonts that are found on this PC go into the bundle; the missing ones are named in the notes.
        if (import != null)
        {
            // Fonts are looked for beside the game set as well as in the font files the context
            // supplies.
            var found = LayoutFontFiles.Collect(manifest, Path.GetDirectoryName(Path.GetFullPath(programPath)), context.FontFiles);
            bundle.WithOtherEntries(found.Entries);
            if (found.Missing.Count > 0)
            {
                // The line is built with a leading space when importNotes is null, and Trim
                // removes it.
                importNotes = (importNotes + $" It is lettered in {string.Join(", ", found.Missing)}, not found on this PC, so another typeface is drawn instead.")
                    .Trim();
            }
        }

        return (bundle, importNotes == null ? notes : notes + " " + importNotes);
    }

    /// <summary>
    /// The switches the imported layout lists as closed become the profile's switch states, so the attract show does not need
    /// anyone to save the dialog first.
    /// </summary>
    public static MarianProfile CompleteProfile(MarianProfile profile, FmlImport import)
    {
        ArgumentNullException.ThrowIfNull(profile);
        ArgumentNullException.ThrowIfNull(import);

        var switches = new byte[5];
        // Inputs outside 0 to 39 are dropped because five bytes hold only 40 switches.
        foreach (var input in import.ClosedSwitches.Where(i => i is >= 0 and < 40))
        {
            // Input n sets bit n % 8 of byte n / 8, so input 22 sets bit 6 of byte 2 (0x40) and
            // inputs 0 to 39 fill the five bytes.
            switches[input / 8] |= (byte)(1 << input % 8);
        }

        // When no switch is closed the profile comes back unchanged, so its own switch states are
        // not overwritten with zeros.
        return switches.Any(b => b != 0) ? profile with { Switches = Convert.ToHexString(switches) } : profile;
    }

    /// <inheritdoc />
    public Task<ProgramRebind> RebindProgramAsync(
        LayoutBundle source, string sourcePath, string programPath, string destinationPath, ProgramLayoutContext context)
        => throw new ProgramLayoutException("MARIAN layouts cannot be rebound to another game set yet.");

    /// <summary>The starter artwork: a title, the reels, one button per input and one button per coin.</summary>
    public static IReadOnlyList<LayoutElement> Elements(MarianBoardSet set)
    {
        ArgumentNullException.ThrowIfNull(set);

        var elements = new List<LayoutElement>
        {
            new TextLabelElement
            {
                Id = "title",
                Name = "Title",
                Text = set.Name,
                FontSize = 26,
                Bold = true,
                Colour = "#FFFFD24A",
                Align = TextAlign.Center,
                X = 20,
                Y = 14,
                Width = 900,
                Height = 38,
            },
        };

        // The count is kept to 1 to 4 so the strip stays on the canvas; four reels are 436 wide.
        var reels = Math.Clamp(set.Profile.Reels, 1, 4);
        var reelWidth = 100d;
        var gap = 12d;
        var strip = reels * reelWidth + (reels - 1) * gap;
        // The reel strip is centred on the canvas: three reels give 3 * 100 + 2 * 12 = 324 wide,
        // starting at (940 - 324) / 2 = 308.
        var firstReelX = (Width - strip) / 2;
        for (var i = 0; i < reels; i++)
        {
            elements.Add(new ReelElement
            {
                Id = $"reel{i}",
                Name = $"Reel {i + 1}",
                ReelIndex = i,
                SymbolsInView = 3,
                ShowPositionLabels = true,
                X = firstReelX + i * (reelWidth + gap),
                Y = 60,
                Width = reelWidth,
                Height = 240,
            });
        }

        // Position in the grid follows the order of Inputs, not the input number, which is why the
        // holds and nudges are listed in descending number.
        for (var i = 0; i < Inputs.Count; i++)
        {
            var (id, caption) = Inputs[i];
            elements.Add(new ButtonElement
            {
                Id = $"input{id}",
                Name = caption,
                Caption = caption,
                Input = id.ToString(System.Globalization.CultureInfo.InvariantCulture),
                X = 20 + i % 6 * 150,
                Y = 320 + i / 6 * 54,
                Width = 140,
                Height = 44,
            });
        }

        for (var i = 0; i < MarianBoard.Coins.Count; i++)
        {
            var (pence, header) = MarianBoard.Coins[i];
            // A coin of 0 pence is the token, and 100 pence is captioned as one pound rather than
            // as "100p".
            var caption = pence == 0 ? "Token" : pence == 100 ? "\u00a31" : $"{pence}p";
            elements.Add(new ButtonElement
            {
                Id = $"coin{i}",
                Name = caption,
                Caption = caption,
                CoinPence = pence > 0 ? pence : null,
                Input = header.ToString(System.Globalization.CultureInfo.InvariantCulture),
                X = 20 + i * 150,
                Y = 490,
                Width = 140,
                Height = 44,
            });
        }

        return elements;
    }

    public IReadOnlyList<(string Description, string Pattern)> ProgramFilters { get; } = new[]
        { ("MARIAN game set (*.gam)", "*.gam") };

    public IReadOnlyList<(string Description, string Pattern)> ImageFilters { get; } = new[]
        { ("MARIAN program image (*.bin;*.ic5)", "*.bin;*.ic5") };
}
