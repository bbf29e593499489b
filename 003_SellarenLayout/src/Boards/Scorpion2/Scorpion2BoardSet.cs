using System.Linq;
using Sellaren.Core.Boards;
using Sellaren.Core.Boards.Scorpion2;
using Sellaren.Core.Devices.Fitment;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Import;
namespace Sellaren.Layout.Boards.Scorpion2;
/// <summary>
/// The Scorpion 2: its program ROMs, the sound program where there is one, the DM01 video ROM where an
/// LCD is fitted, and the bank battery image a bundle carries beside them.
/// </summary>
public sealed class Scorpion2BoardSet : IBoardSet
{
    public const string BoardKey = "scorpion2";
    /// <summary>The bundle entry the battery image travels in.</summary>
    public const string FactoryRamEntry = "scorpion2/factory.ram";
    private readonly IReadOnlyList<byte[]> _program;
    private readonly byte[]? _sound;
    /// <summary>The DM01 video ROM a game drives the LCD with; <c>null</c> when no LCD is fitted.</summary>
    private readonly byte[]? _dotMatrix;

    private Scorpion2BoardSet(string name, Scorpion2Profile profile, IReadOnlyList<byte[]> program, byte[]? sound, byte[]? battery, byte[]? dotMatrix = null)
    {
        Name = name; Profile = profile; _program = program; _sound = sound; _dotMatrix = dotMatrix; Battery = battery;
        // Every board starts with the profile's default fitment. Load then swaps in a stored one,
        // while With keeps the defaults for its new profile and carries Money over.
        Fitment = Scorpion2DeviceCatalogue.Instance.DefaultSpecs(profile);
    }

    public string Board => BoardKey;
    public string Name { get; }
    /// <summary>The machine's coin rules, if the bundle states them. See <see cref="Sellaren.Layout.Boards.Scorpion4.Scorpion4BoardSet.Money"/>.</summary>
    public MoneyProfile? Money { get; init; }
    /// <summary>A money cell is two bytes wide.</summary>
    public int MoneyCellBytes => 2;
    /// <summary>The machine's profile: read from a bundle, or generated from a .gam or a bare program image.</summary>
    public Scorpion2Profile Profile { get; private set; }
    /// <summary>The bank battery's RAM image, when there is one; a bundle carries it as its factory RAM.</summary>
    public byte[]? Battery { get; private set; }
    public BoardFitment Fitment { get; private set; }

    /// <summary>
    /// Builds a new array on each call, joining the chips in the order they were loaded.
    /// </summary>
    public byte[] ProgramJoined => _program.SelectMany(f => f).ToArray();
    public byte[]? SoundRom => _sound;
    public byte[]? DotMatrixRom => _dotMatrix;
    /// <summary>The game ROM a bundle carries: the program ROMs joined, the DM01 video ROM after them,
    /// which a load splits back off.</summary>
    public byte[]? GameRomJoined => _dotMatrix == null
        ? ProgramJoined
        : [.. ProgramJoined, .. _dotMatrix];

    /// <summary>Builds a bundle's board from its staged entries: the profile's sections, the program ROM split at
    /// its chip boundaries, the sound program where there is one, the battery where it was dumped.</summary>
    public static Scorpion2BoardSet Load(LayoutBundle bundle, string? variantId = null)
    {
        ArgumentNullException.ThrowIfNull(bundle);
        byte[] rom = RomImage.Decode(bundle.GameRom(variantId) ?? throw new InvalidDataException("The layout has no game ROM."));
        var profile = ReadProfile(bundle.ProfileJsonFor(variantId))
            ?? throw new InvalidDataException("The layout's profile.json has no scorpion2 section.");
        byte[]? dotMatrix = null;
        // The length must be positive and strictly shorter than the file, so the program keeps at
        // least one byte. Otherwise the whole file stays program, and a declared DM01 hash then
        // fails below.
        if (profile.DotMatrixRomLength is int length && length > 0 && length < rom.Length)
        {
            // The DM01 video ROM travels at the end of the same file.
            dotMatrix = rom[^length..];
            // The tail must come off before the chip split and the hash, or its bytes would count
            // as program.
            rom = rom[..^length];
        }
        var program = profile.SplitProgram(rom);
        // The hash covers only the program chips, not the DM01 tail. Hex case does not matter.
        if (!string.Equals(profile.ProgramRomSha1, Scorpion2Profile.Sha1(program), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The layout's Scorpion 2 profile was made for a different program ROM.");
        var sound = bundle.SoundRom();
        byte[]? soundRom = sound == null ? null : RomImage.Decode(sound);
        // Checked only when the profile declares a DM01 hash. A missing tail or a different one
        // rejects the bundle.
        if (profile.DotMatrixRomSha1 is string declared
            && (dotMatrix == null || !string.Equals(declared, Scorpion2Profile.Sha1([dotMatrix]), StringComparison.OrdinalIgnoreCase)))
            throw new InvalidDataException("The layout's Scorpion 2 profile names a DM01 program its game ROM does not carry.");
        var set = new Scorpion2BoardSet(bundle.Manifest.Name, profile, program, soundRom, FactoryRam(bundle), dotMatrix)
        {
            Money = MoneyProfile.Read(bundle.ProfileJsonFor(variantId)),
        };
        // When the manifest resolves no fitment, the profile's defaults from the constructor
        // stand.
        if (DeviceCatalogues.Resolve(bundle.Manifest, set) is BoardFitment stored)
            set.Fitment = stored;
        return set;
    }

    /// <summary>A machine's program from a .gam file: the ROMs it names, in order; its sound program where it
    /// has one; its slave ROM where it names one; the profile generated from them.</summary>
    /// <param name="ram">The battery image: <c>cold</c> for none, a path to one, or null for the folder's
    /// 8 KB .ram file, the one named like the .gam first.</param>
    public static Scorpion2BoardSet FromGam(string gamPath, string? ram = "cold")
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(gamPath);
        var gam = GamFile.Load(gamPath);
        string directory = Path.GetDirectoryName(Path.GetFullPath(gamPath))!;
        string[] files = SetFolder.Files(gamPath);
        var names = gam.Values("ROM");
        if (names.Count == 0)
            throw new InvalidDataException($"{Path.GetFileName(gamPath)} names no ROM.");
        // Chip order follows the ROM entries in the .gam, and ProgramJoined keeps that order.
        List<byte[]> program = [.. names.Select(r => RomImage.Load(Find(files, r, directory)))];
        var sounds = gam.Sounds.Select(s => RomImage.Load(Find(files, s, directory))).ToList();
        // Only the first SLAVEROM entry is used. It feeds the profile generator and fills the DM01
        // video ROM slot.
        byte[]? slave = gam.Values("SLAVEROM").FirstOrDefault() is { } s ? RomImage.Load(Find(files, s, directory)) : null;
        byte[]? ram8k = null;
        if (ram == null)
        {
            string own = Path.ChangeExtension(Path.GetFullPath(gamPath), ".ram");
            // Only .ram files of exactly 8192 bytes qualify. The one named like the .gam comes
            // first, then ordinal name order, so the pick is stable. If none qualify, the start is
            // cold.
            string? whole = files
                .Where(f => f.EndsWith(".ram", StringComparison.OrdinalIgnoreCase) && new FileInfo(f).Length == 8192)
                .OrderBy(f => string.Equals(f, own, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                .ThenBy(f => f, StringComparer.Ordinal)
                .FirstOrDefault();
            ram8k = whole == null ? null : File.ReadAllBytes(whole);
        }
        else if (!string.Equals(ram, "cold", StringComparison.OrdinalIgnoreCase))
            ram8k = File.ReadAllBytes(ram);
        // A blank or missing game name falls back to the .gam file name.
        string name = gam.Game is { } game && !string.IsNullOrWhiteSpace(game) ? Title(game) : Path.GetFileNameWithoutExtension(gamPath);
        var profile = Scorpion2ProfileGenerator.Generate(program, gam.Text, slave);
        // Sound ROMs are joined in .gam order into one image. With none, the board has no sound
        // program.
        return new Scorpion2BoardSet(name, profile, program, sounds.Count > 0 ? [.. sounds.SelectMany(s => s)] : null, ram8k, slave)
        {
            Money = KnownMoney.Find(BoardKey, profile.ProgramRomSha1, null),
        };
    }

    /// <summary>A Scorpion 2 from a bare program image: its profile generated from a .gam synthesised for it,
    /// with no sound program, battery or DM01 ROM.</summary>
    public static Scorpion2BoardSet FromImage(string romPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(romPath);
        string path = Path.GetFullPath(romPath);
        if (!File.Exists(path))
            throw new InvalidDataException($"There is no program file at {romPath}.");
        List<byte[]> program = [RomImage.Load(path)];
        // The single image is the whole program; there is no slave ROM, sound or battery.
        var gam = BareProgram.Synthesise("SCORPION2", Path.GetFileName(path));
        var profile = Scorpion2ProfileGenerator.Generate(program, gam.Text);
        return new Scorpion2BoardSet(Path.GetFileNameWithoutExtension(path), profile, program, null, null)
        {
            Money = KnownMoney.Find(BoardKey, profile.ProgramRomSha1, null),
        };
    }

    /// <summary>The machine's profile out of a bundle's profile.json, whichever dump wrote it. Missing: null.</summary>
    public static Scorpion2Profile? ReadProfile(string profileJson) =>
        ProfileSections.Read(profileJson, BoardKey, BoardKey, Scorpion2Profile.Parse);

    /// <summary>A profile.json for a Scorpion 2 bundle: its own section, a display name, and the
    /// machine's coin rules where the known-settings table has one for this program.</summary>
    public static string ProfileJson(Scorpion2Profile profile, string? name)
    {
        ArgumentNullException.ThrowIfNull(profile);
        return ProfileSections.Write(BoardKey, name, profile.ToJson(), KnownMoney.Find(BoardKey, profile.ProgramRomSha1, null));
    }

    /// <summary>This board with another profile and battery image: how a recovered profile replaces a
    /// cold one mid-session.</summary>
    public Scorpion2BoardSet With(Scorpion2Profile profile, byte[]? battery) =>
        new(Name, profile, _program, _sound, battery, _dotMatrix) { Fitment = Scorpion2DeviceCatalogue.Instance.DefaultSpecs(profile), Money = Money };

    public IReadOnlyDictionary<string, byte[]> FactoryEntries()
    {
        var entries = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        // Only an 8192-byte battery is written, the same size FactoryRam accepts on load. Any
        // other length leaves the entry out.
        if (Battery is { Length: 8192 } battery)
            entries[FactoryRamEntry] = battery;
        return entries;
    }

    /// <summary>A bundle's saved battery image, when it was dumped with one.</summary>
    private static byte[]? FactoryRam(LayoutBundle bundle) =>
        bundle.OtherEntries.TryGetValue(FactoryRamEntry, out var ram) && ram.Length == 8192 ? ram : null;

    /// <summary>A Core board over this game, with sound, at 48 kHz.</summary>
    public IBoard CreateBoard() => CreateScorpion2Board();

    /// <summary>
    /// The same board, with its type. <paramref name="battery"/> replaces the bundle's battery image and
    /// <paramref name="audio"/> off keeps the sound out of a headless run.
    /// </summary>
    public Scorpion2Board CreateScorpion2Board(bool audio = true, byte[]? battery = null, int sampleRate = 48000) =>
        new(Profile.ToConfiguration(_program, _sound, battery ?? Battery, _dotMatrix) with
        {
            Audio = audio,
            SampleRate = sampleRate,
            Fitment = Fitment,
        });

    /// <summary>The game's name: the text up to its first wide gap.</summary>
    private static string Title(string value)
    {
        string trimmed = value.Trim();
        int gap = trimmed.IndexOf("   ", StringComparison.Ordinal);
        // For example, "ACE HIGH   V2" gives "ACE HIGH". With no run of three spaces, the whole
        // trimmed text is the name.
        return gap > 0 ? trimmed[..gap].Trim() : trimmed;
    }

    /// <summary>A file in the folder by its name, case-insensitively.</summary>
    private static string Find(string[] files, string name, string directory) =>
        files.FirstOrDefault(f => string.Equals(Path.GetFileName(f), name.Trim(), StringComparison.OrdinalIgnoreCase))
        ?? throw new InvalidDataException($"The .gam names {name}, which is not in {directory}.");
}
