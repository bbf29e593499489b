using Sellaren.Core.Boards;
using Sellaren.Core.Boards.Proconn;
using Sellaren.Core.Devices.Fitment;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Devices;
using Sellaren.Layout.Import;
using Sellaren.Layout.Import.Fml;
using System.Security.Cryptography;

namespace Sellaren.Layout.Boards.Proconn;

/// <summary>A loaded PROCONN layout, served as an <see cref="IBoardSet"/>.</summary>
public sealed class ProconnBoardSet : IBoardSet
{
    public const string BoardKey = "proconn";

    /// <summary>The bundle entry holding the factory NVRAM image; see <see cref="FactoryEntries"/>.</summary>
    public const string FactoryRamEntry = "proconn/factory.ram";

    /// <summary>
    /// A program image is exactly 64 KB. Anything else fails StartsLikeProgram.
    /// </summary>
    private const int ProgramSize = 0x10000;
    /// <summary>
    /// Battery-backed RAM images must be exactly this many bytes to be used.
    /// </summary>
    private const int RamSize = 2048;
    private const int InputCount = 48;
    /// <summary>
    /// This is the common-field key under which layout records store their input number.
    /// </summary>
    private const int InputKey = 24;
    private const int ReelOptoCount = 5;

    private readonly byte[] _program;
    private readonly byte[]? _sound;

    private ProconnBoardSet(string name, ProconnProfile profile, byte[] program, byte[]? sound, byte[]? battery)
    {
        Name = name;
        // A profile without coin-mech settings takes them from the program ROM.
        Profile = profile.CoinMech is null
            ? profile with { CoinMech = ProconnProfileGenerator.CoinMechOf(program) }
            : profile;
        _program = program;
        _sound = sound;
        Battery = battery;
        // This must come after Profile is assigned, so the default specs see the coin-mech
        // settings just filled in from the ROM.
        Fitment = ProconnDeviceCatalogue.Instance.DefaultSpecs(Profile);
    }

    public string Board => BoardKey;
    public string Name { get; }

    /// <inheritdoc />
    public MoneyProfile? Money { get; init; }
    public bool MoneyLittleEndian => true;
    public ProconnProfile Profile { get; }
    public byte[]? Battery { get; }
    public BoardFitment Fitment { get; private set; }

    /// <summary>Raw program ROM.</summary>
    public byte[] ProgramRom => (byte[])_program.Clone();

    /// <summary>The sound ROMs concatenated, or null when there are none.</summary>
    public byte[]? SoundRom => _sound;

    /// <summary>Loads a PROCONN bundle.</summary>
    /// <param name="variantId">The variant being played, or <c>null</c> for a single-game set.</param>
    /// <exception cref="InvalidDataException">The bundle lacks a ROM or a proconn profile, or the
    /// profile was made for a different program.</exception>
    public static ProconnBoardSet Load(LayoutBundle bundle, string? variantId = null)
    {
        ArgumentNullException.ThrowIfNull(bundle);
        var program = RomImage.Decode(bundle.GameRom(variantId) ?? throw new InvalidDataException("The layout has no game ROM."));
        var profile = ReadProfile(bundle.ProfileJsonFor(variantId))
            ?? throw new InvalidDataException("The layout's profile.json has no proconn section.");
        // The stored hash may be in either case. A profile for another program would describe the
        // wrong coin mech and inputs, so the load fails here and does not run.
        if (!string.Equals(profile.ProgramRomSha1, ProconnProfile.Sha1(program), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The layout's PROCONN profile was made for a different program ROM.");
        var sound = bundle.SoundRom() is { } s ? RomImage.Decode(s) : null;
        var battery = FactoryRam(bundle);
        var set = new ProconnBoardSet(bundle.Manifest.Name, profile, program, sound, battery)
                      { Money = MoneyProfile.Read(bundle.ProfileJsonFor(variantId)) };
        // A catalogue match replaces the constructor's default fitment. When it returns null, the
        // defaults stay.
        var fitment = DeviceCatalogues.Resolve(bundle.Manifest, set);
        if (fitment is not null)
            set.Fitment = fitment;
        return set;
    }

    /// <summary>Builds a board set straight from a <c>.gam</c> layout file: the ROM(s) it names,
    /// the reel optics, start input and closed switches read from its layout records, and the
    /// profile generated from all of that.</summary>
    /// <remarks>
    /// <paramref name="ram"/>: <c>cold</c> (the default) starts from cold RAM; the path of a
    /// <c>.ram</c> file loads that image; <c>null</c> uses a 2 KB <c>.ram</c> from the layout's
    /// folder, the one named like the layout first.
    /// </remarks>
    public static ProconnBoardSet FromGam(string gamPath, string? ram = "cold")
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(gamPath);
        var record = GamFile.Load(gamPath);
        var folder = Path.GetDirectoryName(Path.GetFullPath(gamPath)) ?? ".";
        var files = SetFolder.Files(gamPath);
        // The named ROM must be in the set folder's file list, matched by name ignoring case.
        // Otherwise Find throws.
        var program = RomImage.Load(Find(files, record.Rom ?? throw new InvalidDataException($"{Path.GetFileName(gamPath)} names no ROM."), folder));
        var sounds = record.Sounds.Select(s => RomImage.Load(Find(files, s, folder))).ToList();
        // Sound ROMs are joined in the order the .gam lists them. Null, not an empty array, means
        // there is no sound.
        var sound = sounds.Count > 0 ? sounds.SelectMany(s => s).ToArray() : null;
        byte[]? battery = null;
        if (ram is null)
        {
            // The layout's own .ram first, then the others in name order.
            var own = Path.ChangeExtension(Path.GetFullPath(gamPath), ".ram");
            // Only files of exactly 2048 bytes are considered. The layout's own .ram sorts first,
            // then the rest in ordinal name order. If none qualify, battery stays null and the
            // machine starts cold.
            battery = files
                .Where(f => f.EndsWith(".ram", StringComparison.OrdinalIgnoreCase) && new FileInfo(f).Length == RamSize)
                .OrderBy(f => string.Equals(f, own, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                .ThenBy(f => f, StringComparer.Ordinal)
                .FirstOrDefault() is { } ramFile ? File.ReadAllBytes(ramFile) : null;
        }
        else if (!string.Equals(ram, "cold", StringComparison.OrdinalIgnoreCase))
            battery = File.ReadAllBytes(ram);
        // Title keeps the text before the first run of three spaces. For example, "CASH CRAZY
        // V2.1" becomes "CASH CRAZY". A blank game name falls back to the file name.
        var name = record.Game is { } g && !string.IsNullOrWhiteSpace(g) ? Title(g) : Path.GetFileNameWithoutExtension(gamPath);
        // The layout is matched by file name, ignoring case. If it is missing or not FML, records
        // are null and the profile is generated without reel optics, start input or closed
        // switches.
        var layout = record.Layout is { Length: > 0 } named ? files.FirstOrDefault(f => string.Equals(Path.GetFileName(f), named.Trim(), StringComparison.OrdinalIgnoreCase)) : null;
        var records = layout is null ? null : LayoutRecords(layout);
        var profile = ProconnProfileGenerator.Generate(program, record.Text,
            records is null ? null : FmlReelOptoProfile.FromRecords(records, ReelOptoCount),
            records is null ? null : StartInputOf(records));
        if (records is not null)
        {
            var closed = ClosedSwitchesOf(records);
            if (closed.Length > 0)
                profile = profile.WithSwitchesClosed(closed);
        }
        return new ProconnBoardSet(name, profile, program, sound, battery)
            { Money = KnownMoney.Find(BoardKey, profile.ProgramRomSha1) };
    }

    /// <summary>Recognises the PROCONN program and synthesises an internal bundle around it.</summary>
    public static ProconnBoardSet FromImage(string romPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(romPath);
        var full = Path.GetFullPath(romPath);
        if (!File.Exists(full))
            throw new InvalidDataException($"There is no program file at {romPath}.");
        var result = RomImage.Load(full);
        // An empty file is rejected here, before the profile generator sees it.
        if (result.Length is 0)
            throw new InvalidDataException("the file is empty.");
        var image = result;
        var profile = ProconnProfileGenerator.Generate(image, BareProgram.Synthesise("PROCONN", Path.GetFileName(full)).Text);
        return new ProconnBoardSet(Path.GetFileNameWithoutExtension(full), profile, image, null, null)
            { Money = KnownMoney.Find(BoardKey, profile.ProgramRomSha1) };
    }

    /// <summary>Recognises a PROCONN program image: 64 KB, starting with a Z80 DI and a JP
    /// ($F3 $C3 $nn $nn) to an entry point at $40 or above.</summary>
    public static bool StartsLikeProgram(ReadOnlySpan<byte> image)
    {
        if (image.Length != ProgramSize || image[0] != 0xF3 || image[1] != 0xC3)
            return false;
        // The JP operand is little-endian. For example, F3 C3 00 01 gives an entry of $0100, which
        // passes, while F3 C3 10 00 gives $0010 and is rejected.
        var entry = image[2] | (image[3] << 8);
        return entry >= 0x40;
    }

    /// <summary>The reel-opto records a layout file carries, for
    /// <see cref="ProconnProfile.ReelOptics"/> - or null when the layout has none.</summary>
    public static IReadOnlyList<FmlReelOptoProfile>? ReelOptos(string path)
    {
        var records = LayoutRecords(path);
        return records is null ? null : FmlReelOptoProfile.FromRecords(records, ReelOptoCount);
    }

    /// <summary>The input the layout's first START button is wired to, read from the layout
    /// records; null when no START record names a valid input.</summary>
    public static int? StartInputOf(IReadOnlyList<FmlRecord> records)
    {
        ArgumentNullException.ThrowIfNull(records);
        // The cast to int? matters: without it FirstOrDefault would yield 0 when nothing matches,
        // and 0 is a real input, so "no START button" would look like a button on input 0. Only
        // Start or Terminal records whose caption's first line is START count, and the first one
        // with an input in 0..47 wins.
        return records
            .Where(r => r.Type is FmlRecordType.Start or FmlRecordType.Terminal
                && r.Common.ContainsKey(InputKey))
            .Where(r => string.Equals(r.Caption?.Split('\n')[0].Trim(), "START",
                StringComparison.OrdinalIgnoreCase))
            .Select(r => (int)r.Int(InputKey))
            .Where(input => input is >= 0 and < InputCount)
            .Select(input => (int?)input)
            .FirstOrDefault();
    }

    /// <summary>The inputs the layout's ADM activate records hold closed, read from the layout
    /// records.</summary>
    public static int[] ClosedSwitchesOf(IReadOnlyList<FmlRecord> records)
    {
        ArgumentNullException.ThrowIfNull(records);
        // Only ADM activate records whose first specific value is 1 hold a switch closed. Inputs
        // outside 0..47 are dropped, and repeats collapse, so the result is sorted and unique.
        return records
            .Where(r => r.Type is FmlRecordType.AdmActivate && r.SpecificInt(1) == 1
                && r.Common.ContainsKey(InputKey))
            .Select(r => (int)r.Int(InputKey))
            .Where(input => input is >= 0 and < InputCount)
            .Distinct()
            .Order()
            .ToArray();
    }

    /// <summary>The FML records of a layout file: decrypted if it is an ECL container, with the
    /// known-type walk as the fallback. Null when the file is not FML at all.</summary>
    private static IReadOnlyList<FmlRecord>? LayoutRecords(string path)
    {
        ArgumentNullException.ThrowIfNull(path);
        try
        {
            var content = File.ReadAllBytes(path);
            // A file that is not an ECL container yields null rather than an error.
            if (!EclFmlDecryptor.IsEclContainer(content))
                return null;
            var decrypted = new EclFmlDecryptor().Decrypt(content);
            var sections = FmlSections.Read(decrypted);
            // When the form reader finds no records, the raw stream walk over the decrypted bytes
            // is tried instead.
            return FmlImporter.FormRecords(decrypted, sections)
                   ?? FmlStreamReader.Read(decrypted, sections.End, new ProconnFmlBinding().ExtraCommonU32);
        }
        catch (Exception ex) when (ex is InvalidDataException or NotSupportedException or IOException
                                       or UnauthorizedAccessException or CryptographicException
                                       or IndexOutOfRangeException or ArgumentException)
        {
            // A file that is not FML - or FML this reader cannot make sense of - is not this
            // machine's.
            return null;
        }
    }

    /// <summary>Reads the proconn section of a profile.json; see <see cref="ProfileSections"/>.</summary>
    public static ProconnProfile? ReadProfile(string? profileJson) =>
        ProfileSections.Read(profileJson, BoardKey, BoardKey, ProconnProfile.Parse);

    /// <summary>Wraps a proconn profile as a profile.json.</summary>
    public static string ProfileJson(ProconnProfile profile, string name)
    {
        ArgumentNullException.ThrowIfNull(profile);
        return ProfileSections.Write(BoardKey, name, profile.ToJson(), KnownMoney.Find(BoardKey, profile.ProgramRomSha1));
    }

    /// <summary>The bundle entries this board set contributes beyond its own sections: the 2 KB
    /// factory NVRAM image as <c>proconn/factory.ram</c>. Empty when this set carries no such
    /// image.</summary>
    public IReadOnlyDictionary<string, byte[]> FactoryEntries()
    {
        IReadOnlyDictionary<string, byte[]> entries = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        // A battery image of any other size contributes no entry. This matches FactoryRam, which
        // also ignores a wrong-size entry when loading.
        if (Battery is { Length: RamSize } battery)
            entries = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase) { [FactoryRamEntry] = battery };
        return entries;
    }

    private static byte[]? FactoryRam(LayoutBundle bundle) =>
        bundle.OtherEntries.TryGetValue(FactoryRamEntry, out var battery) && battery.Length == RamSize ? battery : null;

    private static string Title(string value)
    {
        var name = value.Trim();
        var paddedName = name.IndexOf("   ", StringComparison.Ordinal);
        return paddedName > 0 ? name[..paddedName].Trim() : name;
    }

    private static string Find(string[] files, string name, string directory) =>
        files.FirstOrDefault(f => string.Equals(Path.GetFileName(f), name.Trim(), StringComparison.OrdinalIgnoreCase))
        ?? throw new InvalidDataException(
            $"The .gam names {name}, which is not in {directory}.");

    public IBoard CreateBoard() => CreateProconnBoard();

    /// <summary>A fresh virtual PROCONN machine this set runs.</summary>
    public ProconnBoard CreateProconnBoard(bool audio = true, byte[]? battery = null, int sampleRate = 48000) =>
        new(Configuration(audio, battery, sampleRate));

    public ProconnConfiguration Configuration(bool audio = true, byte[]? battery = null, int sampleRate = 48000) =>
        WithDips(Profile.ToConfiguration(_program, _sound, battery ?? Battery)) with
        {
            Audio = audio,
            SampleRate = sampleRate,
            Fitment = Fitment,
        };

    /// <summary>Reads the fitment's first DIP bank into the configuration's DIP bank 1.</summary>
    private ProconnConfiguration WithDips(ProconnConfiguration config) =>
        config with { Dip1 = DipBanks.Value(Fitment, 0, config.Dip1) };
}
