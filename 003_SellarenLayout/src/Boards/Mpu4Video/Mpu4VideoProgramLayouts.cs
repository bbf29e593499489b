using System.Globalization;
using System.Text;
using Sellaren.Layout.Boards.Mpu4;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Fonts;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.Mpu4Video;

/// <summary>
/// The MPU4 Video board's program layouts: the .gam claim, the starter layout built when a program opens, and
/// the refusal to rebind a layout to another game set.
/// </summary>
/// <remarks>
/// A .gam module's layout is the one saved with its set, when there is one; otherwise the plain starter glass.
/// </remarks>
public sealed class Mpu4VideoProgramLayouts : IProgramLayouts
{
    /// <summary>The game system id the simulator writes into an MPU4 Video .gam set and that this module answers for.</summary>
    public const string GamSystem = "MPU4VIDEO";

    /// <summary>The starter layout's design size.</summary>
    private const double Width = 940;
    private const double Height = 760;

    /// <summary>The monitor's size when an imported layout places none.</summary>
    private const double RasterWidth = 504;
    private const double RasterHeight = 296;

    public string BoardKey => "mpu4video";

    /// <summary>
    /// Claims a .gam only when its system id matches, so other boards' .gam sets are left to their
    /// own modules.
    /// </summary>
    public bool ClaimsProgram(string path) =>
        string.Equals(Path.GetExtension(path), ".gam", StringComparison.OrdinalIgnoreCase)
        && ClaimsGamSystem(GamFile.ReadSystem(path));

    /// <inheritdoc />
    /// <remarks>
    /// Trimmed and case-insensitive, however the .gam spells it.
    /// </remarks>
    public bool ClaimsGamSystem(string? system) => system is not null
        && system.Trim().Equals(GamSystem, StringComparison.OrdinalIgnoreCase);

    public bool BuildsStarters => true;
    /// <summary>
    /// Kept false because RebindProgramAsync always throws.
    /// </summary>
    public bool RebindsPrograms => false;

    public IReadOnlyList<(string Description, string Pattern)> ProgramFilters { get; } = [("MPU4 Video game set (*.gam)", "*.gam")];

    public IReadOnlyList<(string Description, string Pattern)> ImageFilters { get; } = [("MPU4 Video joined program image (*.bin)", "*.bin")];

    /// <remarks>
    /// A .gam module whose set carries a layout gets that layout's glass and images. <paramref name="context"/>'s
    /// font files supply the faces the glass is typeset in. A layout the importer cannot read leaves the plain
    /// glass and is named in the notes that come back.
    /// </remarks>
    public (LayoutBundle Bundle, string MachineName) StarterFor(string programPath, ProgramLayoutContext context)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(programPath);

        // A .bin is a bare program image opened directly: no set, so no layout and no profile chosen yet.
        var bare = !BareProgram.IsGam(programPath);
        GamFile gam;
        Mpu4VideoBoardSet set;
        try
        {
            gam = bare
                ? BareProgram.Synthesise(GamSystem, Path.GetFileName(programPath))
                : GamFile.Load(programPath);
            set = bare ? Mpu4VideoBoardSet.FromImage(programPath) : Mpu4VideoBoardSet.FromGam(programPath);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or FormatException
            or UnauthorizedAccessException or ArgumentException or InvalidOperationException)
        {
            // Only the listed failures are reworded with the file name and kind. Any other
            // exception propagates unchanged.
            throw new ProgramLayoutException(
                $"'{Path.GetFileName(programPath)}' could not be opened as an MPU4 Video {(bare ? "program image" : "game set")}: {ex.Message}", ex);
        }

        // The module runs one joined image; its name follows the file the .gam names.
        var program = set.ProgramJoined;
        // Only the file name without folder or extension is kept, so "roms/abc.bin" gives "abc". A
        // missing name gives "program".
        var stem = Path.GetFileNameWithoutExtension(gam.Rom ?? "program");
        // Case-insensitive, so "ABC.bin" and "abc.bin" name the same asset.
        var assets = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase)
        {
            [stem + ".bin"] = program,
        };
        // Each fitted ROM is bound by the SHA-256 of its bytes. The sound ROM is bound only when
        // the set has one.
        var roms = new List<RomBinding> { new(RomRole.Game, AssetHash.Sha256Hex(program)) };
        if (set.SoundRom is { } sound)
        {
            assets[stem + "-sound.bin"] = sound;
            roms.Add(new RomBinding(RomRole.Sound, AssetHash.Sha256Hex(sound)));
        }

        var manifest = new LayoutManifest
        {
            Id = Guid.NewGuid().ToString("N"),
            Name = set.Name,
            Board = "mpu4video",
            CanvasWidth = Width,
            CanvasHeight = Height,
            BackgroundColour = "#FF101018",
            Roms = roms,
            Elements = Elements(set),
        };

        // A bare image has no set folder to hold a saved layout, so no import is tried. The coin
        // mech comes from the generated profile.
        var (fml, note) = bare ? (null, null) : ImportLayout(programPath, gam, set.Profile.CoinMech);
        Dictionary<string, byte[]>? glass = null;
        if (fml is not null)
        {
            // Missing elements are worked out against the imported canvas size, not the starter's
            // 940 × 760, so fallbacks land on the imported glass.
            manifest = fml.ApplyTo(manifest, Unplaced(set, fml.Elements, fml.CanvasWidth, fml.CanvasHeight), null);
            glass = fml.Assets;
        }

        var bundle = new LayoutBundle(manifest, glass, assets, null) { ProfileJson = Mpu4VideoBoardSet.ProfileJson(set.Profile, set.Name) }
            .WithOtherEntries(set.FactoryEntries());

        // The set's meter readings travel in the bundle, which then requires embedded content.
        if (set.MeterReadings is { } factory)
        {
            bundle.OtherEntries["meters.json"] = factory.ToJson();
            // The manifest is replaced by a copy with the feature appended, and the other features
            // are kept.
            bundle.Manifest = bundle.Manifest with
            {
                RequiredFeatures = [.. bundle.Manifest.RequiredFeatures, "embeddedContent"],
            };
        }

        var wording = new StringBuilder(fml is not null
            ? $"The layout {gam.Layout} was imported for {set.Name}, with a profile generated from its set."
            : bare
                ? $"A plain starter layout was built for {set.Name} from its program image; DIPs are off and no sound ROM is fitted. Machine > Configuration sets them."
                : $"A starter layout was built for {set.Name}, with a profile generated from its set.");
        // Without an autoplay map the player row below falls back to the panel's conventional
        // buttons.
        if (set.Profile.Autoplay is null)
        {
            wording.Append(" The game's credit is not mapped yet, so the automatic player cannot run it.");
        }

        // The font files the imported layout is lettered in go into the bundle, so the viewer draws with them.
        if (fml is not null)
        {
            // The set's folder is searched first for font files, alongside the context's fonts.
            var fonts = LayoutFontFiles.Collect(bundle.Manifest, Path.GetDirectoryName(Path.GetFullPath(programPath)), context.FontFiles);
            bundle.WithOtherEntries(fonts.Entries);
            if (fonts.Missing.Count > 0)
            {
                var were = fonts.Missing.Count == 1 ? "was" : "were";
                // note may be null here, and it interpolates as empty. Trim then drops the leading
                // space, leaving only the font sentence.
                note = $"{note} It is lettered in {string.Join(", ", fonts.Missing)}, which {were} not found on this PC, so another typeface is drawn instead.".Trim();
            }
        }

        if (note is not null)
        {
            wording.Append(' ').Append(note);
        }

        return (bundle, wording.ToString());
    }

    public Task<ProgramRebind> RebindProgramAsync(LayoutBundle source, string sourcePath, string programPath,
        string destinationPath, ProgramLayoutContext context) =>
        throw new ProgramLayoutException("MPU4 Video layouts cannot be rebound to another game set yet.");

    /// <summary>The layout's elements: the title, the monitor, the credit, and the player, service and coin buttons.</summary>
    /// <remarks>
    /// The coin buttons are right-aligned on the service row, one per denomination of the profile's coin mech.
    /// </remarks>
    public static IReadOnlyList<LayoutElement> Elements(Mpu4VideoBoardSet set)
    {
        ArgumentNullException.ThrowIfNull(set);

        var elements = new List<LayoutElement>
        {
            new TextLabelElement { Id = "title", Name = "Title", Text = set.Name, FontSize = 26, Bold = true, Colour = "#FFFFD24A", Align = TextAlign.Center, X = 20, Y = 10, Width = 900, Height = 38 },
            Monitor(92, 56, 756, 444),
            new MoneyReadoutElement { Id = "credit", Name = "Credit", Source = MoneyReadoutSource.Credit, X = 330, Y = 510, Width = 280, Height = 36 },
        };

        double x = 20;
        double y = 560;
        foreach (var (id, caption, input) in PlayerInputs(set))
        {
            elements.Add(new ButtonElement
            {
                Id = id, Name = caption, Caption = caption,
                Input = input.ToString(CultureInfo.InvariantCulture), LitColour = "#FFE04030",
                X = x, Y = y, Width = 90, Height = 50,
            });
            // A 100 step with 90-wide buttons leaves a 10 gap between player buttons.
            x += 100;
        }

        // The service-panel buttons come next, each on its own panel key.
        y += 64;
        const double serviceX = 20;
        const double serviceStep = 120;
        const double serviceWidth = 110;
        const double serviceHeight = 40;
        x = serviceX;
        foreach (var button in Mpu4Panel.ServiceButtons)
        {
            elements.Add(new ButtonElement
            {
                Id = button.Id, Name = button.Caption, Caption = button.Caption,
                Button = button.Button, Toggle = button.Latched,
                Input = button.Input.ToString(CultureInfo.InvariantCulture),
                Key = new KeyChord(button.Key),
                LitColour = "#FF5060A0",
                X = x, Y = y, Width = serviceWidth, Height = serviceHeight,
            });
            x += serviceStep;
        }

        // Each denomination gets a standard coin key the service buttons have left free.
        var keys = Mpu4Panel.ServiceButtons.Select(b => b.Key).ToHashSet();
        var coinKeys = StandardCoinKeys.Allocator(keys);
        var mech = Mpu4CoinMechs.Patterns(set.Profile.CoinMech);
        const double coinWidth = 56;
        const double coinStep = 66;
        // Drawn at the height of the service buttons beside them.
        const double coinHeight = 40;
        // Right-aligns the coin row. The last button starts at 920 − 66 = 854 and ends at 910,
        // whatever the count. With four denominations the first starts at 920 − 264 = 656.
        x = 920 - mech.Count * coinStep;
        foreach (var pattern in mech)
        {
            var pence = pattern.Pence;
            elements.Add(new ButtonElement
            {
                Id = $"coin{pence}",
                Name = $"Coin {pattern.Label}",
                Caption = pattern.Label,
                Coin = pattern.Denomination,
                CoinPence = pattern.Denomination is null ? pence : null,
                Key = coinKeys(pattern.Denomination),
                X = x, Y = y, Width = coinWidth, Height = coinHeight,
            });
            x += coinStep;
        }

        return elements;
    }

    // The autoplay map's buttons when the profile has one, named by their switch, falling back to the MPU4's
    // conventional player row when it has none.
    private static IEnumerable<(string Id, string Caption, int Input)> PlayerInputs(Mpu4VideoBoardSet set)
    {
        var autoplay = set.Profile.Autoplay;
        if (autoplay is null)
        {
            foreach (var button in Mpu4Panel.PlayerButtons)
            {
                yield return (button.Id, button.Caption, button.Input);
            }

            yield break;
        }

        foreach (var (page, bit) in autoplay.ToMap().Buttons)
        {
            // Eight switches to a page, so page 2, bit 3 is input 19, shown as "sw19" and "SW 19".
            var input = page * 8 + bit;
            yield return ($"sw{input}", $"SW {input}", input);
        }
    }

    private static VideoScreenElement Monitor(double x, double y, double width, double height) =>
        new() { Id = "monitor", Name = "Monitor", Source = VideoSource.Monitor, Fit = ImageFit.Fill, X = x, Y = y, Width = width, Height = height };

    /// <summary>
    /// Finds and imports the .gam's layout from the set's folder: the saved layout's glass, its images and
    /// geometry, or the reason there is none.
    /// </summary>
    private static (FmlImport? Import, string? Note) ImportLayout(string gamPath, GamFile gam, string? coinMech)
    {
        // The coin mech comes from the set's profile, not from the .gam.
        if (gam.Layout is not { Length: > 0 } name)
        {
            return (null, null);
        }

        var directory = Path.GetDirectoryName(Path.GetFullPath(gamPath));
        var found = SetFolder.Find(gamPath, name);
        if (found is null)
        {
            return (null, $"Its layout {name} is not in the set's folder, so the plain glass is shown.");
        }

        if (!FmlImporter.IsLayoutFile(found))
        {
            return (null, $"Its layout {name} is a {Path.GetExtension(found)} file, which is not read yet, so the plain glass is shown.");
        }

        try
        {
            // No font root: the folder the designer's fonts were in is rarely on this computer, so the face names
            // it recorded are kept and the set's own font files are collected afterwards.
            return (new FmlImporter().Import(found, new Mpu4VideoFmlBinding(coinMech)), null);
        }
        catch (Exception ex) when (ex is InvalidDataException or NotSupportedException or IOException
            or UnauthorizedAccessException or ArgumentException or FormatException or SixLabors.ImageSharp.ImageFormatException)
        {
            return (null, $"Its layout {name} could not be imported ({ex.Message}), so the plain glass is shown.");
        }
    }

    /// <summary>
    /// The elements an imported layout lacks, hidden in view mode: a monitor when it places no video screen, the
    /// service buttons whose inputs none of its buttons press, and the coin buttons for denominations it does not carry.
    /// </summary>
    internal static IEnumerable<LayoutElement> Unplaced(Mpu4VideoBoardSet set, IReadOnlyList<LayoutElement> imported,
        double canvasWidth, double canvasHeight)
    {
        // Unplaced is an iterator, so this check and everything below run only when the result is
        // first enumerated, not at the call.
        ArgumentNullException.ThrowIfNull(set);

        if (!imported.OfType<VideoScreenElement>().Any())
        {
            // The raster at its size, or narrower to fit the view, centred across the top.
            var width = Math.Min(canvasWidth - 20, RasterWidth);
            // Keeps the raster's aspect ratio. A 400-wide canvas gives width 380 and height 380 ×
            // 296 / 504 ≈ 223.2. A wide canvas stops at the raster's own 504 × 296.
            var height = width * RasterHeight / RasterWidth;
            yield return Monitor((canvasWidth - width) / 2, 10, width, height);
        }

        var placed = imported.OfType<ButtonElement>().ToArray();
        // This set is shared. ClaimKey adds each service key it takes, and the coin key allocator
        // is built only after the service loop has run, so it is handed those keys too.
        var keys = placed.Where(b => b.Key is not null).Select(b => b.Key!.Key).ToHashSet();
        var pressed = placed.Where(b => b.Input is not null).Select(b => b.Input!).ToHashSet(StringComparer.Ordinal);
        // The pence the imported buttons already carry. A Coin denomination is turned into pence,
        // otherwise CoinPence is used. Buttons with neither give 0, which is dropped, and repeats
        // collapse.
        var mech = new HashSet<int>(
            placed.Select(b => b.Coin is { } coin ? Mpu4Panel.Pence(coin) : b.CoinPence ?? 0)
                .Where(p => p > 0));

        double x = 4;
        const double columnStep = 64;
        // Puts the 20-tall hidden row 4 above the bottom edge. It is clamped to 0 when the canvas
        // is shorter than 24.
        var y = Math.Max(0, canvasHeight - 24);
        foreach (var button in Mpu4Panel.ServiceButtons)
        {
            // Inputs are compared as invariant-culture strings, because imported buttons hold
            // their input as text.
            if (pressed.Contains(button.Input.ToString(CultureInfo.InvariantCulture)))
            {
                continue;
            }

            yield return new ButtonElement
            {
                Id = $"svc-{button.Id}",
                Name = button.Caption,
                Caption = button.Caption,
                Button = button.Button,
                Toggle = button.Latched,
                Input = button.Input.ToString(CultureInfo.InvariantCulture),
                Key = ClaimKey(button.Key),
                HideInViewMode = true,
                X = x,
                Y = y,
                Width = 60,
                Height = 20,
            };

            x += columnStep;
        }

        const double denominationStep = 44;
        var coinKeys = StandardCoinKeys.Allocator(keys);
        foreach (var pattern in Mpu4CoinMechs.Patterns(set.Profile.CoinMech))
        {
            if (mech.Contains(pattern.Pence))
            {
                continue;
            }

            yield return new ButtonElement
            {
                Id = $"coin{pattern.Pence}",
                Name = $"Coin {pattern.Label}",
                Caption = pattern.Label,
                Coin = pattern.Denomination,
                CoinPence = pattern.Denomination is null ? pattern.Pence : null,
                Key = coinKeys(pattern.Denomination),
                HideInViewMode = true,
                X = x,
                Y = y,
                Width = 40,
                Height = 20,
            };

            x += denominationStep;
        }

        // A key the layout has not taken yet, claimed for the button; none when it is already in use.
        KeyChord? ClaimKey(int key)
        {
            // HashSet.Add returns false for a key already taken, so a clashing service button is
            // given no key rather than sharing one.
            if (!keys.Add(key))
            {
                return null;
            }

            return new KeyChord(key);
        }
    }
}
