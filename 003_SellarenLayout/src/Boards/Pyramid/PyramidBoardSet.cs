using Sellaren.Core.Boards;
using Sellaren.Core.Boards.Pyramid;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.Pyramid;

/// <summary>A Pyramid game set as it comes off disk: its program ROM and its profile, and the board it makes.</summary>
public sealed class PyramidBoardSet : IBoardSet
{
    public const string BoardKey = "pyramid";
    public const string FactoryRamEntry = "pyramid/factory.ram";
    public const string ProfileKey = "pyramid";

    private readonly byte[] _program;

    private PyramidBoardSet(string name, PyramidProfile profile, byte[] program, byte[]? battery)
    {
        Name = name;
        Profile = profile;
        _program = program;
        Battery = battery;
    }

    public string Board => BoardKey;
    public string Name { get; }

    public MoneyProfile? Money { get; init; }
    public bool MoneyLittleEndian => true;

    public PyramidProfile Profile { get; }
    /// <summary>
    /// A copy is returned, so callers cannot change the set's program.
    /// </summary>
    public byte[] ProgramRom => (byte[])_program.Clone();
    public byte[]? Battery { get; }

    /// <summary>Builds a set from a bundle: its program ROM, the profile made for that ROM, and the factory battery
    /// snapshot the bundle carries.</summary>
    /// <remarks><paramref name="variantId"/> names the variant whose ROM and profile are read.</remarks>
    public static PyramidBoardSet Load(LayoutBundle bundle, string? variantId = null)
    {
        ArgumentNullException.ThrowIfNull(bundle);
        // A bundle with no game ROM for the variant is rejected rather than built empty.
        var program = RomImage.Decode(bundle.GameRom(variantId) ?? throw new InvalidDataException("The layout has no game ROM."));
        var profileJson = bundle.ProfileJsonFor(variantId);
        var profile = ReadProfile(profileJson) ?? throw new InvalidDataException("The layout's profile.json has no pyramid section.");
        // The SHA-1 hex strings are compared ignoring case. A profile made for any other image is
        // refused.
        if (!string.Equals(profile.ProgramRomSha1, PyramidProfile.Sha1(program), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The layout's Pyramid profile was made for a different program ROM.");
        // A battery snapshot that is missing or not 8192 bytes loads as none.
        return new PyramidBoardSet(bundle.Manifest.Name, profile, program, FactoryRam(bundle)) { Money = MoneyProfile.Read(profileJson) };
    }

    /// <summary>Reads a set from its .gam: the images its <c>ROM</c> lines name, joined in order, make the program, and the
    /// profile is generated from it. The name is the .gam's <c>Game</c> line, or the file's own name where it has none.</summary>
    /// <remarks><paramref name="ram"/> names a battery snapshot to load; "cold" loads none, and null takes the first .ram
    /// file in the set's folder.</remarks>
    public static PyramidBoardSet FromGam(string gamPath, string? ram = null)
    {
        var gam = GamFile.Load(gamPath);
        var folder = Path.GetDirectoryName(Path.GetFullPath(gamPath)) ?? ".";
        var files = SetFolder.Files(gamPath);
        // Names are matched on file name only, trimmed and ignoring case, among the set folder's
        // files.
        string Find(string name) => files.FirstOrDefault(f => string.Equals(Path.GetFileName(f), name.Trim(), StringComparison.OrdinalIgnoreCase))
            ?? throw new FileNotFoundException($"The .gam names {name}, which is not in {folder}.");
        var values = gam.Values("ROM");
        if (values.Count == 0) throw new InvalidDataException($"{Path.GetFileName(gamPath)} names no ROM.");
        // Every ROM line's image is concatenated in the .gam's order into one program.
        var rom = values.SelectMany(row => RomImage.Load(Find(row))).ToArray();
        byte[]? battery = null;
        // With no ram given, the first .ram file among the folder's files is used, if any.
        if (ram is null)
        {
            var ramFile = files.FirstOrDefault(f => f.EndsWith(".ram", StringComparison.OrdinalIgnoreCase));
            battery = ramFile is null ? null : File.ReadAllBytes(ramFile);
        }
        else if (!string.Equals(ram, "cold", StringComparison.OrdinalIgnoreCase))
            battery = File.ReadAllBytes(ram);
        var name = gam.Game?.Trim();
        var game = string.IsNullOrEmpty(name) ? Path.GetFileNameWithoutExtension(gamPath) : name;
        var profile = PyramidProfileGenerator.Generate(rom, gam.Text);
        return new PyramidBoardSet(game, profile, rom, battery) { Money = KnownMoney.Find(BoardKey, profile.ProgramRomSha1, null) };
    }

    /// <summary>Reads a set from a bare program image, with a profile generated from the image and a synthesised .gam.</summary>
    public static PyramidBoardSet FromImage(string romPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(romPath);
        var full = Path.GetFullPath(romPath);
        // A missing file raises InvalidDataException, one of the kinds the layout builders catch
        // as an unopenable image.
        if (!File.Exists(full)) throw new InvalidDataException($"There is no program file at {romPath}.");
        var rom = RomImage.Load(full);
        var bareGam = BareProgram.Synthesise("PHOENIX", Path.GetFileName(full));
        var profile = PyramidProfileGenerator.Generate(rom, bareGam.Text);
        // A bare image never has a battery snapshot.
        return new PyramidBoardSet(Path.GetFileNameWithoutExtension(full), profile, rom, null) { Money = KnownMoney.Find(BoardKey, profile.ProgramRomSha1, null) };
    }

    public static PyramidProfile? ReadProfile(string? profileJson) => ProfileSections.Read(profileJson, "pyramid", "pyramid", PyramidProfile.Parse);

    /// <summary>The profile.json a set compiles to: its own section beside the identifying facts the session log and reports use.</summary>
    public static string ProfileJson(PyramidProfile profile, string name)
    {
        ArgumentNullException.ThrowIfNull(profile);
        return ProfileSections.Write(BoardKey, name, profile.ToJson(), KnownMoney.Find(BoardKey, profile.ProgramRomSha1, null));
    }

    /// <summary>
    /// Only an 8192-byte battery is written, the same size FactoryRam accepts, so the snapshot
    /// survives a round trip through a bundle.
    /// </summary>
    public IReadOnlyDictionary<string, byte[]> FactoryEntries() =>
        Battery is { Length: 8192 } battery
            ? new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase) { [FactoryRamEntry] = battery }
            : new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);

    /// <summary>The battery snapshot a layout carries, when it carries a well-formed one.</summary>
    private static byte[]? FactoryRam(LayoutBundle bundle) => bundle.OtherEntries.TryGetValue(FactoryRamEntry, out var ram) && ram.Length == 8192 ? ram : null;

    public IBoard CreateBoard() => CreatePyramidBoard();

    /// <summary>The board this set makes from its program ROM and profile, with or without sound, at the given sample rate;
    /// a battery given here replaces the set's own.</summary>
    public PyramidBoard CreatePyramidBoard(bool audio = true, byte[]? battery = null, int sampleRate = 48000) =>
        new(Profile.ToConfiguration(_program, battery ?? Battery!) with { Audio = audio, SampleRate = sampleRate });
}
