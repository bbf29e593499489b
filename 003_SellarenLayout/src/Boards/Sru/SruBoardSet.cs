using Sellaren.Core.Boards;
using Sellaren.Core.Boards.Sru;
using Sellaren.Core.Devices.Fitment;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Import;

namespace Sellaren.Layout.Boards.Sru;

/// <summary>
/// The captured program of an SRU board, and the profile built from it. A board set comes from any of
/// three places:
/// a bundle's ROM assets,
/// a `.gam`'s <c>ROMn=</c> lines, read from the same folder,
/// or a program image file, its 1 KB ROMs end to end.
/// </summary>
public sealed class SruBoardSet : IBoardSet
{
    public const string BoardKey = "sru";
    /// <summary>The sidecar profile key.</summary>
    public const string ProfileKey = "sru";

    private SruBoardSet(string name, SruProfile profile, byte[] program)
    {
        Name = name;
        Profile = profile;
        _program = program;
        // This uses the catalogue defaults until Load resolves a fitment from a manifest.
        Fitment = SruDeviceCatalogue.Instance.DefaultSpecs(profile);
    }

    /// <summary>The board key this set builds.</summary>
    public string Board => BoardKey;

    public string Name { get; }
    public MoneyProfile? Money { get; init; }

    public SruProfile Profile { get; }

    /// <summary>The devices this board carries: the catalogue's defaults for its profile, or what a
    /// layout's manifest resolves to.</summary>
    public BoardFitment Fitment { get; private set; }

    /// <summary>The CPU program, 1 KB ROMs end to end.</summary>
    public byte[] ProgramRom => (byte[])_program.Clone();

    /// <summary>The program split back into its ROMs (<c>N1</c>, <c>N2</c>, ...).</summary>
    public IReadOnlyList<byte[]> Files => Split(_program);

    /// <summary>The board a layout names, from its profile sidecar.</summary>
    public static SruBoardSet Load(LayoutBundle bundle, string? variantId = null)
    {
        ArgumentNullException.ThrowIfNull(bundle);
        // The ROM is decoded first because its SHA-1 is checked against the profile below.
        var rom = RomImage.Decode(bundle.GameRom(variantId)
            ?? throw new InvalidDataException("The layout has no game ROM."));
        var profile = ReadProfile(bundle.ProfileJsonFor(variantId))
            ?? throw new InvalidDataException("The layout's profile.json has no sru section.");
        // A profile is a table about one program; pairing it with another would build a wrong board.
        if (!string.Equals(profile.ProgramRomSha1, SruProfile.Sha1([rom]), StringComparison.OrdinalIgnoreCase))
        {
            // A mismatch is refused outright, not regenerated, so a stale sidecar cannot drive the
            // board.
            throw new InvalidDataException("The layout's SRU profile was made for a different program ROM.");
        }
        // A bundle's money settings come from its own sidecar, while FromGam and FromImage look
        // them up by program hash.
        var set = new SruBoardSet(bundle.Manifest.Name, profile, rom)
        {
            Money = MoneyProfile.Read(bundle.ProfileJsonFor(variantId)),
        };
        // If the manifest resolves to nothing, the catalogue defaults set in the constructor are
        // kept.
        if (DeviceCatalogues.Resolve(bundle.Manifest, set) is { } fitment)
        {
            set.Fitment = fitment;
        }
        return set;
    }

    /// <summary>The board a `.gam` names, with the table generated from its program.</summary>
    public static SruBoardSet FromGam(string gamPath)
    {
        var gam = GamFile.Load(gamPath);
        var rom = ReadProgram(gamPath, gam);
        var name = gam.Game?.Trim();
        // A blank Game line falls back to the .gam's file name.
        var label = name is { Length: > 0 } value ? value : Path.GetFileNameWithoutExtension(gamPath);
        var profile = SruProfileGenerator.Generate(Split(rom), gam);
        return new SruBoardSet(label, profile, rom)
        {
            Money = KnownMoney.Find(BoardKey, profile.ProgramRomSha1),
        };
    }

    /// <summary>
    /// The board a program image file is. An image is its 1 KB ROMs end to end, so a length that is not
    /// a multiple of 1 KB is refused.
    /// </summary>
    public static SruBoardSet FromImage(string romPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(romPath);
        var full = Path.GetFullPath(romPath);
        if (!File.Exists(full))
        {
            throw new InvalidDataException($"There is no program file at {romPath}.");
        }
        var rom = RomImage.Load(full);
        // Split cuts at 1024 bytes, so 3072 bytes gives three ROMs. A length of 3000 would leave a
        // short last chunk and is refused, as is an empty file.
        if (rom.Length == 0 || rom.Length % 1024 != 0)
        {
            throw new InvalidDataException(
                $"it is {rom.Length} bytes, and an SRU card image is its 1 KB ROMs end to end (a multiple of 1024).");
        }
        // With no .gam, a synthesised SRU one stands in so the generator gets the same inputs.
        var profile = SruProfileGenerator.Generate(Split(rom), BareProgram.Synthesise("SRU", Path.GetFileName(full)));
        return new SruBoardSet(Path.GetFileNameWithoutExtension(full), profile, rom)
        {
            Money = KnownMoney.Find(BoardKey, profile.ProgramRomSha1),
        };
    }

    /// <summary>The program's 1 KB ROMs, in order.</summary>
    public static IReadOnlyList<byte[]> Split(byte[] joined) => [.. joined.Chunk(1024)];

    /// <summary>The program a `.gam` names, its <c>ROMn=</c> lines read from the same folder.</summary>
    public static byte[] ReadProgram(string gamPath, GamFile gam)
    {
        ArgumentNullException.ThrowIfNull(gam);
        // The folder is only used in the missing-file message.
        var folder = Path.GetDirectoryName(Path.GetFullPath(gamPath)) ?? ".";
        var sources = SetFolder.Files(gamPath);
        var names = gam.Values("ROM");
        if (names.Count == 0)
        {
            throw new InvalidDataException($"{Path.GetFileName(gamPath)} names no ROM.");
        }
        // ROMs are joined in ROMn line order, and names are matched by file name,
        // case-insensitively and trimmed. A repeated name is loaded twice. The first name not
        // found throws FileNotFoundException.
        return names.SelectMany(r => RomImage.Load(sources.FirstOrDefault(
            f => string.Equals(Path.GetFileName(f), r.Trim(), StringComparison.OrdinalIgnoreCase))
            ?? throw new FileNotFoundException($"The .gam names {r}, which is not in {folder}.")))
            .ToArray();
    }

    /// <summary>The <c>sru</c> section of a layout's profile sidecar, or none.</summary>
    public static SruProfile? ReadProfile(string? profileJson) =>
        ProfileSections.Read(profileJson, BoardKey, ProfileKey, SruProfile.Parse);

    /// <summary>The sidecar for a bundle holding this board.</summary>
    public static string ProfileJson(SruProfile profile, string name)
    {
        ArgumentNullException.ThrowIfNull(profile);
        // Money is looked up by program hash here, not taken from a set's Money.
        return ProfileSections.Write(BoardKey, name, profile.ToJson(), KnownMoney.Find(BoardKey, profile.ProgramRomSha1));
    }

    /// <summary>A board executing the captured program.</summary>
    public IBoard CreateBoard() => CreateSruBoard();

    /// <summary>
    /// Audio is on at 48000 Hz unless a caller turns it off.
    /// </summary>
    public SruBoard CreateSruBoard(
        bool audio = true, byte[]? battery = null, int sampleRate = 48000) =>
        new(Profile.ToConfiguration(Files, battery) with { Audio = audio, SampleRate = sampleRate, Fitment = Fitment });

    private readonly byte[] _program;
}
