using System.Collections.Immutable;
using Sellaren.Core.Devices;
using Sellaren.Core.Devices.Fitment;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Devices;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.Sys5;

/// <summary>A System 5 game set: program ROM, sound ROM, and mechanical profile.</summary>
/// <remarks>
/// <see cref="Load(LayoutBundle, string?)"/> reads the profile an extractor wrote into the
/// layout; <see cref="FromGam"/> and <see cref="FromImage"/> generate it with
/// <see cref="Sys5ProfileGenerator"/>.
/// </remarks>
public sealed class Sys5BoardSet : IBoardSet
{
    /// <summary>
    /// This key also names the factory entry ("sys5/factory.ram") and looks up profile sections and
    /// known money. Changing it changes all three.
    /// </summary>
    public const string BoardKey = "sys5";

    /// <summary>
    /// How much battery-backed RAM a System 5 board carries.
    /// </summary>
    public const int SetRamBytes = 0x4000;

    /// <summary>
    /// The layout bundle's entry carrying the battery image a game comes out of the
    /// factory with.
    /// </summary>
    public const string FactoryRamEntry = BoardKey + "/factory.ram";

    private readonly byte[]? _sound;

    private Sys5BoardSet(
        string name, Sys5Profile profile, byte[] program, byte[]? sound, byte[]? battery)
    {
        Name = name;
        Profile = profile;
        ProgramImage = program;
        _sound = sound;
        Battery = battery;
        // Until something settles it, what the catalogue ships with — the board's default
        // loadout.
        Fitment = Sys5DeviceCatalogue.Instance.DefaultSpecs(profile);
    }

    public string Board => BoardKey;

    public string Name { get; }

    /// <summary>The game's money figures, as the layout or the known games give them.</summary>
    public MoneyProfile? Money { get; init; }

    public Sys5Profile Profile { get; private set; }

    public byte[] ProgramImage { get; }

    /// <summary>
    /// The game's own RAM image, or <c>null</c> when the set carries none.
    /// </summary>
    public byte[]? Battery { get; private set; }

    /// <remarks>
    /// What the board's circuit is given to connect — the layout's own rack when it names
    /// one, else the catalogue's defaults for the profile.
    /// </remarks>
    public BoardFitment Fitment { get; private set; }

    public byte[]? SoundRom => _sound;

    /// <summary>
    /// Builds a game from a layout bundle.
    /// </summary>
    /// <exception cref="System.IO.InvalidDataException">The bundle has no game, or its
    /// profile was made for a different ROM.</exception>
    public static Sys5BoardSet Load(LayoutBundle bundle, string? variantId = null)
    {
        ArgumentNullException.ThrowIfNull(bundle);

        byte[] program = RomImage.Decode(
            bundle.GameRom(variantId)
            ?? throw new InvalidDataException("The layout has no game ROM."));
        // A profile.json without an impact section is an error, not a cue to generate one.
        Sys5Profile profile = ReadProfile(bundle.ProfileJsonFor(variantId))
            ?? throw new InvalidDataException(
                "The layout's profile.json has no impact section.");
        // A profile extracted for one program ROM is never applied to another. The hashes are
        // compared without regard to case because the stored hex string may be in either case.
        if (!string.Equals(
                profile.ProgramRomSha1, Sys5Profile.Sha1(program),
                StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(
                "The layout's System 5 profile was made for a different program ROM.");
        }

        // The sound ROM is optional, and without it the set has none.
        byte[]? sound = bundle.SoundRom() is { } s ? RomImage.Decode(s) : null;
        // Only an entry of exactly SetRamBytes (16384) bytes is taken. Any other length leaves the
        // set with no battery, so the board starts cold.
        byte[]? battery =
            bundle.OtherEntries.TryGetValue(FactoryRamEntry, out var r) && r.Length == SetRamBytes
                ? r
                : null;
        // Money comes from the same variant's profile.json as the profile.
        var set = new Sys5BoardSet(
            bundle.Manifest.Name, profile, program, sound, battery)
        {
            Money = MoneyProfile.Read(bundle.ProfileJsonFor(variantId)),
        };
        // A rack the layout chose rather than one the catalogue supplies.
        if (DeviceCatalogues.Resolve(bundle.Manifest, set) is { } bundled)
        {
            // This can only run after construction, because Resolve is given the set itself. It
            // replaces the catalogue default the constructor assigned.
            set.Fitment = bundled;
        }

        return set;
    }

    /// <summary>
    /// Builds a game from a .gam and the ROM dumps beside it.
    /// </summary>
    /// <remarks>
    /// The program is built from the files its <c>ROM</c> lines name, the sound from its
    /// <c>SOUND</c> lines, and the reel optos and sound chip from the .gam's layout options.
    /// </remarks>
    /// <param name="gamPath">The .gam, by its full name.</param>
    /// <param name="ram">
    /// Where the game's battery-backed RAM comes from: <c>null</c> finds it beside the file
    /// (<c>&lt;game&gt;.ram</c>, else any 16 KB image the folder holds), a path names it,
    /// and <c>"cold"</c> leaves the machine at its first-power-on state.
    /// </param>
    public static Sys5BoardSet FromGam(string gamPath, string? ram = "cold")
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(gamPath);
        var game = GamFile.Load(gamPath);
        // The full path keeps a bare file name from yielding an empty directory.
        string directory = Path.GetDirectoryName(Path.GetFullPath(gamPath))!;
        string[] files = SetFolder.Files(gamPath);

        var banks = game.Values("ROM");
        if (banks.Count == 0)
        {
            throw new InvalidDataException(
                Path.GetFileName(gamPath) + " names no ROM.");
        }
        byte[] program;
        try
        {
            program = Sellaren.Core.Boards.Sys5.Sys5Rom.BuildImage(banks
                .Select(r => RomImage.Load(Find(files, r, directory)))
                .ToList());
        }
        catch (ArgumentException error)
        {
            // This turns the builder's argument errors into the same exception type a missing bank
            // raises, with the original kept as the inner exception. The banks are loaded inside
            // ToList, so load failures also surface within this try.
            throw new InvalidDataException(error.Message, error);
        }
        // The sound dumps are joined in the order the SOUND lines give them. Reordering those
        // lines changes the sound image.
        var sounds = game.Sounds
            .Select(s => RomImage.Load(Find(files, s, directory)))
            .ToList();

        byte[]? battery = null;
        if (ram is null)
        {
            // MAME names it itself once it has written it.
            string own = Path.ChangeExtension(Path.GetFullPath(gamPath), ".ram");
            // Only .ram files of exactly 16384 bytes qualify. The game's own <game>.ram sorts
            // first, and the rest sort by ordinal name, so the same folder always yields the same
            // pick.
            string? candidate = files
                .Where(f => f.EndsWith(".ram", StringComparison.OrdinalIgnoreCase)
                    && new FileInfo(f).Length == SetRamBytes)
                .OrderBy(f => string.Equals(f, own, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                .ThenBy(f => f, StringComparer.Ordinal)
                .FirstOrDefault();
            // With no qualifying file the set has no battery, the same as "cold".
            battery = candidate is null ? null : File.ReadAllBytes(candidate);
        }
        else if (!string.Equals(ram, "cold", StringComparison.OrdinalIgnoreCase))
        {
            // An explicit path is read whatever its size. A short image is kept as it is, but
            // FactoryEntries then writes nothing for it.
            battery = File.ReadAllBytes(ram);
        }
        // A larger dump is cut to the size of the board's RAM.
        if (battery is not null && battery.Length > SetRamBytes)
        {
            // A 32 KB dump keeps its first 16 KB, bytes 0x0000 to 0x3FFF.
            battery = battery[..SetRamBytes];
        }

        string text = game.Game is { } name && !string.IsNullOrWhiteSpace(name)
            ? Title(name)
            : Path.GetFileNameWithoutExtension(gamPath);

        var options = Sys5LayoutOptions.FromGam(gamPath);
        var profile = Sys5ProfileGenerator.Generate(
            program, game.Text, options.ReelOptos, options.SoundChip);
        return new Sys5BoardSet(
            text,
            profile,
            program,
            sounds.Count > 0 ? sounds.SelectMany(s => s).ToArray() : null,
            battery)
        {
            Money = KnownMoney.Find(BoardKey, profile.ProgramRomSha1),
        };
    }

    /// <summary>
    /// Builds a set's worth of game from the program ROM the loader was pointed at.
    /// </summary>
    /// <remarks>
    /// With no .gam beside the image, no reel optos or sound chip are known, so the
    /// generator's own defaults apply.
    /// </remarks>
    public static Sys5BoardSet FromImage(string imagePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(imagePath);
        string path = Path.GetFullPath(imagePath);
        if (!File.Exists(path))
        {
            throw new InvalidDataException("There is no program file at " + imagePath + ".");
        }
        byte[] stored = RomImage.Load(path);
        // An empty file is rejected here, before the image builder sees it.
        if (stored.Length == 0)
        {
            throw new InvalidDataException(Path.GetFileName(path) + " is empty.");
        }

        // A bare image is treated as a single bank.
        byte[] image = Sellaren.Core.Boards.Sys5.Sys5Rom.BuildImage(new[] { stored });
        var synthetic = BareProgram.Synthesise("SYS5", Path.GetFileName(path));
        // No game, so no SOUND plugs in and no reel layout: the generator's own defaults.
        var profile = Sys5ProfileGenerator.Generate(image, synthetic.Text, null, null);
        return new Sys5BoardSet(
            Path.GetFileNameWithoutExtension(path), profile, image, null, null)
        {
            Money = KnownMoney.Find(BoardKey, profile.ProgramRomSha1),
        };
    }

    /// <summary>
    /// Reads the <c>impact</c> section of a bundle's <c>profile.json</c>, or <c>null</c> when
    /// there is none.
    /// </summary>
    public static Sys5Profile? ReadProfile(string? profileJson) =>
        ProfileSections.Read(profileJson, BoardKey, "impact", Sys5Profile.Parse);

    /// <summary>
    /// A <c>profile.json</c> carrying a System 5 profile under <c>impact</c>, and the layout
    /// identity beside it.
    /// </summary>
    public static string ProfileJson(Sys5Profile profile, string name)
    {
        ArgumentNullException.ThrowIfNull(profile);
        return ProfileSections.Write(
            BoardKey, name, profile.ToJson(),
            KnownMoney.Find(BoardKey, profile.ProgramRomSha1));
    }

    /// <remarks>
    /// The battery image under <see cref="FactoryRamEntry"/> when the set carries a full
    /// one; otherwise nothing.
    /// </remarks>
    public IReadOnlyDictionary<string, byte[]> FactoryEntries()
    {
        // Battery is read once, so the check and the entry use the same array.
        var battery = Battery;
        if (battery is null || battery.Length != SetRamBytes)
        {
            // Keys are matched without regard to case.
            return new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        }
        return new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase)
        {
            [FactoryRamEntry] = battery,
        };
    }

    /// <summary>
    /// The game with its profile and battery image swapped.
    /// </summary>
    public Sys5BoardSet With(Sys5Profile profile, byte[]? battery)
    {
        // Any rack a bundle resolved in Load is dropped here, not carried over.
        var fitment = Sys5DeviceCatalogue.Instance.DefaultSpecs(profile);
        var set = new Sys5BoardSet(Name, profile, ProgramImage, _sound, battery)
        {
            // The fitment goes back to the catalogue's defaults for the new profile. Money
            // follows: a swap does not change the game.
            Fitment = fitment,
            Money = Money,
        };
        return set;
    }

    public Sellaren.Core.Boards.IBoard CreateBoard() => CreateSys5Board();

    public Sellaren.Core.Boards.Sys5.Sys5Configuration Configuration(
        bool audio = true, byte[]? battery = null, int sampleRate = 48_000)
    {
        // A battery passed in wins over the set's own. The DIP banks the fitment settles override
        // the profile's values.
        var config = WithDips(Profile.ToConfiguration(
            ProgramImage, _sound, battery ?? Battery));
        // The set's Fitment replaces whatever the profile's configuration carried, so the board
        // and WithDips see the same rack.
        return config with { Audio = audio, SampleRate = sampleRate, Fitment = Fitment };
    }

    public Sellaren.Core.Boards.Sys5.Sys5Board CreateSys5Board(
        bool audio = true, byte[]? battery = null, int sampleRate = 48_000) =>
        new(Configuration(audio, battery, sampleRate));

    private static string Title(string value)
    {
        string trimmed = value.Trim();
        // A run of three spaces ends the title, so "Fruit Run   extra" becomes "Fruit Run". After
        // Trim the string cannot start with a space, so a run, when found, always lies past index
        // 0.
        int objections = trimmed.IndexOf("   ", StringComparison.Ordinal);
        return objections > 0 ? trimmed[..objections].Trim() : trimmed;
    }

    // The .gam's bank and sound names are file names, matched without regard to case; the
    // folder the .gam sits in is for the error that says what is missing.
    private static string Find(string[] files, string name, string directory) =>
        files.FirstOrDefault(f =>
            string.Equals(Path.GetFileName(f), name.Trim(), StringComparison.OrdinalIgnoreCase))
        ?? throw new InvalidDataException(
            $"The .gam names {name}, which is not in {directory}.");

    /// <summary>
    /// Bank 0 feeds Dip1 and bank 1 feeds Dip2. The profile's own value is handed over with each.
    /// </summary>
    private Sellaren.Core.Boards.Sys5.Sys5Configuration WithDips(
        Sellaren.Core.Boards.Sys5.Sys5Configuration config) =>
        config with
        {
            Dip1 = DipBanks.Value(Fitment, 0, config.Dip1),
            Dip2 = DipBanks.Value(Fitment, 1, config.Dip2),
        };
}
