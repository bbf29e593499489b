using System.IO.Compression;
using Sellaren.Core.Boards;
using Sellaren.Core.Boards.AceVideo;
using Sellaren.Core.Boards.AceVideo.Binding;
using Sellaren.Core.Devices.Fitment;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.AceVideo;

/// <summary>
/// The ROMs of an ACE Video set and what it needs to be built: the program and the graphics
/// after it, the profile that says how to read them, the battery the cabinet remembers, and
/// the devices the cabinet carries.
/// </summary>
public sealed class AceVideoBoardSet : IBoardSet
{
    /// <summary>The token a layout names the ACE Video board by.</summary>
    public const string BoardKey = "acevideo";

    /// <summary>The key a full profile gives the ACE Video profile under.</summary>
    public const string ProfileKey = "acevideo";

    /// <summary>
    /// The entry holding a working battery image: the 256 bytes of nonvolatile RAM the
    /// cabinet keeps.
    /// </summary>
    public const string FactoryRamEntry = "acevideo/factory.ram";

    private readonly byte[] _image;

    private AceVideoBoardSet(string name, AceVideoProfile profile, byte[] image, byte[]? battery)
    {
        Name = name;
        Profile = profile;
        _image = image;
        Battery = battery;
        // The fitment starts from what the profile says the cabinet carries. Load may later
        // replace it with what the layout's manifest resolves to.
        Fitment = AceVideoDeviceCatalogue.Instance.DefaultSpecs(profile);
    }

    /// <inheritdoc />
    public string Board => BoardKey;

    /// <inheritdoc />
    public string Name { get; }

    /// <inheritdoc />
    public MoneyProfile? Money { get; init; }

    /// <summary>What reading the set's program said about it.</summary>
    public AceVideoProfile Profile { get; }

    /// <summary>Which devices are present and which inputs bind them.</summary>
    public BoardFitment Fitment { get; private set; }

    /// <inheritdoc />
    public byte[] ProgramRom => (byte[])_image.Clone();

    /// <summary>The old battery, when the layout carries one: what the cabinet remembered when it was switched off.</summary>
    public byte[]? Battery { get; }

    /// <summary>
    /// The board set a layout bundle describes: its game ROM, and the profile that says how
    /// to read it. A profile made for some other image is refused.
    /// </summary>
    /// <exception cref="ArgumentNullException"><paramref name="bundle"/> is null.</exception>
    /// <exception cref="InvalidDataException">The bundle carries no ROM, no ACE Video section, or the wrong image's.</exception>
    public static AceVideoBoardSet Load(LayoutBundle bundle, string? variantId = null)
    {
        ArgumentNullException.ThrowIfNull(bundle);

        var image = RomImage.Decode(bundle.GameRom(variantId)
            ?? throw new InvalidDataException("The layout has no game ROM."));

        var profile = ReadProfile(bundle.ProfileJsonFor(variantId))
            ?? throw new InvalidDataException("The layout's profile.json has no acevideo section.");
        // Digests are compared ignoring case, so a hex SHA-1 written in either case matches. A
        // profile made for another image is refused, so the program is never read by the wrong
        // profile.
        if (!string.Equals(profile.ProgramRomSha1, AceVideoProfile.Sha1(image), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The layout's ACE Video profile was made for a different ROM image.");

        // Only an entry of exactly 256 bytes counts as a battery. Any other length is treated as
        // no battery, not as an error.
        var battery = bundle.OtherEntries.TryGetValue(FactoryRamEntry, out var ram) && ram.Length == 256
            ? ram : null;

        // The set must exist before the manifest's fitment is resolved, because Resolve reads its
        // profile.
        var set = new AceVideoBoardSet(bundle.Manifest.Name, profile, image, battery)
        {
            Money = MoneyProfile.Read(bundle.ProfileJsonFor(variantId)),
        };
        // The manifest's fitment replaces the profile's defaults only when the manifest resolves
        // to one.
        if (DeviceCatalogues.Resolve(bundle.Manifest, set) is { } fitment)
            set.Fitment = fitment;
        return set;
    }

    /// <summary>
    /// The board set a .gam file builds: both ROM sets, the profile that falls out of
    /// reading the program, and the battery -- a file a <c>ram</c> path names, none for
    /// <c>cold</c>, or the set's own nvram image when <c>ram</c> is null.
    /// </summary>
    public static AceVideoBoardSet FromGam(string gamPath, string? ram = "cold")
    {
        var gam = GamFile.Load(gamPath);
        var image = ReadImage(gamPath, gam);

        var name = gam.Game?.Trim();
        // A missing or blank game name in the .gam falls back to the .gam's file name.
        if (string.IsNullOrWhiteSpace(name)) name = Path.GetFileNameWithoutExtension(gamPath);

        var profile = AceVideoProfileGenerator.Generate(image, gam.Text);

        // A null ram means the set's own battery, "cold" in any case means no battery, and any
        // other value is a path whose bytes are used as they stand, with no length check.
        var battery = ram == null ? SetRam(gamPath)
            : string.Equals(ram, "cold", StringComparison.OrdinalIgnoreCase) ? null
            : File.ReadAllBytes(ram);

        return new AceVideoBoardSet(name, profile, image, battery) { Money = KnownMoney.Find(BoardKey, profile.ProgramRomSha1) };
    }

    /// <summary>
    /// The board set a joined program-and-graphics image builds, with no .gam to read: the
    /// profile comes from <see cref="BareProgram"/>'s synthesised .gam.
    /// </summary>
    /// <exception cref="InvalidDataException">There is no file there, or it is not an ACE Video image to build a set from.</exception>
    public static AceVideoBoardSet FromImage(string imagePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(imagePath);
        var path = Path.GetFullPath(imagePath);
        if (!File.Exists(path))
            throw new InvalidDataException($"There is no program file at {imagePath}.");

        var image = RomImage.Load(path);
        // 16384 = 8192 bytes of program + 8192 bytes of graphics. A program-only image is refused
        // because the monitor needs the graphics.
        if (image.Length != 16384)
            throw new InvalidDataException(
                $"it is {image.Length} bytes, and an ACE Video image is its 8 KB of program then its 8 KB of graphics (16384 bytes). " +
                "The monitor draws from the graphics ROMs, so the program alone cannot stand in for the set: open its .gam, or join the program and graphics ROMs into one file.");

        var profile = AceVideoProfileGenerator.Generate(image, BareProgram.Synthesise("ACEVIDEO", Path.GetFileName(path)).Text);
        return new AceVideoBoardSet(Path.GetFileNameWithoutExtension(path), profile, image, null)
        {
            Money = KnownMoney.Find(BoardKey, profile.ProgramRomSha1),
        };
    }

    /// <summary>
    /// The battery a set ships with: its own nvram image, else the first other 256-byte
    /// .ram file in the set's folder.
    /// </summary>
    public static byte[]? SetRam(string gamPath)
    {
        var own = Path.ChangeExtension(Path.GetFullPath(gamPath), ".ram");
        // Only 256-byte .ram files are candidates. The one sharing the .gam's name sorts first
        // (key 0, others 1), and ties fall back to ordinal path order so the pick is repeatable.
        // The result is null when there is no candidate.
        return Enumerable.FirstOrDefault<string>(SetFolder.Files(gamPath)
            .Where(f => f.EndsWith(".ram", StringComparison.OrdinalIgnoreCase) && new FileInfo(f).Length == 256)
            .OrderBy(f => !string.Equals(f, own, StringComparison.OrdinalIgnoreCase) ? 1 : 0)
            .ThenBy(f => f, StringComparer.Ordinal)) is { } ram ? File.ReadAllBytes(ram) : null;
    }

    /// <summary>
    /// The images the .gam's ROM lists name, concatenated in the order they name them.
    /// </summary>
    public static byte[] ReadImage(string gamPath, GamFile gam)
    {
        ArgumentNullException.ThrowIfNull(gam);
        var folder = Path.GetDirectoryName(Path.GetFullPath(gamPath)) ?? ".";
        var files = SetFolder.Files(gamPath);

        // The file is matched by name only, ignoring case, with the .gam's name trimmed. A name
        // missing from the folder throws and names the folder searched.
        byte[] Load(string name) => RomImage.Load(files.FirstOrDefault(
            f => string.Equals(Path.GetFileName(f), name.Trim(), StringComparison.OrdinalIgnoreCase))
            ?? throw new FileNotFoundException($"The .gam names {name}, which is not in {folder}."));

        var program = gam.Values("ROM");
        var mask = gam.Values("VIDROM");
        // Both lists are required. A set with program but no graphics, or the reverse, cannot
        // build the image.
        if (program.Count == 0 || mask.Count == 0)
            throw new InvalidDataException($"{Path.GetFileName(gamPath)} names no ROM or no VIDROM.");

        return AceVideoProfileGenerator.Image(program.Select(Load).ToList(), mask.Select(Load).ToList());
    }

    /// <summary>The ACE Video profile inside a profile.json, or null if it names none.</summary>
    public static AceVideoProfile? ReadProfile(string? profileJson)
        => ProfileSections.Read(profileJson, BoardKey, ProfileKey, AceVideoProfile.Parse);

    /// <summary>A profile.json carrying <paramref name="profile"/>, headed by the knowledge base's money signature where one is known.</summary>
    public static string ProfileJson(AceVideoProfile profile, string name)
    {
        ArgumentNullException.ThrowIfNull(profile);
        return ProfileSections.Write(BoardKey, name, profile.ToJson(),
            KnownMoney.Find(BoardKey, profile.ProgramRomSha1));
    }

    /// <summary>
    /// The old battery as bundle entries: the image a layout ships so the cabinet remembers
    /// what it did when it was switched off. Empty when there is none.
    /// </summary>
    public IReadOnlyDictionary<string, byte[]> FactoryEntries()
    {
        var ram = Battery;
        // Only a 256-byte battery is written out, the same length Load accepts back, so a round
        // trip keeps it.
        if (ram == null || ram.Length != 256)
            return new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        return new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase) { [FactoryRamEntry] = ram };
    }

    /// <inheritdoc />
    public IBoard CreateBoard() => CreateAceVideoBoard();

    /// <summary>The board configuration these ROM sets and the profile build.</summary>
    public AceVideoConfiguration Configuration(byte[]? battery = null, bool audio = false, int sampleRate = 48_000)
        => Profile.ToConfiguration(_image, battery ?? Battery) with { Fitment = Fitment, Audio = audio, SampleRate = sampleRate };

    /// <summary>The board the profile and ROM set add up to.</summary>
    public AceVideoBoard CreateAceVideoBoard(byte[]? battery = null, bool audio = false, int sampleRate = 48_000)
        => new(Configuration(battery, audio, sampleRate));
}
