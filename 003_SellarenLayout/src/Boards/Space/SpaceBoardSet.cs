using Sellaren.Core.Boards.Space;
using Sellaren.Core.Boards.Space.Binding;
using Sellaren.Core.Devices.Fitment;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Devices;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.Space;

/// <summary>
/// One spACE cabinet, from a game database set (a .gam and the ROMs it names) or a program image.
/// </summary>
public sealed class SpaceBoardSet : IBoardSet
{
    public const string BoardKey = "space";
    public const string ProfileKey = "space";
    public const string FactoryRamEntry = "space/factory.ram";
    public const string ReelMcuEntry = "space/reel-mcu.bin";
    public const int ReelMcuSize = 2048;

    public SpaceProfile Profile { get; }
    public BoardFitment Fitment { get; private set; }
    public string Board => BoardKey;
    public string Name { get; }
    public MoneyProfile Money { get; init; }
    public int MoneyCellBytes => 2;

    private readonly byte[] _program;
    private readonly byte[] _sound;

    /// <summary>
    /// Fitment starts as the catalogue default for the profile; Load may replace it with the
    /// layout's own wiring.
    /// </summary>
    private SpaceBoardSet(string name, SpaceProfile profile, byte[] program, byte[] sound, byte[]? battery, byte[]? reelMcu)
    {
        Name = name;
        Profile = profile;
        _program = program;
        _sound = sound;
        Battery = battery;
        ReelMcu = reelMcu;
        Fitment = SpaceDeviceCatalogue.Instance.DefaultSpecs(profile);
    }

    /// <summary>The program ROM.</summary>
    public byte[] ProgramRom => (byte[])_program.Clone();

    /// <summary>The sound ROM, or null when the set has none.</summary>
    public byte[]? SoundRom => _sound;

    /// <summary>The 8 KB battery image as files carry it, or null for a cold start.</summary>
    public byte[]? Battery { get; }

    /// <summary>The 2 KB program of the reel controller, or null.</summary>
    public byte[]? ReelMcu { get; }

    public static SpaceBoardSet Load(LayoutBundle bundle, string? variantId = null)
    {
        ArgumentNullException.ThrowIfNull(bundle);
        // The game ROM goes through ProgramImage, as FromGam and FromImage do, so its hash can be
        // compared with the profile's.
        byte[] program = SpaceProfileGenerator.ProgramImage([RomImage.Decode(bundle.GameRom(variantId)
            ?? throw new InvalidDataException("The layout has no game ROM."))]);
        SpaceProfile profile = ReadProfile(bundle.ProfileJsonFor(variantId))
            ?? throw new InvalidDataException("The layout's profile.json has no space section.");
        // The profile was generated from one exact program image. A different program would be
        // read through the wrong profile, so the mismatch is refused.
        if (!string.Equals(profile.ProgramRomSha1, SpaceProfile.Sha1(program),
                StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(
                "The layout's spACE profile was made for a different program ROM.");
        }
        byte[]? sound = bundle.SoundRom() is { } s ? RomImage.Decode(s) : null;
        // Only an image of exactly 8192 bytes is taken; any other size runs from a cold start.
        byte[]? battery = bundle.OtherEntries.TryGetValue(FactoryRamEntry, out var sram) && sram.Length == 8192
            ? sram : null;
        // An entry that fails the size and reset-vector check is dropped, and the set runs without
        // a reel controller.
        byte[]? reelMcu = bundle.OtherEntries.TryGetValue(ReelMcuEntry, out var mcu) && IsReelMcu(mcu)
            ? mcu : null;
        var set = new SpaceBoardSet(
            bundle.Manifest.Name, profile, program, sound, battery, reelMcu)
        {
            Money = MoneyProfile.Read(bundle.ProfileJsonFor(variantId))
        };
        // The layout's device wiring if it carries one, else this set's own catalogue.
        if (DeviceCatalogues.Resolve(bundle.Manifest, set) is { } fitment)
            set.Fitment = fitment;
        return set;
    }

    public static SpaceBoardSet FromGam(string gamPath, string? ram = null)
    {
        GamFile gam = GamFile.Load(gamPath);
        byte[] program = ReadProgram(gamPath, gam);
        string spoken = gam.Game?.Trim() ?? "";
        // A blank or missing game name falls back to the .gam file's name.
        string name = spoken.Length > 0 ? spoken : Path.GetFileNameWithoutExtension(gamPath);
        var profile = SpaceProfileGenerator.Generate(program, gam);
        // Run as it leaves the factory: the set's own battery if it ships one, else cold.
        // "cold" forces a blank RAM; any other value is a path to a .ram file.
        byte[]? battery = ram == null
            ? SetRam(gamPath)
            : string.Equals(ram, "cold", StringComparison.OrdinalIgnoreCase)
                ? null : File.ReadAllBytes(ram);
        return new SpaceBoardSet(name, profile, program, ReadSound(gamPath, gam), battery,
            FindReelMcu(gamPath, gam))
        {
            Money = KnownMoney.Find(BoardKey, profile.ProgramRomSha1)
        };
    }

    /// <summary>A cabinet from a bare program image, 1 to 65536 bytes, with no sound ROM, battery or reel controller.</summary>
    public static SpaceBoardSet FromImage(string romPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(romPath);
        string full = Path.GetFullPath(romPath);
        if (!File.Exists(full))
            throw new InvalidDataException($"There is no program file at {romPath}.");
        byte[] image = RomImage.Load(full);
        // Empty images and images over 64 KB are refused before any profile is generated.
        if (image.Length == 0 || image.Length > 65536)
            throw new InvalidDataException($"it is {image.Length} bytes, and a spACE program is 1 to 65536.");
        byte[] program = SpaceProfileGenerator.ProgramImage([image]);
        var profile = SpaceProfileGenerator.Generate(program,
            BareProgram.Synthesise("spACE", Path.GetFileName(full)));
        return new SpaceBoardSet(Path.GetFileNameWithoutExtension(full), profile, program, null, null, null)
        {
            Money = KnownMoney.Find(BoardKey, profile.ProgramRomSha1)
        };
    }

    /// <summary>
    /// The reel controller program, from a set that files one: a 2 KB ROM beside
    /// the set's own, not named by its .gam (which knows nothing of reels), so found by
    /// shape instead -- exactly 2 KB, with a plausible reset vector. Null
    /// for a set that takes its reels from the solenoid counters rather than a controller.
    /// </summary>
    public static byte[]? FindReelMcu(string gamPath, GamFile gam)
    {
        ArgumentNullException.ThrowIfNull(gam);
        // ROMs and sound ROMs the .gam names are skipped, so a program or sound image is never
        // taken as the controller.
        var claimed = new HashSet<string>(gam.Values("ROM").Concat(gam.Sounds).Select(r => r.Trim()),
            StringComparer.OrdinalIgnoreCase);
        // Ordinal order makes the pick repeatable when more than one candidate file fits.
        foreach (string path in SetFolder.Files(gamPath).OrderBy(f => f, StringComparer.Ordinal))
        {
            string file = Path.GetFileName(path);
            if (claimed.Contains(file)) continue;
            string extension = Path.GetExtension(path).ToLowerInvariant();
            if (extension is not (".bin" or ".rom" or ".hex")) continue;
            if (!file.Contains("reel", StringComparison.OrdinalIgnoreCase)
                && !file.Contains("mcu", StringComparison.OrdinalIgnoreCase)) continue;
            // The size is checked from the file length, so a larger file is never read.
            if (new FileInfo(path).Length != ReelMcuSize) continue;
            byte[] image = File.ReadAllBytes(path);
            if (IsReelMcu(image)) return image;
        }
        return null;
    }

    /// <summary>True for a 2 KB image whose last two bytes hold a reset vector from $0080 to $07FF.</summary>
    private static bool IsReelMcu(byte[] image)
    {
        if (image.Length != ReelMcuSize) return false;
        // Big-endian vector from the last two bytes. Bytes 01 00 give $0100 (256) and pass; 08 00
        // give $0800 (2048) and fail.
        int reset = (image[^2] << 8) | image[^1];
        return reset >= 0x80 && reset < ReelMcuSize;
    }

    /// <summary>
    /// The .ram named after the .gam, else another 8 KB .ram alongside it.
    /// Null when the set carries none.
    /// </summary>
    public static byte[]? SetRam(string gamPath)
    {
        // The .ram with the .gam's own name sorts first. Other 8 KB .ram files follow in ordinal
        // path order, and only the first is read.
        string own = Path.ChangeExtension(Path.GetFullPath(gamPath), ".ram");
        string? ram = SetFolder.Files(gamPath)
            .Where(f => f.EndsWith(".ram", StringComparison.OrdinalIgnoreCase)
                        && new FileInfo(f).Length == 8192)
            .OrderBy(f => string.Equals(f, own, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
            .ThenBy(f => f, StringComparer.Ordinal)
            .FirstOrDefault();
        return ram == null ? null : File.ReadAllBytes(ram);
    }


    /// <summary>The sound ROMs a .gam names, as one image, or null when it names none.</summary>
    public static byte[]? ReadSound(string gamPath, GamFile gam)
    {
        ArgumentNullException.ThrowIfNull(gam);
        if (gam.Sounds.Count == 0) return null;
        string folder = Path.GetDirectoryName(Path.GetFullPath(gamPath)) ?? ".";
        string[] files = SetFolder.Files(gamPath);
        // Sound ROMs are joined in the order the .gam lists them. Names are trimmed and matched
        // without regard to case, and a missing file throws.
        return gam.Sounds.SelectMany(s => RomImage.Load(
            files.FirstOrDefault(f => string.Equals(Path.GetFileName(f), s.Trim(),
                                          StringComparison.OrdinalIgnoreCase))
            ?? throw new FileNotFoundException($"The .gam names sound ROM {s}, which is not in {folder}.")))
            .ToArray();
    }

    /// <summary>The program ROMs a .gam names, in its listed order, as one image.</summary>
    public static byte[] ReadProgram(string gamPath, GamFile gam)
    {
        ArgumentNullException.ThrowIfNull(gam);
        string folder = Path.GetDirectoryName(Path.GetFullPath(gamPath)) ?? ".";
        string[] files = SetFolder.Files(gamPath);
        var named = gam.Values("ROM");
        // A .gam with no ROM lines is refused here rather than yielding an empty program.
        if (named.Count == 0)
            throw new InvalidDataException($"{Path.GetFileName(gamPath)} names no ROM.");
        return SpaceProfileGenerator.ProgramImage(named.Select(r => RomImage.Load(
            files.FirstOrDefault(f => string.Equals(Path.GetFileName(f), r.Trim(),
                                          StringComparison.OrdinalIgnoreCase))
            ?? throw new FileNotFoundException($"The .gam names {r}, which is not in {folder}."))).ToList());
    }

    /// <summary>The spACE record in a profile.json, or null when it carries another game's.</summary>
    public static SpaceProfile? ReadProfile(string profileJson)
    {
        return ProfileSections.Read(profileJson, BoardKey, "space", SpaceProfile.Parse);
    }

    public static string ProfileJson(SpaceProfile profile, string name)
    {
        ArgumentNullException.ThrowIfNull(profile);
        return ProfileSections.Write(BoardKey, name, profile.ToJson(),
            KnownMoney.Find(BoardKey, profile.ProgramRomSha1));
    }

    /// <summary>The battery, as a file makes it, when the set ships one.</summary>
    public IReadOnlyDictionary<string, byte[]> FactoryEntries()
    {
        var entries = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        // A battery of any size other than 8192 is left out of the entries.
        if (Battery is { Length: 8192 } sram) entries[FactoryRamEntry] = sram;
        // The reel controller's program, where the set has one.
        if (ReelMcu is { } mcu) entries[ReelMcuEntry] = mcu;
        return entries;
    }

    public Sellaren.Core.Boards.IBoard CreateBoard() => CreateSpaceBoard();

    public SpaceConfiguration Configuration(bool audio = true, byte[]? battery = null,
        int sampleRate = 48000)
    {
        // A battery passed in overrides the set's own; with neither, the board starts cold.
        var config = Profile.ToConfiguration(_program, battery ?? Battery);
        return WithDips(config) with
        {
            Audio = audio,
            SampleRate = sampleRate,
            // The fitted hardware, DIPs included, and the cabinet's sample ROM when it has one.
            Fitment = Fitment,
            SampleRom = _sound,
            // The reel controller, when this set's hardware has one.
            ReelMcuRom = ReelMcu,
        };
    }

    public SpaceBoard CreateSpaceBoard(bool audio = true, byte[]? battery = null, int sampleRate = 48000)
        => new(Configuration(audio, battery, sampleRate));

    /// <summary>The cabinet's fitted DIPs, into a configuration.</summary>
    private SpaceConfiguration WithDips(SpaceConfiguration config) => config with
    {
        Dip1 = DipBanks.Value(Fitment, 0, config.Dip1),
        Dip2 = DipBanks.Value(Fitment, 1, config.Dip2),
    };
}
