using Sellaren.Core.Boards;
using Sellaren.Core.Boards.Marian;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.Marian;

/// <summary>
/// A Marian machine as the bundle sees it: a name, the profile, the program file, and the battery
/// the emulator starts from. The program is laid out low chip first; a bare image over 8 KB is taken
/// as ic5 with ic4 after it.
/// </summary>
public sealed class MarianBoardSet : IBoardSet
{
    public const string BoardKey = "marian";

    /// <summary>The bundle entry the emulator writes the machine's battery back to.</summary>
    public const string FactoryRamEntry = "marian/factory.ram";

    public const string ProfileKey = "marian";

    /// <summary>
    /// The program array is kept as given, so ProgramRom hands out clones to stop callers changing
    /// what the board runs.
    /// </summary>
    private MarianBoardSet(string name, MarianProfile profile, byte[] program, byte[]? battery)
    {
        Name = name;
        Profile = profile;
        _program = program;
        Battery = battery;
    }

    public string Board => BoardKey;
    public string Name { get; }

    /// <summary>The bundle's money profile.</summary>
    public MoneyProfile Money { get; init; } = null!;

    public MarianProfile Profile { get; }

    /// <summary>The program file, whichever set it came from (bundle, machine's set, or a bare image).</summary>
    private readonly byte[] _program;

    /// <summary>The program file exactly as it was given.</summary>
    public byte[] ProgramRom => (byte[])_program.Clone();

    /// <summary>The battery to start from, if the bundle or set carries one.</summary>
    public byte[]? Battery { get; }

    public static MarianBoardSet Load(LayoutBundle bundle, string? variantId = null)
    {
        ArgumentNullException.ThrowIfNull(bundle);
        // A bundle with no game ROM is an error here, not a default, and the ROM is decoded before
        // its hash is taken.
        var program = RomImage.Decode(bundle.GameRom(variantId) ?? throw new InvalidDataException("The layout has no game ROM."));
        var profile = ReadProfile(bundle.ProfileJsonFor(variantId)) ?? throw new InvalidDataException("The layout's profile.json has no marian section.");
        // The profile only fits the exact program it was measured on. The hex case is ignored
        // because Sha1 writes upper case and a stored profile may not.
        if (!string.Equals(profile.ProgramRomSha1, MarianProfile.Sha1(program), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The layout's Marian profile was made for a different program ROM.");
        // The battery comes only from a factory.ram entry of exactly 1024 bytes; any other size
        // starts the machine with none.
        return new MarianBoardSet(bundle.Manifest.Name, profile, program, FactoryRam(bundle))
        {
            Money = MoneyProfile.Read(bundle.ProfileJsonFor(variantId)),
        };
    }

    /// <summary>
    /// The machine's own set, read from its <c>.gam</c> file: the ROMs it names, the low chip first,
    /// then a battery from <paramref name="ram"/> ("cold" for none) or a <c>.ram</c> among the set's files.
    /// </summary>
    public static MarianBoardSet FromGam(string gamPath, string? ram = null)
    {
        var gam = GamFile.Load(gamPath);
        var folder = Path.GetDirectoryName(Path.GetFullPath(gamPath)) ?? ".";
        var members = SetFolder.Files(gamPath);
        // A ROM line may list several names separated by commas; blank names are dropped, so
        // "a.bin, ,b.bin" gives two.
        var names = gam.Values("ROM").SelectMany(r => r.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)).ToList();
        if (names.Count == 0) throw new InvalidDataException($"{Path.GetFileName(gamPath)} names no ROM.");
        // Names match the set's files by file name alone, ignoring case. One missing name fails
        // the whole load.
        var chips = names.Select(n => RomImage.Load(members.FirstOrDefault(f => string.Equals(Path.GetFileName(f), n, StringComparison.OrdinalIgnoreCase))
            ?? throw new FileNotFoundException($"The .gam names {n}, which is not in {folder}."))).ToList();
        var low = MarianRom.LowIndex(names, chips);
        // The low chip moves to the front and the rest keep their .gam order: names a, b, c with b
        // low become b, a, c.
        var files = chips.Skip(low).Take(1).Concat(chips.Where((_, i) => i != low)).ToList();
        var program = files.SelectMany(r => r).ToArray();
        // The battery: the given file, none for "cold", else a .ram among the set's files.
        byte[]? battery = null;
        if (ram == null)
        {
            // Only the first .ram among the set's files is read; passing "cold" skips this search
            // and starts with no battery.
            var candidate = members.FirstOrDefault(f => f.EndsWith(".ram", StringComparison.OrdinalIgnoreCase));
            battery = candidate == null ? null : File.ReadAllBytes(candidate);
        }
        else if (!string.Equals(ram, "cold", StringComparison.OrdinalIgnoreCase))
            battery = File.ReadAllBytes(ram);
        return new MarianBoardSet(
            (gam.Game?.Trim() is { Length: > 0 } g) ? g : Path.GetFileNameWithoutExtension(gamPath),
            new MarianProfile
            {
                ProgramRomSha1 = MarianProfile.Sha1(program),
                FileLengths = files.Select(r => r.Length).ToList(),
                Reels = gam.Values("REEL").Count is > 0 and var n ? Math.Min(n, 4) : 3,
                Provenance = $"drafted: {names[low]} taken as ic5 (at $0000), reels from the .gam's REEL lines; the board after SelriDor's reading of U-Boat Torpedo (unconfirmed)",
            }, program, battery);
    }

    /// <summary>
    /// The program file on its own: up to 8 KB is the low chip; anything longer is the low chip's
    /// 8 KB followed by the high chip.
    /// </summary>
    public static MarianBoardSet FromImage(string romPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(romPath);
        var path = Path.GetFullPath(romPath);
        if (!File.Exists(path)) throw new InvalidDataException($"There is no program file at {romPath}.");
        var program = RomImage.Load(path);
        if (program.Length == 0) throw new InvalidDataException($"{Path.GetFileName(path)} is empty.");
        MarianProfile profile;
        var drafted = new MarianProfile
        {
            ProgramRomSha1 = MarianProfile.Sha1(program),
            FileLengths = program.Length > 8192 ? [8192, program.Length - 8192] : [program.Length],
            Reels = 3,
            Provenance = $"drafted from the bare image {Path.GetFileName(path)} taken as ic5 (at $0000){(program.Length > 8192 ? " with ic4 after it" : string.Empty)}, three reels; the board after SelriDor's reading of U-Boat Torpedo (unconfirmed)",
        };
        profile = drafted;
        return new MarianBoardSet(Path.GetFileNameWithoutExtension(path), profile, program, null);
    }

    public static MarianProfile? ReadProfile(string? profileJson)
        => ProfileSections.Read(profileJson, BoardKey, "marian", MarianProfile.Parse);

    public static string ProfileJson(MarianProfile profile, string name)
    {
        ArgumentNullException.ThrowIfNull(profile);
        return ProfileSections.Write(BoardKey, name, profile.ToJson());
    }

    /// <summary>The battery as a bundle entry, when it is a full 1 KB; no entries otherwise.</summary>
    public IReadOnlyDictionary<string, byte[]> FactoryEntries()
    {
        var battery = Battery;
        // A battery of any other length yields no entries, so it is not written back.
        return battery is { Length: 1024 }
            ? new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase) { [FactoryRamEntry] = battery }
            : new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>A <c>factory.ram</c> among a bundle's other entries.</summary>
    private static byte[]? FactoryRam(LayoutBundle bundle)
        => bundle.OtherEntries.TryGetValue(FactoryRamEntry, out var ram) && ram.Length == 1024 ? ram : null;

    public IBoard CreateBoard() => CreateMarianBoard();

    public MarianBoard CreateMarianBoard(bool audio = true, byte[]? battery = null, int sampleRate = 48_000)
        => new(Profile.ToConfiguration(_program, battery ?? Battery) with { Audio = audio, SampleRate = sampleRate });
}
