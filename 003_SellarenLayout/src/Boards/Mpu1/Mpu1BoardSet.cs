using System.Text.Json;
using Sellaren.Core.Boards.Mpu1;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.Mpu1;

/// <summary>
/// A set of the Barcrest MPU1 family's parts: the program ROM, the profile that describes it,
/// and an optional battery-RAM image. The triac wiring varies between games, so the profile
/// holds that rather than the game holding the board.
/// </summary>
public sealed class Mpu1BoardSet : IBoardSet
{
    public const string BoardKey = "mpu1";
    public string Board => BoardKey;
    public string Name { get; }

    /// <summary>The bundle entry that holds the battery-RAM image.</summary>
    public const string FactoryRamEntry = "mpu1/factory.ram";

    /// <summary>What one meter pulse is worth, from the cabinet's <c>money.json</c> legend.</summary>
    public MoneyProfile? Money { get; init; }

    public Mpu1Profile Profile { get; }

    /// <summary>
    /// The profile.json section is named after the board.
    /// </summary>
    public const string ProfileKey = BoardKey;

    private readonly byte[] _program;

    /// <summary>
    /// A copy is handed out, so callers cannot alter the image that the SHA-1 check and the board
    /// rely on.
    /// </summary>
    public byte[] ProgramRom => (byte[])_program.Clone();

    /// <summary>The optional battery-RAM image a layout's 'factory.ram' carries.</summary>
    public byte[]? Battery { get; }

    private Mpu1BoardSet(string name, Mpu1Profile profile, byte[] program, byte[]? battery)
    {
        Name = name;
        Profile = profile;
        _program = program;
        Battery = battery;
    }

    /// <summary>Reads a layout's parts back: its code ROM and its profile section.</summary>
    public static Mpu1BoardSet Load(LayoutBundle bundle, string? variantId = null)
    {
        ArgumentNullException.ThrowIfNull(bundle);
        // The same variant picks both the ROM and the profile, so they are checked against each
        // other below.
        var program = RomImage.Decode(bundle.GameRom(variantId)
            ?? throw new InvalidDataException("The layout has no game ROM."));
        var profile = ReadProfile(bundle.ProfileJsonFor(variantId))
            ?? throw new InvalidDataException($"The layout's profile.json has no {ProfileKey} section.");
        // A profile made for another ROM is refused here, so its wiring is never applied to the
        // wrong program. Case is ignored, so a lowercase hash in a hand-edited profile still
        // matches.
        if (!string.Equals(profile.ProgramRomSha1, Mpu1Profile.Sha1(program), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The layout's MPU1 profile was made for a different program ROM.");
        return new Mpu1BoardSet(bundle.Manifest.Name, profile, program, FactoryRam(bundle))
        { Money = MoneyProfile.Read(bundle.ProfileJsonFor(variantId)) };
    }

    /// <summary>
    /// A set of a Barcrest game's files, as its <c>.gam</c> names them: the program ROM (one
    /// mask chip or several) and, when the game writes its meters, a battery-RAM image.
    /// </summary>
    public static Mpu1BoardSet FromGam(string gamPath, string? ram = null)
    {
        var gam = GamFile.Load(gamPath);
        var folder = Path.GetDirectoryName(Path.GetFullPath(gamPath)) ?? ".";
        var files = SetFolder.Files(gamPath);
        // Several ROM lines and comma-separated names are both accepted, in order. Empty names are
        // dropped.
        var names = gam.Values("ROM")
            .SelectMany(r => r.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            .ToList();
        if (names.Count == 0) throw new InvalidDataException(Path.GetFileName(gamPath) + " names no ROM.");
        // Each name is matched to a file in the set folder by file name, ignoring case. A name
        // with no file throws.
        var bytes = names.Select(n => RomImage.Load(
            files.FirstOrDefault(f => string.Equals(Path.GetFileName(f), n, StringComparison.OrdinalIgnoreCase))
            ?? throw new FileNotFoundException($"The .gam names {n}, which is not in {folder}.")))
            .ToList();
        // The program is the chips joined in .gam order. Draft gets them separately, so
        // FileLengths records the split. For example, two 2048-byte chips give a 4096-byte program
        // with lengths [2048, 2048].
        var program = bytes.SelectMany(r => r).ToArray();
        // With no ram argument, the first .ram file in the set is used, if there is one. "cold"
        // starts with no battery image, and anything else is read as a path.
        var battery = ram is null
            ? files.FirstOrDefault(f => f.EndsWith(".ram", StringComparison.OrdinalIgnoreCase)) is { } p
                ? File.ReadAllBytes(p)
                : null
            : string.Equals(ram, "cold", StringComparison.OrdinalIgnoreCase) ? null : File.ReadAllBytes(ram);
        // A missing or blank game title falls back to the .gam's file name.
        var title = gam.Game?.Trim();
        return new Mpu1BoardSet(title is { Length: > 0 } ? title : Path.GetFileNameWithoutExtension(gamPath),
            Draft(bytes), program, battery);
    }

    /// <summary>
    /// A set built from a single program ROM image.
    /// </summary>
    /// <param name="romPath">a program ROM image</param>
    public static Mpu1BoardSet FromImage(string romPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(romPath);
        var full = Path.GetFullPath(romPath);
        if (!File.Exists(full))
            throw new InvalidDataException($"There is no program file at {romPath}.");

        var bytes = RomImage.Load(full);
        // A lone mask ROM is refused, because its game lives in the PROMs that the .gam loads with
        // it.
        if (Mpu1Rom.IsMaskRom(bytes))
            throw new InvalidDataException(
                "it is Barcrest's MPU1 mask ROM, which runs a game from the PROMs beside it: " +
                "open the set's .gam, which names the mask ROM and the game's PROMs together.");
        var name = Path.GetFileNameWithoutExtension(full);
        // A single image drafts a profile with one file length, that of the whole image.
        return new Mpu1BoardSet(name, Draft([bytes]), bytes, null);
    }

    /// <summary>A draft profile around a game's ROM files.</summary>
    private static Mpu1Profile Draft(IReadOnlyList<byte[]> roms)
    {
        // An unrecognised set gets the enum's default wiring. Provenance records whether the
        // wiring was known.
        var known = Mpu1Rom.WiringFor(roms);
        return new Mpu1Profile
        {
            ProgramRomSha1 = Mpu1Profile.Sha1(roms.SelectMany(r => r).ToArray()),
            FileLengths = roms.Select(r => r.Length).ToList(),
            Wiring = known ?? default,
            Provenance = known is null
                ? "a set MAME does not list: Leisure Games' triac wiring taken as the default (unconfirmed)"
                : $"MAME's set, by its files' CRC32s: {known} wiring (MAME 0.288 -listxml; the wiring per SelriDor's reading of mpu1.cpp)",
        };
    }

    /// <summary>Reads the board-native <c>profile.json</c>, ignoring the cabinet's own sections.</summary>
    public static Mpu1Profile? ReadProfile(string? profileJson) =>
        ProfileSections.Read(profileJson, ProfileKey, ProfileKey, Mpu1Profile.Parse);

    /// <summary>The 'profile.json' the bundle builder writes for this board.</summary>
    public static string ProfileJson(Mpu1Profile profile, string name)
    {
        ArgumentNullException.ThrowIfNull(profile);
        return ProfileSections.Write(ProfileKey, name, profile.ToJson(), null);
    }

    /// <summary>The battery-RAM entries the board persists between runs.</summary>
    public IReadOnlyDictionary<string, byte[]> FactoryEntries()
    {
        var battery = Battery;
        // Only a 128-byte image is persisted. Any other length, or none, gives an empty map.
        // FactoryRam applies the same size check on reading.
        if (battery is null || battery.Length != 128)
            return new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        return new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase)
        {
            [FactoryRamEntry] = battery,
        };
    }

    /// <summary>The 'factory.ram' a bundle was built with, or <c>null</c>.</summary>
    private static byte[]? FactoryRam(LayoutBundle bundle) =>
        bundle.OtherEntries.TryGetValue(FactoryRamEntry, out var ram) && ram.Length == 128 ? ram : null;

    public Sellaren.Core.Boards.IBoard CreateBoard() => CreateMpu1Board();

    /// <summary>
    /// A passed battery image overrides the set's own, and null falls back to it. ToConfiguration
    /// checks the program's SHA-1 again.
    /// </summary>
    public Mpu1Board CreateMpu1Board(
        bool audio = true,
        byte[]? battery = null,
        int sampleRate = 48000) =>
        new Mpu1Board(Profile.ToConfiguration(_program, battery ?? Battery)
            with { Audio = audio, SampleRate = sampleRate });
}
