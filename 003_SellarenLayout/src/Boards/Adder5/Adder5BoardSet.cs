namespace Sellaren.Layout.Boards.Adder5;

using System.IO;
using Sellaren.Core.Boards.Adder5;
using Sellaren.Layout.Boards.Scorpion5;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Import;

/// <summary>
/// The Adder 5/6 board's folders, in ROM form: the program and sound ROMs,
/// the realisation profile, and the factory images.
/// </summary>
public sealed class Adder5BoardSet : IBoardSet
{
    /// <summary>The board's id.</summary>
    public const string BoardKey = "adder5";

    /// <summary>
    /// Factory .eep and .wsp images are used only at exactly these sizes; any other size counts as
    /// absent.
    /// </summary>
    private const int EepromSize = 512;
    private const int WaspSize = 128;
    private readonly IReadOnlyList<byte[]> _program;
    private readonly IReadOnlyList<byte[]> _sound;

    private Adder5BoardSet(
        string name,
        Adder5Profile profile,
        IReadOnlyList<byte[]> program,
        IReadOnlyList<byte[]> sound,
        byte[]? battery,
        byte[]? eeprom,
        byte[]? wasp)
    {
        Name = name;
        Profile = profile;
        _program = program;
        _sound = sound;
        Battery = battery;
        Eeprom = eeprom;
        Wasp = wasp;
    }

    /// <inheritdoc/>
    public string Board => BoardKey;

    /// <inheritdoc/>
    public string Name { get; }

    /// <summary>The profile's money.</summary>
    public MoneyProfile? Money { get; init; }

    /// <summary>The bytes per cell in the profile's money: 4.</summary>
    public int MoneyCellBytes => 4;

    /// <summary>The generated realisation profile.</summary>
    public Adder5Profile Profile { get; }

    /// <summary>The factory battery, or <see langword="null"/> to run cold.</summary>
    public byte[]? Battery { get; }

    /// <summary>The secondary store (<c>.eep</c>), or <see langword="null"/> for a title that has none.</summary>
    public byte[]? Eeprom { get; }

    /// <summary>
    /// The game's persisted words (<c>.wsp</c>), or <see langword="null"/>.
    /// </summary>
    public byte[]? Wasp { get; }

    /// <summary>The program ROM's files joined exactly as the board receives them.</summary>
    public byte[] ProgramJoined => [.. _program.SelectMany(static f => f)];

    /// <summary>The sound ROM joined, or <see langword="null"/> when it has none.</summary>
    public byte[]? SoundJoined => _sound.Count == 0 ? null : [.. _sound.SelectMany(static f => f)];

    /// <summary>
    /// The folder as a bundle entry says it is: the game ROM, the variant's
    /// <c>profile.json</c>, the sound ROM and the factory images under
    /// <c>scorpion5/factory.ram|eep|wsp</c>.
    /// </summary>
    public static Adder5BoardSet Load(LayoutBundle bundle, string? variantId = null)
    {
        ArgumentNullException.ThrowIfNull(bundle);
        byte[] main = bundle.GameRom(variantId)
            ?? throw new InvalidDataException("The layout has no game ROM.");
        Adder5Profile profile = ReadProfile(bundle.ProfileJsonFor(variantId))
            ?? throw new InvalidDataException("The layout's profile.json has no adder5 section.");

        // The hash covers the program as the profile splits it, which is the same list of files
        // the board is later given.
        IReadOnlyList<byte[]> program = profile.Scorpion5.SplitProgram(main);
        // Only hex case is ignored. Any other difference rejects the profile rather than run a
        // realisation made for other code.
        if (!string.Equals(
            profile.ProgramRomSha1,
            Mpu5.Mpu5Profile.Sha1(program),
            StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(
                "The layout's Adder 5 profile was made for a different program ROM.");
        }

        byte[]? sound = bundle.SoundRom();
        // A bundle without a sound entry gives an empty list, which SoundJoined and Configuration
        // turn into null.
        IReadOnlyList<byte[]> sound1 = sound is null ? [] : [sound];
        return new Adder5BoardSet(
            bundle.Manifest.Name,
            profile,
            program,
            sound1,
            Entry(bundle, "scorpion5/factory.ram", 0x10000),
            Entry(bundle, "scorpion5/factory.eep", EepromSize),
            Entry(bundle, "scorpion5/factory.wsp", WaspSize))
        { Money = MoneyProfile.Read(bundle.ProfileJsonFor(variantId)) };
    }

    /// <summary>
    /// The folder a .gam names, and the .ram, .eep and .wsp lying beside. <paramref name="ram"/> is a
    /// path to a battery image, <see langword="null"/> for the battery beside the .gam,
    /// or <c>cold</c> for no battery at all.
    /// </summary>
    public static Adder5BoardSet FromGam(string gamPath, string? ram = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(gamPath);
        GamFile flash = GamFile.Load(gamPath);
        string directory = Path.GetDirectoryName(Path.GetFullPath(gamPath)) ?? ".";
        string[] files = SetFolder.Files(gamPath);

        IReadOnlyList<byte[]> program = Mpu5.Mpu5BoardSet.ProgramFiles(gamPath, flash);
        // Sound names are trimmed and matched on file name alone, ignoring case. One name with no
        // file fails the whole load.
        var sound = flash.Sounds.Select(name => RomImage.Load(
                files.FirstOrDefault(f => string.Equals(Path.GetFileName(f), name.Trim(), StringComparison.OrdinalIgnoreCase))
                ?? throw new FileNotFoundException($"The .gam names {name}, which is not in {directory}.")))
            .ToList();

        // A null ram searches beside the .gam, "cold" in any case runs with no battery, and
        // anything else is read as a path.
        byte[]? battery = ram is null
            ? Beside(gamPath, files, ".ram", 0x10000)
            : string.Equals(ram, "cold", StringComparison.OrdinalIgnoreCase)
                ? null
                : File.ReadAllBytes(ram);
        // The .eep and .wsp are looked for only when there is a battery, so a cold start never
        // picks them up, even when they lie beside the .gam.
        bool hasAux = battery is not null;
        byte[]? decoded = Mpu5.Mpu5BoardSet.DecodedLayout(gamPath, flash);
        // Without a decoded layout the generator gets neither screen orientations nor FML
        // sections.
        IReadOnlyList<int>? orientation = decoded is null
            ? null
            : Adder5FmlBinding.ScreenOrientations(decoded);
        Adder5Profile profile = Adder5ProfileGenerator.Generate(
            program,
            flash.Text,
            decoded is null ? null : FmlSections.Read(decoded),
            orientation);
        // A blank or missing game name falls back to the folder's name.
        string gameName = flash.Game?.Trim() is { Length: > 0 } g
            ? g
            : Path.GetFileName(directory);
        return new Adder5BoardSet(
            gameName,
            profile,
            program,
            sound,
            battery,
            hasAux ? Beside(gamPath, files, ".eep", EepromSize) : null,
            hasAux ? Beside(gamPath, files, ".wsp", WaspSize) : null)
        { Money = KnownMoney.Find(BoardKey, profile.ProgramRomSha1) };
    }

    /// <summary>
    /// A bare program ROM file: no connectors and no mechanical set.
    /// The profile is generated from the image alone, and the jackpot key,
    /// percentage key, start switch and reel count the generator left unset
    /// are taken from the program or the board.
    /// </summary>
    public static Adder5BoardSet FromImage(string romPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(romPath);

        string program = Path.GetFullPath(romPath);
        if (!File.Exists(program))
        {
            throw new InvalidDataException($"There is no program file at {romPath}.");
        }

        // The files stay separate for the board; only BareSettings sees them joined by
        // Adder5Rom.BuildImage.
        IReadOnlyList<byte[]> files = [RomImage.Load(program)];
        GamFile flash = BareProgram.Synthesise("ADDER5", Path.GetFileName(program));
        Adder5Profile profile = Adder5ProfileGenerator.Generate(
            files, flash.Text, sections: null, screenOrientations: null);
        profile = profile with { Scorpion5 = BareSettings(profile.Scorpion5, Adder5Rom.BuildImage(files)) };

        string name = Path.GetFileNameWithoutExtension(program);
        // A bare image has no sound, battery, .eep or .wsp.
        return new Adder5BoardSet(name, profile, files, [], null, null, null)
        { Money = KnownMoney.Find(BoardKey, profile.ProgramRomSha1) };
    }

    /// <summary>Reads a profile's Adder 5 section; <see langword="null"/> when it has none.</summary>
    public static Adder5Profile? ReadProfile(string profileJson)
        => ProfileSections.Read(profileJson, BoardKey, BoardKey, Adder5Profile.Parse);

    /// <summary>Serializes the profile as the bundle's <c>profile.json</c>.</summary>
    public static string ProfileJson(Adder5Profile profile, string name)
    {
        ArgumentNullException.ThrowIfNull(profile);
        // The money written is found by program hash, not taken from any set's Money.
        return ProfileSections.Write(BoardKey, name, profile.ToJson(), KnownMoney.Find(BoardKey, profile.ProgramRomSha1));
    }

    /// <inheritdoc/>
    public IReadOnlyDictionary<string, byte[]> FactoryEntries()
    {
        // The keys are the same paths Load reads, so an entry written here loads back as long as
        // its size still matches.
        var entries = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        if (Battery is not null)
        {
            entries["scorpion5/factory.ram"] = Battery;
        }

        if (Eeprom is not null)
        {
            entries["scorpion5/factory.eep"] = Eeprom;
        }

        if (Wasp is not null)
        {
            entries["scorpion5/factory.wsp"] = Wasp;
        }

        return entries;
    }

    /// <inheritdoc/>
    public Sellaren.Core.Boards.IBoard CreateBoard() => CreateAdder5Board();

    /// <summary>
    /// The profile, with the factory image (or the one given) as its battery.
    /// Without any battery, the profile's Scorpion 5 part is run as trusted.
    /// </summary>
    public Adder5Configuration Configuration(
        bool audio = true,
        byte[]? battery = null,
        int sampleRate = 48000)
    {
        // A battery passed in replaces the factory one for this call only.
        byte[]? useBattery = battery ?? Battery;
        // Profile is shared, so a copy is made before Scorpion5 is replaced below; the stored
        // profile keeps its own Trusted value.
        Adder5Profile effective = useBattery is not null || Profile.Scorpion5.Trusted
            ? Profile : Profile with { };
        if (useBattery is null && !Profile.Scorpion5.Trusted)
        {
            effective.Scorpion5 = Profile.Scorpion5 with { Trusted = true };
        }

        Adder5Configuration raw = effective.ToConfiguration(
            _program,
            _sound.Count == 0 ? null : _sound,
            useBattery,
            audio,
            Eeprom,
            Wasp);
        // Only the main section's sample rate is overridden; everything else comes from the
        // profile.
        return raw with { Main = raw.Main with { SampleRate = sampleRate } };
    }

    /// <summary>The board itself, booted with the factory battery if there is one.</summary>
    public Adder5Board CreateAdder5Board(
        bool audio = true,
        byte[]? battery = null,
        int sampleRate = 48000)
        => new(Configuration(audio, battery, sampleRate));

    // The .gam's own battery or secondary store wins if its size says it is one;
    // otherwise the first other file of that extension and size, in ordinal order.
    private static byte[]? Beside(string gamPath, IReadOnlyList<string> files, string extension, int size)
    {
        // The own name is compared as a full path ignoring case, so the .gam's sibling ranks
        // first.
        string own = Path.ChangeExtension(Path.GetFullPath(gamPath), extension);
        // Size filters before rank, so a same-named file of the wrong size loses to any other file
        // of the right size. For example, game.ram of 1000 bytes and b.ram of 65536 bytes gives
        // b.ram.
        string? pick = files
            .Where(f => f.EndsWith(extension, StringComparison.OrdinalIgnoreCase)
                && new FileInfo(f).Length == size)
            .OrderBy(f => string.Equals(f, own, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
            .ThenBy(f => f, StringComparer.Ordinal)
            .FirstOrDefault();
        return pick is null ? null : File.ReadAllBytes(pick);
    }

    /// <summary>
    /// An entry of any other length reads as absent, never as a partial image.
    /// </summary>
    private static byte[]? Entry(LayoutBundle bundle, string path, int size)
        => bundle.OtherEntries.TryGetValue(path, out byte[]? bytes) && bytes.Length == size
            ? bytes : null;

    private static Sellaren.Layout.Boards.Scorpion5.Scorpion5Profile BareSettings(
        Sellaren.Layout.Boards.Scorpion5.Scorpion5Profile main, byte[] image)
    {
        var generated = new List<string>();
        int jackpotKey = main.JackpotKey;
        // Zero means unset; only then is the program's key table consulted, taking its first code.
        if (jackpotKey == 0
            && Adder5ProgramKeys.JackpotCodes(image) is { Count: >= 1 } codes)
        {
            jackpotKey = codes[0];
            generated.Add(FormattableString.Invariant(
                $"jackpot key {jackpotKey}: the lowest code the program's key table accepts"));
        }

        // Zero means unset and becomes the key of menu entry 0.
        int percentageKey = main.PercentageKey == 0
            ? Mpu5.Mpu5ProfileGenerator.PercentageKeyOf(0)
            : main.PercentageKey;
        // A note is recorded only when the value actually changed.
        if (percentageKey != main.PercentageKey)
        {
            generated.Add(FormattableString.Invariant(
                $"percentage key {percentageKey}: the first menu entry"));
        }

        int startInput = main.StartInput;
        var start = Scorpion5SwitchTable.Read(image).FirstOrDefault(static e => e.Name == "START");
        // Only a START entry with a non-negative input that differs from the profile's replaces it.
        if (start.Name is not null && start.Switch >= 0 && start.Switch != startInput)
        {
            startInput = start.Switch;
            generated.Add(FormattableString.Invariant(
                $"Start is switch {startInput}, the program's switch-name table's START"));
        }

        // An unset reel count becomes 6.
        int reels = main.Reels == 0 ? 6 : main.Reels;
        if (reels != main.Reels)
        {
            generated.Add(FormattableString.Invariant(
                $"{reels} reels: every reel drive the board has (no .gam REEL lines)"));
        }

        // When nothing was filled, the profile comes back unchanged, Provenance included.
        // Otherwise all four fields are set, the untouched ones to their old values, and each fill
        // is appended to Provenance.
        return generated.Count == 0
            ? main
            : main with
            {
                JackpotKey = jackpotKey,
                PercentageKey = percentageKey,
                StartInput = startInput,
                Reels = reels,
                Provenance = main.Provenance + "; bare image: " + string.Join("; ", generated),
            };
    }
}
