using System.Security.Cryptography;
using Sellaren.Core.Boards;
using Sellaren.Core.Boards.AceSys1;
using Sellaren.Core.Devices.CoinMechs;
using Sellaren.Core.Devices.Fitment;
using Sellaren.Core.Money;
using Sellaren.Layout.Bundles;
using Sellaren.Layout.Devices;
using Sellaren.Layout.Import;
using Sellaren.Layout.Import.Fml;

namespace Sellaren.Layout.Boards.AceSys1;

/// <summary>
/// The firmware, the System 1 profile and the money map of one cabinet — the <see cref="IBoardSet"/> for it.
/// </summary>
public sealed class AceSys1BoardSet : IBoardSet
{
    /// <summary>The key the System 1 board is given in bundles and manifests.</summary>
    public const string BoardKey = "acesys1";

    /// <summary>The name the profile is given in a bundle's <c>profile.json</c>.</summary>
    public const string ProfileKey = "acesys1";

    /// <summary>
    /// Kept private so the image the board runs from cannot change; ProgramProgramRom hands out a
    /// clone instead.
    /// </summary>
    private readonly byte[] _program;

    private AceSys1BoardSet(string name, AceSys1Profile profile, byte[] program)
    {
        Name = name;
        Profile = profile;
        _program = program;
        // Starts from the catalogue's defaults for the profile; Load replaces them when the
        // manifest resolves a fitment of its own.
        Fitment = AceSys1DeviceCatalogue.Instance.DefaultSpecs(profile);
    }

    /// <inheritdoc />
    public string Board => BoardKey;

    /// <inheritdoc />
    public string Name { get; }

    /// <inheritdoc />
    public MoneyProfile? Money { get; init; }

    /// <inheritdoc />
    public bool MoneyLittleEndian => true;

    /// <summary>The layout <c>profile.json</c> describes.</summary>
    public AceSys1Profile Profile { get; }

    /// <summary>The devices the cabinet carries.</summary>
    public BoardFitment Fitment { get; private set; }

    /// <summary>A copy of the program ROM.</summary>
    public byte[] ProgramRom => (byte[])_program.Clone();

    /// <summary>
    /// Reads the layout's program ROM, reads its profile and assembles the set. Throws when the layout has no
    /// game ROM, when it has no System 1 profile, or when the profile was made for another program.
    /// </summary>
    public static AceSys1BoardSet Load(LayoutBundle bundle, string? variantId = null)
    {
        ArgumentNullException.ThrowIfNull(bundle);
        var rom = bundle.GameRom(variantId) ?? throw new InvalidDataException("The layout has no game ROM.");
        // Built through the same ProgramImage path as FromGam and FromImage, so its SHA-1 can be
        // compared with the one the profile records.
        var program = AceSys1ProfileGenerator.ProgramImage([RomImage.Decode(rom)]);
        var profile = ReadProfile(bundle.ProfileJsonFor(variantId))
            ?? throw new InvalidDataException("The layout's profile.json has no acesys1 section.");
        // Hex digests may differ only in case. The check runs before the set is built, so a
        // profile made for another program never reaches a board.
        if (!String.Equals(profile.ProgramRomSha1, AceSys1Profile.Sha1(program), StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("The layout's System 1 profile was made for a different program ROM.");
        }

        // The set is built before the fitment because the catalogue resolves the manifest against
        // the set and its profile.
        var set = new AceSys1BoardSet(bundle.Manifest.Name, profile, program)
        {
            Money = MoneyProfile.Read(bundle.ProfileJsonFor(variantId))
        };
        var fitment = DeviceCatalogues.Resolve(bundle.Manifest, set);
        // When Resolve returns null, the defaults the constructor set stay in place.
        if (fitment != null)
        {
            set.Fitment = fitment;
        }

        return set;
    }

    /// <summary>
    /// Builds the set from a <c>.gam</c> — its program ROM, a profile generated from the program, the <c>.gam</c>'s
    /// text and its decoded layout, and the money map known for the program.
    /// </summary>
    public static AceSys1BoardSet FromGam(string gamPath)
    {
        var gam = GamFile.Load(gamPath);
        var program = ReadProgram(gamPath, gam);
        // An empty or all-blank Game falls back to the file name, so "  " and no Game both give
        // the .gam's own name.
        var name = gam.Game?.Trim() is { Length: > 0 } game ? game : Path.GetFileNameWithoutExtension(gamPath);
        // DecodedLayout may be null, and the generated profile is then passed on with no layout.
        var profile = AceSys1ProfileGenerator.WithLayout(
            AceSys1ProfileGenerator.Generate(program, gam.Text), DecodedLayout(gamPath, gam));
        var set = new AceSys1BoardSet(name, profile, program)
        {
            Money = KnownMoney.Find(BoardKey, profile.ProgramRomSha1)
        };
        return set;
    }

    /// <summary>
    /// Builds a set around a bare program file, its profile generated with a stand-in <c>.gam</c> named after the file.
    /// </summary>
    public static AceSys1BoardSet FromImage(string romPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(romPath);
        // Existence is checked on the absolute path, while the error still quotes the path as
        // given.
        var path = Path.GetFullPath(romPath);
        if (!File.Exists(path))
        {
            throw new InvalidDataException("There is no program file at " + romPath + ".");
        }

        var image = RomImage.Load(path);
        var program = AceSys1ProfileGenerator.ProgramImage([image]);
        // Rejected here so profile generation is never handed an empty program.
        if (program.Length == 0)
        {
            throw new InvalidDataException("the file is empty.");
        }

        var game = Path.GetFileNameWithoutExtension(path);
        // Generate takes .gam text, and a bare file has none, so the text is synthesised from the
        // file's name.
        var stand = BareProgram.Synthesise("SYS1", Path.GetFileName(path));
        var profile = AceSys1ProfileGenerator.Generate(program, stand.Text);
        var set = new AceSys1BoardSet(game, profile, program)
        {
            Money = KnownMoney.Find(BoardKey, profile.ProgramRomSha1)
        };
        return set;
    }

    /// <summary>
    /// Whether a program file looks like System 1 firmware: it opens with <c>DI</c> and <c>LD SP</c> and is
    /// between 8 and 64 kB.
    /// </summary>
    public static bool StartsWithResetCode(ReadOnlySpan<byte> image) =>
        image.Length is >= 8192 and <= 65536
        && image.StartsWith(new byte[] { 0xF3, 0x31, 0x00, 0x88 });

    /// <summary>The <c>.gam</c>'s decrypted <c>game.lay</c>, or <c>null</c> when there is none or it will not decrypt.</summary>
    public static byte[]? DecodedLayout(string gamPath, GamFile gam)
    {
        ArgumentNullException.ThrowIfNull(gamPath);
        ArgumentNullException.ThrowIfNull(gam);
        // Only a non-empty Layout entry is looked up; no entry or no file found both give null.
        var path = gam.Layout is { Length: > 0 } name ? SetFolder.Find(gamPath, name) : null;
        if (path is null)
        {
            return null;
        }

        try
        {
            var bytes = File.ReadAllBytes(path);
            // Bytes that are not an ECL container give null rather than raw bytes, so callers only
            // ever see decrypted layout or null.
            return EclFmlDecryptor.IsEclContainer(bytes) ? new EclFmlDecryptor().Decrypt(bytes) : null;
        }
        catch (Exception ex) when (ex is InvalidDataException or NotSupportedException or IOException
            or System.Security.Cryptography.CryptographicException or IndexOutOfRangeException or ArgumentException)
        {
            // A damaged or unreadable layout yields null and the .gam still loads; exceptions of
            // other types propagate.
            return null;
        }
    }

    /// <summary>
    /// Reads the ROMs a <c>.gam</c> names from its set folder and builds the program image from them.
    /// </summary>
    public static byte[] ReadProgram(string gamPath, GamFile gam)
    {
        ArgumentNullException.ThrowIfNull(gam);
        // Used only in the error message for a ROM that is not found.
        var folder = Path.GetDirectoryName(Path.GetFullPath(gamPath)) ?? ".";
        var files = SetFolder.Files(gamPath);
        var roms = gam.Values("ROM");
        // A .gam with no ROM entry is rejected before any file is read.
        if (roms.Count == 0)
        {
            throw new InvalidDataException(Path.GetFileName(gamPath) + " names no ROM.");
        }

        // ROMs are loaded in the order the .gam names them. Names are trimmed and matched
        // case-insensitively, and the first match wins.
        return AceSys1ProfileGenerator.ProgramImage(roms.Select(r =>
            RomImage.Load(files.FirstOrDefault(f => String.Equals(Path.GetFileName(f), r.Trim(), StringComparison.OrdinalIgnoreCase))
                ?? throw new FileNotFoundException($"The .gam names {r}, which is not in {folder}."))).ToList());
    }

    /// <summary>The System 1 profile a layout's <c>profile.json</c> may carry, or <c>null</c>.</summary>
    public static AceSys1Profile? ReadProfile(string? profileJson) =>
        ProfileSections.Read(profileJson, ProfileKey, BoardKey, AceSys1Profile.Parse);

    /// <summary>A layout's <c>profile.json</c> carrying a System 1 profile, and the money map when one is known.</summary>
    public static string ProfileJson(AceSys1Profile profile, string name)
    {
        ArgumentNullException.ThrowIfNull(profile);
        // The money map is written only when one is known for the program's hash.
        return ProfileSections.Write(ProfileKey, name, profile.ToJson(),
            KnownMoney.Find(BoardKey, profile.ProgramRomSha1));
    }

    /// <summary>A fresh board with audio, no saved NVRAM and a 48 kHz sample rate.</summary>
    public IBoard CreateBoard() => CreateAceSys1Board();

    /// <summary>
    /// The board's configuration — the profile's, with the dip switches the fitment sets, the fitment itself,
    /// the NVRAM, audio and the sample rate given.
    /// </summary>
    public AceSys1Configuration Configuration(bool audio = true, byte[]? battery = null, int sampleRate = 48_000) =>
        WithDips(Profile.ToConfiguration(_program, battery)) with { Audio = audio, SampleRate = sampleRate, Fitment = Fitment };

    /// <summary>
    /// The execution machine for the full configuration.
    /// </summary>
    public AceSys1Board CreateAceSys1Board(bool audio = true, byte[]? battery = null, int sampleRate = 48_000) =>
        new(Configuration(audio, battery, sampleRate));

    /// <summary>
    /// The profile's dip switches, as the fitment's dip banks set them.
    /// </summary>
    private AceSys1Configuration WithDips(AceSys1Configuration config) => config with
    {
        Dip1 = DipBanks.Value(Fitment, 0, config.Dip1),
        Dip2 = DipBanks.Value(Fitment, 1, config.Dip2)
    };
}
