/*
 * Recognises Adder 5 game sets and program images, and turns one into a starter layout bundle with
 * a generated board profile. StarterFor loads the set either from a .gam or from a bare image with
 * a synthesised GamFile, then tries Import on the set's decoded layout. When that import succeeds,
 * it completes the Scorpion 5 part of the profile and lays the imported elements over the plain
 * glass and the video screen. The bundle carries hashed ROM bindings, the profile JSON and the
 * set's factory entries, and the returned note says which path was taken. Rebinding is refused:
 * the flag is false and the method throws.
 */
using System.Text;
using SixLabors.ImageSharp;
using Sellaren.Core.Boards.Adder5;
using Sellaren.Layout.Boards.Scorpion5;
using Sellaren.Layout.Boards.Mpu5;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.Adder5;

/// <summary>The Adder 5 reel slot.</summary>
public sealed class Adder5ProgramLayouts : IProgramLayouts
{
    public IReadOnlyList<(string Description, string Pattern)> ProgramFilters { get; } =
        [("Adder 5 game set (*.gam)", "*.gam")];
    public IReadOnlyList<(string Description, string Pattern)> ImageFilters { get; } =
        [("Adder 5 program image (*.bin)", "*.bin")];

    public string BoardKey => "adder5";

    /// <summary>
    /// A file is claimed only if its extension is .gam in any case and its trimmed system field
    /// reads ADDER5; the short-circuit means files with other extensions are never read.
    /// </summary>
    public bool ClaimsProgram(string path) =>
        string.Equals(Path.GetExtension(path), ".gam", StringComparison.OrdinalIgnoreCase)
        && ClaimsGamSystem(GamFile.ReadSystem(path));

    /// <summary>
    /// The file name is ignored; the decision rests only on the image's header check.
    /// </summary>
    public bool ClaimsImage(ReadOnlySpan<byte> image, string fileName) =>
        Adder5Rom.LooksLikeAdder5(image);

    public bool ClaimsGamSystem(string? system) =>
        string.Equals(system?.Trim(), "ADDER5", StringComparison.OrdinalIgnoreCase);

    public bool BuildsStarters => true;

    public bool RebindsPrograms => false;

    public (LayoutBundle Bundle, string MachineName) StarterFor(string programPath, ProgramLayoutContext context)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(programPath);

        // Any path BareProgram does not treat as a .gam is handled as a bare program image, so
        // both the GamFile and the board set are built from the image itself.
        var bareImage = !BareProgram.IsGam(programPath);
        Adder5BoardSet set;
        GamFile gam;
        try
        {
            gam = bareImage
                ? BareProgram.Synthesise("ADDER5", Path.GetFileName(programPath))
                : GamFile.Load(programPath);
            set = bareImage
                ? Adder5BoardSet.FromImage(programPath)
                : Adder5BoardSet.FromGam(programPath);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or FormatException
                                       or UnauthorizedAccessException or ArgumentException)
        {
            // Only the listed I/O, access, argument and format exceptions are wrapped, with the
            // file name and whether it was read as an image or a set; any other exception passes
            // through unchanged.
            throw new ProgramLayoutException(
                $"'{Path.GetFileName(programPath)}' could not be opened as an Adder 5 {(bareImage ? "program image" : "game set")}: {ex.Message}", ex);
        }

        // A bare image has no layout file to decode, so it always reaches Import with null, and
        // then gets a note only if the synthesised gam names a layout.
        var decodedLayout = bareImage ? null : Mpu5BoardSet.DecodedLayout(programPath, gam);
        var (imported, layoutNote) = Import(decodedLayout, gam);
        // The Scorpion 5 profile is completed from the decoded layout only when the import
        // succeeded; otherwise the set's profile is used as it is.
        var profile = imported is not null
            ? set.Profile with { Scorpion5 = Scorpion5ProgramLayouts.CompleteProfile(set.Profile.Scorpion5, decodedLayout, new Scorpion5FmlBinding()) }
            : set.Profile;
        var name = Path.GetFileNameWithoutExtension(programPath);
        // The key suffix decides each ROM's role when the bindings are built, so the sound entry
        // must keep its -sound.bin ending.
        var refs = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase)
        {
            [$"{name}.bin"] = set.ProgramJoined,
        };
        if (set.SoundJoined is { } sound)
            refs[$"{name}-sound.bin"] = sound;

        // The screen's aspect comes from the profile's orientation.
        var (screenW, screenH) = Adder5Screens.Size(profile.Screen1Orientation);

        var plain = Scorpion5ProgramLayouts.Plain(set.Name, profile.Scorpion5);
        // With a 640 by 480 screen, the canvas is 960 + 640 × 760 / 480 ≈ 1973 wide. The screen is
        // 986.7 wide and starts at x 950, so it ends about 36 short of the right edge.
        var bundle = new LayoutManifest
        {
            Id = Guid.NewGuid().ToString("N"),
            Name = set.Name,
            Board = BoardKey,
            CanvasWidth = 960 + screenW * 760.0 / screenH,
            CanvasHeight = 760,
            BackgroundColour = "#FF101018",
            Roms = refs.Select(r => new RomBinding(
                r.Key.EndsWith("-sound.bin", StringComparison.OrdinalIgnoreCase) ? RomRole.Sound : RomRole.Program,
                AssetHash.Sha256Hex(r.Value))).ToList(),
            Elements =
            [
                .. plain,
                new VideoScreenElement
                {
                    Id = "screen", Name = "Video screen 1", Fit = ImageFit.Uniform,
                    X = 950, Y = 10, Width = screenW * 740.0 / screenH, Height = 740,
                },
            ],
        };

        if (imported is not null)
        {
            imported = imported with { Elements = Mpu5ProgramLayouts.FreePoundKey(imported.Elements) };
            // Unplaced elements that already lie below the imported canvas push the start point
            // down. For example, with a canvas height of 600 and one such element at y 620 with
            // height 40, top becomes 670.
            var unplaced = Scorpion5ProgramLayouts.Unplaced(imported.Elements, imported.CanvasWidth, imported.CanvasHeight).ToArray();
            var below = unplaced.Where(e => e.Y >= imported.CanvasHeight).ToArray();
            var top = below.Length == 0 ? imported.CanvasHeight : below.Max(e => e.Y + e.Height) + 10;
            bundle = imported.ApplyTo(bundle, unplaced, top);
            // Start comes from StartInput when that is zero or more, and from the autoplay Start
            // otherwise.
            bundle = FmlButtonRoles.Name(bundle, FmlButtonRoles.Of(
                profile.Scorpion5.StartInput >= 0 ? profile.Scorpion5.StartInput : profile.Scorpion5.Autoplay?.Start,
                profile.Scorpion5.Autoplay?.Holds,
                profile.Scorpion5.Autoplay?.Collect));
        }

        var note = new StringBuilder(bareImage
            ? $"A plain starter layout was built for {set.Name} from its program image; the jackpot key and Start come from the program's own tables, the percentage key is the first menu entry, all six reel drives are fitted, and no sound ROM or battery is fitted. Machine > Configuration sets them."
            : imported is not null
                ? $"The layout {gam.Layout} was imported for {set.Name}, with a profile generated from its set."
                : $"A starter layout was built for {set.Name}, with a profile generated from its set.");
        note.Append(" Adder 5 is built short of the bar: no game is known to play yet.");
        if (layoutNote is not null)
            note.Append(' ').Append(layoutNote);

        // The set's factory entries ship inside the bundle.
        var dip = new LayoutBundle(bundle, imported?.Assets, refs, null)
        {
            ProfileJson = Adder5BoardSet.ProfileJson(profile, set.Name),
        }.WithOtherEntries(set.FactoryEntries());

        return (dip, note.ToString());
    }

    public Task<ProgramRebind> RebindProgramAsync(LayoutBundle source, string sourcePath, string programPath,
        string destinationPath, ProgramLayoutContext context) =>
        throw new ProgramLayoutException("Adder 5 layouts cannot be rebound to another game set yet.");

    /// <summary>
    /// An empty layout name gives no import and no note. Undecodable layout data and any listed
    /// exception give a note instead, so the plain glass stays.
    /// </summary>
    private static (FmlImport? Imported, string? NoteLine) Import(byte[]? decoded, GamFile gam)
    {
        var layout = gam.Layout;
        if (string.IsNullOrEmpty(layout)) return (null, null);
        if (decoded is null) return (null, $"Its layout {layout} is not a readable layout file in the set's folder, so the plain glass is shown.");
        try
        {
            return (FmlImporter.ImportDecoded(decoded, new Adder5FmlBinding(), layout), null);
        }
        catch (Exception ex) when (ex is InvalidDataException or NotSupportedException or IOException
                                       or ArgumentException or FormatException or ImageFormatException)
        {
            return (null, $"Its layout {layout} could not be imported ({ex.Message}), so the plain glass is shown.");
        }
    }
}
