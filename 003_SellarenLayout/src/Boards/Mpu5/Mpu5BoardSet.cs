/*
 * Builds the MPU5 board set that creates emulated boards, from a layout bundle (Load), a folder
 * with a .gam file (FromGam), or a profile JSON with a joined program image (FromParts). Load and
 * FromParts split the joined image by the profile and reject it when the profile's SHA-1 does not
 * match the split ROMs. FromGam instead generates the profile from the ROMs and the decrypted
 * layout. Every path starts from the catalogue's default fitment, and Configuration applies that
 * fitment and its DIP banks over the profile's configuration.
 */
using System.Security.Cryptography;
using Sellaren.Core.Boards;
using Sellaren.Core.Boards.Mpu5;
using Sellaren.Core.Devices.Fitment;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Devices;
using Sellaren.Layout.Import;
using Sellaren.Layout.Import.Fml;

namespace Sellaren.Layout.Boards.Mpu5;

public sealed class Mpu5BoardSet : IBoardSet
{
    public const string BoardKey = "mpu5";
    public const string ProfileKey = "mpu5";
    public const string FactoryRamEntry = "mpu5/factory.ram";

    /// <summary>
    /// ROM images in the order the profile split them or the .gam listed them; these are handed to
    /// the profile whenever a configuration is built.
    /// </summary>
    private readonly IReadOnlyList<byte[]> _program;

    private Mpu5BoardSet(string name, Mpu5Profile profile, IReadOnlyList<byte[]> program, byte[]? battery)
    {
        Name = name;
        Profile = profile;
        _program = program;
        Battery = battery;
        // Default fitment for the profile; Load may replace it with one resolved from the bundle
        // manifest.
        Fitment = Mpu5DeviceCatalogue.Instance.DefaultSpecs(profile);
    }

    public BoardFitment Fitment { get; private set; }
    public string Board => BoardKey;
    public string Name { get; }
    public MoneyProfile? Money { get; init; }
    public Mpu5Profile Profile { get; }
    public byte[]? Battery { get; }
    /// <summary>
    /// Battery seeds new boards. FactoryRam keeps a RAM image even when FromGam starts cold, by
    /// falling back to a .ram file beside the .gam.
    /// </summary>
    public byte[]? FactoryRam { get; private init; }
    public IReadOnlyList<byte[]> ProgramRom => _program;

    public static Mpu5BoardSet Load(LayoutBundle bundle, string? variantId = null)
    {
        ArgumentNullException.ThrowIfNull(bundle);
        var joined = bundle.GameRom(variantId) ?? throw new InvalidDataException("The layout has no game ROM.");
        var profile = ReadProfile(bundle.ProfileJsonFor(variantId))
            ?? throw new InvalidDataException("The layout's profile.json has no mpu5 section.");
        var program = profile.SplitProgram(joined);
        if (!string.Equals(profile.ProgramRomSha1, Mpu5Profile.Sha1(program), StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("The layout's MPU5 profile was made for a different program ROM.");
        }
        // Only a 64 KiB or 128 KiB factory.ram is accepted; any other size, or no entry at all,
        // leaves no battery image.
        var battery = bundle.OtherEntries.TryGetValue(FactoryRamEntry, out var ram) && ram.Length is 64 * 1024 or 128 * 1024
            ? ram
            : null;
        var set = new Mpu5BoardSet(bundle.Manifest.Name, profile, program, battery)
        {
            Money = MoneyProfile.Read(bundle.ProfileJsonFor(variantId)),
            FactoryRam = battery
        };
        // When no fitment resolves, the catalogue default set in the constructor stays.
        if (DeviceCatalogues.Resolve(bundle.Manifest, set) is { } fitment)
        {
            set.Fitment = fitment;
        }
        return set;
    }

    /// <summary>
    /// ram picks the starting RAM: "cold" (any case, the default) gives no battery image, null uses
    /// the file SetRamPath finds if there is one, and any other value is read as a file path.
    /// </summary>
    public static Mpu5BoardSet FromGam(string gamPath, string? ram = "cold")
    {
        ArgumentNullException.ThrowIfNull(gamPath);
        var gam = GamFile.Load(gamPath);
        var program = ProgramFiles(gamPath, gam);
        var folder = Path.GetDirectoryName(Path.GetFullPath(gamPath)) ?? ".";
        byte[]? battery = null;
        if (ram is null)
        {
            battery = SetRamPath(gamPath) is { } setRam ? File.ReadAllBytes(setRam) : null;
        }
        else if (!string.Equals(ram, "cold", StringComparison.OrdinalIgnoreCase))
        {
            battery = File.ReadAllBytes(ram);
        }
        // A missing, non-ECL or undecodable layout gives null, and the profile is then generated
        // from the ROMs and .gam text alone.
        var layout = DecodedLayout(gamPath, gam);
        var sections = layout is null ? null : FmlSections.Read(layout);
        var profile = Mpu5ProfileGenerator.Generate(program, gam.Text, sections);
        if (layout is not null && sections is not null)
        {
            // Reel steps come from the form records when the importer finds any, otherwise from
            // the stream reader starting at the end of the sections.
            profile = profile.WithLayoutReelSteps(FmlImporter.FormRecords(layout, sections) ?? FmlStreamReader.Read(layout, sections.End));
        }
        var game = gam.Game?.Trim();
        return new Mpu5BoardSet(string.IsNullOrEmpty(game) ? Path.GetFileName(folder) : game, profile, program, battery)
        {
            Money = KnownMoney.Find(BoardKey, profile.ProgramRomSha1, null),
            FactoryRam = battery ?? (SetRamPath(gamPath) is { } factory ? File.ReadAllBytes(factory) : null)
        };
    }

    /// <summary>
    /// Prefers the .ram with the .gam's own base name, then other .ram files in ordinal order. For
    /// example, with game.gam beside a.ram and game.ram, game.ram wins; without game.ram, a.ram is
    /// returned. Returns null when the folder has none.
    /// </summary>
    public static string? SetRamPath(string gamPath)
    {
        ArgumentNullException.ThrowIfNull(gamPath);
        var own = Path.ChangeExtension(Path.GetFullPath(gamPath), ".ram");
        return Directory.GetFiles(Path.GetDirectoryName(own) ?? ".")
            .Where((f) => f.EndsWith(".ram", StringComparison.OrdinalIgnoreCase))
            .OrderBy((f) => string.Equals(f, own, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
            .ThenBy((f) => f, StringComparer.Ordinal)
            .FirstOrDefault();
    }

    /// <summary>
    /// Loads each ROM the .gam names, in that order, matching file names case-insensitively. A
    /// named file that is absent throws, and so does a .gam that names no ROM.
    /// </summary>
    public static IReadOnlyList<byte[]> ProgramFiles(string gamPath, GamFile gam)
    {
        ArgumentNullException.ThrowIfNull(gamPath);
        ArgumentNullException.ThrowIfNull(gam);
        var folder = Path.GetDirectoryName(Path.GetFullPath(gamPath)) ?? ".";
        var files = SetFolder.Files(gamPath);
        var roms = new List<byte[]>();
        foreach (var name in gam.Values("ROM"))
        {
            var path = files.FirstOrDefault((f) => string.Equals(Path.GetFileName(f), name.Trim(), StringComparison.OrdinalIgnoreCase))
                ?? throw new FileNotFoundException($"The .gam names {name}, which is not in {folder}.");
            roms.Add(RomImage.Load(path));
        }
        if (roms.Count == 0)
        {
            throw new InvalidDataException(Path.GetFileName(gamPath) + " names no ROM.");
        }
        return roms;
    }

    public static FmlSections? LayoutSections(string gamPath, GamFile gam) =>
        DecodedLayout(gamPath, gam) is { } layout ? FmlSections.Read(layout) : null;

    /// <summary>
    /// Decrypts the layout only when it is an ECL container; any of the listed read or decrypt
    /// errors gives null instead of failing the load.
    /// </summary>
    public static byte[]? DecodedLayout(string gamPath, GamFile gam)
    {
        ArgumentNullException.ThrowIfNull(gamPath);
        ArgumentNullException.ThrowIfNull(gam);
        var path = gam.Layout is { Length: > 0 } layout ? SetFolder.Find(gamPath, layout) : null;
        if (path is null)
        {
            return null;
        }
        try
        {
            var bytes = File.ReadAllBytes(path);
            return EclFmlDecryptor.IsEclContainer(bytes) ? new EclFmlDecryptor().Decrypt(bytes) : null;
        }
        catch (Exception e) when (e is InvalidDataException or NotSupportedException or IOException
                                      or CryptographicException or IndexOutOfRangeException or ArgumentException)
        {
            return null;
        }
    }

    public static Mpu5Profile? ReadProfile(string? profileJson) =>
        ProfileSections.Read<Mpu5Profile>(profileJson, BoardKey, ProfileKey, Mpu5Profile.Parse);

    public static string ProfileJson(Mpu5Profile profile, string name)
    {
        ArgumentNullException.ThrowIfNull(profile);
        return ProfileSections.Write(ProfileKey, name, profile.ToJson(), KnownMoney.Find(BoardKey, profile.ProgramRomSha1, null));
    }

    public IBoard CreateBoard() => CreateMpu5Board();

    public Mpu5Board CreateMpu5Board(byte[]? battery = null, int sampleRate = 48000) =>
        new(Configuration(battery, sampleRate));

    /// <summary>
    /// A non-null battery argument overrides the set's own image. The fitment and DIP values are
    /// applied after the profile builds its configuration.
    /// </summary>
    public Mpu5Configuration Configuration(byte[]? battery = null, int sampleRate = 48000) =>
        WithDips(Profile.ToConfiguration(_program, battery ?? Battery)) with { Fitment = Fitment, SampleRate = sampleRate };

    public static Mpu5BoardSet FromParts(string name, string profileJson, byte[] joinedProgram, byte[]? battery)
    {
        ArgumentNullException.ThrowIfNull(name);
        ArgumentNullException.ThrowIfNull(joinedProgram);
        var profile = ReadProfile(profileJson) ?? throw new InvalidDataException(name + " has no mpu5 profile.");
        var program = profile.SplitProgram(joinedProgram);
        if (!string.Equals(profile.ProgramRomSha1, Mpu5Profile.Sha1(program), StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(name + "'s MPU5 profile was made for a different program ROM.");
        }
        return new Mpu5BoardSet(name, profile, program, battery)
        {
            Money = MoneyProfile.Read(profileJson),
            FactoryRam = battery
        };
    }

    /// <summary>
    /// Each DIP value is passed through DipBanks with the fitment and index 0 or 1, and the result
    /// replaces the profile's value.
    /// </summary>
    private Mpu5Configuration WithDips(Mpu5Configuration config) => config with
    {
        Dip1 = DipBanks.Value(Fitment, 0, config.Dip1),
        Dip2 = DipBanks.Value(Fitment, 1, config.Dip2)
    };
}
