using System.Text.Json;
using Sellaren.Core.Boards;
using Sellaren.Core.Boards.Sys80.Binding;
using Sellaren.Core.Boards.Sys80;
using Sellaren.Core.Devices.Fitment;
using System.IO;
using Sellaren.Layout.Bundles;

namespace Sellaren.Layout.Boards.Sys80;

/// <summary>
/// A System 80 game: its program ROM and the profile that says how the program uses
/// the board.
/// </summary>
/// <remarks>
/// <para>
/// The program ROM is all the board runs. <see cref="Profile"/> is which memory maps how,
/// and those differ from game to game.
/// </para>
/// </remarks>
public sealed class Sys80BoardSet : IBoardSet
{
    public const string BoardKey = "sys80";

    public const string ProfileKey = "sys80";

    private readonly byte[] _program;

    private Sys80BoardSet(string name, Sys80Profile profile, byte[] program)
    {
        Name = name;
        Profile = profile;
        _program = program;
        // Fitment starts as the catalogue's defaults for this profile. Load may replace it with
        // the layout's saved fitment.
        Fitment = Sys80DeviceCatalogue.Instance.DefaultSpecs(profile);
    }

    public string Board => BoardKey;

    public string Name { get; }

    public MoneyProfile? Money { get; init; }

    /// <summary>
    /// Which reels, coin mechs, and outputs this program reads them through.
    /// </summary>
    public Sys80Profile Profile { get; }

    public BoardFitment Fitment { get; private set; }

    /// <summary>The program's mask ROM, which is the program itself.</summary>

    public byte[] ProgramRom => (byte[])_program.Clone();

    /// <summary>Loads a layout, decoding the program ROM it carries.</summary>
    public static Sys80BoardSet Load(LayoutBundle bundle, string? variantId = null)
    {
        ArgumentNullException.ThrowIfNull(bundle);

        byte[] program = RomImage.Decode(bundle.GameRom(variantId)
            ?? throw new InvalidDataException("The layout has no game ROM."));

        Sys80Profile profile = ReadProfile(bundle.ProfileJsonFor(variantId))
            ?? throw new InvalidDataException("The layout's profile.json has no sys80 section.");

        // The profile says how this one program uses memory, so a profile whose SHA-1 differs from
        // the decoded ROM is refused rather than applied to the wrong game. Hex case is ignored.
        if (!string.Equals(profile.ProgramRomSha1, Sys80Profile.Sha1(program), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The layout's System 80 profile was made for a different program ROM.");

        // Money comes from the same variant's profile.json as the profile.
        Sys80BoardSet set = new(bundle.Manifest.Name, profile, program)
        {
            Money = MoneyProfile.Read(bundle.ProfileJsonFor(variantId)),
        };
        // A saved fitment replaces the defaults only when the manifest resolves one; otherwise the
        // profile defaults stay.
        BoardFitment? saved = DeviceCatalogues.Resolve(bundle.Manifest, set);
        if (saved is not null)
            set.Fitment = saved;
        return set;
    }

    /// <summary>
    /// Imports the game and profiles its program ROM, using the layout file the .gam names
    /// where there is one.
    /// </summary>
    public static Sys80BoardSet FromGam(string gamPath)
    {
        Sellaren.Layout.Import.GamFile gam = Sellaren.Layout.Import.GamFile.Load(gamPath);
        byte[] program = ReadProgram(gamPath, gam);
        string? named = gam.Game?.Trim();
        // A blank or whitespace game name falls back to the .gam's file name.
        string name = named is { Length: > 0 } ? named : Path.GetFileNameWithoutExtension(gamPath);

        (Sellaren.Layout.Import.FmlSections? sections, var records) = ReadLayout(gamPath, gam);
        // Without readable records the opto profile and closed switches are passed as null, so the
        // generator works from the program, .gam and sections alone.
        Sys80Profile profile = Sys80ProfileGenerator.Generate(
            program,
            gam,
            sections,
            records is null ? null : Sellaren.Layout.Import.FmlReelOptoProfile.FromRecords(records, 4),
            records is null ? null : Sellaren.Layout.Import.FmlImporter.ClosedSwitchesOf(records));
        // KnownMoney is looked up by the program's SHA-1, so Money stays null for an unlisted ROM.
        return new Sys80BoardSet(name, profile, program)
        {
            Money = KnownMoney.Find(BoardKey, profile.ProgramRomSha1),
        };
    }

    /// <summary>
    /// The sections of the .gam's layout file, decrypted from its ECL container.
    /// </summary>
    /// <remarks>
    /// Null where the .gam has no layout file or carries a .fml that is no container.
    /// </remarks>
    public static Sellaren.Layout.Import.FmlSections? LayoutSections(string gamPath, Sellaren.Layout.Import.GamFile gam)
        => ReadLayout(gamPath, gam).Sections;

    /// <summary>
    /// The .gam's .fml, where it names one and it is an ECL container, as its sections and,
    /// where they can be read, its records.
    /// </summary>
    private static (Sellaren.Layout.Import.FmlSections? Sections, IReadOnlyList<Sellaren.Layout.Import.FmlRecord>? Records) ReadLayout(
        string gamPath, Sellaren.Layout.Import.GamFile gam)
    {
        ArgumentNullException.ThrowIfNull(gam);
        string? layoutPath = gam.Layout is { Length: > 0 } layout
            ? Sellaren.Layout.Import.SetFolder.Find(gamPath, layout) : null;
        if (layoutPath is null)
            return (null, null);
        byte[] container = File.ReadAllBytes(layoutPath);
        if (!Sellaren.Layout.Import.Fml.EclFmlDecryptor.IsEclContainer(container))
            return (null, null);
        byte[] keyStream = new Sellaren.Layout.Import.Fml.EclFmlDecryptor().Decrypt(container);
        var sections = Sellaren.Layout.Import.FmlSections.Read(keyStream);
        // When TPF0 appears within the 64 bytes after the sections, records are not read. Math.Min
        // keeps the span inside the stream when fewer than 64 bytes remain.
        if (keyStream.AsSpan(sections.End, Math.Min(64, keyStream.Length - sections.End)).IndexOf("TPF0"u8) >= 0)
            return (sections, null);
        // A record stream that fails with one of these exceptions still yields the sections; any
        // other exception propagates.
        try
        {
            return (sections, Sellaren.Layout.Import.FmlStreamReader.Read(keyStream, sections.End));
        }
        catch (Exception e) when (e is InvalidDataException or NotSupportedException or IndexOutOfRangeException or ArgumentException)
        {
            return (sections, null);
        }
    }

    /// <summary>
    /// Loads a board from a program ROM on disk with nothing else known about the machine.
    /// Any image of 1 to 65536 bytes is taken.
    /// </summary>
    public static Sys80BoardSet FromImage(string romPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(romPath);
        string path = Path.GetFullPath(romPath);
        if (!File.Exists(path))
            throw new InvalidDataException($"There is no program file at {romPath}.");

        byte[] program = RomImage.Load(path);
        // An empty image or one over 65536 bytes is refused before profiling.
        if (program.Length is 0 or > 65536)
            throw new InvalidDataException(
                $"it is {program.Length} bytes, and a System 80 card is 1 to 65536.");

        Sys80Profile profile = Sys80ProfileGenerator.Generate(
            program, BareProgram.Synthesise("SYSTEM80", Path.GetFileName(path)), sections: null);
        return new Sys80BoardSet(Path.GetFileNameWithoutExtension(path), profile, program)
        {
            Money = KnownMoney.Find(BoardKey, profile.ProgramRomSha1),
        };
    }

    /// <summary>
    /// Reads the program ROM a .gam's set names, joining the files in the order named.
    /// </summary>
    public static byte[] ReadProgram(string gamPath, Sellaren.Layout.Import.GamFile gam)
    {
        ArgumentNullException.ThrowIfNull(gam);
        // The folder is only used in the missing-file message; "." covers a path with no
        // directory.
        string folder = Path.GetDirectoryName(Path.GetFullPath(gamPath)) ?? ".";
        string[] files = Sellaren.Layout.Import.SetFolder.Files(gamPath);
        var names = gam.Values("ROM");
        if (names.Count == 0)
            throw new InvalidDataException(Path.GetFileName(gamPath) + " names no ROM.");

        // ROM files are joined in the order the .gam names them. Each name is trimmed and matched
        // case-insensitively against the set folder's file names, the first match wins, and a name
        // with no file throws.
        return names.SelectMany(r => RomImage.Load(
            files.FirstOrDefault(f => string.Equals(Path.GetFileName(f), r.Trim(), StringComparison.OrdinalIgnoreCase))
            ?? throw new FileNotFoundException($"The .gam names {r}, which is not in {folder}."))).ToArray();
    }

    public static Sys80Profile? ReadProfile(string? profileJson) =>
        ProfileSections.Read<Sys80Profile>(profileJson, BoardKey, ProfileKey, Sys80Profile.Parse);

    public static string ProfileJson(Sys80Profile profile, string name)
    {
        ArgumentNullException.ThrowIfNull(profile);
        return ProfileSections.Write(BoardKey, name, profile.ToJson(), KnownMoney.Find(BoardKey, profile.ProgramRomSha1));
    }

    public IBoard CreateBoard() => CreateSys80Board();

    /// <summary>
    /// The full board type, rather than the base, for a host that wants the audio fallback,
    /// the battery file, or the slot sample rate.
    /// </summary>
    public Sys80Board CreateSys80Board(bool audio = true, byte[]? battery = null, int sampleRate = 48000) =>
        new(Profile.ToConfiguration(_program, battery) with
        {
            Audio = audio,
            SampleRate = sampleRate,
            Fitment = Fitment,
        });
}
