using Sellaren.Core.Boards;
using Sellaren.Core.Boards.Mach2000;
using Sellaren.Core.Boards.Mach2000.Binding;
using Sellaren.Core.Devices.CoinMechs;
using Sellaren.Core.Devices.Fitment;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Devices;

namespace Sellaren.Layout.Boards.Mach2000;

/// <summary>
/// A whole MACH2000A game as a board set: the program ROM image, the profile made for it, the
/// battery RAM factory settings where the game has its own, and the device fitment the board is
/// launched with.
/// </summary>
public sealed class Mach2000BoardSet : IBoardSet
{
    /// <summary>The board key for a MACH2000A program.</summary>
    public const string BoardKey = "mach2000";

    /// <summary>The profile.json section holding the MACH2000A profile.</summary>
    public const string ProfileKey = "mach2000";

    /// <summary>The entry carrying the game's battery RAM factory settings.</summary>
    public const string FactoryRamEntry = "mach2000/factory.ram";

    /// <summary>
    /// Kept private and handed out only as a clone through ProgramRom, so writes to a returned
    /// array never reach the image Configuration gives the board.
    /// </summary>
    private readonly byte[] _program;

    private Mach2000BoardSet(
        string name, Mach2000Profile profile, byte[] program, byte[] battery)
    {
        Name = name;
        Profile = profile;
        _program = program;
        Battery = battery;
        // Starts from the profile's defaults; Load replaces this afterwards when the bundle names
        // a fitment of its own.
        Fitment = Mach2000DeviceCatalogue.Instance.DefaultSpecs(profile);
    }

    /// <summary>The board key of this set.</summary>
    public string Board => BoardKey;

    /// <summary>The game's name.</summary>
    public string Name { get; }

    /// <summary>The device fitment the board is launched with: the profile's defaults, or the
    /// bundle's own where it names one.</summary>
    public BoardFitment Fitment { get; private set; }

    /// <inheritdoc />
    public MoneyProfile? Money { get; init; }

    /// <summary>The game's profile.</summary>
    public Mach2000Profile Profile { get; }

    /// <summary>A copy of the program ROM image - the set's own copy is never offered for writing.</summary>
    public byte[] ProgramRom => (byte[])_program.Clone();

    /// <summary>The game's battery RAM factory settings; <c>null</c> when the game has none.</summary>
    public byte[]? Battery { get; }

    /// <summary>
    /// Reads a bundle's MACH2000A set: the program ROM, the profile made for it, the money profile,
    /// any 8K factory RAM entry, and the device fitment the bundle names. Throws when the profile was
    /// made for a different program ROM.
    /// </summary>
    public static Mach2000BoardSet Load(LayoutBundle bundle, string? variantId = null)
    {
        ArgumentNullException.ThrowIfNull(bundle);

        // The bundle's ROM goes through the same ProgramImage step as the imports, so the hash
        // below is taken over an image built the same way.
        byte[] image = Mach2000ProfileGenerator.ProgramImage(
            [RomImage.Decode(bundle.GameRom(variantId)
                ?? throw new InvalidDataException("The layout has no game ROM."))]);
        Mach2000Profile profile = ReadProfile(bundle.ProfileJsonFor(variantId))
            ?? throw new InvalidDataException("The layout's profile.json has no mach2000 section.");
        // Compared ignoring case, so a hex digest written in either case matches.
        if (!string.Equals(profile.ProgramRomSha1, Mach2000Profile.Sha1(image), StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("The layout's MACH2000A profile was made for a different program ROM.");
        }

        // A factory entry of any length but 8192 bytes is dropped without error, and the set then
        // has no battery RAM.
        byte[]? battery = bundle.OtherEntries.TryGetValue(FactoryRamEntry, out byte[]? ram) && ram.Length == 8192
            ? ram : null;
        // The set is built before the fitment is resolved because Resolve is handed the set
        // itself, whose profile supplies the default device settings.
        Mach2000BoardSet set = new(bundle.Manifest.Name, profile, image, battery)
        {
            Money = MoneyProfile.Read(bundle.ProfileJsonFor(variantId)),
        };
        BoardFitment? fitment = DeviceCatalogues.Resolve(bundle.Manifest, set);
        if (fitment is not null)
        {
            set.Fitment = fitment;
        }
        return set;
    }

    /// <summary>
    /// Imports a MACH2000A game from a .gam: resolves the ROMs it names in the same set folder,
    /// reads the program out of them, and profiles that program.
    /// </summary>
    /// <param name="gamPath">The path to the .gam.</param>
    /// <param name="ram">
    /// "cold" for no battery RAM image. <c>null</c> to read the game's own battery RAM image from
    /// the set folder. Otherwise a path to one.
    /// </param>
    public static Mach2000BoardSet FromGam(string gamPath, string ram = "cold")
    {
        Import.GamFile gam = Import.GamFile.Load(gamPath);
        byte[] program = ReadProgram(gamPath, gam);
        // A missing or blank game title falls back to the .gam's file name.
        string named = gam.Game?.Trim() ?? string.Empty;
        string name = named.Length > 0 ? named : Path.GetFileNameWithoutExtension(gamPath);
        Mach2000Profile profile = Mach2000ProfileGenerator.Generate(program, gam);

        // The ram value selects the source. Null searches the set folder, and "cold" in any case
        // means no battery RAM. Anything else is read whole as a path, with no 8192-byte filter as
        // in SetRam and Load.
        byte[]? battery = ram is null
            ? SetRam(gamPath)
            : string.Equals(ram, "cold", StringComparison.OrdinalIgnoreCase)
                ? null
                : File.ReadAllBytes(ram);
        return new Mach2000BoardSet(name, profile, program, battery)
        {
            Money = KnownMoney.Find(BoardKey, profile.ProgramRomSha1),
        };
    }

    /// <summary>
    /// Imports a bare MACH2000A program image (a plain .bin or .rom, no .gam beside it), profiled as
    /// a .gam's ROM is and named after its file.
    /// </summary>
    public static Mach2000BoardSet FromImage(string romPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(romPath);
        string path = Path.GetFullPath(romPath);
        if (!File.Exists(path))
        {
            throw new InvalidDataException($"There is no program file at {romPath}.");
        }

        byte[] bytes = RomImage.Load(path);
        // Both an empty image and one over 65536 bytes are refused before any profiling.
        if (bytes.Length is 0 or > 65536)
        {
            throw new InvalidDataException(
                $"it is {bytes.Length} bytes, and a MACH2000A program is 1 to 65536.");
        }

        byte[] program = Mach2000ProfileGenerator.ProgramImage([bytes]);

        // A raw image cannot say its own title, so it is named after its file.
        Mach2000Profile profile = Mach2000ProfileGenerator.Generate(
            program, BareProgram.Synthesise("MACH2000A", Path.GetFileName(path)));
        return new Mach2000BoardSet(Path.GetFileNameWithoutExtension(path), profile, program, null)
        {
            Money = KnownMoney.Find(BoardKey, profile.ProgramRomSha1),
        };
    }

    /// <summary>
    /// The battery RAM the game shipped with: an 8K .ram in the set folder, preferring the one named
    /// after the .gam, else the first by name; <c>null</c> when there is none.
    /// </summary>
    public static byte[]? SetRam(string gamPath)
    {
        string own = Path.ChangeExtension(Path.GetFullPath(gamPath), ".ram");
        // Only 8192-byte .ram files count. The one named after the .gam sorts first, then ordinal
        // name order keeps the pick stable. For game.gam beside a.ram and game.ram, game.ram wins;
        // without game.ram, a.ram.
        string? ram = Import.SetFolder.Files(gamPath)
            .Where(f => f.EndsWith(".ram", StringComparison.OrdinalIgnoreCase)
                && new FileInfo(f).Length == 8192)
            .OrderBy(f => string.Equals(f, own, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
            .ThenBy(f => f, StringComparer.Ordinal)
            .FirstOrDefault();
        return ram is null ? null : File.ReadAllBytes(ram);
    }

    /// <summary>Reads the program image out of every ROM the .gam names, each found in the set folder.</summary>
    public static byte[] ReadProgram(string gamPath, Import.GamFile gam)
    {
        ArgumentNullException.ThrowIfNull(gam);
        // Falls back to "." when the path has no directory; used only in the error message.
        string folder = Path.GetDirectoryName(Path.GetFullPath(gamPath)) ?? ".";
        string[] files = Import.SetFolder.Files(gamPath);
        IReadOnlyList<string> named = gam.Values("ROM");
        if (named.Count == 0)
        {
            throw new InvalidDataException(Path.GetFileName(gamPath) + " names no ROM.");
        }

        // ROMs are read in the .gam's order, matched by file name ignoring case and the value's
        // surrounding spaces. ToList loads every file, so a missing one throws before ProgramImage
        // runs.
        return Mach2000ProfileGenerator.ProgramImage(named.Select(r =>
            RomImage.Load(
                files.FirstOrDefault(f => string.Equals(Path.GetFileName(f), r.Trim(), StringComparison.OrdinalIgnoreCase))
                ?? throw new FileNotFoundException(
                    $"The .gam names {r}, which is not in {folder}."))).ToList());
    }

    /// <summary>Reads the MACH2000A profile out of a profile.json. Null when the section is absent.</summary>
    public static Mach2000Profile? ReadProfile(string profileJson)
        => ProfileSections.Read(profileJson, ProfileKey, BoardKey, Mach2000Profile.Parse);

    /// <summary>
    /// The bundle profile.json a MACH2000A game carries: its name, the known money, and this one section.
    /// </summary>
    public static string ProfileJson(Mach2000Profile profile, string name)
    {
        ArgumentNullException.ThrowIfNull(profile);
        MoneyProfile? known = KnownMoney.Find(BoardKey, profile.ProgramRomSha1);
        return ProfileSections.Write(BoardKey, name, profile.ToJson(), known);
    }

    /// <inheritdoc />
    public IReadOnlyDictionary<string, byte[]> FactoryEntries()
    {
        // Only an image of exactly 8192 bytes is exported, so a battery read from a differently
        // sized file in FromGam is used by Configuration but never written as an entry.
        if (Battery is not { Length: 8192 } battery)
        {
            return new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        }

        return new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase)
        {
            [FactoryRamEntry] = battery,
        };
    }

    /// <inheritdoc />
    public IBoard CreateBoard() => CreateMach2000Board();

    /// <summary>The emulatable form: the profile's configuration over the program image and battery
    /// RAM, with the fitment's DIP values, audio, sample rate and fitment.</summary>
    public Mach2000Configuration Configuration(bool audio = true, byte[]? battery = null, int sampleRate = 48000)
        => WithDips(Profile.ToConfiguration(_program, battery ?? Battery))
            with
            {
                // Set after WithDips, so audio, sample rate and fitment always come from the
                // arguments and the set. A null battery argument falls back to Battery, which may
                // itself be null.
                Audio = audio,
                SampleRate = sampleRate,
                Fitment = Fitment,
            };

    /// <summary>A MACH2000A board built from <see cref="Configuration"/>.</summary>
    public Mach2000Board CreateMach2000Board(bool audio = true, byte[]? battery = null, int sampleRate = 48000)
        => new(Configuration(audio, battery, sampleRate));

    /// <summary>
    /// Bank 0 feeds Dip1 and bank 1 feeds Dip2, with the profile's own value passed alongside each.
    /// </summary>
    private Mach2000Configuration WithDips(Mach2000Configuration config) => config with
    {
        Dip1 = DipBanks.Value(Fitment, 0, config.Dip1),
        Dip2 = DipBanks.Value(Fitment, 1, config.Dip2),
    };
}
