using System.Security.Cryptography;
using System.Text.Json;
using Sellaren.Core.Boards.M1ab;
using Sellaren.Core.Devices.Fitment;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Import;
using Sellaren.Layout.Import.Fml;

namespace Sellaren.Layout.Boards.M1ab;

/// <summary>The M1A/B board as a board-set: the program ROMs in socket order, the sound board's ROM, the
/// dot-matrix ROM where there is one, the battery, and the <see cref="M1abProfile"/> they are read with.
/// The emulation is <see cref="M1abBoard"/>; this is what reads a layout into it.</summary>
public sealed partial class M1abBoardSet : IBoardSet
{
    public const string BoardKey = "m1ab";

    private readonly IReadOnlyList<byte[]> _program;
    private readonly byte[]? _sound;
    private readonly byte[]? _dotMatrix;
    /// <summary>
    /// Fitment starts as the catalogue default for the profile. Load may swap in one resolved from
    /// the manifest, and With resets it to the default again.
    /// </summary>
    private M1abBoardSet(string name, M1abProfile profile, IReadOnlyList<byte[]> program,
                         byte[]? sound, byte[]? battery, byte[]? dotMatrix)
    {
        Name = name;
        Profile = profile;
        _program = program;
        _sound = sound;
        _dotMatrix = dotMatrix;
        Battery = battery;
        Fitment = M1abDeviceCatalogue.Instance.DefaultSpecs(profile);
    }

    /// <summary>The catalogue key all of this board's machines share.</summary>
    public string Board => BoardKey;

    public string Name { get; }

    public MoneyProfile? Money { get; init; }

    public int MoneyCellBytes => 2;

    public M1abProfile Profile { get; private set; }
    public byte[]? Battery { get; private set; }
    public BoardFitment Fitment { get; private set; }

    /// <summary>The program ROMs joined in chip order, followed by the dot-matrix ROM where there is one.</summary>
    public byte[] ProgramJoined => _program.SelectMany(f => f).Concat(_dotMatrix ?? Array.Empty<byte>()).ToArray();

    /// <summary>The dot-matrix ROM, or null when the board-set has none.</summary>
    public byte[]? DotMatrixRom => _dotMatrix;

    public byte[]? SoundRom => _sound;

    /// <summary>The board-set named by a partition's profile.json and the bundle's own ROM entries.</summary>
    /// <exception cref="InvalidDataException">The partition has no game ROM, or the profile makes a claim about
    /// the ROM it does not match.</exception>
    public static M1abBoardSet Load(LayoutBundle bundle, string? variantId = null)
    {
        ArgumentNullException.ThrowIfNull(bundle);
        var rom = RomImage.Decode(bundle.GameRom(variantId)
            ?? throw new InvalidDataException("The layout has no game ROM."));
        var profile = ReadProfile(bundle.ProfileJsonFor(variantId))
            ?? throw new InvalidDataException("The layout's profile.json has no m1ab section.");
        var parts = profile.SplitProgram(rom);
        // The hash is compared over the parts SplitProgram cut from the image, not the raw decoded
        // ROM. Case is ignored, so a digest stored in either hex case matches.
        if (!string.Equals(profile.ProgramRomSha1, M1abProfile.Sha1(parts), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The layout's M1A/B profile was made for a different program ROM.");
        var sound = bundle.SoundRom() is { } soundRom ? RomImage.Decode(soundRom) : null;
        var dotMatrix = profile.SplitDotMatrix(rom);
        // A declared dot-matrix hash fails both when the ROM yields no dot-matrix part and when
        // the part differs. With no declared hash, whatever SplitDotMatrix returns is kept
        // unchecked.
        if (profile.DotMatrixRomSha1 is { } declared && (dotMatrix is null
                || !string.Equals(declared, M1abProfile.Sha1(new[] { dotMatrix }), StringComparison.OrdinalIgnoreCase)))
            throw new InvalidDataException("The layout's game ROM does not carry the dot-matrix ROM its "
                                         + "M1A/B profile names.");
        var set = new M1abBoardSet(bundle.Manifest.Name, profile, parts,
                                   sound, FactoryRam(bundle), dotMatrix)
        {
            Money = MoneyProfile.Read(bundle.ProfileJsonFor(variantId)),
        };
        // Resolve is called only after Money is set on the board-set. A null result keeps the
        // catalogue default from the constructor.
        BoardFitment? fitment = DeviceCatalogues.Resolve(bundle.Manifest, set);
        if (fitment is not null) set.Fitment = fitment;
        return set;
    }

    /// <summary>The board-set a legacy .gam names: its ROMs in the order it lists them, and the profile generated
    /// from them and the .gam's text.  <c>ram</c> is <c>"cold"</c> (no battery), null (the battery saved next to
    /// the .gam, else any 8 KB <c>.ram</c> in the folder), or a path.</summary>
    public static M1abBoardSet FromGam(string gamPath, string ram = "cold")
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(gamPath);
        var gam = GamFile.Load(gamPath);
        // The directory is used only in Find's not-found message.
        var directory = Path.GetDirectoryName(Path.GetFullPath(gamPath))!;
        var files = SetFolder.Files(gamPath);
        var roms = gam.Values("ROM");
        if (roms.Count == 0) throw new InvalidDataException($"{Path.GetFileName(gamPath)} names no ROM.");

        // The .gam's listing order becomes the socket order that ProgramJoined concatenates in.
        var program = roms.Select(r => RomImage.Load(Find(files, r, directory))).ToList();
        var soundRoms = gam.Sounds.Select(s => RomImage.Load(Find(files, s, directory))).ToList();

        byte[]? battery = null;
        // Null searches the folder and "cold" means no battery. Any other value is read as a path,
        // with no 8 KB size check.
        if (ram is null)
        {
            // The battery saved next to the .gam, else any .ram in the folder in name order; only a file of the
            // battery's own size, 8 KB, counts.
            var own = Path.ChangeExtension(Path.GetFullPath(gamPath), ".ram");
            // The name tiebreak is ordinal, so it is case-sensitive and culture-independent, and
            // upper-case names sort before lower-case.
            var found = files.Where(f => f.EndsWith(".ram", StringComparison.OrdinalIgnoreCase) && new FileInfo(f).Length == 8 * 1024)
                             .OrderBy(f => string.Equals(f, own, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                             .ThenBy(f => f, StringComparer.Ordinal)
                             .FirstOrDefault();
            battery = found is null ? null : File.ReadAllBytes(found);
        }
        else if (!string.Equals(ram, "cold", StringComparison.OrdinalIgnoreCase))
            battery = File.ReadAllBytes(ram);

        // A SLAVEROM entry names the dot-matrix ROM.
        var slaveName = gam.Values("SLAVEROM").FirstOrDefault();
        var slave = slaveName is null ? null : RomImage.Load(Find(files, slaveName, directory));
        // A missing or blank GAME entry falls back to the .gam's file name.
        var title = gam.Game is { } game && !string.IsNullOrWhiteSpace(game) ? Title(game) : Path.GetFileNameWithoutExtension(gamPath);
        var profile = M1abProfileGenerator.Generate(program, gam.Text, LayoutSections(gamPath, gam));
        // Generate is given only the program ROMs. The dot-matrix hash and length are stamped
        // afterwards, and Load checks a bundle's ROM against them.
        if (slave is not null) profile = profile with
        {
            DotMatrixRomSha1 = M1abProfile.Sha1(new[] { slave }),
            DotMatrixRomLength = slave.Length,
        };
        // Several sound ROMs are joined end to end in the .gam's order. With none, the sound ROM
        // is null rather than empty.
        return new M1abBoardSet(title, profile, program,
                                soundRoms.Count == 0 ? null : soundRoms.SelectMany(s => s).ToArray(), battery, slave)
        { Money = KnownMoney.Find(BoardKey, profile.ProgramRomSha1) };
    }

    /// <summary>The board-set a bare program image makes: the one ROM, no sound, no battery, and the profile
    /// generated from it.</summary>
    public static M1abBoardSet FromImage(string romPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(romPath);
        var path = Path.GetFullPath(romPath);
        if (!File.Exists(path))
            throw new InvalidDataException($"There is no program file at {romPath}.");
        IReadOnlyList<byte[]> program = new[] { RomImage.Load(path) };
        // A synthesised .gam text lets a bare image go through the same generator as a real .gam,
        // with no layout sections.
        var gam = BareProgram.Synthesise("M1AB", Path.GetFileName(path));
        var profile = M1abProfileGenerator.Generate(program, gam.Text, null);
        return new M1abBoardSet(Path.GetFileNameWithoutExtension(path), profile, program, null, null, null)
        { Money = KnownMoney.Find(BoardKey, profile.ProgramRomSha1) };
    }

    /// <summary>The sections of the layout file a .gam names, or null when it names none or the file cannot
    /// be read.</summary>
    public static FmlSections? LayoutSections(string gamPath, GamFile gam)
    {
        ArgumentNullException.ThrowIfNull(gamPath);
        ArgumentNullException.ThrowIfNull(gam);
        // An empty Layout entry counts as naming no layout.
        var layoutPath = gam.Layout is { Length: > 0 } layout ? SetFolder.Find(gamPath, layout) : null;
        if (layoutPath is null) return null;
        try
        {
            // The sharing flags let the layout open while another process holds it for writing or
            // deletion.
            using var stream = new FileStream(layoutPath, FileMode.Open, FileAccess.Read,
                                              FileShare.ReadWrite | FileShare.Delete);
            // Only the first LayoutHeadBytes of the file are decrypted, and the sections must lie
            // within them.
            return FmlSections.Read(EclFmlDecryptor.DecryptHead(stream, LayoutHeadBytes));
        }
        catch (Exception e) when (e is InvalidDataException or NotSupportedException or IOException
                                      or UnauthorizedAccessException or CryptographicException
                                      or OverflowException or IndexOutOfRangeException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>The m1ab section of a profile.json, or null when it has none.</summary>
    public static M1abProfile? ReadProfile(string? profileJson) =>
        ProfileSections.Read<M1abProfile>(profileJson, BoardKey, BoardKey, M1abProfile.Parse);

    /// <summary>A profile.json carrying the given profile and the known price settings for its program.</summary>
    public static string ProfileJson(M1abProfile profile, string name)
    {
        ArgumentNullException.ThrowIfNull(profile);
        return ProfileSections.Write(BoardKey, name, profile.ToJson(), KnownMoney.Find(BoardKey, profile.ProgramRomSha1));
    }

    /// <summary>The same ROMs with another profile and battery.</summary>
    public M1abBoardSet With(M1abProfile profile, byte[]? battery) =>
        new(Name, profile, _program, _sound, battery, _dotMatrix)
        {
            Fitment = M1abDeviceCatalogue.Instance.DefaultSpecs(profile),
            Money = Money,
        };

    /// <summary>
    /// Keeps the text before the first run of three spaces, trimmed. For example, "  Big Win   V2 "
    /// becomes "Big Win".
    /// </summary>
    private static string Title(string value)
    {
        var title = value.Trim();
        var gap = title.IndexOf("   ", StringComparison.Ordinal);
        return gap <= 0 ? title : title[..gap].Trim();
    }

    /// <summary>
    /// The match is on file name only, ignoring case, with the requested name trimmed. The first
    /// match in the order of files wins.
    /// </summary>
    private static string Find(string[] files, string name, string directory) =>
        files.FirstOrDefault(f => string.Equals(Path.GetFileName(f), name.Trim(), StringComparison.OrdinalIgnoreCase))
        ?? throw new InvalidDataException($"The .gam names {name}, which is not in {directory}.");
}
