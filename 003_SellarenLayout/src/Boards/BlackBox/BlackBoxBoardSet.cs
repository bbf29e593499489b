using Sellaren.Core.Boards;
using Sellaren.Core.Boards.BlackBox;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.BlackBox;

/// <summary>A BLACKBOX game set as it comes off disk: its program ROM and its profile, and the board it makes.</summary>
public sealed class BlackBoxBoardSet : IBoardSet
{
    public const string BoardKey = "blackbox";
    public const string ProfileKey = "blackbox";
    public const string FactoryRamEntry = "blackbox/factory.ram";

    /// <summary>The board's battery RAM.</summary>
    public const int BatteryBytes = 192;

    private readonly byte[] _program;

    private BlackBoxBoardSet(string name, BlackBoxProfile profile, byte[] program, byte[]? battery)
    {
        Name = name;
        Profile = profile ?? throw new ArgumentNullException(nameof(profile));
        _program = program ?? throw new ArgumentNullException(nameof(program));
        Battery = battery;
    }

    public string Board => BoardKey;
    public string Name { get; }
    public MoneyProfile? Money { get; init; }
    public BlackBoxProfile Profile { get; }

    /// <summary>A copy is returned, so callers cannot change the set's program.</summary>
    public byte[] ProgramRom => (byte[])_program.Clone();

    public byte[]? Battery { get; }

    /// <summary>Builds a set from a bundle: its program ROM, the profile made for that ROM, and the battery the bundle carries.</summary>
    public static BlackBoxBoardSet Load(LayoutBundle bundle, string? variantId = null)
    {
        ArgumentNullException.ThrowIfNull(bundle);
        var program = RomImage.Decode(bundle.GameRom(variantId) ?? throw new InvalidDataException("The layout has no game ROM."));
        var profileJson = bundle.ProfileJsonFor(variantId);
        var profile = ReadProfile(profileJson) ?? throw new InvalidDataException("The layout's profile.json has no blackbox section.");
        // A profile made for any other image is refused, whatever the case of its hex.
        if (!string.Equals(profile.ProgramRomSha1, BlackBoxProfile.Sha1(program), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The layout's BLACKBOX profile was made for a different program ROM.");
        return new BlackBoxBoardSet(bundle.Manifest.Name, profile, program, FactoryRam(bundle)) { Money = MoneyProfile.Read(profileJson) };
    }

    /// <summary>
    /// Reads a set from its .gam: the images its <c>ROM</c> lines name, joined in order, make the
    /// program, and the profile is drafted from it. The name is the .gam's <c>Game</c> line, or the
    /// file's own name where it has none; a battery beside it of the board's size is loaded.
    /// </summary>
    public static BlackBoxBoardSet FromGam(string gamPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(gamPath);
        var gam = GamFile.Load(gamPath);
        var folder = Path.GetDirectoryName(Path.GetFullPath(gamPath)) ?? ".";
        var files = SetFolder.Files(gamPath);
        string Find(string name) => files.FirstOrDefault(f => string.Equals(Path.GetFileName(f), name.Trim(), StringComparison.OrdinalIgnoreCase))
            ?? throw new FileNotFoundException($"The .gam names {name}, which is not in {folder}.");
        var values = gam.Values("ROM");
        if (values.Count == 0) throw new InvalidDataException($"{Path.GetFileName(gamPath)} names no ROM.");
        // A ROM line may list several files, comma-separated; each is loaded in order.
        var program = values.SelectMany(row => row.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            .SelectMany(name => RomImage.Load(Find(name))).ToArray();
        var ramFile = files.FirstOrDefault(f => f.EndsWith(".ram", StringComparison.OrdinalIgnoreCase) && new FileInfo(f).Length == BatteryBytes);
        var battery = ramFile is null ? null : File.ReadAllBytes(ramFile);
        var title = gam.Game?.Trim();
        var profile = BlackBoxProfileGenerator.Generate(program, gam);
        return new BlackBoxBoardSet(string.IsNullOrEmpty(title) ? Path.GetFileNameWithoutExtension(gamPath) : title, profile, program, battery)
        {
            Money = KnownMoney.Find(BoardKey, profile.ProgramRomSha1, null),
        };
    }

    /// <summary>Reads a set from a bare program image, with a profile drafted from the image alone.</summary>
    public static BlackBoxBoardSet FromImage(string romPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(romPath);
        var full = Path.GetFullPath(romPath);
        if (!File.Exists(full)) throw new InvalidDataException($"There is no program file at {romPath}.");
        var program = RomImage.Load(full);
        var profile = BlackBoxProfileGenerator.Generate(program, null);
        // A bare image never has a battery.
        return new BlackBoxBoardSet(Path.GetFileNameWithoutExtension(full), profile, program, null)
        {
            Money = KnownMoney.Find(BoardKey, profile.ProgramRomSha1, null),
        };
    }

    public static BlackBoxProfile? ReadProfile(string? profileJson) => ProfileSections.Read(profileJson, ProfileKey, BoardKey, BlackBoxProfile.Parse);

    /// <summary>The profile.json a set compiles to: its own section beside the identifying facts.</summary>
    public static string ProfileJson(BlackBoxProfile profile, string name)
    {
        ArgumentNullException.ThrowIfNull(profile);
        return ProfileSections.Write(BoardKey, name, profile.ToJson(), KnownMoney.Find(BoardKey, profile.ProgramRomSha1, null));
    }

    /// <summary>Only a battery of the board's size is written, the size FactoryRam accepts.</summary>
    public IReadOnlyDictionary<string, byte[]> FactoryEntries() =>
        Battery is { Length: BatteryBytes } battery
            ? new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase) { [FactoryRamEntry] = battery }
            : new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);

    private static byte[]? FactoryRam(LayoutBundle bundle) =>
        bundle.OtherEntries.TryGetValue(FactoryRamEntry, out var ram) && ram.Length == BatteryBytes ? ram : null;

    public IBoard CreateBoard() => CreateBlackBoxBoard();

    /// <summary>The board this set makes; a battery given here replaces the set's own.</summary>
    /// <param name="realtime">Whether the reels and slides move in real time.</param>
    public BlackBoxBoard CreateBlackBoxBoard(bool realtime = false, byte[]? battery = null, int sampleRate = 48_000) =>
        new(Profile.ToConfiguration(_program, battery ?? Battery) with { Realtime = realtime, Audio = true, SampleRate = sampleRate });
}
