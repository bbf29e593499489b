/*
 * Builds an S-Plus board set from one of three sources and turns it into a configuration and a
 * board. The sources are a stored layout bundle, an IGT .gam with its sibling ROM, RAM and EEPROM
 * files, or a bare program image. Each path splits the bytes into a 64 KiB program and an optional
 * slave ROM that follows it. It then obtains a profile, which is read and checked against SHA-1
 * hashes for a layout and generated for the other two sources, and hands everything to the private
 * constructor. The constructor asks the device catalogue for a default fitment. Load replaces that
 * fitment with any cabinet fitment the manifest resolves, and Configuration applies DIP values
 * from the fitment before a board is created.
 */
using Sellaren.Core.Boards;
using Sellaren.Core.Boards.Splus;
using Sellaren.Core.Boards.Splus.Binding;
using Sellaren.Core.Devices.Fitment;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Devices;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.Splus;

/// <summary>The IGT S-Plus as the layout machinery carries it: 64 KiB of program ROM, a slave
/// ROM where there is one, a battery RAM image, a serial EEPROM, and the reading of them.</summary>
public sealed class SplusBoardSet : IBoardSet
{
    public const string BoardKey = "igtsplus";
    public const string ProfileKey = "igtsplus";
    public const string FactoryRamEntry = "igtsplus/factory.ram";
    public const string FactoryEepromEntry = "igtsplus/factory.eep";
    /// <summary>
    /// Exact program size. FromGam and FromImage resize the program to this length, which truncates
    /// a longer image or zero-pads a shorter one. FromImage and Load treat every byte past this
    /// length as the slave ROM.
    /// </summary>
    public const int ProgramSize = 65536;

    private readonly byte[] _program;
    /// <summary>
    /// Null when the set has no slave ROM.
    /// </summary>
    private readonly byte[] _slave;

    private SplusBoardSet(string name, SplusProfile profile, byte[] program, byte[] slave, byte[]? battery, byte[]? eeprom)
    {
        Name = name;
        Profile = profile;
        _program = program;
        _slave = slave;
        Battery = battery;
        Eeprom = eeprom;
        // The warm flag is whether a battery image is present, so reel positions from the profile
        // reach the default fitment only when there is a battery RAM.
        Fitment = SplusDeviceCatalogue.Instance.DefaultSpecs(profile, battery != null);
    }

    public string Board => BoardKey;
    public string Name { get; }
    public MoneyProfile? Money { get; init; }
    public bool MoneyLittleEndian => true;
    public SplusProfile Profile { get; }
    public byte[]? Battery { get; }
    public byte[]? Eeprom { get; }
    public BoardFitment Fitment { get; private set; }

    /// <summary>
    /// Clones are handed out so that callers cannot change the bytes the set configures boards
    /// with.
    /// </summary>
    public byte[] ProgramRom => (byte[])_program.Clone();
    public byte[]? SlaveRom => (byte[]?)_slave?.Clone();

    /// <summary>
    /// With a slave, this is a fresh array of the program then the slave, for example 65536 + 32768
    /// = 98304 bytes. Without a slave, it is a program clone.
    /// </summary>
    public byte[] ProgramJoined => _slave == null ? ProgramRom : _program.Concat(_slave).ToArray();

    /// <summary>Read from a layout.</summary>
    public static SplusBoardSet Load(LayoutBundle bundle, string? variantId = null)
    {
        ArgumentNullException.ThrowIfNull(bundle);
        var rom = bundle.GameRom(variantId) ?? throw new InvalidDataException("The layout has no game ROM.");
        if (rom.Length < ProgramSize)
            throw new InvalidDataException($"The layout's game ROM is {rom.Length} bytes, shorter than the S-Plus program's {ProgramSize}.");
        // A profile.json with no igtsplus section fails here rather than yielding a set without a
        // profile.
        var profile = ReadProfile(bundle.ProfileJsonFor(variantId)) ?? throw new InvalidDataException("The layout's profile.json has no igtsplus section.");
        // The .Length guards above prove these spans in range.
        var program = rom[..ProgramSize];
        // Everything past 64 KiB is the slave. A 98304-byte ROM gives a 32768-byte slave, and a
        // ROM of exactly 65536 bytes gives none.
        var slave = rom.Length > ProgramSize ? rom[ProgramSize..] : null;
        // Hashes are compared case-insensitively. A profile that names a slave hash needs a slave
        // that matches it. A profile naming none accepts any slave or no slave.
        if (!string.Equals(profile.ProgramRomSha1, SplusProfile.Sha1(program), StringComparison.OrdinalIgnoreCase)
            || profile.SlaveRomSha1 != null && (slave == null || !string.Equals(profile.SlaveRomSha1, SplusProfile.Sha1(slave), StringComparison.OrdinalIgnoreCase)))
            throw new InvalidDataException("The layout's S-Plus profile was made for different ROMs.");
        // The factory RAM and EEPROM entries are used only at exactly 8192 and 512 bytes. Any
        // other size leaves them null, which means a cold start.
        var set = new SplusBoardSet(bundle.Manifest.Name, profile, program, slave,
            Entry(bundle, FactoryRamEntry, 8192), Entry(bundle, FactoryEepromEntry, 512))
        {
            Money = MoneyProfile.Read(bundle.ProfileJsonFor(variantId))
        };
        // This runs after the set is built because resolution works from the set's profile and
        // battery. A null result keeps the constructor's default fitment.
        var resolved = DeviceCatalogues.Resolve(bundle.Manifest, set);
        if (resolved != null) set.Fitment = resolved;
        return set;
    }

    /// <summary>Straight from an IGT pair image: the .gam, the main ROM, whatever the folder has
    /// in the way of a slave, and the .ram beside the .gam. A ram argument names the image
    /// instead, and <c>"cold"</c> takes none.</summary>
    public static SplusBoardSet FromGam(string gamPath, string? ram = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(gamPath);
        var gam = GamFile.Load(gamPath);
        var folder = Path.GetDirectoryName(Path.GetFullPath(gamPath)) ?? ".";
        var siblings = SetFolder.Files(gamPath);
        // Only the first ROM value is used, and a .gam naming none fails.
        var romName = gam.Values("ROM").FirstOrDefault() ?? throw new InvalidDataException(Path.GetFileName(gamPath) + " names no ROM.");
        var program = RomImage.Decode(File.ReadAllBytes(Find(siblings, romName, folder)));
        var slaveName = gam.Values("SLAVEROM").FirstOrDefault();
        var slave = slaveName == null ? null : RomImage.Decode(File.ReadAllBytes(Find(siblings, slaveName, folder)));
        // Only the program is forced to 65536 bytes. The slave keeps its decoded length.
        if (program.Length != ProgramSize) Array.Resize(ref program, ProgramSize);

        byte[]? battery = null;
        // A null ram argument searches the siblings for an 8192-byte .ram. "cold" leaves the
        // battery null. Any other value is read as a path, at whatever size it has.
        if (ram == null) battery = Beside(gamPath, siblings, ".ram", 8192);
        else if (!string.Equals(ram, "cold", StringComparison.OrdinalIgnoreCase)) battery = File.ReadAllBytes(ram);

        var profile = SplusProfileGenerator.Generate(program, slave, gam.Text);
        var name = gam.Game?.Trim();
        // The name is the trimmed game name, or the folder's name when that is null or empty. The
        // EEPROM is looked up only when a battery was found or given.
        return new SplusBoardSet(name is { Length: > 0 } ? name : Path.GetFileName(folder), profile, program, slave,
            battery, battery == null ? null : Beside(gamPath, siblings, ".eep", 512))
        {
            Money = KnownMoney.Find(BoardKey, profile.ProgramRomSha1)
        };
    }

    /// <summary>From a bare .bin of the program ROM. An image longer than the program carries the
    /// slave after it, and then it is carried as the pair it is.</summary>
    public static SplusBoardSet FromImage(string romPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(romPath);
        var full = Path.GetFullPath(romPath);
        // The path is checked explicitly, so a missing file reports the path as the caller gave
        // it.
        if (!File.Exists(full)) throw new InvalidDataException("There is no program file at " + romPath + ".");
        var bytes = RomImage.Load(full);
        var program = bytes.Length > ProgramSize ? bytes[..ProgramSize] : bytes;
        var slave = bytes.Length > ProgramSize ? bytes[ProgramSize..] : null;
        if (program.Length != ProgramSize) Array.Resize(ref program, ProgramSize);
        // A bare image carries no .gam text, so a synthesised one supplies the text the profile
        // generator takes.
        var gam = BareProgram.Synthesise("IGTS+", Path.GetFileName(full));
        var profile = SplusProfileGenerator.Generate(program, slave, gam.Text);
        // No battery or EEPROM is carried, so boards start cold and the fitment carries no reel
        // positions.
        return new SplusBoardSet(Path.GetFileNameWithoutExtension(full), profile, program, slave, null, null)
        {
            Money = KnownMoney.Find(BoardKey, profile.ProgramRomSha1)
        };
    }

    /// <summary>
    /// The match is on file name only, ignoring case and after trimming the .gam's value. For
    /// example, " MAIN.BIN " matches "main.bin". A miss throws and names the folder.
    /// </summary>
    private static string Find(string[] files, string name, string directory)
        => files.FirstOrDefault(f => string.Equals(Path.GetFileName(f), name.Trim(), StringComparison.OrdinalIgnoreCase))
           ?? throw new FileNotFoundException($"The .gam names {name}, which is not in {directory}.");

    // Of the siblings with the right extension and size, the one sharing the .gam's stem is
    // taken first, and otherwise the first by ordinal name.
    private static byte[]? Beside(string gamPath, string[] files, string extension, int size)
    {
        // The .gam's full path with the extension swapped: "reels.gam" becomes "reels.ram".
        var own = Path.ChangeExtension(Path.GetFullPath(gamPath), extension);
        var best = files.Where(f => f.EndsWith(extension, StringComparison.OrdinalIgnoreCase)
                                    && new FileInfo(f).Length == size)
            .OrderBy(f => string.Equals(f, own, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
            .ThenBy(f => f, StringComparer.Ordinal)
            .FirstOrDefault();
        return best == null ? null : File.ReadAllBytes(best);
    }

    /// <summary>
    /// An entry of the wrong size is treated as absent, not as an error.
    /// </summary>
    private static byte[]? Entry(LayoutBundle bundle, string path, int size)
        => bundle.OtherEntries.TryGetValue(path, out var b) && b.Length == size ? b : null;

    /// <summary>
    /// Replaces the configuration's DIP byte with whatever DipBanks.Value yields for bank 0 of the
    /// fitment, given the profile's own value.
    /// </summary>
    private SplusConfiguration WithDips(SplusConfiguration config)
        => config with { Dip = DipBanks.Value(Fitment, 0, config.Dip) };

    /// <summary>The layout as a configuration, to start a board on.</summary>
    public Sellaren.Core.Boards.Splus.SplusConfiguration Configuration(bool audio = true, byte[]? battery = null, int sampleRate = 48000)
        => WithDips(Profile.ToConfiguration(_program, _slave, battery ?? Battery, Eeprom)) with
        {
            Audio = audio, SampleRate = sampleRate, Fitment = Fitment
        };

    /// <summary>
    /// Uses the defaults: audio on, the stored battery, and 48000 Hz. A battery passed to
    /// CreateSplusBoard overrides the stored one for that board only.
    /// </summary>
    public IBoard CreateBoard() => CreateSplusBoard();
    public SplusBoard CreateSplusBoard(bool audio = true, byte[]? battery = null, int sampleRate = 48000) => new(Configuration(audio, battery, sampleRate));

    /// <summary>The profile.json section this set's profile sits under.</summary>
    public static SplusProfile? ReadProfile(string? profileJson)
        => ProfileSections.Read(profileJson, ProfileKey, BoardKey, SplusProfile.Parse);

    /// <summary>The <c>profile.json</c> text a new layout carries.</summary>
    public static string ProfileJson(SplusProfile profile, string name)
    {
        ArgumentNullException.ThrowIfNull(profile);
        // The written profile also carries any known money profile for the program's hash.
        return ProfileSections.Write(ProfileKey, name, profile.ToJson(), KnownMoney.Find(BoardKey, profile.ProgramRomSha1));
    }

    public IReadOnlyDictionary<string, byte[]> FactoryEntries()
    {
        // These keys are the ones Load reads back through Entry. Only images the set actually has
        // are added.
        var entries = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        if (Battery != null) entries[FactoryRamEntry] = Battery;
        if (Eeprom != null) entries[FactoryEepromEntry] = Eeprom;
        return entries;
    }
}
