using System.IO.Compression;
using System.Text.Json;
using Sellaren.Core.Boards;
using Sellaren.Core.Boards.Scorpion5;
using Sellaren.Core.Devices.Fitment;
using Sellaren.Layout.Boards.Mpu5;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Devices;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.Scorpion5;

/// <summary>
/// One Scorpion 5 game, as the catalogue holds it: the program (already split into its
/// chips), the optional ROM-board sound, the fitted devices, and the battery, EEPROM,
/// wasp and E2 images the layout boots with.
/// </summary>
public sealed class Scorpion5BoardSet : IBoardSet
{
    /// <summary>The reserved board key.</summary>
    public const string BoardKey = "scorpion5";

    /// <summary>The bundle entries the factory images occupy, under Scorpion names.
    /// None of these is ever read as sound or as program.</summary>
    public const string FactoryRamEntry = "scorpion5/factory.ram";

    /// <inheritdoc cref="FactoryRamEntry"/>
    public const string FactoryEepromEntry = "scorpion5/factory.eep";

    /// <inheritdoc cref="FactoryRamEntry"/>
    public const string FactoryWaspEntry = "scorpion5/factory.wsp";

    /// <inheritdoc cref="FactoryRamEntry"/>
    public const string FactoryE2RomEntry = "scorpion5/factory.e2p";

    /// <summary>The size of an M48Z35 image.</summary>
    private const int EepromSize = 512;

    /// <summary>The size of an MC68HC68T1 image.</summary>
    private const int WaspSize = 128;

    private readonly IReadOnlyList<byte[]> _program;
    private readonly IReadOnlyList<byte[]> _sound;

    /// <summary>
    /// Fitment always starts as the catalogue's default for this profile. Load may replace it
    /// afterwards through the private setter.
    /// </summary>
    private Scorpion5BoardSet(string name, Scorpion5Profile profile, IReadOnlyList<byte[]> program, IReadOnlyList<byte[]> sound,
        byte[]? battery, byte[]? eeprom, byte[]? wasp, byte[]? e2rom)
    {
        Name = name;
        Profile = profile;
        _program = program;
        _sound = sound;
        Battery = battery;
        Eeprom = eeprom;
        Wasp = wasp;
        E2Rom = e2rom;
        // The defaults depend only on the profile, so every set has a fitment even when the
        // manifest resolves none.
        Fitment = Scorpion5DeviceCatalogue.Instance.DefaultSpecs(profile);
    }

    /// <inheritdoc/>
    public string Board => BoardKey;

    /// <inheritdoc/>
    public string Name { get; }

    /// <inheritdoc/>
    public MoneyProfile? Money { get; init; }

    /// <inheritdoc/>
    /// <remarks>Four bytes a cell, as the catalogued games show.</remarks>
    public int MoneyCellBytes => 4;

    /// <summary>Every fact the program said.</summary>
    public Scorpion5Profile Profile { get; }

    /// <summary>The RAM image the layout boots with, or null for one from cold.</summary>
    public byte[]? Battery { get; }

    /// <summary>The 512-byte M48Z35 image the layout boots with, or null.</summary>
    public byte[]? Eeprom { get; }

    /// <summary>The 128-byte MC68HC68T1 image the layout boots with, or null.</summary>
    public byte[]? Wasp { get; }

    /// <summary>The game's 256-byte 24LC022 pairing record, kept as read, or null when
    /// there was no file of that size.</summary>
    public byte[]? E2Rom { get; }

    /// <summary>The fitted devices.</summary>
    public BoardFitment Fitment { get; private set; }

    /// <summary>The program ROMs, byte order.</summary>
    public IReadOnlyList<byte[]> ProgramRom => _program;

    /// <summary>Every program chip joined.</summary>
    public byte[] ProgramJoined => _program.SelectMany(f => f).ToArray();

    /// <summary>The ROM-board sound chips joined.</summary>
    public byte[]? SoundJoined => _sound.Count == 0 ? null : _sound.SelectMany(f => f).ToArray();

    /// <summary>
    /// The layout bundle's content as a set. <c>scorpion5/profile.json</c> says how the
    /// game ROM splits into chips, and the split program must match the profile's hash.
    /// Each factory entry is taken only at its exact size: 64 KB of RAM, a 512-byte
    /// EEPROM, a 128-byte wasp and a 256-byte E2.
    /// </summary>
    public static Scorpion5BoardSet Load(LayoutBundle bundle, string? variantId = null)
    {
        ArgumentNullException.ThrowIfNull(bundle);

        var game = bundle.GameRom(variantId) ?? throw new InvalidDataException("The layout has no game ROM.");
        var profile = ReadProfile(bundle.ProfileJsonFor(variantId)) ?? throw new InvalidDataException("The layout's profile.json has no scorpion5 section.");
        var program = profile.SplitProgram(game);
        // The hash is taken over the chips the profile's own split produced, so a profile with the
        // wrong split also fails here. Hex case does not matter.
        if (!string.Equals(profile.ProgramRomSha1, Mpu5Profile.Sha1(program), StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("The layout's Scorpion 5 profile was made for a different program ROM.");
        }
        // The bundle holds its sound already joined, so it becomes a single chip. With no sound
        // the list is empty and SoundJoined is null.
        var sound = bundle.SoundRom() is { } joined ? (IReadOnlyList<byte[]>)new[] { joined } : [];
        // An entry of any other size is treated as absent, so a truncated image never boots. 64 *
        // 1024 is 65,536 bytes.
        var battery = Entry(bundle, FactoryRamEntry, 64 * 1024);
        var eeprom = Entry(bundle, FactoryEepromEntry, EepromSize);
        var wasp = Entry(bundle, FactoryWaspEntry, WaspSize);
        var hardwareE2 = Entry(bundle, FactoryE2RomEntry, 256);

        var set = new Scorpion5BoardSet(bundle.Manifest.Name, profile, program, sound, battery, eeprom, wasp, hardwareE2)
        {
            Money = MoneyProfile.Read(bundle.ProfileJsonFor(variantId)),
        };
        // The set has to exist first because the resolver is given it. A null result keeps the
        // profile's default fitment.
        if (DeviceCatalogues.Resolve(bundle.Manifest, set) is { } fitment)
        {
            set.Fitment = fitment;
        }
        return set;
    }

    /// <summary>
    /// A set read from a folder with a .gam: the program files it designates, the sound
    /// ROMs it lists, and a battery image — the .ram beside it when <paramref name="ram"/>
    /// is null, none when it is "cold", otherwise the named file. With a battery, the
    /// .eep, .wsp and .e2p images beside the .gam come too, and the .e2p's pairing record
    /// is applied to the profile.
    /// </summary>
    public static Scorpion5BoardSet FromGam(string gamPath, string? ram = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(gamPath);
        var gam = GamFile.Load(gamPath);
        // GetDirectoryName gives null for a root path, and the current folder is used then.
        var directory = Path.GetDirectoryName(Path.GetFullPath(gamPath)) ?? ".";
        var files = SetFolder.Files(gamPath);
        var program = Mpu5BoardSet.ProgramFiles(gamPath, gam);
        // The .gam's sound list, resolved case-insensitively in the folder.
        var sound = gam.Sounds.Select(name => RomImage.Load(Find(files, name, directory))).ToList();

        byte[]? battery = null;
        // A null ram looks for a 65,536-byte .ram beside the .gam. "cold", in any case, means no
        // battery. Anything else is a path, read at whatever size it has.
        if (ram is null)
        {
            battery = Beside(gamPath, files, ".ram", 64 * 1024);
        }
        else if (!string.Equals(ram, "cold", StringComparison.OrdinalIgnoreCase))
        {
            battery = File.ReadAllBytes(ram);
        }
        // The .eep, .wsp and .e2p belong to the same machine state as the battery, so a cold start
        // takes none of them. With no .e2p, the pairing below leaves the generated profile
        // unchanged.
        var booted = battery is not null;
        var eeprom = booted ? Beside(gamPath, files, ".eep", EepromSize) : null;
        var wasp = booted ? Beside(gamPath, files, ".wsp", WaspSize) : null;
        var hardwareE2 = booted ? Beside(gamPath, files, ".e2p", 256) : null;

        // Pairing runs after generation, so the record's codes and keys override what the .gam
        // text gave.
        var profile = Scorpion5E2RomPairing.Apply(
            Scorpion5ProfileGenerator.Generate(program, gam.Text, Mpu5BoardSet.LayoutSections(gamPath, gam)), hardwareE2);
        var title = gam.Game?.Trim();
        // A blank or missing Game line falls back to the folder's name.
        return new Scorpion5BoardSet(title is { Length: > 0 } ? Title(title) : Path.GetFileName(directory), profile, program, sound, battery, eeprom, wasp, hardwareE2)
        {
            Money = KnownMoney.Find(BoardKey, profile.ProgramRomSha1),
        };
    }

    /// <summary>
    /// A set from one program image on the drive, with no sound and no battery. An image
    /// that <see cref="Scorpion5Rom.ProgramProblem"/> finds a problem with is refused with
    /// that problem as the message.
    /// </summary>
    public static Scorpion5BoardSet FromImage(string romPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(romPath);
        var path = Path.GetFullPath(romPath);
        if (!File.Exists(path))
        {
            throw new InvalidDataException($"There is no program file at {romPath}.");
        }
        // The whole image is one chip.
        IReadOnlyList<byte[]> program = [RomImage.Load(path)];
        if (Scorpion5Rom.ProgramProblem(program[0]) is { } problem)
        {
            throw new InvalidDataException(problem);
        }
        var gam = BareProgram.Synthesise("SCORPION5", Path.GetFileName(path));
        var profile = Scorpion5E2RomPairing.Apply(Scorpion5ProfileGenerator.Generate(program, gam.Text), null);
        return new Scorpion5BoardSet(Path.GetFileNameWithoutExtension(path), profile, program, [], null, null, null, null)
        {
            Money = KnownMoney.Find(BoardKey, profile.ProgramRomSha1),
        };
    }

    /// <summary>The profile a layout bundle's profile.json carries under <c>scorpion5</c>,
    /// or null when the section is absent.</summary>
    /// <exception cref="InvalidDataException">The section exists but is malformed — a
    /// fallback would hide the damage.</exception>
    public static Scorpion5Profile? ReadProfile(string? profileJson)
    {
        if (string.IsNullOrWhiteSpace(profileJson))
        {
            return null;
        }
        try
        {
            using var document = JsonDocument.Parse(profileJson);
            // A section that is present but not a JSON object yields null, like an absent one,
            // rather than an error.
            return document.RootElement is { ValueKind: JsonValueKind.Object } root
                && root.TryGetProperty(BoardKey, out var section) && section.ValueKind == JsonValueKind.Object
                ? Scorpion5Profile.Parse(section.GetRawText())
                : null;
        }
        catch (Exception exception) when (exception is JsonException or FormatException or InvalidDataException)
        {
            // Only JSON, format and invalid-data failures are rewrapped. Any other exception
            // passes through unchanged.
            throw new InvalidDataException($"The layout's profile.json has a malformed {BoardKey} section: {exception.Message}", exception);
        }
    }

    /// <summary>The profile JSON for a layout bundle: the reserved section, a name, and
    /// the money profile's section when the game is one this build knows.</summary>
    public static string ProfileJson(Scorpion5Profile profile, string name)
    {
        ArgumentNullException.ThrowIfNull(profile);
        return ProfileSections.Write(BoardKey, name, profile.ToJson(), KnownMoney.Find(BoardKey, profile.ProgramRomSha1));
    }

    /// <summary>The bundle entries the factory battery RAM, factory EEPROM, factory
    /// wasp and factory hardware E2 occupy — under the names
    /// <see cref="FactoryRamEntry"/>, <see cref="FactoryEepromEntry"/>,
    /// <see cref="FactoryWaspEntry"/> and <see cref="FactoryE2RomEntry"/>. Each present
    /// only when the set has one.</summary>
    public IReadOnlyDictionary<string, byte[]> FactoryEntries()
    {
        var entries = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        if (Battery is not null)
        {
            entries[FactoryRamEntry] = Battery;
        }
        if (Eeprom is not null)
        {
            entries[FactoryEepromEntry] = Eeprom;
        }
        if (Wasp is not null)
        {
            entries[FactoryWaspEntry] = Wasp;
        }
        if (E2Rom is not null)
        {
            entries[FactoryE2RomEntry] = E2Rom;
        }
        return entries;
    }

    /// <summary>A copy with the profile and battery the build facility edits; the other
    /// snapshots are the battery's, so they go with it.</summary>
    public Scorpion5BoardSet With(Scorpion5Profile profile, byte[]? battery) => new(Name, profile, _program, _sound, battery,
        battery is null ? null : Eeprom, battery is null ? null : Wasp, battery is null ? null : E2Rom)
    {
        Fitment = Fitment,
        Money = Money,
    };

    /// <inheritdoc/>
    public IBoard CreateBoard() => CreateScorpion5Board();

    /// <summary>The Scorpion 5 configuration the layout supports: the chips in game
    /// order, the battery, the stored images, and the dips as the fitment sets them.</summary>
    public Scorpion5Configuration Configuration(bool audio = true, byte[]? battery = null, int sampleRate = 48_000)
    {
        // A battery passed in replaces the set's own for this configuration only.
        var image = battery ?? Battery;
        // With no battery image the configuration runs on a Trusted copy of the profile, and the
        // set's Profile itself is not changed. The dip casts below keep only the low eight bits of
        // each profile value.
        var evidence = image is null && !Profile.Trusted ? Profile with { Trusted = true } : Profile;
        // The dips as the fitment resolves them.
        return evidence.ToConfiguration(_program, _sound.Count == 0 ? null : _sound, image, audio, Eeprom, Wasp) with
        {
            Fitment = Fitment,
            InitialE2Rom = E2Rom,
            SampleRate = sampleRate,
            Dip1 = DipBanks.Value(Fitment, 0, (byte)Profile.Dip1),
            Dip2 = DipBanks.Value(Fitment, 1, (byte)Profile.Dip2),
        };
    }

    /// <summary>A Scorpion 5 board for the layout.</summary>
    public Scorpion5Board CreateScorpion5Board(bool audio = true, byte[]? battery = null, int sampleRate = 48_000) =>
        new(Configuration(audio, battery, sampleRate));

    /// <summary>
    /// Keeps the text before the first run of three spaces, so "Lucky Reels   v2" becomes "Lucky
    /// Reels". With no such run the whole trimmed text stands.
    /// </summary>
    private static string Title(string value)
    {
        var text = value.Trim();
        var cut = text.IndexOf("   ", StringComparison.Ordinal);
        return cut > 0 ? text[..cut].Trim() : text;
    }

    /// <summary>
    /// The listed name is trimmed and matched against file names case-insensitively. The first
    /// match in the folder listing wins, and no match throws, naming the folder.
    /// </summary>
    private static string Find(string[] files, string name, string directory) =>
        files.FirstOrDefault(f => string.Equals(Path.GetFileName(f), name.Trim(), StringComparison.OrdinalIgnoreCase))
        ?? throw new FileNotFoundException($"The .gam names {name}, which is not in {directory}.");

    /// <summary>The image with the given extension a folder's .gam brings with it:
    /// exactly that size, own name first, the deterministic choice among several.</summary>
    private static byte[]? Beside(string gamPath, string[] files, string extension, int size)
    {
        // Only files of exactly the given size qualify. The .gam's own name sorts first, then the
        // rest in ordinal order, so the pick does not depend on how the folder lists them. With
        // game.gam, finding both a.ram and game.ram at 65,536 bytes gives game.ram; without
        // game.ram it gives a.ram.
        var own = Path.ChangeExtension(Path.GetFullPath(gamPath), extension);
        var chosen = files.Where(f => f.EndsWith(extension, StringComparison.OrdinalIgnoreCase) && new FileInfo(f).Length == size)
            .OrderBy(f => string.Equals(f, own, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
            .ThenBy(f => f, StringComparer.Ordinal)
            .FirstOrDefault();
        return chosen is null ? null : File.ReadAllBytes(chosen);
    }

    /// <summary>Bundle bytes of exactly the given size at the entry, or null.</summary>
    private static byte[]? Entry(LayoutBundle bundle, string path, int size) =>
        bundle.OtherEntries.TryGetValue(path, out var bytes) && bytes.Length == size ? bytes : null;
}
