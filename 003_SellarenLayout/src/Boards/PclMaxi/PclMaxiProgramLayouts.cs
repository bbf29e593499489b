/*
 * Builds starter layout bundles for PCL Maxi programs, either a .gam game set or a bare program
 * image. StarterFor opens the set and lays out a plain glass from Elements. For a .gam whose
 * layout names a readable .fml, it then overlays the imported layout, names the Start, Door and
 * Test inputs, and gathers fonts. Each bundle carries the program under a .bin entry, the set's
 * generated profile and its factory entries. Rebinding to another game set is refused.
 */
using System.Globalization;
using System.IO;
using Sellaren.Core.Buttons;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Fonts;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.PclMaxi;

/// <summary>
/// Starter layouts for program files that do not yet have named art: complete PCLMAXI .gam sets and
/// bare game ROM images.
/// </summary>
public sealed class PclMaxiProgramLayouts : IProgramLayouts
{
    /// <summary>
    /// The canvas size; Elements centres the reels within Width.
    /// </summary>
    private const double Width = 760, Height = 560;
    private const double ReelWidth = 110, ReelGap = 14, ReelTop = 80, ReelHeight = 240, ButtonsTop = 460;
    /// <summary>
    /// StartInput feeds both the START button and the role naming. Door and Test are named only
    /// when an FML layout is imported.
    /// </summary>
    private const int StartInput = 53, DoorInput = 37, TestInput = 42;

    public string BoardKey => PclMaxiBoardSet.BoardKey;

    public IReadOnlyList<(string Description, string Pattern)> ProgramFilters { get; } = new[]
    {
        ("PCL Maxi game set (*.gam)", "*.gam"),
    };

    public IReadOnlyList<(string Description, string Pattern)> ImageFilters { get; } = new[]
    {
        ("PCL Maxi program image (*.bin)", "*.bin"),
    };

    /// <summary>
    /// The &amp;&amp; means the file's system value is read only after the extension has matched
    /// .gam.
    /// </summary>
    public bool ClaimsProgram(string path) =>
        string.Equals(
            System.IO.Path.GetExtension(path),
            ".gam",
            StringComparison.OrdinalIgnoreCase)
        && ClaimsGamSystem(GamFile.ReadSystem(path));

    /// <summary>
    /// A null system is not claimed. Otherwise the match ignores surrounding spaces and case.
    /// </summary>
    public bool ClaimsGamSystem(string? system) =>
        string.Equals(system?.Trim(), "PCLMAXI", StringComparison.OrdinalIgnoreCase);

    public bool BuildsStarters => true;
    public bool RebindsPrograms => false;

    public (LayoutBundle Bundle, string MachineName) StarterFor(
        string programPath,
        ProgramLayoutContext context)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(programPath);
        // A path is treated as a bare image only when BareProgram reports it is not a .gam.
        var isImage = BareProgram.IsGam(programPath) is false;
        GamFile gam;
        PclMaxiBoardSet set;
        try
        {
            // For an image, a .gam is synthesised with system PCLMAXI and the file name, so the
            // later steps can read one GamFile either way.
            gam = isImage
                    ? BareProgram.Synthesise(
                        "PCLMAXI",
                        System.IO.Path.GetFileName(programPath))
                    : GamFile.Load(programPath);
            set = isImage
                      ? PclMaxiBoardSet.FromImage(programPath)
                      : PclMaxiBoardSet.FromGam(programPath);
        } catch (Exception exception)
            when (exception is IOException
                                or InvalidDataException
                                or FormatException
                                or UnauthorizedAccessException
                                or ArgumentException)
        {
            // Only the listed exception types are wrapped with the file name and kind. Any other
            // exception propagates unchanged.
            throw new ProgramLayoutException(
                $"'{System.IO.Path.GetFileName(programPath)}' could not be opened as a PCL Maxi "
                    + $"{(isImage ? "program image" : "game set")}: {exception.Message}",
                exception);
        }

        var program = set.ProgramRom;
        // Names the image's bundle entry from the first ROM value, dropping directory and
        // extension. For example, "game.p1" becomes "game.bin".
        var imageFile = System.IO.Path.GetFileNameWithoutExtension(gam.Values("ROM")[0].Trim())
            + ".bin";
        // Every call mints a new Id, so two starters for one program are distinct layouts. The ROM
        // binding uses SHA-256 of the image, apart from the profile's SHA-1.
        var manifest = new LayoutManifest
        {
            Id = Guid.NewGuid().ToString("N"),
            Name = set.Name,
            Board = PclMaxiBoardSet.BoardKey,
            CanvasWidth = Width,
            CanvasHeight = Height,
            BackgroundColour = "#FF101018",
            Roms = [new RomBinding(RomRole.Game, AssetHash.Sha256Hex(program))],
            Elements = Elements(set),
        };
        // An image never has an FML import. For a .gam, the note explains why plain glass is shown
        // when the import fails.
        var (layoutImport, note) = isImage ? (null, null) : ImportLayout(programPath, gam);
        Dictionary<string, byte[]>? assets = null;
        if (layoutImport is not null)
        {
            // The imported graphics join the laid-out controls, and the Start, Door and Test
            // inputs are named.
            manifest = layoutImport.ApplyTo(manifest, [], null);
            // TryAdd keeps any name FmlButtonRoles.Of already gave the Door or Test input.
            var named = FmlButtonRoles.Of(StartInput);
            named.TryAdd(DoorInput, "Door");
            named.TryAdd(TestInput, "Test");
            manifest = FmlButtonRoles.Name(manifest, named);
            assets = layoutImport.Assets;
        }
        var bundle = new LayoutBundle(
            manifest,
            assets,
            new Dictionary<string, byte[]> { [imageFile] = program });
        bundle.ProfileJson = PclMaxiBoardSet.ProfileJson(set.Profile, set.Name);
        var full = bundle.WithOtherEntries(set.FactoryEntries());
        // Picks the message for each outcome: an imported layout, a .gam starter, or an image
        // starter, which also warns that DIPs are off and no battery RAM is fitted.
        var built = layoutImport is null
            ? isImage
                ? "A plain starter layout was built for " + set.Name + " from its program image; "
                  + "DIPs are off and no battery RAM is fitted. Machine > Configuration sets them."
                : "A starter layout was built for " + set.Name + ", with a profile generated "
                  + "from its set."
            : $"The layout {gam.Layout} was imported for " + set.Name + ", with a profile "
              + "generated from its set.";
        if (layoutImport is not null)
        {
            // Fonts are looked up beside the .gam and among the context's font files.
            var folder = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(programPath));
            var found = LayoutFontFiles.Collect(manifest, folder, context.FontFiles);
            // What was found travels as fonts/ entries; what was not is said rather than left to
            // reappear silently on every other machine.
            full = full.WithOtherEntries(found.Entries);
            if (found.Missing.Count > 0)
            {
                // When note was null, the concatenation starts with a space, which Trim removes.
                note = (note
                    + " It is lettered in " + string.Join(", ", found.Missing)
                    + ", not found on this PC, so another typeface is drawn instead.").Trim();
            }
        }
        // A note is appended after the outcome message, separated by one space.
        return (full, note is null ? built : built + " " + note);
    }

    /// <summary>
    /// RebindsPrograms is false, and this throws on every call instead of returning a task.
    /// </summary>
    public Task<ProgramRebind> RebindProgramAsync(
        LayoutBundle source,
        string sourcePath,
        string programPath,
        string destinationPath,
        ProgramLayoutContext context) =>
            throw new ProgramLayoutException(
                "PCL Maxi layouts cannot be rebound to another game set yet.");

    /// <summary>
    /// The title, the credit display, the reels, three coin slots and the Start key - the controls
    /// the machine actually has, and nothing dressed up with art it lacks.
    /// </summary>
    public static IReadOnlyList<LayoutElement> Elements(PclMaxiBoardSet set)
    {
        ArgumentNullException.ThrowIfNull(set);
        // The title spans the canvas less a 20-unit margin each side.
        List<LayoutElement> elements =
        [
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
                Width = Width - 40,
                Height = 38,
            },
            new SegmentDisplayElement
            {
                Id = "credit",
                Name = "Credit",
                Channel = 0,
                Digits = 2,
                ReverseDigits = true,
                X = 320,
                Y = 350,
                Width = 120,
                Height = 80,
            },
        ];
        // The reel count is held to 1–3 and the row is centred. With three reels, available is 760
        // − 330 − 28 = 402 and left is 201. The reels then sit at x = 201, 325 and 449, leaving
        // 201 on the right.
        var reels = Math.Clamp(set.Profile.Reels, 1, 3);
        var available = Width - reels * ReelWidth - (reels - 1) * ReelGap;
        var left = available / 2;
        for (var reel = 0; reel < reels; reel++)
        {
            elements.Add(new ReelElement
            {
                Id = $"reel{reel}",
                Name = $"Reel {reel + 1}",
                ReelIndex = reel,
                SymbolsInView = 3,
                ShowPositionLabels = true,
                X = left + reel * (ReelWidth + ReelGap),
                Y = ReelTop,
                Width = ReelWidth,
                Height = ReelHeight,
            });
        }
        // Each entry gives the caption, the cabinet button, the input number written as text, and
        // the key code passed to KeyChord. The three coins take inputs 1 to 3.
        var buttons = new (string Name, CabinetButton Button, int Input, int Key)[]
        {
            ("COIN 1", CabinetButton.Coin1, 1, 49),
            ("COIN 2", CabinetButton.Coin2, 2, 50),
            ("COIN 3", CabinetButton.Coin3, 3, 51),
            ("START", CabinetButton.Start, StartInput, 32),
        };
        // The buttons step 160 apart from x = 60, so the four sit at 60, 220, 380 and 540, each
        // 140 wide.
        for (var i = 0; i < buttons.Length; i++)
        {
            elements.Add(new ButtonElement
            {
                Id = "btn" + i.ToString(CultureInfo.InvariantCulture),
                Name = buttons[i].Name,
                Caption = buttons[i].Name,
                Button = buttons[i].Button,
                Input = buttons[i].Input.ToString(CultureInfo.InvariantCulture),
                Key = new KeyChord(buttons[i].Key),
                LitColour = "#FFE04030",
                X = 60 + i * 160,
                Y = ButtonsTop,
                Width = 140,
                Height = 60,
            });
        }
        return elements;
    }

    private static (FmlImport? Import, string? Note) ImportLayout(
        string gamPath,
        GamFile gam)
    {
        // With no layout named there is nothing to import and nothing to report, so both results
        // are null.
        var name = gam.Layout;
        if (name is null || name.Length == 0)
        {
            return (null, null);
        }
        var folder = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(gamPath));
        var path = SetFolder.Find(gamPath, name);
        // The layout must be found in the set's folder and pass IsLayoutFile. Otherwise the note
        // says plain glass is shown.
        if (path is null || !FmlImporter.IsLayoutFile(path))
        {
            return (null, $"Its layout {name} is not a readable .fml in the set's folder, so the plain "
                + "glass is shown.");
        }
        try
        {
            // Import failures of the listed types become a note, so the starter is still built
            // with plain glass instead of failing.
            return (new FmlImporter().Import(path, new PclMaxiFmlBinding()), null);
        } catch (Exception exception)
            when (exception is InvalidDataException or NotSupportedException or IOException
                or UnauthorizedAccessException or ArgumentException or FormatException
                or SixLabors.ImageSharp.ImageFormatException)
        {
            return (null, $"Its layout {name} could not be imported ({exception.Message}), so "
                + "the plain glass is shown.");
        }
    }
}
