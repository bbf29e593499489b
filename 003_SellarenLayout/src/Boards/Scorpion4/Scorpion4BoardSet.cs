using System.Linq;
using Sellaren.Core.Boards;
using Sellaren.Core.Boards.Scorpion4;
using Sellaren.Core.Devices;
using Sellaren.Core.Devices.Fitment;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Devices;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.Scorpion4;

/// <summary>
/// Bally Scorpion 4 as a board set (<c>board: "scorpion4"</c>), opened from a layout, a bare
/// program image or a set's <c>.gam</c>.
/// </summary>
public sealed class Scorpion4BoardSet : IBoardSet
{
    public const string BoardKey = "scorpion4";
    public const string FactoryRamEntry = "scorpion4/factory.ram";
    public const string FactoryEepromEntry = "scorpion4/factory.eep";

    private Scorpion4BoardSet(string name, Scorpion4Profile profile, byte[] program, byte[] sound, byte[] battery, byte[]? dotMatrix = null)
    {
        Name = name;
        Profile = profile;
        ProgramRom = program;
        SoundRom = sound;
        Battery = battery;
        DotMatrixRom = dotMatrix;
        Fitment = Scorpion4DeviceCatalogue.Instance.DefaultSpecs(profile);
    }

    public string Board => BoardKey;

    public string Name { get; }

    /// <summary>How this game's meters count, or null.</summary>
    public MoneyProfile? Money { get; init; }

    /// <summary>Each meter cell is four bytes.</summary>
    public int MoneyCellBytes => 4;

    /// <summary>How the set wires in, from the layout's profile.json or generated from the program.</summary>
    public Scorpion4Profile Profile { get; private set; }

    public byte[] ProgramRom { get; }

    public byte[] SoundRom { get; }

    /// <summary>The DM01 program ROM (the <c>.gam</c>'s <c>SLAVEROM</c>), or null.</summary>
    public byte[]? DotMatrixRom { get; }

    public byte[]? Battery { get; private set; }

    /// <summary>The EEPROM image (the set's factory.eep in its bundle), or null.</summary>
    public byte[]? Eeprom { get; private init; }

    public BoardFitment Fitment { get; private set; }

    public static Scorpion4BoardSet Load(LayoutBundle bundle, string? variantId = null)
    {
        ArgumentNullException.ThrowIfNull(bundle);
        var boards = FromImage(bundle.Manifest.Name,
                               bundle.ProfileJsonFor(variantId),
                               bundle.GameRom(variantId) ?? throw new InvalidDataException("The layout has no game ROM."),
                               bundle.SoundRom(),
                               bundle.OtherEntries.GetValueOrDefault(FactoryRamEntry),
                               bundle.OtherEntries.GetValueOrDefault(FactoryEepromEntry));
        // The fitment from the manifest's catalogue, when it resolves, replaces the default the
        // constructor took from the profile.
        if (DeviceCatalogues.Resolve(bundle.Manifest, boards) is { } fitment) boards.Fitment = fitment;
        return boards;
    }

    /// <summary>Open a layout's game ROM (the program, with any DM01 program at its end), sound
    /// ROM and factory state as a runnable set, checked against its profile.</summary>
    public static Scorpion4BoardSet FromImage(
        string         name,
        string         profileJson,
        byte[]         program,
        byte[]?        sound,
        byte[]?        battery,
        byte[]?        eeprom)
    {
        ArgumentNullException.ThrowIfNull(program);

        // Decode first, so the split and both hashes apply to the decoded bytes.
        program = RomImage.Decode(program);
        var profile = ReadProfile(profileJson)
                   ?? throw new InvalidDataException("The layout's profile.json has no scorpion4 section.");
        byte[]? dotMatrix = null;
        // The DM01 program sits at the end of the game ROM. It is split off only when its length
        // is positive and shorter than the image, so the program keeps at least one byte.
        // Otherwise the whole image is hashed as the program. Example: a 0x100000-byte image with
        // a 0x20000 DM01 length leaves 0xE0000 bytes of program.
        if (profile.DotMatrixRomLength is { } split and > 0 && split < program.Length)
        {
            dotMatrix = program[^split..];
            program = program[..^split];
            if (!string.Equals(profile.DotMatrixRomSha1, Scorpion4Profile.Sha1(dotMatrix), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The layout's DM01 program does not match its profile.");
        }
        // The program hash must be taken after the DM01 tail is removed. The hex comparison
        // ignores case.
        if (!string.Equals(profile.ProgramRomSha1, Scorpion4Profile.Sha1(program), StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("The layout's Scorpion 4 profile was made for a different program ROM.");
        }

        return new Scorpion4BoardSet(
            name:     name,
            profile:  profile,
            program:  program,
            sound:    sound  is null ? null : RomImage.Decode(sound),
            battery:  battery is { Length: 65536 } ? battery : null,
            dotMatrix: dotMatrix)
        {
            // Likewise, an EEPROM is kept only at exactly 8192 bytes.
            Eeprom   = eeprom is { Length: 8192 } ? eeprom : null,
            Money    = MoneyProfile.Read(profileJson),
        };
    }

    /// <summary>
    /// Open a program image on its own (the .lo/.hi halves already interleaved) as a runnable set.
    /// Unlike a layout, it names no sound ROM and carries no profile: the profile is generated
    /// from the image and synthesised .gam text. The argument is the image, not the .gam.
    /// </summary>
    public static Scorpion4BoardSet FromImage(string imagePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(imagePath);

        var path = Path.GetFullPath(imagePath);
        if (!File.Exists(path)) throw new InvalidDataException($"There is no program file at {imagePath}.");
        var program = RomImage.Load(path);
        if (BareImageProblem(program) is { } problem) throw new InvalidDataException(problem);

        // No .gam to read: the wiring is synthesised, and the profile is generated from the image.
        var gam  = BareProgram.Synthesise("SCORPION4", Path.GetFileName(path));
        // No .gam supplies stake, jackpot or percentage, so the generator is given zero for each.
        var meta = gam.Text + "Stake 0\r\nJackpot 0\r\nPercentage 0\r\n";
        var profile = Scorpion4ProfileGenerator.Generate(program, meta);
        return new Scorpion4BoardSet(
            name:    Path.GetFileNameWithoutExtension(path),
            profile: profile,
            program: program,
            sound:   null,
            battery: null)
        {
            // A bare ROM names no machine: its meters come from the known-machine catalogue.
            Money = KnownMoney.Find(BoardKey, profile.ProgramRomSha1),
        };
    }

    /// <summary>Finds what is wrong with handing <see cref="FromImage(string)"/> a byte image that
    /// is not a Scorpion 4 program (an interleaved program starts 00 80), or null.</summary>
    public static string? BareImageProblem(ReadOnlySpan<byte> image)
    {
        // The program test runs first, so an image that passes never gets the sound-ROM message.
        if (Scorpion4Rom.LooksLikeScorpion4(image)) return null;
        if (BfmSoundRom.Title(image) is { } title)
        {
            return $"it is a sound ROM (its header reads \"{title}\"), not the program: "
                 + $"a Scorpion 4 program is the game's program ROMs (the .lo and .hi pair a set's "
                 + $".gam names on its ROM lines) interleaved into one file, the .hi on the even "
                 + $"bytes; open the set's .gam instead, or join the pair.";
        }
        return "it does not start like a Scorpion 4 program (the interleaved image starts 00 80, "
             + "the 68000 stack pointer); it may be one half of a program pair or a sound ROM: "
             + "a Scorpion 4 program is the game's program ROMs (the .lo and .hi pair a set's .gam "
             + "names on its ROM lines) interleaved into one file, the .hi on the even bytes; open "
             + "the set's .gam instead, or join the pair.";
    }

    /// <summary>The program ROM with the DM01 program appended, as a layout stores its game ROM.</summary>
    public byte[] GameImage
        => DotMatrixRom is { } dotMatrix && Profile.DotMatrixRomSha1 is not null
            ? [.. ProgramRom, .. dotMatrix]
            : ProgramRom;

    /// <summary>
    /// What the machine is given: <c>cold</c> (an empty battery, the default), a path to a
    /// <c>.ram</c> file (a state left by a previous session), or null, which prefers the .gam's
    /// own <c>.ram</c> in its folder, then any other <c>.ram</c> there, and otherwise boots cold.
    /// You pass the <c>.gam</c>, not a ROM.
    /// </summary>
    public static Scorpion4BoardSet FromGam(string gamPath, string? ram = "cold")
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(gamPath);

        var gam = GamFile.Load(gamPath);
        var directory = Path.GetDirectoryName(Path.GetFullPath(gamPath))!;
        var files = SetFolder.Files(gamPath);
        var roms = gam.Values("ROM");
        if (roms.Count == 0) throw new InvalidDataException($"{Path.GetFileName(gamPath)} names no ROM.");

        // Program ROMs are decoded in the order the .gam lists them. Find throws if any one is
        // missing, so a partial set never builds.
        var image = Scorpion4Rom.BuildImage(roms.Select(r => RomImage.Decode(File.ReadAllBytes(Find(files, r, directory)))).ToList());

        // Sound files the .gam names but the folder lacks are skipped without error. The rest are
        // joined in .gam order into one sound ROM.
        var sounds = gam.Sounds
                        .Select(s => files.FirstOrDefault(f => string.Equals(Path.GetFileName(f), s.Trim(), StringComparison.OrdinalIgnoreCase)))
                        .OfType<string>()
                        .Select(f => RomImage.Decode(File.ReadAllBytes(f)))
                        .ToList();

        // The battery, if the set has one: given, or the copy that sits in the same folder.
        // Explicitly cold, there is none.
        byte[]? battery = null;
        byte[]? eeprom = null;
        // Only a null ram searches the folder. The .gam's own .ram comes first, then the others in
        // ordinal path order. The EEPROM is found only on this path, and only among .eep files of
        // exactly 8192 bytes.
        if (ram is null)
        {
            var own = Path.ChangeExtension(Path.GetFullPath(gamPath), ".ram");
            var found = files.Where(f => f.EndsWith(".ram", StringComparison.OrdinalIgnoreCase))
                             .OrderBy(f => string.Equals(f, own, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                             .ThenBy(f => f, StringComparer.Ordinal)
                             .FirstOrDefault();
            battery = found is null ? null : File.ReadAllBytes(found);

            var ownEeprom = Path.ChangeExtension(Path.GetFullPath(gamPath), ".eep");
            var foundEeprom = files.Where(f => f.EndsWith(".eep", StringComparison.OrdinalIgnoreCase)
                                             && new FileInfo(f).Length == 8192)
                                   .OrderBy(f => string.Equals(f, ownEeprom, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                                   .ThenBy(f => f, StringComparer.Ordinal)
                                   .FirstOrDefault();
            eeprom = foundEeprom is null ? null : File.ReadAllBytes(foundEeprom);
        }
        else if (!string.Equals(ram, "cold", StringComparison.OrdinalIgnoreCase))
        {
            // Any value other than "cold" is read as a file path. The read throws if the file is
            // absent.
            battery = File.ReadAllBytes(ram);
        }

        // A blank or missing Game line falls back to the .gam's file name.
        var title   = gam.Game is { } g && !string.IsNullOrWhiteSpace(g) ? Title(g) : Path.GetFileNameWithoutExtension(gamPath);
        var profile = Scorpion4ProfileGenerator.Generate(image, gam.Text);
        // Only the first SLAVEROM line whose file is in the folder is used. The rest are ignored.
        var dm0 = gam.Values("SLAVEROM")
                     .Select(f => files.FirstOrDefault(file => string.Equals(Path.GetFileName(file), f.Trim(), StringComparison.OrdinalIgnoreCase)))
                     .FirstOrDefault(f => f is not null);
        byte[]? dm01 = dm0 is null ? null : RomImage.Decode(File.ReadAllBytes(dm0));
        if (dm01 is not null)
        {
            // The DM01 hash and length are recorded so that GameImage appends it and FromImage can
            // split it off again. A layout written from this set then reads back the same program.
            profile = profile with
            {
                DotMatrixRomSha1 = Scorpion4Profile.Sha1(dm01),
                DotMatrixRomLength = dm01.Length,
            };
        }
        return new Scorpion4BoardSet(
            name:    title,
            profile: profile,
            program: image,
            sound:   sounds.Count > 0 ? sounds.SelectMany(s => s).ToArray() : null,
            battery: battery,
            dotMatrix: dm01)
        {
            Eeprom = eeprom,
            Money  = KnownMoney.Find(BoardKey, profile.ProgramRomSha1, gamPath),
        };
    }

    public static Scorpion4Profile? ReadProfile(string profileJson)
        => ProfileSections.Read(profileJson, BoardKey, BoardKey, Scorpion4Profile.Parse);

    public static string ProfileJson(Scorpion4Profile profile, string name)
    {
        ArgumentNullException.ThrowIfNull(profile);
        return ProfileSections.Write(BoardKey, name,
                                     profile.ToJson(),
                                     KnownMoney.Find(BoardKey, profile.ProgramRomSha1));
    }

    /// <summary>Extra bundle entries carried by the set, matched case-insensitively.</summary>
    public IReadOnlyDictionary<string, byte[]> FactoryEntries()
    {
        var entries = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        // Only sizes that FromImage accepts are written. A .ram of another size, picked up by
        // FromGam, is not carried into a bundle.
        if (Battery is { Length: 65536 } battery) entries[FactoryRamEntry] = battery;
        if (Eeprom is { Length: 8192 } eeprom) entries[FactoryEepromEntry] = eeprom;
        return entries;
    }

    public Scorpion4BoardSet With(Scorpion4Profile profile, byte[]? battery) => new(Name, profile, ProgramRom, SoundRom, battery!, DotMatrixRom)
    {
        Eeprom = Eeprom,
        Money  = Money,
    };

    /// <summary>Shape a runnable configuration from this file.</summary>
    public Scorpion4Configuration Configuration(bool audio = true, byte[]? battery = null, int sampleRate = 48000)
        => WithDips(Profile.ToConfiguration(ProgramRom, SoundRom, battery ?? Battery!, DotMatrixRom)) with
        {
            Audio = audio,
            SampleRate = sampleRate,
            Fitment = Fitment,
            InitialEeprom = Eeprom,
        };

    /// <summary>
    /// The board is built with audio on, at 48000 Hz, and with the set's own battery.
    /// </summary>
    public IBoard CreateBoard() => CreateScorpion4Board();

    public Scorpion4Board CreateScorpion4Board(bool audio = true, byte[]? battery = null, int sampleRate = 48000)
        => new(Configuration(audio, battery, sampleRate));

    /// <summary>"Nudgy" from "Nudgy   Bally BB   Player English".</summary>
    private static string Title(string value)
    {
        var t = value.Trim();
        var cut = t.IndexOf("   ", StringComparison.Ordinal);
        // The title ends at the first run of three spaces. With no such run, the whole trimmed
        // text is the title.
        return cut > 0 ? t[..cut].Trim() : t;
    }

    private static string Find(string[] files, string name, string directory)
        => files.FirstOrDefault(f => string.Equals(Path.GetFileName(f), name.Trim(), StringComparison.OrdinalIgnoreCase))
        ?? throw new InvalidDataException($"The .gam names {name}, which is not in {directory}.");

    /// <summary>
    /// DIP banks 0 and 1 feed Dip1 and Dip2. Each is given the value the profile's configuration
    /// already holds.
    /// </summary>
    private Scorpion4Configuration WithDips(Scorpion4Configuration config)
        => config with
        {
            Dip1 = DipBanks.Value(Fitment, 0, config.Dip1),
            Dip2 = DipBanks.Value(Fitment, 1, config.Dip2),
        };
}
