using Sellaren.Core.Boards;
using Sellaren.Core.Boards.Igts2000;
using Sellaren.Core.Buttons;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.Igts2000;

/// <summary>
/// The running form of an S2000 board set: its ROMs, the profile they were checked against, the factory battery and
/// EEPROM, and the boards the core builds from them. It implements <see cref="IBoardSet"/>.
/// </summary>
public sealed class Igts2000BoardSet : IBoardSet
{
    /// <summary>
    /// Also the board stamp written into every profile.json and the key that known money is looked
    /// up by. Igts2000Profile.Parse rejects a profile whose board is anything else.
    /// </summary>
    public const string BoardKey = "igts2000";

    /// <summary>The profile kind inside a profile.json.</summary>
    public const string ProfileKey = "igts2000";

    /// <summary>Where the battery goes in a layout archive.</summary>
    public const string FactoryRamEntry = "igts2000/factory.ram";

    /// <summary>Where the EEPROM goes in a layout archive.</summary>
    public const string FactoryEepromEntry = "igts2000/factory.eep";

    private Igts2000BoardSet(string name, Igts2000Profile profile, Igts2000Roms roms, byte[]? battery, byte[]? eeprom)
    {
        Name = name;
        Profile = profile;
        Roms = roms;
        Battery = battery;
        Eeprom = eeprom;
    }

    public string Board => BoardKey;
    public string Name { get; }

    /// <summary>The identity the board was built from.</summary>
    public Igts2000Profile Profile { get; }

    /// <inheritdoc cref="IBoardSet.Money"/>
    public MoneyProfile? Money { get; init; }

    /// <summary>The ROMs, already split into their chips.</summary>
    public Igts2000Roms Roms { get; }

    /// <summary>An S2000's 1 MB battery-backed RAM, in the shape the core expects of an initial RAM.</summary>
    public byte[]? Battery { get; }

    /// <summary>An S2000's 2 kB EEPROM, in the shape the core expects of an initial EEPROM.</summary>
    public byte[]? Eeprom { get; }

    /// <summary>The boot and game ROMs as one image — for a player sent one file.</summary>
    public byte[] ProgramJoined => Roms.Join();

    /// <summary>The factory battery and EEPROM as the archive's named entries, whichever are present.</summary>
    public IReadOnlyDictionary<string, byte[]> FactoryEntries()
    {
        // Keys ignore case, so a lookup by entry name matches however the archive cased it.
        var result = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        if (Battery is not null) result[FactoryRamEntry] = Battery;
        if (Eeprom is not null) result[FactoryEepromEntry] = Eeprom;
        return result;
    }

    /// <summary>The core board this set describes, at the default configuration.</summary>
    public IBoard CreateBoard() => CreateIgts2000Board();

    /// <summary>The default configuration this set runs from, with audio on.</summary>
    public Igts2000Configuration Configuration => CreateConfiguration(audio: true);

    /// <summary>The core configuration to run this with.</summary>
    public Igts2000Configuration CreateConfiguration(bool audio = true, byte[]? battery = null, byte[]? eeprom = null, int sampleRate = 48000)
        => Profile.ToConfiguration(Roms, battery ?? Battery, eeprom ?? Eeprom) with
        {
            Audio = audio,
            SampleRate = sampleRate,
        };

    /// <summary>The core board, ready to run.</summary>
    public Igts2000Board CreateIgts2000Board(bool audio = true, byte[]? battery = null, byte[]? eeprom = null, int sampleRate = 48000)
        => new(CreateConfiguration(audio, battery, eeprom, sampleRate));

    /// <summary>Reads a layout bundle — a profile with its ROMs, and the battery and EEPROM when the archive holds them.</summary>
    public static Igts2000BoardSet Load(LayoutBundle bundle, string? variantId = null)
    {
        ArgumentNullException.ThrowIfNull(bundle);
        var game = bundle.GameRom(variantId)
            ?? throw new InvalidDataException("The layout has no game ROM.");
        var profile = ReadProfile(bundle.ProfileJsonFor(variantId))
            ?? throw new InvalidDataException("The layout's profile.json has no igts2000 section.");
        // The profile says how to split the image: a VS ROM only when it holds a VS hash, and a
        // VFD ROM of its recorded length.
        var roms = Igts2000Roms.Split(game, profile.VsRomSha1 is not null, profile.VfdRomLength);
        // Run only for its ROM hash checks, and the configuration is thrown away. A mismatch
        // becomes InvalidDataException, so callers see one exception type for any bad layout.
        try { profile.ToConfiguration(roms); }
        catch (InvalidOperationException e)
        {
            throw new InvalidDataException($"The layout's S2000 profile was made for different ROMs: {e.Message}", e);
        }

        // The battery and EEPROM are kept only when their entry is exactly 1048576 or 2048 bytes.
        // An entry of any other length is dropped, not reported.
        return new Igts2000BoardSet(
            bundle.Manifest.Name,
            profile,
            roms,
            Entry(bundle, FactoryRamEntry, 1048576),
            Entry(bundle, FactoryEepromEntry, 2048))
        { Money = MoneyProfile.Read(bundle.ProfileJsonFor(variantId)) };
    }

    /// <summary>
    /// Opens an S2000 set by its .gam — the one file that says which ROM is which chip. The battery is
    /// <paramref name="ram"/> when given ("cold" for none), otherwise the .ram beside the .gam when there is one; the
    /// EEPROM is the .eep beside it, read only when there is a battery.
    /// </summary>
    public static Igts2000BoardSet FromGam(
        string gamPath,
        string? ram = null,
        IEnumerable<ButtonElement>? controls = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(gamPath);

        // The first ROM line is the 512 kB boot ROM, a second the 128 kB VS ROM and a third the VFD ROM; the two
        // SLAVEROM lines are the game ROM's interleaved halves, fitted to 2 MB together.
        var gam = GamFile.Load(gamPath);
        // Used only to name the folder in the missing-file message.
        var folder = Path.GetDirectoryName(Path.GetFullPath(gamPath)) ?? ".";
        var files = SetFolder.Files(gamPath);

        // Matches on file name only, ignoring case and spaces around the .gam's name. The first
        // match wins, and a name with no file throws.
        byte[] Entry(string name) => File.ReadAllBytes(files.FirstOrDefault(f
            => string.Equals(Path.GetFileName(f), name.Trim(), StringComparison.OrdinalIgnoreCase))
            ?? throw new FileNotFoundException($"The .gam names {name}, which is not in {folder}."));

        IReadOnlyList<string> lines = gam.Values("ROM");
        IReadOnlyList<string> slaves = gam.Values("SLAVEROM");
        // A set with only one SLAVEROM line is refused. SLAVEROM lines past the second, and ROM
        // lines past the third, are ignored.
        if (lines.Count == 0 || slaves.Count < 2) throw new InvalidDataException(
            $"{Path.GetFileName(gamPath)} needs a ROM line and two SLAVEROM lines.");
        // 524288 is 512 kB, 2097152 is 2 MB and 131072 is 128 kB. The VFD ROM is taken at whatever
        // length its file has.
        var roms = new Igts2000Roms(
            Igts2000Roms.Fit(Entry(lines[0]), 524288),
            Igts2000Roms.Fit(Interleave(Entry(slaves[0]), Entry(slaves[1])), 2097152),
            lines.Count > 1 ? Igts2000Roms.Fit(Entry(lines[1]), 131072) : null,
            lines.Count > 2 ? Entry(lines[2]) : null);

        // An explicit RAM path is read at any size. Without one, only a .ram of exactly 1 MB
        // beside the .gam is used.
        var battery = ram is not null
            ? (ram.Equals("cold", StringComparison.OrdinalIgnoreCase) ? null : File.ReadAllBytes(ram))
            : Beside(gamPath, files, ".ram", 1048576);
        // A cold start also drops the EEPROM. ToConfiguration would drop it anyway when there is
        // no RAM.
        var eeprom = battery is not null ? Beside(gamPath, files, ".eep", 2048) : null;
        // A blank or missing game name falls back to the .gam's file name without its extension.
        var name = gam.Game?.Trim() is { Length: > 0 } g ? g : Path.GetFileNameWithoutExtension(gamPath);
        var profile = Igts2000ProfileGenerator.Generate(roms, gam.Text, controls);
        // Money comes from the known table by game ROM hash and stays null for an unknown game.
        return new Igts2000BoardSet(name, profile, roms, battery, eeprom)
        { Money = KnownMoney.Find(BoardKey, profile.GameRomSha1) };
    }

    /// <summary>
    /// Joins two interleaved chips, each holding one byte of each pair in turn — short runs are padded with open bus
    /// (<c>0xFF</c>) to equal length.
    /// </summary>
    public static byte[] Interleave(byte[] even, byte[] odd)
    {
        ArgumentNullException.ThrowIfNull(even);
        ArgumentNullException.ThrowIfNull(odd);
        // Example: a 3-byte even chip and a 2-byte odd chip give 6 bytes, the last being 0xFF. Two
        // empty chips give an empty array.
        var joined = new byte[Math.Max(even.Length, odd.Length) * 2];
        for (var i = 0; i < joined.Length / 2; i++)
        {
            joined[2 * i] = i < even.Length ? even[i] : (byte)0xff;
            joined[2 * i + 1] = i < odd.Length ? odd[i] : (byte)0xff;
        }

        return joined;
    }

    /// <summary>
    /// The set's file with <paramref name="extension"/> and exactly <paramref name="size"/> bytes, preferring the one
    /// named like the .gam, then the first by name; null when there is none.
    /// </summary>
    private static byte[]? Beside(string gamPath, string[] files, string extension, int size)
    {
        var own = Path.ChangeExtension(Path.GetFullPath(gamPath), extension);
        // A file of the wrong size is skipped even when it is named like the .gam. Ties are broken
        // by ordinal name, so the choice does not depend on directory order.
        return files.Where(f => f.EndsWith(extension, StringComparison.OrdinalIgnoreCase)
                && new FileInfo(f).Length == size)
            .OrderBy(f => string.Equals(f, own, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
            .ThenBy(f => f, StringComparer.Ordinal).FirstOrDefault() is { } path
            ? File.ReadAllBytes(path)
            : null;
    }

    /// <summary>Opens a program file read whole with no .gam: the boot ROM, then the game ROM interleaved.</summary>
    public static Igts2000BoardSet FromImage(string imagePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(imagePath);
        var path = Path.GetFullPath(imagePath);
        // A missing file is reported as InvalidDataException, the same type as a file that is too
        // short.
        if (!File.Exists(path)) throw new InvalidDataException($"There is no program file at {imagePath}.");
        var whole = File.ReadAllBytes(path);

        // The boot ROM's 512 kB, then the game's 2 MB interleaved; a 128 kB VS ROM and a VFD ROM, when there are any, follow.
        const int programLength = 2621440;
        // 2621440 is 524288 for the boot ROM plus 2097152 for the game ROM.
        if (whole.Length < programLength)
            throw new InvalidDataException(
                $"{Path.GetFileName(path)} is {whole.Length} bytes; an S2000 starts from the boot ROM and the interleaved " +
                $"game ROM joined into one image of at least {programLength} bytes (open the set's .gam to use its separate files).");

        // Bytes past the program. With 131072 or more, the first 128 kB counts as the VS ROM and
        // the rest as the VFD ROM, so 196608 spare bytes give a 64 kB VFD ROM. With fewer, all of
        // them are the VFD ROM, and with none there is neither.
        var vfd = whole.Length - programLength;
        var roms = Igts2000Roms.Split(whole, vfd >= 131072, vfd >= 131072 ? vfd - 131072 : vfd);
        var synthesised = BareProgram.Synthesise("IGTS2000", Path.GetFileName(path));
        var profile = Igts2000ProfileGenerator.Generate(roms, synthesised.Text, controls: null);
        return new Igts2000BoardSet(Path.GetFileNameWithoutExtension(path), profile, roms, null, null) { Money = KnownMoney.Find(BoardKey, profile.GameRomSha1) };
    }

    /// <summary>
    /// Load treats null as the profile having no igts2000 section.
    /// </summary>
    public static Igts2000Profile? ReadProfile(string? profileJson)
        => ProfileSections.Read(profileJson, ProfileKey, BoardKey, Igts2000Profile.Parse);

    /// <summary>The profile.json holding an S2000 <paramref name="profile"/>, stamped as this board's — the money that is best known is filled in.</summary>
    public static string ProfileJson(Igts2000Profile profile, string name)
    {
        ArgumentNullException.ThrowIfNull(profile);
        return ProfileSections.Write(BoardKey, name, profile.ToJson(), KnownMoney.Find(BoardKey, profile.GameRomSha1));
    }

    /// <summary>
    /// Null both when the entry is absent and when its length differs from size.
    /// </summary>
    private static byte[]? Entry(LayoutBundle bundle, string path, int size)
        => bundle.OtherEntries.TryGetValue(path, out var data) && data.Length == size ? data : null;

}
