using Sellaren.Core.Boards.Mpu4;
using Sellaren.Core.Boards.Mpu4Plasma;
using Sellaren.Core.Devices.Fitment;
using Sellaren.Layout.Boards.Mpu4;
using Sellaren.Layout.Bundles;

namespace Sellaren.Layout.Boards.Mpu4Plasma;

/// <summary>
/// A set for the MPU4 board with the plasma card fitted. Its game ROM is the
/// MPU4 program followed by the plasma card's program, and the profile says
/// where the MPU4 program ends.
/// </summary>
public sealed class Mpu4PlasmaBoardSet : IBoardSet
{
    /// <summary>
    /// The profile section is read and written under this key, and the device catalogue reports the
    /// same string.
    /// </summary>
    public const string BoardKey = "mpu4plasma";

    /// <summary>The bundle entry that carries its factory battery image.</summary>
    public const string FactoryRamEntry = BoardKey + "/factory.ram";

    public const string ProfileKey = "mpu4plasma";

    /// <summary>The .gam key that names the plasma card's two program ROMs, even then odd.</summary>
    public const string PlasmaRomKey = "SLAVEROM";

    /// <summary>The size of a battery RAM image.</summary>
    public const int BatteryBytes = 2048;

    /// <summary>
    /// The two programs are kept apart and handed out only as copies, so nothing a caller does to a
    /// returned array reaches a board built later.
    /// </summary>
    private readonly byte[] _firmware;
    private readonly byte[] _plasma;

    private Mpu4PlasmaBoardSet(string name, Mpu4PlasmaProfile profile, byte[] firmware, byte[] plasma, byte[] battery)
    {
        Name = name;
        Profile = profile;
        _firmware = firmware;
        _plasma = plasma;
        Battery = battery;
        // This starts as the MPU4 default for the profile's MPU4 half. Load replaces it when the
        // layout resolves a fitment of its own.
        Fitment = Mpu4DeviceCatalogue.Instance.DefaultSpecs(profile.Mpu4);
    }

    /// <summary>The fitment this set carries: the layout's own, else the default its profile implies.</summary>
    public BoardFitment Fitment { get; private set; }

    public string Board => BoardKey;
    public string Name { get; }
    public MoneyProfile? Money { get; init; }
    public Mpu4PlasmaProfile Profile { get; }
    public byte[]? Battery { get; }
    public Mpu4MeterReadings? MeterReadings { get; init; }
    public byte[] Firmware => (byte[])_firmware.Clone();
    public byte[] PlasmaImage => (byte[])_plasma.Clone();

    /// <summary>The MPU4 program followed by the plasma card's program, as one image.</summary>
    public byte[] ProgramJoined
    {
        get
        {
            var program = _firmware;
            var image = _plasma;
            // The result is always a fresh array. For example, a 32 KB MPU4 program and a 64 KB
            // plasma program give a 96 KB image, which Split cuts back at 32 KB.
            var joined = new byte[program.Length + image.Length];
            int at = 0;
            program.CopyTo(joined.AsSpan(at)); at += program.Length;
            image.CopyTo(joined.AsSpan(at)); at += image.Length;
            return joined;
        }
    }

    /// <summary>Loads a bundle that holds one: its <c>game</c> ROM (MPU4 program, then plasma program) and its profile section's
    /// two ROM hashes, checked against it.</summary>
    public static Mpu4PlasmaBoardSet Load(LayoutBundle bundle, string? variantId = null)
    {
        ArgumentNullException.ThrowIfNull(bundle);
        var game = bundle.GameRom(variantId) ?? throw new InvalidDataException("The layout has no game ROM.");
        var profile = ReadProfile(bundle.ProfileJsonFor(variantId)) ?? throw new InvalidDataException("The layout's profile.json has no mpu4plasma section.");
        // The cut must fall strictly inside the game ROM, so neither program is empty. A profile
        // without firmwareBytes is refused.
        if (profile.FirmwareBytes is not { } cut || cut <= 0 || cut >= game.Length)
            throw new InvalidDataException("The layout's MPU4 Plasma profile does not say where the MPU4 program ends in its game ROM.");
        var firmware = game[..cut];
        var image = game[cut..];
        // Hashes are compared without regard to case, so upper- and lower-case hex both match.
        if (!string.Equals(profile.ProgramRomSha1, Mpu4Profile.Sha1(firmware), StringComparison.OrdinalIgnoreCase)
            || !string.Equals(profile.PlasmaRomSha1, Mpu4Profile.Sha1(image), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The layout's MPU4 Plasma profile was made for different ROMs.");
        // FactoryRam gives null unless the entry is exactly BatteryBytes long, so the set then
        // starts with empty RAM.
        var set = new Mpu4PlasmaBoardSet(bundle.Manifest.Name, profile, firmware, image, FactoryRam(bundle))
        {
            MeterReadings = bundle.OtherEntries.TryGetValue("meters.json", out var w) ? Mpu4MeterReadings.Parse(w) : null,
            Money = MoneyProfile.Read(bundle.ProfileJsonFor(variantId)),
        };
        // When the manifest resolves no fitment, the profile's default set in the constructor
        // stays.
        if (DeviceCatalogues.Resolve(bundle.Manifest, set) is { } fitment) set.Fitment = fitment;
        return set;
    }

    /// <summary>Builds one from a .gam: its MPU4 program, and the plasma card's program joined from its two SLAVEROM lines.</summary>
    /// <param name="ram">
    /// The battery at the start of the run: <c>null</c> for a .ram in the set's folder (the one named after the .gam first),
    /// a path for that file, <c>"cold"</c> for empty RAM.
    /// </param>
    public static Mpu4PlasmaBoardSet FromGam(string gamPath, string? ram = "cold")
    {
        ArgumentNullException.ThrowIfNull(gamPath);
        var gam = Sellaren.Layout.Import.GamFile.Load(gamPath);
        var directory = Path.GetDirectoryName(Path.GetFullPath(gamPath)) ?? ".";
        var files = Sellaren.Layout.Import.SetFolder.Files(gamPath);
        var name = gam.Rom ?? throw new InvalidDataException(Path.GetFileName(gamPath) + " names no ROM.");
        var firmware = RomImage.Load(Find(files, name, directory));
        // The SLAVEROM order matters: the first is the even ROM and the second the odd. BuildImage
        // refuses any count but two.
        var image = BuildImage(gam.Values(PlasmaRomKey).Select(f => RomImage.Load(Find(files, f, directory))).ToList());
        // The first .chr in the folder's listing is used, or none.
        var chrPath = files.FirstOrDefault(f => f.EndsWith(".chr", StringComparison.OrdinalIgnoreCase));
        var chr = chrPath == null ? null : File.ReadAllBytes(chrPath);
        byte[]? battery = null;
        if (ram == null)
        {
            // The .ram named after the .gam wins, and the rest follow in ordinal name order. For
            // example, with game.gam, game.ram is chosen over a.ram.
            var own = Path.ChangeExtension(Path.GetFullPath(gamPath), ".ram");
            var bank = files.Where(f => f.EndsWith(".ram", StringComparison.OrdinalIgnoreCase))
                            .OrderBy(f => string.Equals(f, own, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                            .ThenBy(f => f, StringComparer.Ordinal).FirstOrDefault();
            battery = bank == null ? null : File.ReadAllBytes(bank);
        }
        else if (!string.Equals(ram, "cold", StringComparison.OrdinalIgnoreCase))
        {
            battery = File.ReadAllBytes(ram);
        }
        // A battery of the wrong size is dropped without error, so the run starts as if "cold".
        if (battery != null && battery.Length != BatteryBytes) battery = null;
        var profile = Mpu4PlasmaProfileGenerator.Generate(firmware, image, chr, gam.Text);
        // The .gam's game title is used when it is not blank, and the folder's name otherwise.
        return new Mpu4PlasmaBoardSet(gam.Game is { } g && !string.IsNullOrWhiteSpace(Mpu4SetFiles.GameTitle(g))
                ? Mpu4SetFiles.GameTitle(g) : Path.GetFileName(directory), profile, firmware, image, battery)
        {
            MeterReadings = Mpu4MeterReadings.FromGam(gam),
            Money = KnownMoney.Find(BoardKey, profile.ProgramRomSha1),
        };
    }

    /// <summary>Builds one from a joined program image - <see cref="ProgramJoined"/>'s layout, the MPU4 program then the
    /// plasma card's, split where <see cref="Split"/> finds the seam. An MPU4 program on its own is refused.</summary>
    /// <remarks>There is no RAM: the battery starts empty.</remarks>
    public static Mpu4PlasmaBoardSet FromImage(string imagePath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(imagePath);
        var path = Path.GetFullPath(imagePath);
        if (!File.Exists(path))
            throw new InvalidDataException($"There is no program file at {imagePath}.");
        var image = RomImage.Load(path);
        var cut = Split(image)
            ?? throw new InvalidDataException("it is not an MPU4 program followed by a plasma program (two power-of-two parts of different lengths, the first with a 6809 reset vector at its end). The plasma card runs a program of its own, so the MPU4 program alone cannot stand in for the set: open its .gam, or join the MPU4 program and the interleaved plasma program into one file.");
        var firmware = image[..cut];
        var plasma = image[cut..];
        var title = Path.GetFileNameWithoutExtension(path);
        var meta = Sellaren.Layout.Bundles.BareProgram.Synthesise("MPU4PLASMA", Path.GetFileName(path));
        var profile = Mpu4PlasmaProfileGenerator.Generate(firmware, plasma, null, meta.Text);
        // The synthesised .gam names no sound card. Sampled sound is switched on when the program
        // itself writes to the card's PIA, and the reason is added to the provenance.
        if (!profile.Mpu4.SampledSound && Mpu4ProfileGenerator.DrivesSoundCard(firmware))
            profile = profile with { Mpu4 = profile.Mpu4 with
                { SampledSound = true, Provenance = profile.Mpu4.Provenance + "; sampled-sound card fitted with no sound ROM: the program stores to the card's PIA ($0882 or $0883)" } };
        return new Mpu4PlasmaBoardSet(title, profile, firmware, plasma, null)
            { Money = KnownMoney.Find(BoardKey, profile.ProgramRomSha1) };
    }

    /// <summary>
    /// Where a joined image's MPU4 program ends: the first power-of-two length from 16 KB up to 1 MB that leaves a
    /// power-of-two remainder of a different length and looks like an MPU4 program; null where none does.
    /// </summary>
    public static int? Split(ReadOnlySpan<byte> image)
    {
        // s doubles from 16 KB and stops at 1 MB or once it reaches the image's length. n != s
        // refuses two equal halves. For 96 KB, 16 KB leaves 80 KB (not a power of two), then 32 KB
        // leaves 64 KB. That is the first candidate, and it is taken if the first 32 KB looks like
        // an MPU4 program.
        for (int s = 0x4000; s <= 1 << 20 && s < image.Length; s <<= 1)
        {
            var n = image.Length - s;
            if (n != s && System.Numerics.BitOperations.IsPow2(n) && Mpu4ProgramLayouts.LooksLikeMpu4(image[..s]))
                return s;
        }
        return null;
    }

    /// <summary>The plasma card's program image from its two program ROMs, even then odd.</summary>
    public static byte[] BuildImage(IReadOnlyList<byte[]> files)
    {
        ArgumentNullException.ThrowIfNull(files);
        // Exactly two ROMs are needed. One, or three and more, throw.
        if (files.Count != 2)
            throw new InvalidDataException($"The plasma card takes two program ROMs (even and odd); the .gam names {files.Count}.");
        return Mpu4PlasmaRom.BuildImage(files[0], files[1]);
    }

    /// <summary>Reads the MPU4 Plasma section out of a profile.json - <c>null</c> where it has none.</summary>
    public static Mpu4PlasmaProfile? ReadProfile(string? profileJson) =>
        ProfileSections.Read(profileJson, BoardKey, BoardKey, Mpu4PlasmaProfile.Parse);

    /// <summary>A profile.json for this board, with the known money settings for its program.</summary>
    public static string ProfileJson(Mpu4PlasmaProfile profile, string name)
    {
        ArgumentNullException.ThrowIfNull(profile);
        return ProfileSections.Write(BoardKey, name, profile.ToJson(), KnownMoney.Find(BoardKey, profile.ProgramRomSha1));
    }

    public IReadOnlyDictionary<string, byte[]> FactoryEntries()
    {
        var battery = Battery;
        // Without a battery of exactly BatteryBytes there is nothing to save, and an empty map
        // comes back. Keys ignore case, as bundle entries do here.
        if (battery == null || battery.Length != BatteryBytes) return new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        return new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase) { [FactoryRamEntry] = battery };
    }

    static byte[]? FactoryRam(LayoutBundle bundle) =>
        bundle.OtherEntries.TryGetValue(FactoryRamEntry, out var b) && b.Length == BatteryBytes ? b : null;

    public Sellaren.Core.Boards.IBoard CreateBoard() => CreateMpu4PlasmaBoard();

    public Mpu4PlasmaBoard CreateMpu4PlasmaBoard(bool audio = true, byte[]? battery = null, bool dataLogger = false, int sampleRate = 48000)
    {
        // A battery passed in overrides the set's own. The data logger is on if either the caller
        // or the profile asks for it.
        var board = new Mpu4PlasmaBoard(Profile.ToMainConfiguration(_firmware, battery ?? Battery, Fitment) with
        {
            Audio = audio,
            SampleRate = sampleRate,
            DataLogger = dataLogger || Profile.Mpu4.DataLogger,
        }, Profile.ToPlasmaConfiguration(_plasma));
        // Switches need a built board, so they are applied after construction.
        Profile.ApplySwitches(board);
        return board;
    }

    /// <summary>
    /// The match is on file name alone, ignoring case, with the .gam's name trimmed. The first
    /// match in the folder listing wins.
    /// </summary>
    static string Find(string[] files, string name, string directory) =>
        files.FirstOrDefault(f => string.Equals(Path.GetFileName(f), name.Trim(), StringComparison.OrdinalIgnoreCase))
        ?? throw new FileNotFoundException($"The .gam names {name}, which is not in {directory}.");
}
