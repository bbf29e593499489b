using System.Linq;
using Sellaren.Core.Boards;
using Sellaren.Core.Boards.Sys83;
using Sellaren.Core.Devices.Fitment;
using System.IO;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Devices;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.Sys83;

/// <summary>
/// One installed System 83 board: its program, the profile that says what is at
/// the bottom of its memory map, and the battery RAM it brought with it.
/// </summary>
public sealed class Sys83BoardSet : IBoardSet
{
    /// <summary>The profile section's key in a layout's profile.json.</summary>
    public const string BoardKey = "sys83";

    /// <summary>The battery RAM's entry in a layout.</summary>
    public const string FactoryRamEntry = "sys83/factory.ram";

    /// <summary>The program's decoded ROMs, in bank order.</summary>
    private readonly IReadOnlyList<byte[]> _program;

    /// <summary>
    /// Fitment starts at the catalogue's defaults for the profile. Load may replace it with what
    /// the manifest resolves.
    /// </summary>
    private Sys83BoardSet(string name, Sys83Profile profile, IReadOnlyList<byte[]> program, byte[]? battery)
    {
        Name = name;
        Profile = profile;
        _program = program;
        Battery = battery;
        Fitment = Sys83DeviceCatalogue.Instance.DefaultSpecs(profile);
    }

    /// <inheritdoc />
    public string Board => BoardKey;

    /// <inheritdoc />
    public string Name { get; }

    /// <summary>The money its game reads into pence, when its board is known.</summary>
    public MoneyProfile? Money { get; init; }

    /// <summary>The map, and the system it drives.</summary>
    public Sys83Profile Profile { get; private set; }

    /// <summary>The battery RAM it brought with it, or null.</summary>
    public byte[]? Battery { get; private set; }

    /// <summary>The devices it is wired to — which gauge panel, which lamp driver.</summary>
    public BoardFitment Fitment { get; private set; }

    /// <summary>The ROMs joined into the program's address space, from <see cref="Profile.ProgramStart"/> up.</summary>
    public byte[] ProgramJoined => _program.SelectMany(f => f).ToArray();

    /// <summary>Builds an installed board set out of a layout bundle's parts.</summary>
    public static Sys83BoardSet Load(LayoutBundle bundle, string? variantId = null)
    {
        ArgumentNullException.ThrowIfNull(bundle);

        var image = RomImage.Decode(bundle.GameRom(variantId) ?? throw new InvalidDataException("The layout has no game ROM."));
        var profile = ReadProfile(bundle.ProfileJsonFor(variantId)) ?? throw new InvalidDataException("The layout's profile.json has no sys83 section.");
        // The hash is taken over the split ROMs, so the check below covers the result of the
        // profile's own split as well as the image.
        var program = profile.SplitProgram(image);

        // A profile made for another program would map the wrong addresses, so it
        // stops here instead.
        if (!string.Equals(profile.ProgramRomSha1, Sys83Profile.Sha1(program), StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("The layout's System 83 profile was made for a different program ROM.");
        }

        // Money comes from the same variant's profile.json as the profile.
        var set = new Sys83BoardSet(bundle.Manifest.Name, profile, program, FactoryRam(bundle))
        {
            Money = MoneyProfile.Read(bundle.ProfileJsonFor(variantId))
        };
        // A null fitment keeps the catalogue's default specs that the constructor set.
        var fitment = DeviceCatalogues.Resolve(bundle.Manifest, set);
        if (fitment is not null)
        {
            set.Fitment = fitment;
        }

        return set;
    }

    /// <summary>Builds a board set out of a game set's own .gam plus its ROMs, on disk.</summary>
    /// <param name="gamPath">The .gam file.</param>
    /// <param name="ram">null for the board's own one in the set, "cold" for a cold start, or the path of a RAM file.</param>
    public static Sys83BoardSet FromGam(string gamPath, string? ram = "cold")
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(gamPath);
        var gam = GamFile.Load(gamPath);
        // The directory is used only in Find's error message.
        var directory = Path.GetDirectoryName(Path.GetFullPath(gamPath))!;
        var setFiles = SetFolder.Files(gamPath);
        var names = gam.Values("ROM");
        if (names.Count == 0)
        {
            throw new InvalidDataException(Path.GetFileName(gamPath) + " names no ROM.");
        }

        // The ROMs keep the order the .gam lists them in. A name not found in the set throws from
        // Find.
        var program = names.Select(r => RomImage.Load(Find(setFiles, r, directory))).ToList();

        // With no RAM named, the set folder's own battery RAM is used: the one
        // named after the .gam first, then the others of the right size in name order.
        byte[]? found = null;
        // Only a null ram searches the set folder. Only .ram files of exactly 2048 bytes count.
        // The one named after the .gam comes first, and the rest follow in ordinal name order. If
        // none is found, found stays null and the board cold-starts.
        if (ram is null)
        {
            var own = Path.ChangeExtension(Path.GetFullPath(gamPath), ".ram");
            var candidate = setFiles
                .Where(f => f.EndsWith(".ram", StringComparison.OrdinalIgnoreCase) && new FileInfo(f).Length == 2048)
                .OrderBy(f => string.Equals(f, own, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                .ThenBy(f => f, StringComparer.Ordinal)
                .FirstOrDefault();
            found = candidate is null ? null : File.ReadAllBytes(candidate);
        }
        else if (!string.Equals(ram, "cold", StringComparison.OrdinalIgnoreCase))
        {
            // Any value other than "cold" is a file path, and its size is not checked here.
            // FactoryEntries files only a 2048-byte battery.
            found = File.ReadAllBytes(ram);
        }

        // With no Game value, the .gam's file name without its extension is the title.
        var title = !string.IsNullOrWhiteSpace(gam.Game) ? Title(gam.Game) : Path.GetFileNameWithoutExtension(gamPath);
        var profile = Sys83ProfileGenerator.Generate(program, gam.Text);
        return new Sys83BoardSet(title, profile, program, found)
        {
            Money = KnownMoney.Find(BoardKey, profile.ProgramRomSha1, null)
        };
    }

    /// <summary>Builds a board set out of a file of program and nothing else, reading its whereabouts out of its own code.</summary>
    /// <param name="romPath">A file of one to 48K of program.</param>
    /// <exception cref="InvalidDataException"><paramref name="romPath"/> names no file, or the file is no System 83 program.</exception>
    public static Sys83BoardSet FromImage(string romPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(romPath);
        var file = Path.GetFullPath(romPath);
        if (!File.Exists(file))
        {
            throw new InvalidDataException("There is no program file at " + romPath + ".");
        }

        var rom = RomImage.Load(file);
        // 49152 bytes is 48K, the span from $4000 to $FFFF ($10000 - $4000 = $C000). An empty file
        // is refused as well.
        if (rom.Length == 0 || rom.Length > 49152)
        {
            throw new InvalidDataException($"it is {rom.Length} bytes, and a System 83 program is 1 to 49152 ($4000-$FFFF).");
        }

        var program = new List<byte[]> { rom };
        // The synthesised text, named after the file, gives the generator the description a .gam
        // would carry.
        var profile = Sys83ProfileGenerator.Generate(program, BareProgram.Synthesise("SYS83", Path.GetFileName(file)).Text);
        return new Sys83BoardSet(Path.GetFileNameWithoutExtension(file), profile, program, null)
        {
            Money = KnownMoney.Find(BoardKey, profile.ProgramRomSha1, null)
        };
    }

    /// <summary>The profile section a layout's profile.json carries, or null for a layout's own program.</summary>
    public static Sys83Profile? ReadProfile(string? profileJson)
        => ProfileSections.Read(profileJson, BoardKey, BoardKey, Sys83Profile.Parse);

    /// <summary>The profile.json a layout stores this profile under.</summary>
    public static string ProfileJson(Sys83Profile profile, string name)
    {
        ArgumentNullException.ThrowIfNull(profile);
        return ProfileSections.Write(BoardKey, name, profile.ToJson(),
            KnownMoney.Find(BoardKey, profile.ProgramRomSha1, null));
    }

    /// <summary>The same program with another profile and battery RAM, which is how a bundle particular is applied.</summary>
    public Sys83BoardSet With(Sys83Profile profile, byte[]? battery)
        => new(Name, profile, _program, battery) { Fitment = Sys83DeviceCatalogue.Instance.DefaultSpecs(profile), Money = Money };

    /// <summary>The battery RAM it brought, filed under its name in the layout.</summary>
    public IReadOnlyDictionary<string, byte[]> FactoryEntries()
    {
        // A missing battery, or one that is not 2048 bytes, gives an empty dictionary rather than
        // null. This matches FactoryRam, which reads back only 2048-byte entries.
        if (Battery is null || Battery.Length != 2048)
        {
            return new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        }

        return new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase)
        {
            [FactoryRamEntry] = Battery
        };
    }

    /// <summary>The battery RAM a layout stored with it, or null.</summary>
    private static byte[]? FactoryRam(LayoutBundle bundle)
        => bundle.OtherEntries.TryGetValue(FactoryRamEntry, out var ram) && ram.Length == 2048 ? ram : null;

    /// <inheritdoc />
    public IBoard CreateBoard() => CreateSys83Board();

    /// <summary>The bench's game model; the bench reads IBoard, the player reads this.</summary>
    public Sys83Board CreateSys83Board(bool audio = true, byte[]? battery = null, int sampleRate = 48000)
    {
        // A battery passed in here takes the place of the one the set brought. The dips are
        // applied after the configuration is built, so the fitment's dip readings win over the
        // profile's.
        var configuration = WithDips(Profile.ToConfiguration(_program, battery ?? Battery));
        return new Sys83Board(configuration with { Audio = audio, SampleRate = sampleRate, Fitment = Fitment });
    }

    /// <summary>The game's title, which its .gam keeps apart from its date with three spaces.</summary>
    private static string Title(string value)
    {
        var trimmed = value.Trim();
        // "Name   date" gives "Name". Trimming first means split is never 0, and with no
        // three-space run (-1) the whole value is kept.
        var split = trimmed.IndexOf("   ", StringComparison.Ordinal);
        return split > 0 ? trimmed[..split].Trim() : trimmed;
    }

    /// <summary>The file in the set a .gam names, by its 8.3 name alone.</summary>
    private static string Find(string[] files, string name, string directory)
        => files.FirstOrDefault(f => string.Equals(Path.GetFileName(f), name.Trim(), StringComparison.OrdinalIgnoreCase))
           ?? throw new InvalidDataException($"The .gam names {name}, which is not in {directory}.");

    /// <summary>The dip readings travel with the board, and onto it when it boots.</summary>
    private Sys83Configuration WithDips(Sys83Configuration config) => config with
    {
        Dip1 = DipBanks.Value(Fitment, 0, config.Dip1),
        Dip2 = DipBanks.Value(Fitment, 1, config.Dip2)
    };
}
