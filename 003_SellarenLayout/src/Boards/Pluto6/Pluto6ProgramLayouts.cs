using System.Collections.Immutable;
using Sellaren.Core.Boards.Pluto6.Devices;
using Sellaren.Core.Boards.Pluto6.Memory;
using Sellaren.Core.Boards.Pluto6.Programs;
using Sellaren.Core.Boards.Pluto6.Programs.Mining;
using Sellaren.Core.Boards.Pluto6.Storage;
using Sellaren.Layout.Boards.Pluto6.Editing;
using Sellaren.Layout.Boards.Pluto6.Format;
using Sellaren.Layout.Boards.Pluto6.Import;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.Pluto6;

using LayoutBundleWriter = Sellaren.Layout.Boards.Pluto6.Format.LayoutBundleWriter;
using LayoutElement = Sellaren.Layout.Boards.Pluto6.Format.LayoutElement;
using LayoutScaffold = Sellaren.Layout.Boards.Pluto6.Editing.LayoutScaffold;

public sealed partial class Pluto6ProgramLayouts : IProgramLayouts
{
    // A starter is a whole-cabinet canvas, taller than it is wide.
    private const double StarterWidth = 980, StarterHeight = 1180;

    /// <summary>
    /// Every catalogue part, laid out in a grid.
    /// </summary>
    public const string GridStart = "grid";

    /// <summary>A bare canvas: the readout and nothing else, to be built by hand.</summary>
    public const string EmptyStart = "empty";

    public string BoardKey => "pluto6";

    // An S-record image: 'S', a record type from 0 to 3, then two hex digits.
    public bool ClaimsImage(ReadOnlySpan<byte> image, string fileName) =>
        image.Length >= 4 && image[0] == (byte)'S' && image[1] is (byte)'0' or (byte)'1' or (byte)'2' or (byte)'3'
        && Uri.IsHexDigit((char)image[2]) && Uri.IsHexDigit((char)image[3]);

    // When an operator picks a program, only these files are the game image.
    public bool ClaimsProgram(string path) => Extensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);

    private static readonly string[] Extensions = [".s19", ".mot"];

    public IReadOnlyList<(string Description, string Pattern)> ProgramFilters { get; } = [("Pluto 6 program (*.s19;*.mot)", "*.s19;*.mot")];
    public IReadOnlyList<(string Description, string Pattern)> ImageFilters { get; } = [("Pluto 6 program (*.s19;*.mot)", "*.s19;*.mot")];

    public bool BuildsStarters => true;
    public bool RebindsPrograms => true;

    // The cabinet sizes the new-layout page offers, and the starts beside them.
    public NewLayoutChoices NewLayoutChoices { get; } = new(
        Presets:
        [
            new CanvasPreset("Cabinet (980 x 1180)", 980, 1180),
            new CanvasPreset("Tall cabinet (1000 x 1600)", 1000, 1600),
            new CanvasPreset("Full door (1200 x 2100)", 1200, 2100),
        ],
        Starts:
        [
            new NewLayoutStart(GridStart, "Every catalogue part, in a grid"),
            new NewLayoutStart(EmptyStart, "An empty surface and the readout"),
        ]);

    // A starter layout built from a program image: the parts the game drives,
    // in a grid on a cabinet-sized canvas.
    public (LayoutBundle Bundle, string MachineName) StarterFor(string programPath, ProgramLayoutContext context)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(programPath);

        // Full path: an operator pick is sometimes a bare file name.
        programPath = Path.GetFullPath(programPath);

        S19Image image;
        try
        {
            image = S19Image.Load(programPath);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or FormatException or ArgumentException
            or UnauthorizedAccessException or NotSupportedException)
        {
            // Only read and format failures become a layout error naming the file; any other
            // exception passes through unchanged.
            throw new ProgramLayoutException($"'{Path.GetFileName(programPath)}' could not be read as a Pluto 6 program: {ex.Message}", ex);
        }

        // The grid comes from the record of the program, found through its card
        // where the image is a boot picker.
        var strips = GridElements(programPath, image, StarterWidth, StarterHeight, out var record, out var authored);
        var store = ProgramRecordStore.Default;
        // The name falls back to the program's folder, not its file. For "games/Spin.v2/prog.s19"
        // it is "Spin", because the folder's last dot is read as an extension. A path with no
        // folder falls back to the whole path.
        string? name = !string.IsNullOrWhiteSpace(record?.Title) ? record.Title : Path.GetFileNameWithoutExtension(Path.GetDirectoryName(programPath) ?? programPath);
        // The ROM path is stored with forward slashes on every host. The id is a fresh GUID
        // written as 32 hex digits with no hyphens, so no two starters share one.
        var manifest = LayoutScaffold.BareRom(name, StarterWidth, StarterHeight, strips, programPath.Replace('\\', '/'), FileSha256(programPath)) with { Id = Guid.NewGuid().ToString("N") };

        // Written out and imported back, so the starter is a bundle as a saved
        // one would load.
        using var buffer = new MemoryStream();
        LayoutBundleWriter.Write(new(manifest, null), buffer);
        // Rewound, or the importer would start reading at the end of what was just written.
        buffer.Position = 0;

        var loaded = PfmeImporter.Import(buffer);
        var bundle = loaded.Bundle;

        // The record travels with the bundle as its profile.
        if (record is not null)
            bundle.ProfileJson = ProgramRecordJson.Serialize(record);

        // Whatever the bundle still refers to on disk is pulled in while the
        // program's folder is at hand.
        try
        {
            // Completing from disk throws when something the bundle refers to cannot be found, and
            // that is passed on as a layout error.
            bundle = Pluto6SelfContainment.CompleteFromDisk(bundle, programPath, store);
        }
        catch (ImportIncompleteException ex)
        {
            throw new ProgramLayoutException(ex.Message, ex);
        }

        // Three outcomes: no record at all, a record mined just now, or a catalogued one.
        string status = record is null
            ? $"{name} is not in the catalogue and no starter record could be mined; a blank layout was built from its own wiring."
            : authored
                ? $"{name} was not in the catalogue; a starter record was mined from the image and a starter layout built from it."
                : $"A starter layout was built from {name}'s record.";

        return (bundle, status);
    }

    /// <summary>
    /// The elements the grid start is built from, decided off the record of
    /// the program the image pairs with. A program not in the catalogue is
    /// mined and saved as a user record.
    /// </summary>
    private static IReadOnlyList<LayoutElement> GridElements(
        string program, S19Image image, double width, double height,
        out ProgramRecord? record, out bool authored)
    {
        // The boot image may differ from the picked file. LoadOr returns the picked image when the
        // path is the same or the file cannot be read.
        string bootImage = BootImageResolver.Resolve(program);
        var bootImageImage = LoadOr(bootImage, program, image);

        string cardProgram = BootImageResolver.CardProgram(bootImage);
        // A card that cannot be loaded leaves cardImage as the picked image itself, which the
        // reference check below relies on.
        var cardImage = LoadOr(cardProgram, program, image);

        // An unpaired boot image is its own program; a missing card must never
        // take the ROM read down with it.
        if (ReferenceEquals(cardImage, image)) cardProgram = program;

        // Matched on the card's hash, the signature the catalogue files a
        // program under.
        var store = ProgramRecordStore.Default;
        authored = false;

        // A hit with a null record is treated as a miss.
        if (!store.TryGet(cardImage.Sha256, out record) || record is null)
        {
            // Not catalogued: a starter record is mined from the card.
            try
            {
                // Only the listed read and format failures are caught; anything else from mining
                // or saving escapes.
                record = new ProgramRecordSeeder().Mine(cardProgram);

                // Saved as a user record, so the next open knows the program.
                store.SaveUser(record);
                // This is set only after both mining and saving succeed.
                authored = true;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
                or InvalidDataException or ArgumentException)
            {
                // A failed save drops a freshly mined record too, so the starter falls back to the
                // blank build.
                record = null;
            }
        }

        // Reels are taken by ROM index, deduplicated and sorted, so strips on reels 2, 0, 2, 1
        // give [0, 1, 2]. No record or no strips gives an empty list.
        int[] strips = record?.Strips?.Strips
            .Select(strip => strip.RomReelIndex)
            .Distinct()
            .Order()
            .ToArray() ?? [];

        // Zero digits when there is no record or it has no LED section.
        int digits = record?.Leds?.Digits.Count ?? 0;

        // On the canonical FPGA map the cabinet catalogue names the buttons;
        // otherwise they come from the record, or are mined from the card.
        bool canonical = FpgaRegisterMap.ForImage(bootImageImage.Data).IsCanonical;
        // The cabinet is looked up by the boot image's hash, while the record above is keyed by
        // the card's.
        var cabinet = CabinetInputCatalog.ForBoard(bootImageImage.Sha256, canonical);
        // ?: binds looser than ??, so a canonical map always yields null. Otherwise a record
        // without buttons mines the card again, and null is passed when that fails.
        var buttons = canonical ? null : record?.Buttons ?? MinePanel(cardProgram);
        var legends = PanelInputOrder.Legends(cabinet, buttons);

        var panel = legends.Select(legend => new ScaffoldInput(legend.Input, legend.Label)).ToArray();
        return LayoutScaffold.Build(width, height, panel, strips, digits);
    }

    public LayoutBundle NewLayout(LayoutBundle running, NewLayoutRequest request)
    {
        ArgumentNullException.ThrowIfNull(running);
        ArgumentNullException.ThrowIfNull(request);

        string program;
        S19Image image;
        try
        {
            // Any failure finding or reading the running program, invalid-operation ones included,
            // surfaces as a layout error.
            program = Pluto6BoardSet.Load(running).RomPath;
            image = S19Image.Load(program);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or FormatException or ArgumentException
            or UnauthorizedAccessException or NotSupportedException or InvalidOperationException)
        {
            throw new ProgramLayoutException("The running machine's program could not be read: " + ex.Message, ex);
        }

        // The start id is matched exactly, so any id other than EmptyStart, unknown ones included,
        // builds the grid. That path may still mine and save a user record, though the record is
        // discarded here.
        var strips = string.Equals(request.StartId, EmptyStart, StringComparison.Ordinal)
            ? LayoutScaffold.BuildEmpty(request.CanvasWidth, request.CanvasHeight)
            : GridElements(program, image, request.CanvasWidth, request.CanvasHeight, out _, out _);

        // The elements are only the starting set -- the operator edits towards
        // their own part within the format. The manifest is built bare first so
        // its elements are reused on the running machine's layout.
        var manifest = LayoutScaffold.BareRom(request.Name, request.CanvasWidth, request.CanvasHeight, strips, program.Replace('\\', '/'), FileSha256(program));

        // Written out and imported back, so the elements are those a saved
        // layout would load.
        using var buffer = new MemoryStream();
        LayoutBundleWriter.Write(new(manifest, null), buffer);
        // Rewound before import, as in StarterFor.
        buffer.Position = 0;

        // Only the imported manifest is used; the rest of that bundle is dropped.
        var loaded = PfmeImporter.Import(buffer).Bundle.Manifest;

        // Assets, ROMs, profile, variant profiles and other entries come from the running layout
        // in new collections, so adding or removing entries in one bundle leaves the other's
        // alone. Skins are dropped, and the default cleared so it names none that is gone.
        return LayoutBundle.Rebuild(
            running.Manifest with
            {
                Id = request.Id,
                Name = request.Name,
                CanvasWidth = request.CanvasWidth,
                CanvasHeight = request.CanvasHeight,
                Elements = loaded.Elements,
                Skins = [],
                DefaultSkinId = null,

                // A new layout is the running machine's, with new geometry,
                // not another layout's look.
                BackgroundColour = loaded.BackgroundColour,
                ImageButtonFit = loaded.ImageButtonFit,
                FitsCanvas = loaded.FitsCanvas,
            },
            new(running.Assets, StringComparer.OrdinalIgnoreCase),
            new(running.Roms, StringComparer.OrdinalIgnoreCase),
            running.ProfileJson,
            new Dictionary<string, string>(running.VariantProfiles),
            new Dictionary<string, byte[]>(running.OtherEntries, StringComparer.OrdinalIgnoreCase));
    }

    // Rebinding mines the new program, which takes seconds, so it runs off the
    // caller's thread.
    public Task<ProgramRebind> RebindProgramAsync(
        LayoutBundle source, string? sourcePath, string programPath,
        string? destinationPath, ProgramLayoutContext context)
    {
        // Checked here so a null source throws on the caller's thread rather than inside the task.
        ArgumentNullException.ThrowIfNull(source);
        return Task.Run(() => Rebind(source, sourcePath, programPath, destinationPath));
    }

    public BundleContainment Containment(LayoutBundle bundle, string sourcePath) =>
        Pluto6SelfContainment.Containment(bundle, sourcePath);

    public Task<LayoutBundle> SelfContainAsync(LayoutBundle bundle, string sourcePath, IMissingFileLocator locator) =>
        Pluto6SelfContainment.CompleteAsync(bundle, sourcePath, locator, ProgramRecordStore.Default);

    private static ProgramRebind Rebind(
        LayoutBundle source, string? sourcePath, string programPath, string? destinationPath)
    {
        // Without a Pluto 6 section there is nothing to rebind, so this stops before any planning.
        var section = Pluto6BundleSection.Read(source.Manifest)
            ?? throw new ProgramLayoutException($"The layout '{source.Manifest.Name}' carries no Pluto 6 section, so there is no program to replace.");

        // The duplication's errors are passed on as the studio's own.
        var store = ProgramRecordStore.Default;
        LayoutDuplication.Plan plan;
        try
        {
            plan = LayoutDuplication.Prepare(section.ToManifest(source.Manifest.Name), sourcePath, programPath, destinationPath, store);
        }
        catch (LayoutDuplicationException ex)
        {
            throw new ProgramLayoutException(ex.Message, ex);
        }

        // A card of the old program must never reach the new one: the old
        // cards are left out, and whatever the new program brings takes
        // their place.
        var entries = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        // Keys match ignoring case, so two entries differing only in case keep the later one.
        foreach (var (key, value) in source.OtherEntries)
        {
            if (!EmbeddedCards.IsCardName(key))
                entries[key] = value;
        }

        try
        {
            // The new program's entries overwrite any kept entry of the same name. One unreadable
            // file aborts the whole rebind.
            foreach (var (key, file) in plan.Portable.Entries)
                entries[key] = File.ReadAllBytes(file);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            throw new ProgramLayoutException($"The program's card could not be read: {ex.Message}", ex);
        }

        // The layout takes the plan's id and name; everything else in the source manifest stays.
        var manifest = Pluto6BundleSection.From(plan.Manifest)
            .WriteTo(source.Manifest with { Id = plan.Manifest.Id, Name = plan.Manifest.Name });

        // A bundle carrying embedded entries declares the feature in its
        // header, added only where it is not there already.
        if (entries.Count > 0 && !manifest.RequiredFeatures.Contains("embeddedContent"))
            manifest = manifest with { RequiredFeatures = [.. manifest.RequiredFeatures, "embeddedContent"] };

        // The profile is looked up by the new program's hash. An uncatalogued program leaves the
        // bundle with no profile rather than the old one's.
        var bundle = LayoutBundle.Rebuild(
            manifest,
            new(source.Assets, StringComparer.OrdinalIgnoreCase),
            new(source.Roms, StringComparer.OrdinalIgnoreCase),
            store.TryGet(plan.ImageSha256, out var record) && record is not null ? ProgramRecordJson.Serialize(record) : null,
            new Dictionary<string, string>(source.VariantProfiles),
            entries);

        var report = Report(source.Manifest, plan, store);

        return new(bundle, report.Summary(), plan.Warnings);
    }

    private static S19Image LoadOr(string path, string picked, S19Image pickedImage)
    {
        // Paths are compared ignoring case, so the picked file is not loaded twice.
        if (string.Equals(path, picked, StringComparison.OrdinalIgnoreCase)) return pickedImage;

        try
        {
            return S19Image.Load(path);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or FormatException
            or ArgumentException or UnauthorizedAccessException or NotSupportedException)
        {
            // Falling back to the picked image, never null, lets callers spot a failed load by
            // reference.
            return pickedImage;
        }
    }

    /// <summary>
    /// Mines the panel buttons off a program; null where it cannot be read.
    /// </summary>
    private static IReadOnlyList<ProgramButtonDefinition>? MinePanel(string program)
    {
        try
        {
            // A full mine of which only the buttons are kept; nothing is saved to the store.
            return new ProgramRecordSeeder().Mine(program).Buttons;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or InvalidDataException or ArgumentException or FormatException)
        {
            return null;
        }
    }

    // The hash the layout records for its base ROM.
    private static string FileSha256(string path)
    {
        // The file is hashed as a stream, giving 64 uppercase hex digits.
        using var stream = File.OpenRead(path);
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(stream));
    }
}
